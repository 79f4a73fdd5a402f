/*
 * A plain row model for one money movement on an invoice. Its reversal details sit on the same
 * row, and optional Guids link it to a deposit movement and to the transaction it reverses.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities.ReaderFinance;

/// <summary>
/// Money taken or given back on an invoice. TransactionType: COLLECTION, DEPOSIT_APPLY, REVERSAL
/// or REFUND; Status: SUCCESS or VOIDED. Columns follow the [dbo].[ReaderPaymentTransactions]
/// script of ReaderFinanceService.
/// </summary>
[Table("ReaderPaymentTransactions")]
public class ReaderPaymentTransaction
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }

    [MaxLength(50)]
    public string TransactionCode { get; set; } = string.Empty;

    public Guid ReaderId { get; set; }
    /// <summary>
    /// Nullable, so a transaction row can exist without an invoice.
    /// </summary>
    public Guid? InvoiceId { get; set; }

    [MaxLength(50)]
    public string TransactionType { get; set; } = "COLLECTION";

    [Precision(18, 2)]
    public decimal Amount { get; set; }

    [MaxLength(50)]
    public string PaymentMethod { get; set; } = "CASH";

    [MaxLength(50)]
    public string Status { get; set; } = "SUCCESS";

    public DateTime TransactionDate { get; set; }

    [MaxLength(100)]
    public string? ReferenceCode { get; set; }

    /// <summary>
    /// A nullable Guid that points at a deposit movement by value only; no foreign key or
    /// navigation is declared here.
    /// </summary>
    public Guid? DepositTransactionId { get; set; }
    public Guid ReceivedBy { get; set; }

    [MaxLength(1000)]
    public string? Note { get; set; }

    /// <summary>
    /// IsReversed, ReversedBy, ReversedAt and ReversalReason are independent columns, and nothing
    /// in the class keeps them consistent with each other or with Status.
    /// </summary>
    public bool IsReversed { get; set; }
    public Guid? ReversedBy { get; set; }
    public DateTime? ReversedAt { get; set; }

    [MaxLength(500)]
    public string? ReversalReason { get; set; }

    public Guid? OriginalTransactionId { get; set; }
    public DateTime CreatedOnDate { get; set; }
    public Guid CreatedBy { get; set; }
}
