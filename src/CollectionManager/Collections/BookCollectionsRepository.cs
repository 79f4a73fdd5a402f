/*
 * Reads and writes book collections for one application id through an Entity Framework Core
 * context. Reads go through BuildQuery, which starts from the application's non-deleted rows
 * without change tracking and adds one filter for each populated field of the query model.
 * ListAllAsync, FilterAsync and FindAsync all reuse it, while FindByIdsAsync writes an equivalent
 * filter of its own. SaveAsync inserts or updates by id or trimmed code. When the code changes, it
 * also copies the new code onto the collection's map-node rows before a single SaveChangesAsync
 * call.
 */
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Business.CollectionManager.Collections;

public sealed class BookCollectionsRepository : IBookCollectionsRepository
{
    /// <summary>
    /// FilterAsync uses this when the query model gives no page size.
    /// </summary>
    private const int DefaultPageSize = 20;
    private const int MaxPageSize = 200;
    /// <summary>
    /// Read queries on this context are untracked, while SaveAsync loads tracked rows so that its
    /// edits are written on save.
    /// </summary>
    private readonly SLibraryDbContext _dbContext;

    public BookCollectionsRepository(SLibraryDbContext dbContext)
    {
        _dbContext = dbContext;
    }
    public async Task<IEnumerable<CollectionEntity>> ListAllAsync(Guid applicationId)
    {
        // An empty query model adds no filters and no item-count projection, so this returns every
        // non-deleted collection of the application, unpaged.
        return await BuildQuery(applicationId, new CollectionQueryModel()).ToListAsync();
    }
    /// <summary>
    /// Every clause is ANDed and applied only when its field has a value; the optional projection
    /// comes last, after all filters.
    /// </summary>
    private IQueryable<CollectionEntity> BuildQuery(Guid applicationId, CollectionQueryModel queryModel)
    {
        IQueryable<CollectionEntity> query = _dbContext.Collections
            .AsNoTracking()
            .Where(entity => entity.ApplicationId == applicationId && !entity.IsDeleted);

        // A Guid.Empty id is treated as no filter rather than as a match on the empty id.
        if (queryModel.Id is not null && queryModel.Id != Guid.Empty)
            query = query.Where(entity => entity.Id == queryModel.Id);

        // An empty ListId adds no filter, so it widens the result instead of returning nothing.
        if (queryModel.ListId != null && queryModel.ListId.Any())
            query = query.Where(entity => queryModel.ListId.Contains(entity.Id));

        if (!string.IsNullOrWhiteSpace(queryModel.SearchKeyword))
        {
            // The keyword is trimmed and then matched as a substring of code or name, so "  poem "
            // matches the name "Modern poems".
            var keyword = queryModel.SearchKeyword.Trim();
            query = query.Where(entity =>
                entity.Code.Contains(keyword) ||
                entity.Name.Contains(keyword));
        }

        if (!string.IsNullOrWhiteSpace(queryModel.Type))
        {
            var type = queryModel.Type.Trim();
            query = query.Where(entity => entity.Type == type);
        }

        if (queryModel.IsActive.HasValue)
            query = query.Where(entity => entity.IsActive == queryModel.IsActive.Value);

        if (queryModel.IsNewBookCollection.HasValue)
            query = query.Where(entity => entity.IsNewBookCollection == queryModel.IsNewBookCollection.Value);
        // Unlike Type, Code is compared exactly as given, without trimming.
        if (!string.IsNullOrEmpty(queryModel.Code))
        {
            query = query.Where(x => x.Code == queryModel.Code);
        }
        if (queryModel.Codes != null && queryModel.Codes.Count > 0)
        {
            query = query.Where(x => queryModel.Codes.Contains(x.Code));
        }
        // Only the value true changes the result, replacing each row with a copy whose
        // NumberOfItems counts that collection's map-node rows in the same application; false and
        // null leave rows as stored.
        if (queryModel.IsGetItems.HasValue)
        {
            if (queryModel.IsGetItems.Value)
            {
                query = query.Select(collection => new CollectionEntity
                {
                    Id = collection.Id,
                    ApplicationId = collection.ApplicationId,
                    Code = collection.Code,
                    Name = collection.Name,
                    ImageUrl = collection.ImageUrl,
                    Type = collection.Type,
                    NumberOfItems = _dbContext.CollectionsMapNodes
                    .Where(mapping => mapping.ApplicationId == applicationId && mapping.CollectionId == collection.Id)
                    .Count(),
                    IsNewBookCollection = collection.IsNewBookCollection,
                    IsActive = collection.IsActive,
                    IsDeleted = collection.IsDeleted,
                    SortOrder = collection.SortOrder,
                    Description = collection.Description,
                    MetadataJson = collection.MetadataJson,
                    MetadataContent = collection.MetadataContent,
                    CreatedByUserId = collection.CreatedByUserId,
                    CreatedOnDate = collection.CreatedOnDate,
                    LastModifiedByUserId = collection.LastModifiedByUserId,
                    LastModifiedOnDate = collection.LastModifiedOnDate
                });
            }
            
        }
        

        return query;
    }

