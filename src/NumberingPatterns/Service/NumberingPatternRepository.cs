/*
 * Reads and writes NumberingPattern rows through SLibraryDbContext and scopes every query to one
 * application id. The read methods use AsNoTracking, so they return detached copies.
 * FindForUpdateAsync returns a tracked entity, and edits to it, like Add and Remove calls, reach
 * the database only when SaveChangesAsync runs. The listing methods sort by Order and then by
 * Label, so results keep a stable order.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Service;
    public sealed class NumberingPatternRepository : INumberingPatternRepository
    {
        private readonly SLibraryDbContext _dbContext;

        /// <summary>
        /// Paging bounds used by FilterAsync: a missing page size falls back to 20, and any
        /// requested size is held between 1 and 200.
        /// </summary>
        private const int DefaultPageSize = 20;
        private const int MaxPageSize = 200;

        public NumberingPatternRepository(SLibraryDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public async Task<IEnumerable<NumberingPattern>> GetAllAsync(
            Guid applicationId,
            CancellationToken cancellationToken = default)
        {
            return await _dbContext.NumberingPatterns
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId)
                .OrderBy(x => x.Order)
                .ThenBy(x => x.Label)
                .ToListAsync(cancellationToken);
        }

        public async Task<Pagination<NumberingPattern>> FilterAsync(
            Guid applicationId,
            NumberingPatternQueryModel queryModel,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(queryModel);

            // Out-of-range paging input is normalized, not rejected: CurrentPage null, 0 or -3
            // becomes 1, and PageSize null becomes 20, 0 becomes 1 and 500 becomes 200.
            int currentPage = Math.Max(queryModel.CurrentPage ?? 1, 1);
            int pageSize = Math.Clamp(queryModel.PageSize ?? DefaultPageSize, 1, MaxPageSize);

            IQueryable<NumberingPattern> query = _dbContext.NumberingPatterns
                .AsNoTracking()
                .Where(x => x.ApplicationId == applicationId);

            // A null, empty or whitespace label applies no filter. Otherwise only rows whose Label
            // contains the given text as a substring are kept, and the database provider decides
            // the matching rules such as case.
            if (!string.IsNullOrWhiteSpace(queryModel.Label))
            {
                query = query.Where(x => x.Label.Contains(queryModel.Label));
            }

            return await query
                .OrderBy(x => x.Order)
                .ThenBy(x => x.Label)
                .GetPagedAsync(currentPage, pageSize);
        }

        public Task<NumberingPattern?> FindAsync(
            Guid applicationId,
            Guid id,
            CancellationToken cancellationToken = default)
        {
            return _dbContext.NumberingPatterns
                .AsNoTracking()
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id, cancellationToken);
        }

        /// <summary>
        /// Unlike FindAsync, this query is tracked, so a caller can edit or remove the returned
        /// entity and persist the change with SaveChangesAsync.
        /// </summary>
        public Task<NumberingPattern?> FindForUpdateAsync(
            Guid applicationId,
            Guid id,
            CancellationToken cancellationToken = default)
        {
            return _dbContext.NumberingPatterns
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id, cancellationToken);
        }

        public Task<bool> LabelExistsAsync(
            Guid applicationId,
            string label,
            Guid? excludedId = null,
            CancellationToken cancellationToken = default)
        {
            // The label must match exactly. When excludedId is set, the row with that id is
            // ignored, so an update can keep its own label without being reported as a duplicate.
            return _dbContext.NumberingPatterns.AnyAsync(x =>
                x.ApplicationId == applicationId &&
                x.Label == label &&
                (!excludedId.HasValue || x.Id != excludedId.Value),
                cancellationToken);
        }

        public void Add(NumberingPattern entity)
        {
            _dbContext.NumberingPatterns.Add(entity);
        }

        public void Remove(NumberingPattern entity)
        {
            _dbContext.NumberingPatterns.Remove(entity);
        }

        public Task SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            return _dbContext.SaveChangesAsync(cancellationToken);
        }
    }
