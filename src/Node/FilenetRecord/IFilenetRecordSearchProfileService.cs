/*
 * Declares listing, saving and deleting search profiles per application, with each profile
 * addressed by a string code rather than a Guid. SaveAsync takes the code and the request model
 * separately.
 */
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord
{
    public interface IFilenetRecordSearchProfileService
    {
        Task<IReadOnlyCollection<FilenetRecordSearchProfileResponseModel>> ListAsync(Guid applicationId);

        Task<FilenetRecordSearchProfileResponseModel> SaveAsync(
            Guid applicationId,
            string profileCode,
            FilenetRecordSearchProfileRequestModel model);

        Task DeleteAsync(Guid applicationId, string profileCode);
    }
}
