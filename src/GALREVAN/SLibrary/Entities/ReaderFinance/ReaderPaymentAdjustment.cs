using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities.ReaderFinance;

/// <summary>
/// A proposed discount or waiver on an invoice; it changes the invoice once approved.
/// Status: PendingApproval or Approved. Columns follow the [dbo].[ReaderPaymentAdjustments]
/// script of ReaderFinanceService.
/// </summary>
[Table("ReaderPaymentAdjustments")]
public class ReaderPaymentAdjustment
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid InvoiceId { get; set; }

    [MaxLength(50)]
    public string AdjustmentType { get; set; } = "FIXED_AMOUNT";

    [Precision(5, 2)]
    public decimal? Percentage { get; set; }

    [Precision(18, 2)]
    public decimal AdjustmentAmount { get; set; }

    [MaxLength(1000)]
    public string Reason { get; set; } = string.Empty;

    [MaxLength(50)]
    public string Status { get; set; } = "PendingApproval";

    public Guid ProposedBy { get; set; }
    public DateTime ProposedAt { get; set; }
    public Guid? ApprovedBy { get; set; }
    public DateTime? ApprovedAt { get; set; }

    [MaxLength(500)]
    public string? ApprovalNote { get; set; }
}
