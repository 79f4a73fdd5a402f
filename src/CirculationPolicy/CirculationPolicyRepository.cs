/*
 * Queries circulation policies of one application and stages changes to them. It offers paged,
 * filtered listing, lookup by id, and a check that keeps one policy per reader type and archive
 * type pair. Add and Delete only mark changes on the context, and SaveChangesAsync writes them.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CirculationPolicy;

public sealed class CirculationPolicyRepository(SLibraryDbContext dbContext) : ICirculationPolicyRepository
{
    public async Task<(IReadOnlyCollection<Entities.CirculationPolicy> Items, int TotalCount)> ListAsync(
        Guid applicationId,
        int page,
        int size,
        string? searchKeyword,
        bool? isActive,
        string? groupTypeId)
    {
        var query = dbContext.CirculationPolicies
            .AsNoTracking()
            .Where(policy => policy.ApplicationId == applicationId);

        if (isActive.HasValue)
        {
            query = query.Where(policy => policy.IsActive == isActive.Value);
        }

        if (!string.IsNullOrWhiteSpace(searchKeyword))
        {
            var keyword = searchKeyword.Trim();
            query = query.Where(policy =>
                policy.Code.Contains(keyword) ||
                policy.Name.Contains(keyword) ||
                policy.GroupTypeId.Contains(keyword) ||
                policy.ArchiveTypeId.Contains(keyword));
        }

        if (!string.IsNullOrWhiteSpace(groupTypeId))
        {
            var normalizedGroupTypeId = groupTypeId.Trim();
            query = query.Where(policy => policy.GroupTypeId == normalizedGroupTypeId);
        }

        // The count is taken after all filters but before paging, so TotalCount is the number of
        // matches across every page.
        var totalRecords = await query.CountAsync();
        // Ordering by Code keeps pages stable. Page is 1-based: page 3 with size 20 skips 40 rows
        // and takes the next 20. Page must be at least 1, and the service clamps it.
        var policies = await query
            .OrderBy(policy => policy.Code)
            .Skip((page - 1) * size)
            .Take(size)
            .ToListAsync();

        return (policies, totalRecords);
    }

    /// <summary>
    /// This is a tracked query, so changes the service makes to the returned entity are written by
    /// SaveChangesAsync.
    /// </summary>
    public Task<Entities.CirculationPolicy?> GetByIdAsync(Guid applicationId, Guid id)
        => dbContext.CirculationPolicies
            .FirstOrDefaultAsync(policy => policy.ApplicationId == applicationId && policy.Id == id);

    /// <summary>
    /// excludedId lets an update ignore the policy being edited, so a policy that keeps its own
    /// pair is not counted as a conflict.
    /// </summary>
    public Task<bool> PolicyExistsAsync(
        Guid applicationId,
        string groupTypeId,
        string archiveTypeId,
        Guid? excludedId = null)
        => dbContext.CirculationPolicies.AnyAsync(policy =>
            policy.ApplicationId == applicationId &&
            policy.GroupTypeId == groupTypeId &&
            policy.ArchiveTypeId == archiveTypeId &&
            (!excludedId.HasValue || policy.Id != excludedId.Value));

    public async Task AddAsync(Entities.CirculationPolicy entity)
    {
        await dbContext.CirculationPolicies.AddAsync(entity);
    }

    public void Delete(Entities.CirculationPolicy entity)
    {
        dbContext.CirculationPolicies.Remove(entity);
    }

    public Task SaveChangesAsync()
        => dbContext.SaveChangesAsync();
}
