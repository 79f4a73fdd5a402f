/*
 * Keeps the search index in step with user-card partners. After a save, the interceptor keeps only
 * partners whose Type is "user-card" and turns each into a UserCardSearchSnapshot. It converts
 * those snapshots to search documents and sends them to the search service in awaited batches of
 * 50. After a delete, it collects the card ids and enqueues a Hangfire job that later calls
 * DeleteAsync on a resolved instance of this class. UserCardSearchSnapshot copies the entity's
 * fixed fields and selected metadata values, then builds the document's keyword, properties and
 * metadata dictionaries, leaving out empty values.
 */
using Hangfire;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.Interceptors;

public sealed class IndexUserCardAfterSavedInterceptor : IUserCardAfterSavedInterceptor, IUserCardAfterDeletedInterceptor
{
    private readonly ISearchService _searchService;

    public IndexUserCardAfterSavedInterceptor(ISearchService searchService)
    {
        _searchService = searchService;
    }

    public int Order => 1;

    /// <summary>
    /// This explicit implementation is reachable only through IUserCardAfterSavedInterceptor.
    /// Partners of other types in the batch are ignored, and nothing is indexed when no user card
    /// remains.
    /// </summary>
    async Task IUserCardAfterSavedInterceptor.Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor)
    {
        var snapshots = resPartners
            .Where(IsUserCard)
            .Select(UserCardSearchSnapshot.From)
            .ToList();

        if (snapshots.Count > 0)
        {
            await IndexAsync(applicationId, snapshots);
        }
    }

    /// <summary>
    /// This method is public so it can be called directly with prebuilt snapshots. A document whose
    /// Code and Name are both blank has an empty SearchKeyword and is dropped before sending.
    /// </summary>
    public async Task IndexAsync(Guid applicationId, IReadOnlyCollection<UserCardSearchSnapshot> cards)
    {
        var documents = cards
            .Select(card => card.ToSearchDocument(applicationId))
            .Where(document => !string.IsNullOrWhiteSpace(document.SearchKeyword))
            .ToList();

        // Chunk(50) splits, for example, 120 documents into calls of 50, 50 and 20; an empty list
        // makes no call at all.
        foreach (var chunk in documents.Chunk(50))
        {
            await _searchService.IndexAsync(chunk.ToList());
        }
    }

    /// <summary>
    /// Deletion is not awaited here. The job is enqueued and a completed task is returned, so the
    /// entries are removed later by a Hangfire worker.
    /// </summary>
    Task IUserCardAfterDeletedInterceptor.Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor)
    {
        var ids = resPartners
            .Where(IsUserCard)
            .Select(card => card.Id.ToString())
            .ToList();

        if (ids.Count > 0)
        {
            // Hangfire serializes applicationId and ids into the job and resolves this class when
            // the job runs, so DeleteAsync has to stay public.
            BackgroundJob.Enqueue<IndexUserCardAfterSavedInterceptor>(x => x.DeleteAsync(applicationId, ids));
        }

        return Task.CompletedTask;
    }

    public async Task DeleteAsync(Guid applicationId, IReadOnlyCollection<string> ids)
    {
        // Removes the documents by id within the application, under object type "user-card", which
        // matches the ObjectType written by ToSearchDocument.
        await _searchService.DeleteManyAsync(applicationId.ToString(), "user-card", ids);
    }

    /// <summary>
    /// The same exact, case-sensitive Type check is used on both the save path and the delete path.
    /// </summary>
    private static bool IsUserCard(ResPartnerEntity resPartner)
    {
        return resPartner.Type == "user-card";
    }
}

/// <summary>
/// An init-only copy of the card values the index needs, taken from a ResPartnerEntity by From.
/// </summary>
public sealed class UserCardSearchSnapshot
{
    /// <summary>
    /// These metadata field names are used both for reads in From and as keys written in
    /// ToSearchDocument.
    /// </summary>
    private const string GroupTypeField = "GroupType";
    private const string DepartmentGroupField = "DepartmentGroup";
    private const string CardCreateTypeField = "CardCreateType";
    private const string NationField = "Nation";
    private const string CreatedOnDateField = "CreatedOnDate";
    private const string RenewalDateField = "RenewalDate";

    public Guid Id { get; init; }
    public string? Code { get; init; }
    public string? Name { get; init; }
    public string? Email { get; init; }
    public string? PhoneNumber { get; init; }
    public string? CardStatus { get; init; }
    public string? GroupTypeId { get; init; }
    public string? GroupTypeName { get; init; }
    public string? DepartmentGroupId { get; init; }
    public string? CardCreateType { get; init; }
    public string? Nation { get; init; }
    public DateTime? CreatedOnDate { get; init; }
    public DateTime? RenewalDate { get; init; }
    public IReadOnlyCollection<Dictionary<string, object>>? WarehousePermissionDetails { get; init; }
    public DateTime? ExpiryDate { get; init; }
    public bool AllowAutoRenew { get; init; }

