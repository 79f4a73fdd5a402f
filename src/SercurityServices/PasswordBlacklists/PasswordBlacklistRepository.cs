/*
 * Answers whether a password fingerprint is on the active exact-match blacklist for an
 * application, reading through the EF Core context without tracking rows.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.DB;

namespace GALREVAN.SLibrary.Business.SercurityServices.PasswordBlacklists
{
    public class PasswordBlacklistRepository : IPasswordBlacklistRepository
    {
        private readonly SLibraryDbContext _dbContext;

        public PasswordBlacklistRepository(SLibraryDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<bool> ExistsExactAsync(
            Guid applicationId,
            string passwordFingerprint,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(passwordFingerprint);

            // Entries with no ApplicationId apply to every application. Inactive entries and any
            // MatchType other than "Exact" are ignored, and fingerprints must match exactly.
            return await _dbContext
                .PasswordBlacklists
                .AsNoTracking()
                .AnyAsync(
                    x =>
                        x.IsActive
                        && x.MatchType == "Exact"
                        && (
                            !x.ApplicationId.HasValue
                            || x.ApplicationId == applicationId
                        )
                        && x.PasswordFingerprint == passwordFingerprint,
                    cancellationToken
                );
        }
    }
}
