/*
 * Declares storage for reader card groups: listing, a nullable lookup by id, a lookup by ids, a
 * code existence check that can exclude one id, add, delete, member removal by card ids, and
 * SaveChangesAsync. Delete and RemoveMembers are synchronous.
 */
using GALREVAN.SLibrary.Business.UserCardGroup.Models;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.UserCardGroup;

public interface IUserCardGroupRepository
{
    Task<UserCardGroupListResponseModel> ListAsync(Guid applicationId, UserCardGroupQueryModel query);
    /// <summary>
    /// The entity type is fully qualified because UserCardGroup here resolves to this namespace.
    /// </summary>
    Task<GALREVAN.SLibrary.Entities.UserCardGroup?> GetByIdAsync(Guid applicationId, Guid id);
    Task<IReadOnlyCollection<GALREVAN.SLibrary.Entities.UserCardGroup>> ListByIdsAsync(Guid applicationId, IReadOnlyCollection<Guid> ids);
    Task<bool> CodeExistsAsync(Guid applicationId, string code, Guid? excludedId = null);
    Task AddAsync(GALREVAN.SLibrary.Entities.UserCardGroup entity);
    void Delete(GALREVAN.SLibrary.Entities.UserCardGroup entity);
    void RemoveMembers(GALREVAN.SLibrary.Entities.UserCardGroup entity, IReadOnlyCollection<Guid> userCardIds);
    Task SaveChangesAsync();
}
