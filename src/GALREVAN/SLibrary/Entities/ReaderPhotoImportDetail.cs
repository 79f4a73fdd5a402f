using System.ComponentModel.DataAnnotations.Schema;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// The outcome for one image of a photo import batch. Status: Valid, Success or Failed.
/// </summary>
[Table("ReaderPhotoImportDetails")]
public class ReaderPhotoImportDetail
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid BatchId { get; set; }
    public Guid? ReaderId { get; set; }
    public string ReaderCode { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime CreatedDate { get; set; }
}
