using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// The loan rules for one reader group and one kind of material: how many documents, for how
/// long, how often renewed, and the fines. A null limit leaves the rule unset.
/// </summary>
[Table("CirculationPolicies")]
public class CirculationPolicy
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string GroupTypeId { get; set; } = string.Empty;
    public string ArchiveTypeId { get; set; } = string.Empty;

    public int? MaxBorrowDocument { get; set; }
    public int? MaxReadDocument { get; set; }
    public int? MaxLoanTerm { get; set; }
    public int? MaxRenewalCount { get; set; }
    public int? DayOff { get; set; }
    public string? Unit { get; set; }

    [Precision(18, 2)]
    public decimal? Fine { get; set; }

    public int? PenaltyTime { get; set; }
    public string? PunishmentTime { get; set; }
    public int? Grace { get; set; }

    [Precision(18, 2)]
    public decimal? MaxFine { get; set; }

    public int? MaxLoanOrder { get; set; }
    public int? LoanOrderDay { get; set; }
    public int? LoanOrderRecord { get; set; }

    [Precision(5, 2)]
    public decimal? DiscountRecord { get; set; }

    public int? LoanOrderOpac { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedOnDate { get; set; }
    public DateTime? UpdatedOnDate { get; set; }
}
