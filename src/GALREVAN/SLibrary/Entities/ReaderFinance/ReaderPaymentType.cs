/*
 * A plain row model for one kind of charge. Its flags and optional amount bounds describe what
 * invoices of the type permit, and the property initialisers give a new instance its starting
 * values.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities.ReaderFinance;

/// <summary>
/// A kind of charge a reader can be invoiced for (card fee, lost book, late return, deposit …).
/// Columns and defaults follow the [dbo].[ReaderPaymentTypes] script of ReaderFinanceService.
/// </summary>
[Table("ReaderPaymentTypes")]
public class ReaderPaymentType
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }

    [MaxLength(50)]
    public string Code { get; set; } = string.Empty;

    [MaxLength(250)]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// Category and CalculationType are free text with the defaults FEE and Manual; no enum limits
    /// their values.
    /// </summary>
    [MaxLength(50)]
    public string Category { get; set; } = "FEE";

    [MaxLength(50)]
    public string CalculationType { get; set; } = "Manual";

    public bool RequiresBookCopy { get; set; }
    public bool RequiresLoanTransaction { get; set; }
    /// <summary>
    /// Partial payment and discount default to allowed and refund to not allowed, so a new type
    /// permits the first two until they are changed.
    /// </summary>
    public bool AllowPartialPayment { get; set; } = true;
    public bool AllowDiscount { get; set; } = true;
    public bool AllowRefund { get; set; }

    /// <summary>
    /// DefaultAmount, MinAmount and MaxAmount are each nullable, and nothing here relates MinAmount
    /// to MaxAmount.
    /// </summary>
    [Precision(18, 2)]
    public decimal? DefaultAmount { get; set; }

    [Precision(18, 2)]
    public decimal? MinAmount { get; set; }

    [Precision(18, 2)]
    public decimal? MaxAmount { get; set; }

    public int SortOrder { get; set; }
    public bool IsActive { get; set; } = true;

    [MaxLength(500)]
    public string? Description { get; set; }

    public DateTime CreatedOnDate { get; set; }
    public Guid CreatedBy { get; set; }
    public DateTime? LastModifiedOnDate { get; set; }
    public Guid? LastModifiedBy { get; set; }
    public bool IsDeleted { get; set; }
}