    public async Task<Pagination<CollectionEntity>> FilterAsync(Guid applicationId, CollectionQueryModel queryModel)
    {
        ArgumentNullException.ThrowIfNull(queryModel);
        // With neither value set, this reads page 1 of 20 rows, and Sort is passed to
        // GetPagedAsync unchanged.
        var pageSize = queryModel.PageSize ?? DefaultPageSize;
        var currentPage = queryModel.CurrentPage ?? 1;

        return await BuildQuery(applicationId, queryModel).GetPagedAsync(currentPage, pageSize, queryModel.Sort);
    }

    public async Task<CollectionEntity?> FindAsync(Guid applicationId, Guid id)
    {
        // Deleted collections and those of another application give null.
        var query = BuildQuery(applicationId, new CollectionQueryModel { Id = id });
        return await query.FirstOrDefaultAsync();
    }

    public async Task<IReadOnlyCollection<CollectionEntity>> FindByIdsAsync(
        Guid applicationId,
        IReadOnlyCollection<Guid> ids)
    {
        ArgumentNullException.ThrowIfNull(ids);

        // An empty list returns at once without querying the database.
        if (ids.Count == 0)
        {
            return Array.Empty<CollectionEntity>();
        }

        // Duplicate ids are removed first, and each matching collection comes back once, without
        // the item count.
        var distinctIds = ids.Distinct().ToArray();

        return await _dbContext.Collections
            .AsNoTracking()
            .Where(entity =>
                entity.ApplicationId == applicationId &&
                !entity.IsDeleted &&
                distinctIds.Contains(entity.Id))
            .ToArrayAsync();
    }
    public async Task<CollectionEntity> SaveAsync(CollectionEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        // Trimming before lookup makes " A1 " and "A1" the same collection.
        var normalizedCode = entity.Code.Trim();
        // Both lookups include deleted rows, unlike the read methods.
        var existingById = entity.Id != Guid.Empty
            ? await _dbContext.Collections.FirstOrDefaultAsync(item => item.ApplicationId == entity.ApplicationId && item.Id == entity.Id)
            : null;
        var existingByCode = await _dbContext.Collections.FirstOrDefaultAsync(item =>
            item.ApplicationId == entity.ApplicationId && item.Code == normalizedCode);

        // If id X already has code "A" and the caller saves X with code "B", which belongs to Y,
        // this throws instead of merging the two rows.
        if (existingById is not null && existingByCode is not null && existingById.Id != existingByCode.Id)
        {
            throw new InvalidOperationException("A collection with the same code already exists.");
        }

        // An id match wins; otherwise a code match turns an insert of an existing code into an
        // update of that row, deleted or not.
        var persisted = existingById ?? existingByCode;
        if (persisted is null)
        {
            // A caller-supplied id is kept, and a new one is generated only for Guid.Empty.
            entity.Id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
            entity.Code = normalizedCode;
            await _dbContext.Collections.AddAsync(entity);
            persisted = entity;
        }
        else
        {
            // Id, ApplicationId and the created-by fields keep their stored values.
            var previousCode = persisted.Code;
            persisted.Code = normalizedCode;
            persisted.Name = entity.Name;
            persisted.ImageUrl = entity.ImageUrl;
            persisted.Type = entity.Type;
            persisted.IsNewBookCollection = entity.IsNewBookCollection;
            persisted.IsActive = entity.IsActive;
            persisted.IsDeleted = entity.IsDeleted;
            persisted.SortOrder = entity.SortOrder;
            persisted.Description = entity.Description;
            persisted.MetadataObj = entity.MetadataObj;
            persisted.MetadataContent = entity.MetadataContent;
            persisted.LastModifiedByUserId = entity.LastModifiedByUserId;
            persisted.LastModifiedOnDate = entity.LastModifiedOnDate;

            // The comparison is ordinal, so a case-only change such as "ab" to "AB" still updates
            // the mappings.
            if (!string.Equals(previousCode, normalizedCode, StringComparison.Ordinal))
            {
                // These mapping rows are tracked, so their new codes are written by the same save
                // as the collection.
                var mappings = await _dbContext.CollectionsMapNodes
                    .Where(item => item.ApplicationId == entity.ApplicationId && item.CollectionId == persisted.Id)
                    .ToListAsync();

                foreach (var mapping in mappings)
                {
                    mapping.CollectionCode = normalizedCode;
                }
            }
        }

        // One call commits the insert or update together with the mapping code changes.
        await _dbContext.SaveChangesAsync();
        return persisted;
    }
}
