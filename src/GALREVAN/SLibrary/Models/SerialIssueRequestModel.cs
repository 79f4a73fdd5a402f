namespace GALREVAN.SLibrary.Models;

/// <summary>
/// The serial issues to attach to a copy.
/// </summary>
public class SerialIssueRequestModel
{
    public List<Guid> SerialIssueIds { get; set; } = new();
}
