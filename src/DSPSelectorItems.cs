using System.Collections.Generic;

namespace ChipStudio
{
    /// <summary>
    /// The DSPs a Reflex block can boot, index for index: their names, the file filter of their
    /// boot files and their core IDs.
    /// </summary>
    public class DSPSelectorItems
    {
        public List<string> Names { get; } = new List<string>();
        public List<string> FileFilters { get; } = new List<string>();
        public List<byte> DSP_IDs { get; } = new List<byte>();

        public void Add(string Name, string ProjectFile, byte CoreID)
        {
            Names.Add(Name);
            FileFilters.Add(SchemaBlock_DSP.GetFileFilter(CoreID));
            DSP_IDs.Add(CoreID);
        }

        public void RemoveAt(int Index)
        {
            Names.RemoveAt(Index);
            FileFilters.RemoveAt(Index);
            DSP_IDs.RemoveAt(Index);
        }
    }
}
