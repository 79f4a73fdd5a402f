/*
 * Declares filtering, single lookup, saving and bulk deletion of records exposed as
 * FilenetRecordResponseModel, all per application.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.FileManagementService.Entities;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord
{
    public interface IFilenetRecordService
    {
        Task<Pagination<FilenetRecordResponseModel>> FilterAsync(Guid applicationId, FilenetRecordQueryModel queryModel);

        Task<FilenetRecordResponseModel?> GetByIdAsync(Guid applicationId, Guid id);

        Task<FilenetRecordResponseModel> SaveAsync(
            Guid applicationId,
            FilenetRecordRequestModel model,
            RequestUser actor);

        /// <summary>
        /// Second SaveAsync overload that accepts a NodeEntity instead of a request model; both
        /// overloads return the response model.
        /// </summary>
        Task<FilenetRecordResponseModel> SaveAsync(
            Guid applicationId,
            NodeEntity nodeEntity,
            RequestUser actor);

        /// <summary>
        /// Takes many ids at once and returns a collection of response models rather than a count.
        /// </summary>
        Task<IEnumerable<FilenetRecordResponseModel>> DeleteAsync(
            Guid applicationId,
            IEnumerable<Guid> ids,
            RequestUser actor);
    }
}
