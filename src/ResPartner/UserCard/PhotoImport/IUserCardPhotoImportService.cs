/*
 * Declares the photo import workflow for reader cards, keyed by an application id and a batch id
 * that the caller supplies. It covers creating a batch from a zip file path, validating,
 * processing, cancelling, reading the batch or its details, and exporting a result report as a
 * byte array. Only create and process take the acting user.
 */
using GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport.Models;
using GALREVAN.Framework.Business;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport;

public interface IUserCardPhotoImportService
{
    Task<UserCardPhotoImportBatchResponse> CreateAsync(
        Guid applicationId,
        Guid batchId,
        string fileName,
        string zipFilePath,
        RequestUser actor);

    Task<UserCardPhotoImportValidationResponse> ValidateAsync(Guid applicationId, Guid batchId);

    Task ProcessAsync(Guid applicationId, Guid batchId, RequestUser actor);

    Task CancelAsync(Guid applicationId, Guid batchId);

    Task<UserCardPhotoImportBatchResponse> GetAsync(Guid applicationId, Guid batchId);

    Task<IReadOnlyList<UserCardPhotoImportDetailResponse>> GetDetailsAsync(Guid applicationId, Guid batchId);

    Task<byte[]> ExportResultReportAsync(Guid applicationId, Guid batchId);
}
