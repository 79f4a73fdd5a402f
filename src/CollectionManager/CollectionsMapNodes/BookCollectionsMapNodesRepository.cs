/*
 * Reads and stages changes to the rows that link nodes to collections through an EF Core context,
 * and every query filters by application ID. Pure reads use AsNoTracking, while the two FindFor
 * methods return tracked entities, so edits to them are written only when SaveChangesAsync runs.
 * AddRange and RemoveRange also only stage changes until that call. New links are placed after a
 * collection's current highest sort order, which GetNextSortOrderAsync and GetNextSortOrdersAsync
 * compute.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes;

public sealed class BookCollectionsMapNodesRepository : IBookCollectionsMapNodesRepository
{
    private readonly SLibraryDbContext _dbContext;

    public BookCollectionsMapNodesRepository(SLibraryDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// FirstOrDefaultAsync yields null when the collection does not exist, belongs to another
    /// application, or is soft-deleted.
    /// </summary>
    public Task<string> GetCollectionCodeAsync(Guid applicationId, Guid collectionId)
    {
        return _dbContext.Collections.AsNoTracking()
            .Where(entity => entity.ApplicationId == applicationId && entity.Id == collectionId && !entity.IsDeleted)
            .Select(entity => entity.Code)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// Returns only those of the given IDs that are already linked to this collection, in no set
    /// order; an empty nodeIds gives an empty result.
    /// </summary>
    public async Task<IEnumerable<Guid>> GetExistingNodeIdsAsync(Guid applicationId, Guid collectionId, IEnumerable<Guid> nodeIds)
    {
        return await _dbContext.CollectionsMapNodes.AsNoTracking()
            .Where(entity => entity.ApplicationId == applicationId && entity.CollectionId == collectionId && nodeIds.Contains(entity.NodeId))
            .Select(entity => entity.NodeId)
            .ToListAsync();
    }

    public async Task<IEnumerable<Guid>> GetNodeIdsAsync(Guid applicationId, Guid collectionId)
    {
        return await _dbContext.CollectionsMapNodes.AsNoTracking()
            .Where(entity => entity.ApplicationId == applicationId && entity.CollectionId == collectionId)
            .OrderBy(entity => entity.SortOrder)
            .Select(entity => entity.NodeId)
            .ToListAsync();
    }

    /// <summary>
    /// Casting to int? makes MaxAsync return null rather than throw when the collection has no
    /// rows, so the first node gets 0; a maximum of 4 gives 5.
    /// </summary>
    public async Task<int> GetNextSortOrderAsync(Guid applicationId, Guid collectionId)
    {
        var maximumSortOrder = await _dbContext.CollectionsMapNodes
            .Where(entity => entity.ApplicationId == applicationId && entity.CollectionId == collectionId)
            .MaxAsync(entity => (int?)entity.SortOrder);

        return (maximumSortOrder ?? -1) + 1;
    }

    public async Task<IReadOnlyDictionary<Guid, int>> GetNextSortOrdersAsync(Guid applicationId, IReadOnlyCollection<Guid> collectionIds)
    {
        ArgumentNullException.ThrowIfNull(collectionIds);

        if (collectionIds.Count == 0)
        {
            return new Dictionary<Guid, int>();
        }

        // Duplicates are removed so the ToDictionary call below cannot fail on a repeated key.
        var distinctIds = collectionIds.Distinct().ToArray();
        var currentMaximums = await _dbContext.CollectionsMapNodes.AsNoTracking()
            .Where(entity => entity.ApplicationId == applicationId && distinctIds.Contains(entity.CollectionId))
            .GroupBy(entity => entity.CollectionId)
            .Select(group => new
            {
                CollectionId = group.Key,
                MaximumSortOrder = group.Max(entity => entity.SortOrder)
            })
            .ToDictionaryAsync(item => item.CollectionId, item => item.MaximumSortOrder);

        // Collections with no rows start at 0. For example, A with maximum 2 and B with no rows
        // give A→3 and B→0. Each collection gets one value, which is not advanced when several
        // nodes are added.
        return distinctIds.ToDictionary(
            collectionId => collectionId,
            collectionId => currentMaximums.TryGetValue(collectionId, out var maximum) ? maximum + 1 : 0);
    }

    /// <summary>
    /// Tracked query: changes to the returned entities are saved by SaveChangesAsync.
    /// </summary>
    public async Task<IEnumerable<CollectionsMapNodesEntity>> FindForUpdateAsync(Guid applicationId, Guid collectionId, IEnumerable<Guid> nodeIds)
    {
        return await _dbContext.CollectionsMapNodes
            .Where(entity => entity.ApplicationId == applicationId && entity.CollectionId == collectionId
                && nodeIds.Contains(entity.NodeId))
            .ToListAsync();
    }

    /// <summary>
    /// currentPage is 1-based, so page 3 with size 20 skips 40 rows. TotalCount counts the whole
    /// filtered set, not just the page.
    /// </summary>
    public async Task<(IEnumerable<CollectionsMapNodesEntity> Items, int TotalCount)> FilterAsync(Guid applicationId, Guid collectionId, int currentPage, int pageSize)
    {
        var query = _dbContext.CollectionsMapNodes.AsNoTracking()
            .Where(entity => entity.ApplicationId == applicationId && entity.CollectionId == collectionId);
        var totalRecords = await query.CountAsync();
        var result = await query
            .OrderBy(entity => entity.SortOrder)
            .ThenBy(entity => entity.CreatedOnDate)
            .Skip((currentPage - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync();

        return (result, totalRecords);
    }

    public void AddRange(IEnumerable<CollectionsMapNodesEntity> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);
        _dbContext.CollectionsMapNodes.AddRange(entities);
    }

    public void RemoveRange(IEnumerable<CollectionsMapNodesEntity> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);
        _dbContext.CollectionsMapNodes.RemoveRange(entities);
    }

    public Task SaveChangesAsync()
    {
        return _dbContext.SaveChangesAsync();
    }

    /// <summary>
    /// Returns tracked links for one node across all of the application's collections. Empty GUIDs
    /// are rejected before any query runs.
    /// </summary>
    public async Task<IReadOnlyCollection<CollectionsMapNodesEntity>> FindByNodeIdForUpdateAsync(Guid applicationId, Guid nodeId)
    {
        if (applicationId == Guid.Empty)
        {
            throw new ArgumentException("Application ID is required.", nameof(applicationId));
        }

        if (nodeId == Guid.Empty)
        {
            throw new ArgumentException("Node IDs cannot be empty.", nameof(nodeId));
        }

        return await _dbContext.CollectionsMapNodes
            .Where(entity => entity.ApplicationId == applicationId && entity.NodeId == nodeId)
            .ToListAsync();
    }
}
