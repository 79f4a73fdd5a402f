/*
 * Writes and reads monthly library statistics through SLibraryDbContext, keyed by application,
 * year and month.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Model;

namespace GALREVAN.SLibrary.Business
{
    /// <summary>
    /// One row per application, month and year: saving a month again replaces its figures.
    /// </summary>
    public sealed class ETLLibraryStatisticcRepository : IETLLibraryStatisticcRepository
    {
        private readonly SLibraryDbContext _dbContext;

        public ETLLibraryStatisticcRepository(SLibraryDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<List<ETLLibraryStatisticc>> SaveAsync(Guid applicationId, List<ETLLibraryStatisticc> listStatisticLibrary)
        {
            foreach (var statistic in listStatisticLibrary)
            {
                // The given application overrides whatever the item carried.
                statistic.ApplicationId = applicationId;
                // Two items for the same month in one list both miss this lookup, because the
                // first is only added, not yet saved, so both are inserted.
                var stored = await _dbContext.ETLLibraryStatisticc
                    .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Year == statistic.Year && x.Month == statistic.Month);
                if (stored == null)
                {
                    if (statistic.Id == Guid.Empty) statistic.Id = Guid.NewGuid();
                    _dbContext.ETLLibraryStatisticc.Add(statistic);
                }
                else
                {
                    // Keeps the stored key, since SetValues would otherwise copy the item's Id
                    // onto the tracked row's key.
                    statistic.Id = stored.Id;
                    _dbContext.Entry(stored).CurrentValues.SetValues(statistic);
                }
            }

            // All inserts and updates go out in one SaveChangesAsync.
            await _dbContext.SaveChangesAsync();
            // The same list comes back, with Id and ApplicationId filled in.
            return listStatisticLibrary;
        }

        /// <summary>
        /// Month 0 gives every stored month of the year, in month order; otherwise the one month.
        /// </summary>
        public async Task<IEnumerable<ETLLibraryStatisticc>> GetAsync(Guid applicationId, ETLLibraryStatisticcQueryModel model)
        {
            // Read-only query, so the rows are not tracked.
            var query = _dbContext.ETLLibraryStatisticc
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.Year == model.Year);
            if (model.Month != 0)
            {
                query = query.Where(x => x.Month == model.Month);
            }

            return await query.OrderBy(x => x.Month).ToListAsync();
        }
    }
}
