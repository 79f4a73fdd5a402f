namespace GALREVAN.SLibrary.DB;

/// <summary>
/// The connection of the library database, read from the application integration settings
/// (default or per application) or from the "SLibraryDBSettings" section.
/// </summary>
public class SLibraryDBSettings
{
    public string ConnectionString { get; set; } = string.Empty;
}
