/*
 * Collection service contract. Writes take the acting RequestUser; reads take only the application
 * id.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;

namespace GALREVAN.SLibrary.Business.CollectionManager.Collections;

public interface IBookCollectionsService
{
    Task<IReadOnlyCollection<CollectionResponseModel>> GetAllAsync(Guid applicationId);
    Task<Pagination<CollectionResponseModel>> FilterAsync(Guid applicationId, CollectionQueryModel queryModel);
    Task<CollectionResponseModel> GetByIdAsync(Guid applicationId, Guid id);
    /// <summary>
    /// Create and update use separate request models, and update also takes the target id.
    /// </summary>
    Task<CollectionResponseModel> CreateAsync(Guid applicationId, CollectionCreateRequestModel request, RequestUser actor);
    Task<CollectionResponseModel> UpdateAsync(Guid applicationId, Guid id, CollectionUpdateRequestModel request, RequestUser actor);
    Task DeleteAsync(Guid applicationId, Guid id, RequestUser actor);
}
