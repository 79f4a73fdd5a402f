/*
 * Defines the data shapes for the circulation policy service: the create and update body, the list
 * filter with paging, a single policy as returned, and a page of results with the filtered total.
 */
namespace GALREVAN.SLibrary.Business.CirculationPolicy.Models;

public sealed class CirculationPolicyRequestModel
{
    /// <summary>
    /// These are declared non-null but can still arrive null from a caller. The service rejects
    /// null or blank Code, Name, GroupTypeId and ArchiveTypeId before they are used.
    /// </summary>
    public string Code { get; set; } = null!;
    public string Name { get; set; } = null!;
    public string? Description { get; set; }
    public string GroupTypeId { get; set; } = null!;
    public string ArchiveTypeId { get; set; } = null!;
    public int? MaxBorrowDocument { get; set; }
    public int? MaxReadDocument { get; set; }
    public int? MaxLoanTerm { get; set; }
    public int? MaxRenewalCount { get; set; }
    public int? DayOff { get; set; }
    public string? Unit { get; set; }
    public decimal? Fine { get; set; }
    public int? PenaltyTime { get; set; }
    public string? PunishmentTime { get; set; }
    public int? Grace { get; set; }
    public decimal? MaxFine { get; set; }
    public int? MaxLoanOrder { get; set; }
    public int? LoanOrderDay { get; set; }
    public int? LoanOrderRecord { get; set; }
    public decimal? DiscountRecord { get; set; }
    public int? LoanOrderOpac { get; set; }
    /// <summary>
    /// Defaults to true, so a request that omits the field creates an active policy, and on update
    /// it sets the policy active.
    /// </summary>
    public bool IsActive { get; set; } = true;
}

public sealed class CirculationPolicyQueryModel
{
    public string? SearchKeyword { get; set; }
    public bool? IsActive { get; set; }
    public string? GroupTypeId { get; set; }
    /// <summary>
    /// Page is 1-based. The service clamps values below 1, and Size values outside 1 to 1000,
    /// before querying.
    /// </summary>
    public int Page { get; set; } = 1;
    public int Size { get; set; } = 20;
}

public sealed class CirculationPolicyResponseModel
{
    public Guid Id { get; set; }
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
    public decimal? Fine { get; set; }
    public int? PenaltyTime { get; set; }
    public string? PunishmentTime { get; set; }
    public int? Grace { get; set; }
    public decimal? MaxFine { get; set; }
    public int? MaxLoanOrder { get; set; }
    public int? LoanOrderDay { get; set; }
    public int? LoanOrderRecord { get; set; }
    public decimal? DiscountRecord { get; set; }
    public int? LoanOrderOpac { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedOnDate { get; set; }
    public DateTime? UpdatedOnDate { get; set; }
}

public sealed class CirculationPolicyListResponseModel
{
    /// <summary>
    /// Data starts empty rather than null. TotalRecords counts all matching policies, not just the
    /// ones in Data.
    /// </summary>
    public IReadOnlyCollection<CirculationPolicyResponseModel> Data { get; set; } = Array.Empty<CirculationPolicyResponseModel>();
    public int TotalRecords { get; set; }
}
