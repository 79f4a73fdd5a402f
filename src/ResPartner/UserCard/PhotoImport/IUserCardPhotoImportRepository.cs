/*
 * Declares data access for photo import batches and their detail rows. Reads are keyed by
 * application id and batch id, and asNoTracking defaults to false. Adds are asynchronous while
 * RemoveDetails is synchronous, and SaveChangesAsync is a separate call that takes no arguments.
 */
using GALREVAN.SLibrary.Entities;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport;

public interface IUserCardPhotoImportRepository
{
    Task AddBatchAsync(ReaderPhotoImportBatch batch);
    Task<ReaderPhotoImportBatch?> GetBatchAsync(Guid applicationId, Guid batchId, bool asNoTracking = false);
    Task<bool> BatchExistsAsync(Guid applicationId, Guid batchId);
    Task<List<ReaderPhotoImportDetail>> GetDetailsAsync(Guid applicationId, Guid batchId, bool asNoTracking = false);
    Task AddDetailsAsync(IEnumerable<ReaderPhotoImportDetail> details);
    void RemoveDetails(IEnumerable<ReaderPhotoImportDetail> details);
    Task SaveChangesAsync();
}
