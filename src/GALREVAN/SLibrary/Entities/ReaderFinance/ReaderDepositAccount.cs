using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities.ReaderFinance;

/// <summary>
/// A reader's deposit: the balance, the part held as a guarantee and the part still available.
/// Status: ACTIVE or CLOSED. Columns follow the [dbo].[ReaderDepositAccounts] script of
/// ReaderFinanceService; its ROWVERSION column is not read by the code and is left out of the
/// model.
/// </summary>
[Table("ReaderDepositAccounts")]
public class ReaderDepositAccount
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid ReaderId { get; set; }

    [MaxLength(10)]
    public string CurrencyCode { get; set; } = "VND";

    [Precision(18, 2)]
    public decimal Balance { get; set; }

    [Precision(18, 2)]
    public decimal HeldAmount { get; set; }

    [Precision(18, 2)]
    public decimal AvailableAmount { get; set; }

    [MaxLength(50)]
    public string Status { get; set; } = "ACTIVE";

    public DateTime CreatedOnDate { get; set; }
    public DateTime? LastModifiedOnDate { get; set; }
}
