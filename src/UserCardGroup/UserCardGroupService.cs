/*
 * Manages reader groups scoped to an application. Every public method first rejects an empty
 * application ID. Writes load or build a group entity, change its fields and Members through Apply
 * and AddMembers or the repository's RemoveMembers, then call SaveChangesAsync once. Member IDs go
 * through NormalizeIds, and before being added ValidateReadersAsync checks them against reader
 * records from the partner service. All methods except ListAsync and DeleteAsync return the group
 * via Map.
 */
using GALREVAN.SLibrary.Business.UserCardGroup.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.BaseContact.Business.ResPartners;

namespace GALREVAN.SLibrary.Business.UserCardGroup;

public sealed class UserCardGroupService(
    IUserCardGroupRepository repository,
    IResPartnerService readers) : IUserCardGroupService
{
    private readonly IUserCardGroupRepository _repository = repository;
    private readonly IResPartnerService _readers = readers;

    public Task<UserCardGroupListResponseModel> ListAsync(Guid applicationId, UserCardGroupQueryModel query)
    {
        ValidateApplication(applicationId);
        ArgumentNullException.ThrowIfNull(query);
        // Size is held to 1..1000 and Page to 1..int.MaxValue / Size, so Page * Size never exceeds
        // int.MaxValue; with Size 1000 the highest page is 2147483. The query object is changed in
        // place.
        query.Size = Math.Clamp(query.Size, 1, 1000);
        query.Page = Math.Clamp(query.Page, 1, int.MaxValue / query.Size);
        return _repository.ListAsync(applicationId, query);
    }

    public async Task<UserCardGroupDetailResponseModel> GetByIdAsync(Guid applicationId, Guid id) => Map(await FindAsync(applicationId, id));

    public async Task<UserCardGroupDetailResponseModel> CreateAsync(Guid applicationId, UserCardGroupRequestModel model)
    {
        await ValidateAsync(applicationId, model);
        // On create a null member list counts as empty, and members are validated before any
        // entity exists, so a bad ID saves nothing.
        var ids = NormalizeIds(model.UserCardIds ?? [], allowEmpty: true);
        await ValidateReadersAsync(applicationId, ids);
        var entity = new Entities.UserCardGroup { Id = Guid.NewGuid(), ApplicationId = applicationId, CreatedOnDate = DateTime.UtcNow };
        Apply(entity, model);
        AddMembers(entity, ids);
        await _repository.AddAsync(entity);
        await _repository.SaveChangesAsync();
        return Map(entity);
    }

    public async Task<UserCardGroupDetailResponseModel> UpdateAsync(Guid applicationId, Guid id, UserCardGroupRequestModel model)
    {
        var entity = await FindAsync(applicationId, id);
        // The group's own ID is excluded from the code-uniqueness check, so keeping the same code
        // on update is allowed.
        await ValidateAsync(applicationId, model, id);
        var ids = model.UserCardIds is null ? null : NormalizeIds(model.UserCardIds, allowEmpty: true);
        if (ids is not null) await ValidateReadersAsync(applicationId, ids);
        Apply(entity, model);
        // Members missing from the new list are removed and only absent ones are added, so current
        // {A, B} with new {B, C} removes A, adds C and leaves B's row as it is.
        if (ids is not null) { _repository.RemoveMembers(entity, entity.Members.Select(x => x.UserCardId).Except(ids).ToArray()); AddMembers(entity, ids); }
        entity.UpdatedOnDate = DateTime.UtcNow;
        await _repository.SaveChangesAsync();
        return Map(entity);
    }

    public async Task DeleteAsync(Guid applicationId, IReadOnlyCollection<Guid> ids)
    {
        ValidateApplication(applicationId);
        var normalized = NormalizeIds(ids);
        var groups = await _repository.ListByIdsAsync(applicationId, normalized);
        // Deletion is all or nothing: IDs are deduplicated first, so {A, A, B} needs two matches,
        // and a single missing group throws before anything is deleted.
        if (groups.Count != normalized.Length) throw new KeyNotFoundException("One or more reader groups were not found.");
        foreach (var group in groups) _repository.Delete(group);
        await _repository.SaveChangesAsync();
    }

    public async Task<UserCardGroupDetailResponseModel> AddMembersAsync(Guid applicationId, Guid id, UserCardGroupMembersRequestModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var entity = await FindAsync(applicationId, id);
        var ids = NormalizeIds(model.UserCardIds);
        await ValidateReadersAsync(applicationId, ids);
        AddMembers(entity, ids);
        entity.UpdatedOnDate = DateTime.UtcNow;
        await _repository.SaveChangesAsync();
        return Map(entity);
    }

    public async Task<UserCardGroupDetailResponseModel> RemoveMembersAsync(Guid applicationId, Guid id, UserCardGroupMembersRequestModel model)
    {
        ArgumentNullException.ThrowIfNull(model);
        var entity = await FindAsync(applicationId, id);
        // Removal IDs are normalized but not checked against reader cards.
        _repository.RemoveMembers(entity, NormalizeIds(model.UserCardIds));
        entity.UpdatedOnDate = DateTime.UtcNow;
        await _repository.SaveChangesAsync();
        return Map(entity);
    }

    private async Task ValidateAsync(Guid applicationId, UserCardGroupRequestModel model, Guid? excludedId = null)
    {
        ValidateApplication(applicationId);
        ArgumentNullException.ThrowIfNull(model);
        // Code and Name lengths are checked after trimming, matching what Apply stores;
        // Description is measured untrimmed.
        if (string.IsNullOrWhiteSpace(model.Code) || model.Code.Trim().Length > 100) throw new ArgumentException("Group code is required and must not exceed 100 characters.");
        if (string.IsNullOrWhiteSpace(model.Name) || model.Name.Trim().Length > 250) throw new ArgumentException("Group name is required and must not exceed 250 characters.");
        if (model.Description?.Length > 1000) throw new ArgumentException("Description must not exceed 1000 characters.");
        if (await _repository.CodeExistsAsync(applicationId, model.Code.Trim(), excludedId)) throw new InvalidOperationException("Reader group code already exists in this application.");
    }

    private async Task ValidateReadersAsync(Guid applicationId, Guid[] ids)
    {
        // An empty list needs no reader lookup.
        if (ids.Length == 0) return;
        var readers = await _readers.ListByIdsAsync(applicationId, ids.ToList());
        // A card counts only if it belongs to this application, has type "user-card" and is not
        // deleted; one invalid ID fails the whole request.
        var validIds = readers.Where(x => x.ApplicationId == applicationId && x.Type == "user-card" && !x.IsDeleted).Select(x => x.Id).ToHashSet();
        if (ids.Any(id => !validIds.Contains(id))) throw new ArgumentException("One or more reader cards do not exist in this application or have been deleted.");
    }

    private static Guid[] NormalizeIds(IReadOnlyCollection<Guid> ids, bool allowEmpty = false)
    {
        ArgumentNullException.ThrowIfNull(ids);
        // The 1000 limit applies before duplicates are removed, Guid.Empty is always rejected, and
        // Distinct keeps first-seen order.
        if ((!allowEmpty && ids.Count == 0) || ids.Count > 1000 || ids.Contains(Guid.Empty)) throw new ArgumentException("Supply valid IDs, with at most 1000 IDs per request.");
        return ids.Distinct().ToArray();
    }

    private static void ValidateApplication(Guid applicationId)
    { if (applicationId == Guid.Empty) throw new ArgumentException("Application ID is required."); }

    private async Task<Entities.UserCardGroup> FindAsync(Guid applicationId, Guid id)
    {
        ValidateApplication(applicationId);
        return await _repository.GetByIdAsync(applicationId, id) ?? throw new KeyNotFoundException("Reader group was not found.");
    }

    private static void Apply(Entities.UserCardGroup entity, UserCardGroupRequestModel model)
    {
        entity.Code = model.Code.Trim();
        entity.Name = model.Name.Trim();
        entity.Description = model.Description?.Trim();
        entity.IsActive = model.IsActive;
    }

    private static void AddMembers(Entities.UserCardGroup entity, IEnumerable<Guid> ids)
    {
        var existing = entity.Members.Select(x => x.UserCardId).ToHashSet();
        // HashSet.Add returns false for IDs already present, so the filter skips existing members
        // and duplicates while recording each new one.
        foreach (var id in ids.Where(existing.Add)) entity.Members.Add(new() { ApplicationId = entity.ApplicationId, UserCardGroupId = entity.Id, UserCardId = id, CreatedOnDate = DateTime.UtcNow });
    }

    /// <summary>
    /// ReaderCount is the Members count, and the card IDs are sorted ascending.
    /// </summary>
    private static UserCardGroupDetailResponseModel Map(Entities.UserCardGroup entity) => new()
    {
        Id = entity.Id, Code = entity.Code, Name = entity.Name, Description = entity.Description,
        IsActive = entity.IsActive, CreatedOnDate = entity.CreatedOnDate, UpdatedOnDate = entity.UpdatedOnDate,
        ReaderCount = entity.Members.Count,
        UserCardIds = entity.Members.Select(x => x.UserCardId).OrderBy(x => x).ToArray()
    };
}
