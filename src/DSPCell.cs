using System.Collections.Generic;

namespace ChipStudio
{
    /// <summary>
    /// One cell (module) of a DSP project file: what a control on the schematic can regulate.
    /// Project saves and reopens every property here, and SchemaBlock_DSP sets DSPTitle to the
    /// title of the DSP block it was read for.
    /// </summary>
    public class DSPCell
    {
        public enum DSPCellTypes
        {
            Analog,
            Discrete
        };

        public string Title { get; }
        public string DSPTitle { get; set; }
        public DSPCellTypes Type { get; set; }
        public bool IsControllable { get; set; }
        public bool IsBypassable { get; set; }
        public List<DSPCellParameter> Parameters { get; } = new List<DSPCellParameter>();

        public DSPCell(string Title)
        {
            this.Title = Title;
        }

        /// <summary>
        /// Matching is exact and case-sensitive against member names, as in DataTransfer.TryParse.
        /// </summary>
        public static bool TryParse(string Value, out DSPCellTypes Result)
        {
            Result = DSPCellTypes.Analog;
            foreach (DSPCellTypes CellType in System.Enum.GetValues(typeof(DSPCellTypes)))
            {
                if (CellType.ToString() == Value)
                {
                    Result = CellType;
                    return true;
                }
            }
            return false;
        }
    }

    public class DSPCellParameter
    {
        public string Name { get; set; }
        public ushort Address { get; set; }
        public byte Size { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// The cells of one DSP block; Name is the DSP block's title.
    /// </summary>
    public class DSPCellsList
    {
        public string Name { get; set; }
        public List<DSPCell> DSPBlocks { get; } = new List<DSPCell>();
    }
}
