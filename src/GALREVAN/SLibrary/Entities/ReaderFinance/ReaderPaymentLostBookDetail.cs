/*
 * A plain row model. InvoiceId ties it to a ReaderPaymentInvoice, and the price fields hold the
 * figures recorded for the loss.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities.ReaderFinance;

/// <summary>
/// The lost copy behind a lost-book invoice, with the copy, loan, library and price as they were
/// when the loss was reported. Columns follow the [dbo].[ReaderPaymentLostBookDetails] script of
/// ReaderFinanceService.
/// </summary>
[Table("ReaderPaymentLostBookDetails")]
public class ReaderPaymentLostBookDetail
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid InvoiceId { get; set; }
    public Guid CopyId { get; set; }

    [MaxLength(100)]
    public string CopyCodeSnapshot { get; set; } = string.Empty;

    [MaxLength(500)]
    public string BookTitleSnapshot { get; set; } = string.Empty;

    /// <summary>
    /// May be null, as may the loan and due date snapshots, so code reading them must handle a loss
    /// that has no loan data.
    /// </summary>
    public Guid? LoanTransactionId { get; set; }
    public DateTime? LoanDateSnapshot { get; set; }
    public DateTime? DueDateSnapshot { get; set; }
    public DateTime LostReportDate { get; set; }
    public Guid LibraryId { get; set; }

    [MaxLength(250)]
    public string LibraryNameSnapshot { get; set; } = string.Empty;

    public Guid WarehouseId { get; set; }

    [MaxLength(250)]
    public string WarehouseNameSnapshot { get; set; } = string.Empty;

    [Precision(18, 2)]
    public decimal BookOriginalPrice { get; set; }

    /// <summary>
    /// Defaults to 1m rather than 0, so a row created without setting it keeps a neutral
    /// multiplier; precision (5, 2) caps it at 999.99.
    /// </summary>
    [Precision(5, 2)]
    public decimal CompensationMultiplier { get; set; } = 1m;

    [Precision(18, 2)]
    public decimal ProcessingFee { get; set; }

    /// <summary>
    /// Stored as its own column rather than computed here; nothing in this class keeps it in step
    /// with the price, multiplier and fee.
    /// </summary>
    [Precision(18, 2)]
    public decimal TotalCompensation { get; set; }

    [MaxLength(1000)]
    public string? Note { get; set; }

    public DateTime CreatedOnDate { get; set; }
    public Guid CreatedBy { get; set; }
}
