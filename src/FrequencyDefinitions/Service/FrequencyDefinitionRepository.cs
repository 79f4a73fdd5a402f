/*
 * Reads and writes frequency definitions through the EF Core context, and every query filters by
 * application id. The read methods use AsNoTracking, so changes to their rows are not saved.
 * FindForUpdateAsync returns a tracked row, so edits to it are written by SaveChangesAsync. Add
 * and Remove only stage changes in the context; nothing reaches the database until
 * SaveChangesAsync runs.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.FrequencyDefinitions.Service;

public sealed class FrequencyDefinitionRepository(SLibraryDbContext dbContext) : IFrequencyDefinitionRepository
{
    private const int DefaultPageSize = 20;

    private const int MaxPageSize = 200;

    private readonly SLibraryDbContext _dbContext = dbContext;

    public async Task<IEnumerable<FrequencyDefinition>> GetAllAsync(
        Guid applicationId,
        CancellationToken cancellationToken = default)
    {
        return await _dbContext.FrequencyDefinitions
                               .AsNoTracking()
                               .Where(x => x.ApplicationId == applicationId)
                               .OrderBy(x => x.DisplayOrder)
                               .ThenBy(x => x.Description)
                               .ToListAsync(cancellationToken);
    }

    public async Task<Pagination<FrequencyDefinition>> FilterAsync(
        Guid applicationId,
        FrequencyDefinitionQueryModel queryModel,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(queryModel);

        int currentPage = Math.Max(queryModel.CurrentPage ?? 1, 1);
        // Paging values are normalised here. A null PageSize becomes 20, 500 becomes 200, and 0
        // becomes 1. A null, zero or negative CurrentPage becomes 1.
        int pageSize = Math.Clamp(queryModel.PageSize ?? DefaultPageSize, 1, MaxPageSize);

        IQueryable<FrequencyDefinition> query = _dbContext.FrequencyDefinitions
                                                          .AsNoTracking()
                                                          .Where(x => x.ApplicationId == applicationId);

        // A Description that is blank or only whitespace applies no filter.
        if (!string.IsNullOrWhiteSpace(queryModel.Description))
        {
            query = query.Where(x => x.Description.Contains(queryModel.Description));
        }

        // Sorting by DisplayOrder and then Description gives the pages a fixed order across
        // requests.
        return await query
                    .OrderBy(x => x.DisplayOrder)
                    .ThenBy(x => x.Description)
                    .GetPagedAsync(currentPage, pageSize);
    }

    /// <summary>
    /// Returns null when the id is absent, and also when the id belongs to another application.
    /// </summary>
    public Task<FrequencyDefinition?> FindAsync(
        Guid applicationId,
        Guid id,
        CancellationToken cancellationToken = default)
    {
        return _dbContext.FrequencyDefinitions
                         .AsNoTracking()
                         .FirstOrDefaultAsync(
                             x => x.ApplicationId == applicationId && x.Id == id,
                             cancellationToken);
    }

    public Task<FrequencyDefinition?> FindForUpdateAsync(
        Guid applicationId,
        Guid id,
        CancellationToken cancellationToken = default)
    {
        // This query has no AsNoTracking, so the context tracks the row and later edits are
        // detected on save.
        return _dbContext.FrequencyDefinitions
                         .FirstOrDefaultAsync(
                             x => x.ApplicationId == applicationId && x.Id == id,
                             cancellationToken);
    }

    public void Add(FrequencyDefinition entity)
    {
        // An Id already set by the caller is kept; only an empty Id gets a new Guid.
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }

        _dbContext.FrequencyDefinitions.Add(entity);
    }

    public void Remove(FrequencyDefinition entity)
    {
        _dbContext.FrequencyDefinitions.Remove(entity);
    }

    public Task SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return _dbContext.SaveChangesAsync(cancellationToken);
    }
}
