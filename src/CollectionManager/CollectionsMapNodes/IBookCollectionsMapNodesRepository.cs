/*
 * Storage contract for the links between collections and nodes. Each query takes an application id
 * plus a collection or node id. Adds and removals are staged by AddRange and RemoveRange and then
 * persisted by SaveChangesAsync.
 */
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes;

public interface IBookCollectionsMapNodesRepository
{
    Task<string> GetCollectionCodeAsync(Guid applicationId, Guid collectionId);
    Task<IEnumerable<Guid>> GetExistingNodeIdsAsync(Guid applicationId, Guid collectionId, IEnumerable<Guid> nodeIds);
    Task<IEnumerable<Guid>> GetNodeIdsAsync(Guid applicationId, Guid collectionId);
    Task<int> GetNextSortOrderAsync(Guid applicationId, Guid collectionId);
    /// <summary>
    /// Batch form of GetNextSortOrderAsync, returning one value per collection id.
    /// </summary>
    Task<IReadOnlyDictionary<Guid, int>> GetNextSortOrdersAsync(Guid applicationId, IReadOnlyCollection<Guid> collectionIds);
    Task<IEnumerable<CollectionsMapNodesEntity>> FindForUpdateAsync(Guid applicationId, Guid collectionId, IEnumerable<Guid> nodeIds);
    /// <summary>
    /// Returns one page of links together with the total count.
    /// </summary>
    Task<(IEnumerable<CollectionsMapNodesEntity> Items, int TotalCount)> FilterAsync(Guid applicationId, Guid collectionId, int currentPage, int pageSize);
    Task<IReadOnlyCollection<CollectionsMapNodesEntity>> FindByNodeIdForUpdateAsync(Guid applicationId, Guid nodeId);
    /// <summary>
    /// Does not save; call SaveChangesAsync afterwards.
    /// </summary>
    void AddRange(IEnumerable<CollectionsMapNodesEntity> entities);
    void RemoveRange(IEnumerable<CollectionsMapNodesEntity> entities);
    Task SaveChangesAsync();
}
