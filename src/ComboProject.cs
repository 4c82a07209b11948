/*
 * Writes and reads a combo project as a line-based text file at Path. Save writes three regions in
 * a fixed order: a file description with the software version, the settings (controller, type and
 * subtype as name/value fields), and then the part names, one per line. Open walks the same
 * regions in that order. It fills the caller's parameter object and appends to the caller's part
 * list, so it depends on the layout Save produces.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ChipStudio
{
    public class ComboProject
    {
        public string Path { get; }

        public ComboProject(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Read from the WPF application resources when the class is first used, so a running
        /// Application that has this resource key is needed before any ComboProject member is
        /// touched.
        /// </summary>
        private static readonly string SoftwareVersion = (string)System.Windows.Application.Current.FindResource("SoftwareVersion");

        /// <summary>
        /// Save and Open share these region and parameter names, so renaming one stops files
        /// written with the old name from loading.
        /// </summary>
        private static readonly string ComboSettingsString  = "ComboSettings";
        private static readonly string ComboPartsString     = "ComboParts";
        private static readonly string ControllerString     = "Controller";
        private static readonly string ComboTypeString      = "ComboType";
        private static readonly string ComboSubTypeString   = "ComboSubType";

        //---------------------------------------
        public void Save(ComboProjectParameters Params, List<ComboProjectPart> Parts)
        {
            // File.CreateText creates the file or overwrites it, so any earlier project at Path is
            // replaced.
            using (StreamWriter sw = File.CreateText(Path))
            {
                sw.WriteLine(StudioFile.RegionBegin + StudioFile.FileDescription);
                sw.WriteLine(StudioFile.FileVersion + StudioFile.ConvertValueToFileField(SoftwareVersion));
                sw.WriteLine(StudioFile.RegionEnd + StudioFile.FileDescription);

                sw.WriteLine(StudioFile.RegionBegin + ComboSettingsString);
                // Each setting is joined as name, splitter, value, so Open finds the name at index
                // 0 and the value at index 1.
                sw.WriteLine(StudioFile.ConvertValueToFileField(string.Join(StudioFile.ValueSplitter, new string[] {ControllerString, Params.Controller})));
                sw.WriteLine(StudioFile.ConvertValueToFileField(string.Join(StudioFile.ValueSplitter, new string[] { ComboTypeString, Params.Type.ToString() })));
                sw.WriteLine(StudioFile.ConvertValueToFileField(string.Join(StudioFile.ValueSplitter, new string[] { ComboSubTypeString, Params.SubType.ToString() })));
                sw.WriteLine(StudioFile.RegionEnd + ComboSettingsString);

                sw.WriteLine(StudioFile.RegionBegin + ComboPartsString);
                // Only names are written and each part's Image is not stored; an empty list gives
                // an empty parts region.
                foreach (ComboProjectPart part in Parts)
                {
                    sw.WriteLine(StudioFile.ConvertValueToFileField(part.Name));
                }
                sw.WriteLine(StudioFile.RegionEnd + ComboPartsString);

                sw.Close();
            }
        }

        //---------------------------------------
        private const int ParamNameIndex = 0;
        private const int ParamValueIndex = 1;

        //---------------------------------------
        public bool Open(ref ComboProjectParameters Params, ref List<ComboProjectPart> Parts)
        {
            string[] values;
            // Returns false only when the type or subtype is not an integer, and Params is left
            // partly updated. Parts is appended to and not cleared.
            using (StreamReader FileStreamReader = File.OpenText(Path))
            {
                // The first line is read before the loop so that the search below tests it first;
                // each later loop carries on from whatever line FileLine holds.
                string FileLine = FileStreamReader.ReadLine();

                // Find End of File description region
                while (FileStreamReader.Peek() >= 0)
                {
                    if (FileLine.IndexOf(StudioFile.RegionEnd + StudioFile.FileDescription) != -1)
                        break; 
                    FileLine = FileStreamReader.ReadLine(); //read next line
                }

                // COMBO SETTINGS -------------------------------------------------
                while (FileStreamReader.Peek() >= 0)
                {
                    if (FileLine.IndexOf(StudioFile.RegionBegin + ComboSettingsString) != -1)
                        break;
                    else
                        FileLine = FileStreamReader.ReadLine(); //read next line
                }

                while (FileStreamReader.Peek() >= 0)
                {
                    // Reading before testing skips the begin line itself; the loop stops at the
                    // first line that contains any RegionEnd marker.
                    FileLine = FileStreamReader.ReadLine();
                    if (FileLine.IndexOf(StudioFile.RegionEnd) != -1)
                        break; // End of config
                    else
                    {
                        // A line holding Controller, splitter, X yields values[0] Controller and
                        // values[1] X; names that match none of the three are ignored.
                        values = StudioFile.ConvertFileFieldToValues(FileLine);

                        //select parameter value description -------------------------------------
                        if (values[ParamNameIndex] == ControllerString)
                        {
                            Params.Controller = values[ParamValueIndex];
                        }
                        else if (values[ParamNameIndex] == ComboTypeString)
                        {
                            int type;
                            // A value of 3 sets Type to 3, while a non-numeric value ends the
                            // whole load with false.
                            if (!Int32.TryParse(values[ParamValueIndex], out type)) return false;
                            Params.Type = type;
                        }
                        else if (values[ParamNameIndex] == ComboSubTypeString)
                        {
                            int subtype;
                            if (!Int32.TryParse(values[ParamValueIndex], out subtype)) return false;
                            Params.SubType = subtype;
                        }
                    }
                }

                // COMBO PARTS -------------------------------------------------
                while (FileStreamReader.Peek() >= 0)
                {
                    // FileLine still holds the settings end line here, so this search moves
                    // forward to the parts begin line.
                    if (FileLine.IndexOf(StudioFile.RegionBegin + ComboPartsString) != -1)
                        break;
                    else
                        FileLine = FileStreamReader.ReadLine(); //read next line
                }

                while (FileStreamReader.Peek() >= 0)
                {
                    FileLine = FileStreamReader.ReadLine();
                    if (FileLine.IndexOf(StudioFile.RegionEnd) != -1)
                        break; // End of config
                    else
                    {
                        ComboProjectPart part = new ComboProjectPart();
                        part.Name = StudioFile.ConvertFileFieldToValues(FileLine)[ParamNameIndex];
                        // Names shorter than seven characters become null, but the part is still
                        // added, so the list gets one entry per line in the region.
                        if (part.Name.Length < 7)
                            part.Name = null;
                        Parts.Add(part);
                    }
                }
                FileStreamReader.Close();
            }
            return true;
        }
    }
}
