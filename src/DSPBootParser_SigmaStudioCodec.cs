/*
 * Turns a project file into a boot sequence of data transfers, parsing DAT files directly and
 * otherwise parsing the XML project's AD1938 part, returning false if none is found.
 */
using System.Collections.Generic;

namespace ChipStudio
{
    public class DSPBootParser_SigmaStudioCodec : IDSPBootParser
    {
        public bool TryParse(string ProjectFile, out List<DataTransfer> BootSequence)
        {
            // Assigned first so the out value is set on every return, including the early false.
            BootSequence = null;
            if (SigmaStudio.IsDATFile(ProjectFile))
            {
                return SigmaStudio.TryParseDatBoot(ProjectFile, out BootSequence);
            }
            System.Xml.Linq.XDocument Project = SigmaStudio.GetXDocByPartNumber(ProjectFile, "AD1938");
            if (Project == null)
                return false;
            return SigmaStudio.TryParseXMLBoot(Project, out BootSequence);
        }
    }
}
