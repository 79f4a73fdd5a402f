/*
 * Reads and stages changes to user card groups through the EF Core context, and every query is
 * limited to one application. ListAsync returns a filtered, paged, untracked projection that
 * includes member counts. GetByIdAsync returns a tracked group with its members loaded for
 * editing. AddAsync, Delete and RemoveMembers only stage changes in the context, and nothing
 * reaches the database until SaveChangesAsync runs.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.Business.UserCardGroup.Models;
using GALREVAN.SLibrary.DB;

namespace GALREVAN.SLibrary.Business.UserCardGroup;

public sealed class UserCardGroupRepository : IUserCardGroupRepository
{
    private readonly SLibraryDbContext _dbContext;

    public UserCardGroupRepository(SLibraryDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<UserCardGroupListResponseModel> ListAsync(Guid applicationId, UserCardGroupQueryModel model)
    {
        var query = _dbContext.UserCardGroups
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId);

        if (model.IsActive.HasValue)
        {
            query = query.Where(x => x.IsActive == model.IsActive.Value);
        }

        // A blank or whitespace keyword applies no filter. Otherwise the trimmed keyword must
        // appear in the code, the name or a non-null description.
        if (!string.IsNullOrWhiteSpace(model.SearchKeyword))
        {
            var keyword = model.SearchKeyword.Trim();
            query = query.Where(x =>
                x.Code.Contains(keyword)
                || x.Name.Contains(keyword)
                || (x.Description != null && x.Description.Contains(keyword)));
        }

        // Counted after filtering but before paging, so this is the full match count for the
        // pager.
        var total = await query.CountAsync();

        // Ordering by Code then Id keeps page order stable when codes repeat. Page 3 with size 10
        // skips 20 rows and takes 10, and ReaderCount is computed inside the query.
        var data = await query
            .OrderBy(x => x.Code)
            .ThenBy(x => x.Id)
            .Skip((model.Page - 1) * model.Size)
            .Take(model.Size)
            .Select(x => new UserCardGroupResponseModel
            {
                Id = x.Id,
                Code = x.Code,
                Name = x.Name,
                Description = x.Description,
                IsActive = x.IsActive,
                ReaderCount = x.Members.Count,
                CreatedOnDate = x.CreatedOnDate,
                UpdatedOnDate = x.UpdatedOnDate
            })
            .ToListAsync();

        return new UserCardGroupListResponseModel
        {
            Data = data,
            TotalRecords = total
        };
    }

    public Task<Entities.UserCardGroup> GetByIdAsync(Guid applicationId, Guid id)
    {
        // Returns a tracked group with Members loaded, which RemoveMembers relies on. Returns null
        // when the id does not exist or belongs to another application.
        return _dbContext.UserCardGroups
            .Include(x => x.Members)
            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
    }

    public async Task<IReadOnlyCollection<Entities.UserCardGroup>> ListByIdsAsync(Guid applicationId, IReadOnlyCollection<Guid> ids)
    {
        // Ids that are missing or belong to another application are left out of the result.
        return await _dbContext.UserCardGroups
            .Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id))
            .ToListAsync();
    }

    public Task<bool> CodeExistsAsync(Guid applicationId, string code, Guid? excludedId = null)
    {
        // Passing excludedId lets an update check a code without matching the group's own row.
        return _dbContext.UserCardGroups.AnyAsync(x =>
            x.ApplicationId == applicationId
            && x.Code == code
            && (!excludedId.HasValue || x.Id != excludedId.Value));
    }

    public async Task AddAsync(Entities.UserCardGroup entity)
    {
        await _dbContext.UserCardGroups.AddAsync(entity);
    }

    public void Delete(Entities.UserCardGroup entity)
    {
        _dbContext.UserCardGroups.Remove(entity);
    }

    public void RemoveMembers(Entities.UserCardGroup entity, IReadOnlyCollection<Guid> userCardIds)
    {
        // ToArray takes a snapshot before the loop below changes Members. Ids with no loaded
        // membership are ignored.
        var memberships = entity.Members
            .Where(x => userCardIds.Contains(x.UserCardId))
            .ToArray();

        _dbContext.UserCardGroupMembers.RemoveRange(memberships);

        foreach (var membership in memberships)
        {
            entity.Members.Remove(membership);
        }
    }

    public Task SaveChangesAsync()
    {
        return _dbContext.SaveChangesAsync();
    }
}
