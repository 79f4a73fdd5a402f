using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities.ReaderFinance;

/// <summary>
/// An amount a reader owes, with what has been paid, discounted and refunded on it.
/// Status: Pending, PartiallyPaid, Paid, Cancelled or Refunded. Columns follow the
/// [dbo].[ReaderPaymentInvoices] script of ReaderFinanceService; its ROWVERSION column is not
/// read by the code and is left out of the model.
/// </summary>
[Table("ReaderPaymentInvoices")]
public class ReaderPaymentInvoice
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }

    [MaxLength(50)]
    public string InvoiceCode { get; set; } = string.Empty;

    public Guid ReaderId { get; set; }
    public Guid PaymentTypeId { get; set; }

    [Precision(18, 2)]
    public decimal OriginalAmount { get; set; }

    [Precision(18, 2)]
    public decimal DiscountAmount { get; set; }

    [Precision(18, 2)]
    public decimal TotalAmount { get; set; }

    [Precision(18, 2)]
    public decimal PaidAmount { get; set; }

    [Precision(18, 2)]
    public decimal OutstandingAmount { get; set; }

    [Precision(18, 2)]
    public decimal RefundedAmount { get; set; }

    [MaxLength(50)]
    public string Status { get; set; } = "Pending";

    public DateTime? DueDate { get; set; }

    [MaxLength(1000)]
    public string? Note { get; set; }

    public DateTime? CancelledAt { get; set; }
    public Guid? CancelledBy { get; set; }

    [MaxLength(500)]
    public string? CancellationReason { get; set; }

    public DateTime CreatedOnDate { get; set; }
    public Guid CreatedBy { get; set; }
    public DateTime? LastModifiedOnDate { get; set; }
    public Guid? LastModifiedBy { get; set; }
    public bool IsDeleted { get; set; }
}
