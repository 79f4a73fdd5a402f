using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// A background run that registers copies of one catalogue record, with its progress.
/// Status: Pending, Queued, Processing, Completed, CompletedWithError or Failed. Columns and the
/// index follow the [dbo].[VariantBatchJobs] script of VariantBatchService.
/// </summary>
[Table("VariantBatchJobs")]
[Index(nameof(ApplicationId), nameof(CreatedByUserId), nameof(CreatedDate), Name = "IX_VariantBatchJobs_App_User_Date")]
public class VariantBatchJob
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid? CreatedByUserId { get; set; }
    public Guid ParentId { get; set; }

    [MaxLength(500)]
    public string? CatalogTitle { get; set; }

    [MaxLength(32)]
    public string Status { get; set; } = "Pending";

    public int Total { get; set; }
    public int Success { get; set; }
    public int Failed { get; set; }
    public int Checkpoint { get; set; }
    public string? Error { get; set; }
    public string? PayloadJson { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime? CompletedDate { get; set; }
}
