namespace GALREVAN.SLibrary.Entities.Model;

/// <summary>
/// A count under a key (an id) and its display label.
/// </summary>
public class LibraryCountModel
{
    public string? Key { get; set; }
    public string? Label { get; set; }
    public int Value { get; set; }
}
