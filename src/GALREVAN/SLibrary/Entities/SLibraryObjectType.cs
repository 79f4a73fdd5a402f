namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// Object types of the library's search documents.
/// </summary>
public static class SLibraryObjectType
{
    /// <summary>
    /// A registered copy (ĐKCB), stored as a "variant" node.
    /// </summary>
    public const string Entry = "variant";
}
