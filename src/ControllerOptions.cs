namespace ChipStudio
{
    /// <summary>
    /// Controller options; SchemaBlock_RDC2_0051Rev2 has none, so nothing reads a member.
    /// </summary>
    public class ControllerOptions
    {
    }
}
