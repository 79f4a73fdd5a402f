/*
 * Validates, creates, updates, deletes and lists circulation policies for an application, mapping
 * between the request and response models and the entity through the repository. Create and update
 * share ValidateAsync and Apply, so both enforce the same required fields, non-negative numbers
 * and one policy per reader type and archive type. Invalid input raises ArgumentException, a
 * duplicate pair raises InvalidOperationException, and a missing policy raises
 * KeyNotFoundException. Each write ends with one SaveChangesAsync call and relies on the
 * repository returning tracked entities for updates and deletes.
 */
using GALREVAN.SLibrary.Business.CirculationPolicy.Models;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CirculationPolicy;

public sealed class CirculationPolicyService(ICirculationPolicyRepository repository) : ICirculationPolicyService
{
    public async Task<CirculationPolicyListResponseModel> ListAsync(Guid applicationId, CirculationPolicyQueryModel query)
    {
        // Paging is clamped in place on the caller's query object. Page 0 becomes 1, Size 5000
        // becomes 1000 and Size 0 becomes 1, so the repository never gets a negative skip or an
        // unbounded page.
        query.Page = Math.Max(1, query.Page);
        query.Size = Math.Clamp(query.Size, 1, 1000);

        var (policies, totalRecords) = await repository.ListAsync(
            applicationId,
            query.Page,
            query.Size,
            query.SearchKeyword,
            query.IsActive,
            query.GroupTypeId);

        return new CirculationPolicyListResponseModel
        {
            Data = policies.Select(MapToResponse).ToArray(),
            TotalRecords = totalRecords
        };
    }

    public async Task<CirculationPolicyResponseModel> GetByIdAsync(Guid applicationId, Guid id)
    {
        var policy = await FindAsync(applicationId, id);
        return MapToResponse(policy);
    }

    public async Task<CirculationPolicyResponseModel> CreateAsync(Guid applicationId, CirculationPolicyRequestModel model)
    {
        await ValidateAsync(applicationId, model);

        // Id and CreatedOnDate are set only here. Apply never touches them or ApplicationId, so an
        // update cannot move a policy to another application.
        var policy = new Entities.CirculationPolicy
        {
            Id = Guid.NewGuid(),
            ApplicationId = applicationId,
            CreatedOnDate = DateTime.UtcNow
        };

        Apply(policy, model);
        await repository.AddAsync(policy);
        await repository.SaveChangesAsync();

        return MapToResponse(policy);
    }

    public async Task<CirculationPolicyResponseModel> UpdateAsync(
        Guid applicationId,
        Guid id,
        CirculationPolicyRequestModel model)
    {
        // Validation runs before the lookup, so a bad model or a duplicate pair is reported even
        // for an id that does not exist. Passing id excludes this policy from the duplicate check.
        await ValidateAsync(applicationId, model, id);
        var policy = await FindAsync(applicationId, id);

        Apply(policy, model);
        policy.UpdatedOnDate = DateTime.UtcNow;

        // No Update call is needed because FindAsync returned an entity that the context already
        // tracks.
        await repository.SaveChangesAsync();
        return MapToResponse(policy);
    }

    public async Task DeleteAsync(Guid applicationId, Guid id)
    {
        var policy = await FindAsync(applicationId, id);
        repository.Delete(policy);
        await repository.SaveChangesAsync();
    }

    private async Task ValidateAsync(
        Guid applicationId,
        CirculationPolicyRequestModel model,
        Guid? excludedId = null)
    {
        // Required strings are checked first so that the Trim calls below and in Apply never run
        // on null.
        if (string.IsNullOrWhiteSpace(model.Code))
        {
            throw new ArgumentException("Circulation policy code is required.");
        }

        if (string.IsNullOrWhiteSpace(model.Name))
        {
            throw new ArgumentException("Circulation policy name is required.");
        }

        if (string.IsNullOrWhiteSpace(model.GroupTypeId))
        {
            throw new ArgumentException("Reader type is required.");
        }

        if (string.IsNullOrWhiteSpace(model.ArchiveTypeId))
        {
            throw new ArgumentException("Archive type is required.");
        }

        // The pair is trimmed the same way Apply stores it, so " A1 " and "A1" count as the same
        // pair. This database check runs before the numeric checks, so a duplicate is reported
        // ahead of any range error.
        if (await repository.PolicyExistsAsync(applicationId, model.GroupTypeId.Trim(), model.ArchiveTypeId.Trim(), excludedId))
        {
            throw new InvalidOperationException("A circulation policy already exists for this reader type and archive type.");
        }

        ValidateNonNegative(model.MaxBorrowDocument, nameof(model.MaxBorrowDocument));
        ValidateNonNegative(model.MaxReadDocument, nameof(model.MaxReadDocument));
        ValidateNonNegative(model.MaxLoanTerm, nameof(model.MaxLoanTerm));
        ValidateNonNegative(model.MaxRenewalCount, nameof(model.MaxRenewalCount));
        ValidateNonNegative(model.Fine, nameof(model.Fine));
        ValidateNonNegative(model.PenaltyTime, nameof(model.PenaltyTime));
        ValidateNonNegative(model.Grace, nameof(model.Grace));
        ValidateNonNegative(model.MaxFine, nameof(model.MaxFine));
        ValidateNonNegative(model.MaxLoanOrder, nameof(model.MaxLoanOrder));
        ValidateNonNegative(model.LoanOrderDay, nameof(model.LoanOrderDay));
        ValidateNonNegative(model.LoanOrderRecord, nameof(model.LoanOrderRecord));

        // Both bounds are inclusive: 0 and 100 pass, and 100.5 is rejected. Null does not match
        // the pattern, so it passes.
        if (model.DiscountRecord is < 0 or > 100)
        {
            throw new ArgumentException("DiscountRecord must be between 0 and 100.");
        }
    }

