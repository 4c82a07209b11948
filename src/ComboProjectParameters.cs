/*
 * Controller name, type and subtype stored in a combo project's settings.
 */
namespace ChipStudio
{
    public class ComboProjectParameters
    {
        public string Controller { get; set; }
        public int Type { get; set; }
        public int SubType { get; set; }
    }
}
