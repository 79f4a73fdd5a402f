using System.ComponentModel.DataAnnotations.Schema;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// An uploaded archive of reader photos and how far its import has gone.
/// Status: Pending, Validated, Processing, Completed, CompletedWithError or Failed.
/// </summary>
[Table("ReaderPhotoImportBatches")]
public class ReaderPhotoImportBatch
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string ZipFilePath { get; set; } = string.Empty;
    public string Status { get; set; } = "Pending";
    public int Total { get; set; }
    public int Processed { get; set; }
    public int Success { get; set; }
    public int Failed { get; set; }
    public Guid CreatedByUserId { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? StartedDate { get; set; }
    public DateTime? CompletedDate { get; set; }
}
