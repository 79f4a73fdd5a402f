/*
 * Declares reader card group operations: list, a nullable lookup by id, create, update, delete by
 * ids, and adding or removing members through one request model. Create, update and both
 * membership changes return the group's detail model, while delete returns nothing.
 */
using GALREVAN.SLibrary.Business.UserCardGroup.Models;

namespace GALREVAN.SLibrary.Business.UserCardGroup;

public interface IUserCardGroupService
{
    Task<UserCardGroupListResponseModel> ListAsync(Guid applicationId, UserCardGroupQueryModel query);
    Task<UserCardGroupDetailResponseModel?> GetByIdAsync(Guid applicationId, Guid id);
    Task<UserCardGroupDetailResponseModel> CreateAsync(Guid applicationId, UserCardGroupRequestModel model);
    Task<UserCardGroupDetailResponseModel> UpdateAsync(Guid applicationId, Guid id, UserCardGroupRequestModel model);
    Task DeleteAsync(Guid applicationId, IReadOnlyCollection<Guid> ids);
    Task<UserCardGroupDetailResponseModel> AddMembersAsync(Guid applicationId, Guid id, UserCardGroupMembersRequestModel model);
    Task<UserCardGroupDetailResponseModel> RemoveMembersAsync(Guid applicationId, Guid id, UserCardGroupMembersRequestModel model);
}
