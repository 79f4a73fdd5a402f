/*
 * Stores and reads reader photo-import batches and their detail rows through an EF Core context,
 * and each read filters by application id together with batch id. The add and remove methods only
 * stage changes in the context's change tracker. Nothing reaches the database until
 * SaveChangesAsync runs, so callers must call it after staging. Read methods can skip tracking
 * when the results are only read.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport;

public sealed class UserCardPhotoImportRepository : IUserCardPhotoImportRepository
{
    private readonly SLibraryDbContext _dbContext;

    public UserCardPhotoImportRepository(SLibraryDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task AddBatchAsync(ReaderPhotoImportBatch batch)
    {
        await _dbContext.ReaderPhotoImportBatches.AddAsync(batch);
    }

    public async Task<ReaderPhotoImportBatch?> GetBatchAsync(
        Guid applicationId,
        Guid batchId,
        bool asNoTracking = false)
    {
        IQueryable<ReaderPhotoImportBatch> query =
            _dbContext.ReaderPhotoImportBatches.Where(x =>
                x.ApplicationId == applicationId &&
                x.Id == batchId);

        // When asNoTracking is false the returned batch is tracked, so edits made to it are
        // written by a later SaveChangesAsync.
        return asNoTracking
            ? await query.AsNoTracking().FirstOrDefaultAsync()
            : await query.FirstOrDefaultAsync();
    }

    public Task<bool> BatchExistsAsync(Guid applicationId, Guid batchId)
    {
        return _dbContext.ReaderPhotoImportBatches.AsNoTracking().AnyAsync(x =>
            x.ApplicationId == applicationId &&
            x.Id == batchId);
    }

    public async Task<List<ReaderPhotoImportDetail>> GetDetailsAsync(
        Guid applicationId,
        Guid batchId,
        bool asNoTracking = false)
    {
        // Details are returned in ascending CreatedDate order, oldest first.
        IQueryable<ReaderPhotoImportDetail> query = _dbContext.ReaderPhotoImportDetails
            .Where(x =>
                x.ApplicationId == applicationId &&
                x.BatchId == batchId)
            .OrderBy(x => x.CreatedDate);

        return asNoTracking
            ? await query.AsNoTracking().ToListAsync()
            : await query.ToListAsync();
    }

    public async Task AddDetailsAsync(IEnumerable<ReaderPhotoImportDetail> details)
    {
        // Materializing the input once lets the count check and AddRangeAsync use the same items
        // without enumerating a lazy sequence twice. An empty input returns without touching the
        // context.
        var list = details.ToList();
        if (list.Count == 0)
        {
            return;
        }

        await _dbContext.ReaderPhotoImportDetails.AddRangeAsync(list);
    }

    public void RemoveDetails(IEnumerable<ReaderPhotoImportDetail> details)
    {
        var list = details.ToList();
        if (list.Count == 0)
        {
            return;
        }

        _dbContext.ReaderPhotoImportDetails.RemoveRange(list);
    }

    public Task SaveChangesAsync()
    {
        // Commits in one call every pending add, removal and tracked edit staged through this
        // context.
        return _dbContext.SaveChangesAsync();
    }
}
