/*
 * Circulation policy storage contract, keyed by application id.
 */
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CirculationPolicy;

public interface ICirculationPolicyRepository
{
    /// <summary>
    /// Returns one page of items and the total count across all pages; isActive null means no
    /// activity filter.
    /// </summary>
    Task<(IReadOnlyCollection<Entities.CirculationPolicy> Items, int TotalCount)> ListAsync(Guid applicationId, int page, int size, string searchKeyword, bool? isActive, string groupTypeId);
    Task<Entities.CirculationPolicy> GetByIdAsync(Guid applicationId, Guid id);
    /// <summary>
    /// Checks a group-type and archive-type pair; the optional excludedId defaults to null.
    /// </summary>
    Task<bool> PolicyExistsAsync(Guid applicationId, string groupTypeId, string archiveTypeId, Guid? excludedId = null);
    Task AddAsync(Entities.CirculationPolicy entity);
    void Delete(Entities.CirculationPolicy entity);
    Task SaveChangesAsync();
}
