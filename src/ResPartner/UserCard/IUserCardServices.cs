/*
 * Declares reader card operations: paged filtering, a lookup by id that may return null, save,
 * delete by ids, and batch debt payment. Save, delete and batch payment take a RequestUser actor
 * and return response models.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard;

public interface IUserCardServices
{
    Task<Pagination<UserCardResponseModel>> FilterAsync(Guid appId, UserCardQueryModel queryModel);
    Task<UserCardResponseModel?> GetByIdAsync(Guid appId, Guid id);
    Task<UserCardResponseModel> SaveAsync(Guid appId, UserCardRequestModel model, RequestUser actor);
    Task<IEnumerable<UserCardResponseModel>> DeleteAsync(Guid appId, IEnumerable<Guid> ids, RequestUser actor);
    Task<IEnumerable<UserCardResponseModel>> BatchPayDebtAsync(Guid appId, UserCardBatchPaymentRequestModel model, RequestUser actor);
}
