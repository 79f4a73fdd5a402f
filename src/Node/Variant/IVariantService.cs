/*
 * Declares variant queries and changes, each scoped by application id. Two request models with the
 * same name are in use. Models.VariantRequestModel feeds CreateAsync and
 * CreateForSerialIssuesAsync, which return VariantResponseModel. The SaveAsync overloads take
 * GALREVAN.SLibrary.Models.VariantRequestModel and return NodeFullResponseModel, as do
 * PatchUpdateInfoAsync and DeleteLegacyAsync.
 */
using GALREVAN.SLibrary.Business.Node.Variant.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Models;
using GALREVAN.FileManagementService.Models;

namespace GALREVAN.SLibrary.Business.Node.Variant
{
    public interface IVariantService
    {
        Task<Pagination<VariantResponseModel>> FilterAsync(Guid applicationId, VariantQueryModel queryModel);

        /// <summary>
        /// Adds the allowNodeStoreFallback flag, which the two-argument FilterAsync above does not
        /// take.
        /// </summary>
        Task<Pagination<VariantResponseModel>> FilterAsync(
            Guid applicationId,
            VariantQueryModel queryModel,
            bool allowNodeStoreFallback);

        Task<VariantResponseModel?> GetByIdAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Looks up a variant by string code and, like GetByIdAsync, may return null.
        /// </summary>
        Task<VariantResponseModel?> FindByCodeAsync(Guid applicationId, string code);
        Task<IEnumerable<VariantResponseModel>> CreateAsync(Guid applicationId, Models.VariantRequestModel model, RequestUser actor);
        Task<IEnumerable<VariantResponseModel>> CreateForSerialIssuesAsync(
            Guid applicationId,
            Models.VariantRequestModel model,
            RequestUser actor);
        Task<IEnumerable<VariantResponseModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor);

        // Legacy compatibility shims. Prefer CreateAsync/DeleteAsync for new code.
        Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, GALREVAN.SLibrary.Models.VariantRequestModel model, RequestUser actor);
        /// <summary>
        /// Takes a list of serial issue ids alongside the request model, unlike the overload above.
        /// </summary>
        Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, GALREVAN.SLibrary.Models.VariantRequestModel model, IEnumerable<Guid> serialIssueIds, RequestUser actor);
        /// <summary>
        /// Targets one variant by id and takes a SerialIssueRequestModel, yet returns a collection.
        /// </summary>
        Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, Guid variantId, SerialIssueRequestModel model, RequestUser actor);
        /// <summary>
        /// Takes the same ids input as DeleteAsync but returns NodeFullResponseModel items instead
        /// of VariantResponseModel items.
        /// </summary>
        Task<IEnumerable<NodeFullResponseModel>> DeleteLegacyAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor);
    }
}
