/*
 * Stores and reads password history rows for one user within one application, using the EF Core
 * context. The list read, the single read and the delete all sort the same way: newest
 * CreatedOnDate first, with a descending Id to break ties. Because of this, the latest N rows and
 * the rows left after skipping N never overlap. Each write calls SaveChangesAsync at once, so
 * every add or trim commits by itself.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserPasswordHistories;

public class UserPasswordHistoryRepository : IUserPasswordHistoryRepository
{
    private readonly SLibraryDbContext _dbContext;

    public UserPasswordHistoryRepository(SLibraryDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task AddAsync(UserPasswordHistory history, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(history);

        // The row is saved in the same call, so a caller never needs its own SaveChangesAsync.
        await _dbContext.UserPasswordHistories.AddAsync(history, cancellationToken);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteOlderThanLatestAsync(
        Guid applicationId,
        Guid userId,
        int keepCount,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(keepCount);

        // The query is left tracked so RemoveRange can delete the loaded entities. With 7 rows and
        // keepCount 5, the two oldest are removed; keepCount 0 removes every row for the user.
        var staleHistories = await _dbContext.UserPasswordHistories
            .Where(x => x.ApplicationId == applicationId && x.UserId == userId)
            .OrderByDescending(x => x.CreatedOnDate)
            .ThenByDescending(x => x.Id)
            .Skip(keepCount)
            .ToListAsync(cancellationToken);

        // When nothing is past the kept window, this skips an empty save round trip.
        if (staleHistories.Count == 0)
        {
            return;
        }

        _dbContext.UserPasswordHistories.RemoveRange(staleHistories);
        await _dbContext.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<UserPasswordHistory>> GetLatestAsync(
        Guid applicationId,
        Guid userId,
        int count,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(count);

        // A count of 0 returns an empty array without querying the database.
        if (count == 0)
        {
            return Array.Empty<UserPasswordHistory>();
        }

        // AsNoTracking keeps these read-only results out of the context's change tracker.
        return await _dbContext.UserPasswordHistories
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId && x.UserId == userId)
            .OrderByDescending(x => x.CreatedOnDate)
            .ThenByDescending(x => x.Id)
            .Take(count)
            .ToListAsync(cancellationToken);
    }

    public async Task<UserPasswordHistory?> GetLatestAsync(
        Guid applicationId,
        Guid userId,
        CancellationToken cancellationToken = default)
    {
        // Returns null when the user has no history in this application.
        return await _dbContext.UserPasswordHistories
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId && x.UserId == userId)
            .OrderByDescending(x => x.CreatedOnDate)
            .ThenByDescending(x => x.Id)
            .FirstOrDefaultAsync(cancellationToken);
    }
}