    /// <summary>
    /// Each metadata value comes from the first MetaField with that name, and a missing field gives
    /// null. ExpiryDate is mapped from the entity's Date. AllowAutoRenew is true only when the
    /// stored text parses as true, such as "True" or "true"; missing text or "1" gives false.
    /// </summary>
    public static UserCardSearchSnapshot From(ResPartnerEntity card)
    {
        return new UserCardSearchSnapshot
        {
            Id = card.Id,
            Code = card.Code,
            Name = card.Name,
            Email = card.Email,
            PhoneNumber = card.PhoneNumber,
            CardStatus = GetMetadataValue(card, "CardStatus"),
            GroupTypeId = GetMetadataValue(card, GroupTypeField),
            GroupTypeName = GetMetadataText(card, GroupTypeField),
            DepartmentGroupId = GetMetadataValue(card, DepartmentGroupField),
            CardCreateType = GetMetadataValue(card, CardCreateTypeField),
            Nation = GetMetadataValue(card, NationField),
            CreatedOnDate = card.CreatedOnDate,
            RenewalDate = GetMetadataDate(card, RenewalDateField),
            ExpiryDate = card.Date,
            AllowAutoRenew = bool.TryParse(GetMetadataValue(card, "AllowAutoRenew"), out var allowAutoRenew) && allowAutoRenew
        };
    }

    /// <summary>
    /// For example, "  xyz" gives "X". Null or whitespace input gives an empty string, which Add
    /// then skips.
    /// </summary>
    public static string GetFirstLetter(string? input)
    {
        if (string.IsNullOrWhiteSpace(input)) return string.Empty;
        return input.Trim()[0].ToString().ToUpper();
    }

    public SearchDocumentResponseModel ToSearchDocument(Guid applicationId)
    {
        // For example, Code "TV001" and Name "Blue" give "TV001 Blue", and Code alone gives
        // "TV001".
        var keyword = string.Join(' ', new[] { Code, Name }.Where(value => !string.IsNullOrWhiteSpace(value)));
        var properties = new Dictionary<string, object>();
        var metadata = new Dictionary<string, object>();

        // When UserCardCode.Parse yields a value, its uppercased Prefix and its Number become
        // CodePrefix and CodeSuffix. CodeSuffix is assigned directly rather than through Add.
        var parsedCode = UserCardCode.Parse(Code);
        if (parsedCode.HasValue)
        {
            Add(metadata, "CodePrefix", parsedCode.Value.Prefix.ToUpper());
            metadata["CodeSuffix"] = parsedCode.Value.Number;
        }
        Add(metadata, "FullNameInitial", GetFirstLetter(Name));

        Add(properties, nameof(Code), Code);
        Add(properties, nameof(Name), Name);
        Add(properties, nameof(Email), Email);
        Add(properties, nameof(PhoneNumber), PhoneNumber);
        Add(properties, nameof(CardStatus), CardStatus);
        Add(properties, nameof(GroupTypeName), GroupTypeName);
        Add(properties, DepartmentGroupField, DepartmentGroupId);
        // Dates are stored as DateTime objects, not as formatted strings.
        Add(properties, nameof(ExpiryDate), ExpiryDate);
        Add(properties, CreatedOnDateField, CreatedOnDate);
        // AllowAutoRenew is always written: as a bool in properties and as lowercase
        // "true"/"false" text in metadata.
        properties["AllowAutoRenew"] = AllowAutoRenew;

        Add(metadata, nameof(CardStatus), CardStatus);
        Add(metadata, GroupTypeField, GroupTypeId);
        Add(metadata, DepartmentGroupField, DepartmentGroupId);
        Add(metadata, CardCreateTypeField, CardCreateType);
        Add(metadata, NationField, Nation);
        Add(metadata, RenewalDateField, RenewalDate);
        Add(metadata, nameof(ExpiryDate), ExpiryDate);
        metadata["AllowAutoRenew"] = AllowAutoRenew ? "true" : "false";

        return new SearchDocumentResponseModel
        {
            Id = Id.ToString(),
            ApplicationId = applicationId.ToString(),
            Title = Name,
            Code = Code,
            ObjectType = "user-card",
            OriginalType = nameof(ResPartnerEntity),
            ObjectGetterService = typeof(ResPartnerEntity).FullName,
            SearchKeyword = keyword,
            AdditionProperties = properties,
            Metadata = metadata
        };
    }

    private static string? GetMetadataValue(ResPartnerEntity card, string fieldName)
    {
        // If MetadataContentObjs is null, the ?. chain returns null; when a name appears twice,
        // the first entry wins.
        return card.MetadataContentObjs?.FirstOrDefault(item => item.FieldName == fieldName)?.FieldValues;
    }

    private static string? GetMetadataText(ResPartnerEntity card, string fieldName)
    {
        return card.MetadataContentObjs?.FirstOrDefault(item => item.FieldName == fieldName)?.FieldValueTexts;
    }

    private static DateTime? GetMetadataDate(ResPartnerEntity card, string fieldName)
    {
        // Missing or unparseable text yields null, and parsing follows the current culture.
        return DateTime.TryParse(GetMetadataValue(card, fieldName), out var value) ? value : null;
    }

    /// <summary>
    /// Skips null, blank strings and empty lists of dictionaries, so an absent value leaves its key
    /// out instead of storing null. Any other value overwrites an existing key.
    /// </summary>
    private static void Add(IDictionary<string, object> properties, string key, object? value)
    {
        if (value == null || (value is string text && string.IsNullOrWhiteSpace(text)) ||
            (value is IReadOnlyCollection<Dictionary<string, object>> list && list.Count == 0))
        {
            return;
        }
        
        properties[key] = value;
    }
}
