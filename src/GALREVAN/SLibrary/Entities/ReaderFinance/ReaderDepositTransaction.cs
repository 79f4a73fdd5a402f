using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities.ReaderFinance;

/// <summary>
/// One movement on a deposit account, with the balance and held amount before and after it.
/// TransactionType: TOP_UP, APPLY_INVOICE, REVERSAL, HOLD_GUARANTEE, RELEASE_HOLD or REFUND.
/// Columns follow the [dbo].[ReaderDepositTransactions] script of ReaderFinanceService.
/// </summary>
[Table("ReaderDepositTransactions")]
public class ReaderDepositTransaction
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid DepositAccountId { get; set; }
    public Guid ReaderId { get; set; }

    [MaxLength(50)]
    public string TransactionType { get; set; } = "TOP_UP";

    [Precision(18, 2)]
    public decimal Amount { get; set; }

    [Precision(18, 2)]
    public decimal BalanceBefore { get; set; }

    [Precision(18, 2)]
    public decimal BalanceAfter { get; set; }

    [Precision(18, 2)]
    public decimal HeldBefore { get; set; }

    [Precision(18, 2)]
    public decimal HeldAfter { get; set; }

    public Guid? RelatedInvoiceId { get; set; }
    public Guid? RelatedLoanTransactionId { get; set; }

    [MaxLength(50)]
    public string? PaymentMethod { get; set; }

    [MaxLength(100)]
    public string? ReferenceCode { get; set; }

    [MaxLength(1000)]
    public string? Note { get; set; }

    public DateTime CreatedOnDate { get; set; }
    public Guid CreatedBy { get; set; }
}