    /// <summary>
    /// int? arguments convert to decimal? implicitly. A null value does not compare as less than
    /// zero, so omitted limits are accepted.
    /// </summary>
    private static void ValidateNonNegative(decimal? value, string propertyName)
    {
        if (value < 0)
        {
            throw new ArgumentException($"{propertyName} must be greater than or equal to zero.");
        }
    }

    /// <summary>
    /// Copies every editable field. Optional strings stay null, but whitespace-only text becomes an
    /// empty string after Trim.
    /// </summary>
    private static void Apply(Entities.CirculationPolicy policy, CirculationPolicyRequestModel model)
    {
        policy.Code = model.Code.Trim();
        policy.Name = model.Name.Trim();
        policy.Description = model.Description?.Trim();
        policy.GroupTypeId = model.GroupTypeId.Trim();
        policy.ArchiveTypeId = model.ArchiveTypeId.Trim();
        policy.MaxBorrowDocument = model.MaxBorrowDocument;
        policy.MaxReadDocument = model.MaxReadDocument;
        policy.MaxLoanTerm = model.MaxLoanTerm;
        policy.MaxRenewalCount = model.MaxRenewalCount;
        policy.DayOff = model.DayOff;
        policy.Unit = model.Unit?.Trim();
        policy.Fine = model.Fine;
        policy.PenaltyTime = model.PenaltyTime;
        policy.PunishmentTime = model.PunishmentTime?.Trim();
        policy.Grace = model.Grace;
        policy.MaxFine = model.MaxFine;
        policy.MaxLoanOrder = model.MaxLoanOrder;
        policy.LoanOrderDay = model.LoanOrderDay;
        policy.LoanOrderRecord = model.LoanOrderRecord;
        policy.DiscountRecord = model.DiscountRecord;
        policy.LoanOrderOpac = model.LoanOrderOpac;
        policy.IsActive = model.IsActive;
    }

    /// <summary>
    /// Get, update and delete all use this method, so it sets the single not-found rule for them.
    /// </summary>
    private async Task<Entities.CirculationPolicy> FindAsync(Guid applicationId, Guid id)
        => await repository.GetByIdAsync(applicationId, id)
           ?? throw new KeyNotFoundException("Circulation policy was not found.");

    private static CirculationPolicyResponseModel MapToResponse(Entities.CirculationPolicy policy)
        => new()
        {
            Id = policy.Id,
            Code = policy.Code,
            Name = policy.Name,
            Description = policy.Description,
            GroupTypeId = policy.GroupTypeId,
            ArchiveTypeId = policy.ArchiveTypeId,
            MaxBorrowDocument = policy.MaxBorrowDocument,
            MaxReadDocument = policy.MaxReadDocument,
            MaxLoanTerm = policy.MaxLoanTerm,
            MaxRenewalCount = policy.MaxRenewalCount,
            DayOff = policy.DayOff,
            Unit = policy.Unit,
            Fine = policy.Fine,
            PenaltyTime = policy.PenaltyTime,
            PunishmentTime = policy.PunishmentTime,
            Grace = policy.Grace,
            MaxFine = policy.MaxFine,
            MaxLoanOrder = policy.MaxLoanOrder,
            LoanOrderDay = policy.LoanOrderDay,
            LoanOrderRecord = policy.LoanOrderRecord,
            DiscountRecord = policy.DiscountRecord,
            LoanOrderOpac = policy.LoanOrderOpac,
            IsActive = policy.IsActive,
            CreatedOnDate = policy.CreatedOnDate,
            UpdatedOnDate = policy.UpdatedOnDate
        };
}
