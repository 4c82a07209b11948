namespace ChipStudio
{
    /// <summary>
    /// What lies on the schematic canvas: a block or a connection.
    /// </summary>
    public interface ISchemaElement
    {
        string ElementType { get; }
        bool IsSelected { get; set; }
    }
}
