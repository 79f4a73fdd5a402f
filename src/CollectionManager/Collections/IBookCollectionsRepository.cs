/*
 * Collection entity storage, scoped by application id, with unpaged, paged, single and batch
 * reads.
 */
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CollectionManager.Collections;

public interface IBookCollectionsRepository
{
    Task<IEnumerable<CollectionEntity>> ListAllAsync(Guid applicationId);
    Task<GALREVAN.Framework.Common.Pagination<CollectionEntity>> FilterAsync(Guid applicationId, Model.CollectionQueryModel queryModel);
    Task<CollectionEntity> FindAsync(Guid applicationId, Guid id);
    /// <summary>
    /// Takes a read-only id collection and returns a read-only result.
    /// </summary>
    Task<IReadOnlyCollection<CollectionEntity>> FindByIdsAsync(Guid applicationId, IReadOnlyCollection<Guid> ids);
    Task<CollectionEntity> SaveAsync(CollectionEntity entity);
}
