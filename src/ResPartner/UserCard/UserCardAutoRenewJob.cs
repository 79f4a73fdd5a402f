/*
 * Finds user cards that have passed their expiry and allow auto-renewal, then extends each one by
 * the month count set on its reader type. ExecuteAsync pages through the candidates and queues one
 * RenewCardAsync Hangfire job per card id. Each renewal reloads the card and checks it again,
 * since it may have changed since it was queued. The renewal appends a history entry, moves the
 * expiry date, saves, and then RefreshSearchIndexAsync reloads the card and runs the after-save
 * interceptors. Every "today" is the calendar date in the Asia/Ho_Chi_Minh zone.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Hangfire;
using Microsoft.Extensions.Logging;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Entities;
using GALREVAN.Identity.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.ResContacts.Models;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Interceptors;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard;

public sealed class UserCardAutoRenewJob
{
    private readonly IResPartnerService _cards;
    private readonly IBaseCategoryService _categories;
    private readonly IBackgroundJobClient _jobs;
    private readonly IEnumerable<IUserCardAfterSavedInterceptor> _interceptors;
    private readonly ILogger<UserCardAutoRenewJob> _logger;

    public UserCardAutoRenewJob(
        IResPartnerService cards,
        IBaseCategoryService categories,
        IBackgroundJobClient jobs,
        IEnumerable<IUserCardAfterSavedInterceptor> interceptors,
        ILogger<UserCardAutoRenewJob> logger)
    {
        _cards = cards;
        _categories = categories;
        _jobs = jobs;
        _interceptors = interceptors;
        _logger = logger;
    }

    /// <summary>
    /// The zone is looked up again on every access; callers in this class read it once per run.
    /// </summary>
    public static TimeZoneInfo TimeZone => TimeZoneInfo.FindSystemTimeZoneById("Asia/Ho_Chi_Minh");

    /// <summary>
    /// Hangfire's default lock is named after the type and method, not the arguments, so runs of
    /// this method never overlap, and a waiting run gives up after 3600 seconds.
    /// </summary>
    [DisableConcurrentExecution(3600)]
    public async Task ExecuteAsync(Guid applicationId)
    {
        if (applicationId == Guid.Empty)
            throw new ArgumentException("ApplicationId is required.", nameof(applicationId));

        // Takes the local calendar date, so cards are due from local midnight rather than UTC
        // midnight.
        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZone).Date;
        // A set, so a card seen on two pages is queued only once.
        var ids = new HashSet<Guid>();
        var query = new ResPartnerQueryModel
        {
            ApplicationId = applicationId,
            Type = "user-card",
            CurrentPage = 1,
            PageSize = 200,
            Sort = "id",
            ToDate = today.AddTicks(-1),
            MetaDataQueries = new List<MetadataFilterQuery>
            {
                new()
                {
                    CombineOperators = "AND",
                    LinkCombineOperators = "AND",
                    Filters = new List<MetadataFilterObject>
                    {
                        new()
                        {
                            FieldName = "AllowAutoRenew",
                            LinkCombineOperators = "AND",
                            Compare = new List<CompareModel>
                            {
                                new()
                                {
                                    FieldValues = "true",
                                    FieldOperator = "EQ",
                                    DataType = "TEXT"
                                }
                            }
                        }
                    }
                }
            }
        };

        // When TotalPages is 0, the loop stops after the first page because CurrentPage 1 >= 0.
        while (true)
        {
            var page = await _cards.GetAllAsync(applicationId, query)
                ?? throw new InvalidOperationException("UserCard candidate query returned no response.");

            foreach (var card in page.Content)
                ids.Add(card.Id);

            if (query.CurrentPage >= page.TotalPages)
                break;

            query.CurrentPage++;
        }

        // Only ids are queued, so each job loads fresh data when it runs.
        foreach (var id in ids)
            _jobs.Enqueue<UserCardAutoRenewJob>(job => job.RenewCardAsync(applicationId, id));

        _logger.LogInformation(
            "UserCard auto-renewal for {ApplicationId}: queued {Candidates} candidates.",
            applicationId,
            ids.Count);
    }

    [DisableConcurrentExecution(3600)]
    public async Task RenewCardAsync(Guid applicationId, Guid id)
    {
        if (applicationId == Guid.Empty)
            throw new ArgumentException("ApplicationId is required.", nameof(applicationId));

        var today = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZone).Date;
        var card = await _cards.FindAsync(applicationId, id);
        // Cards that were deleted, retyped or moved since queuing are skipped without a
        // search-index refresh.
        if (card == null || card.ApplicationId != applicationId || card.IsDeleted || card.Type != "user-card")
            return;

        // A card that is no longer eligible is not renewed, but it still reaches the index refresh
        // below.
        if (IsEligible(card, applicationId, today))
        {
            // GroupType holds the reader-type category id, and an unparseable value ends the job
            // without a refresh.
            if (!Guid.TryParse(Value(card, "GroupType"), out var readerTypeId))
            {
                _logger.LogWarning("Skipping auto-renewal for {CardId}: invalid GroupType.", id);
                return;
            }

            var readerType = await _categories.FindAsync(applicationId, "reader-type", readerTypeId);
            var durationText = readerType?.MetadataContentObjs?
                .FirstOrDefault(x => x.FieldName == "AccountDurationMonths")?.FieldValues;

            if (readerType == null
                || readerType.Id != readerTypeId
                || readerType.ApplicationId != applicationId
                || readerType.IsDeleted
                || readerType.Type != "reader-type"
                || !int.TryParse(durationText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var months)
                || months <= 0
                || months > (9999 - today.Year) * 12 + 12 - today.Month)
            {
                _logger.LogWarning(
                    "Skipping auto-renewal for {CardId}: invalid reader type or AccountDurationMonths.",
                    id);
                return;
            }

            ApplyRenewal(card, today, months);

            var actor = RequestUserUtils.CreateRequestUser(
                applicationId,
                GALREVAN.Framework.Constants.Constants.UserConstants.InternalSystemUserId,
                "InternalSystem");

            // A null save result throws, so Hangfire records the job as failed.
            if (await _cards.SaveAsync(applicationId, card, actor) == null)
                throw new InvalidOperationException("UserCard save returned no result.");

            _logger.LogInformation(
                "Auto-renewed application {ApplicationId}, card {CardId} until {Expiry}.",
                applicationId,
                id,
                card.Date);
        }

        // Reloads the card after the save, so the interceptors see the stored state.
        await RefreshSearchIndexAsync(applicationId, id);
    }

    public async Task RefreshSearchIndexAsync(Guid applicationId, Guid id)
    {
        var card = await _cards.FindAsync(applicationId, id);
        if (card == null || card.ApplicationId != applicationId || card.IsDeleted || card.Type != "user-card")
            return;

        var actor = RequestUserUtils.CreateRequestUser(
            applicationId,
            GALREVAN.Framework.Constants.Constants.UserConstants.InternalSystemUserId,
            "InternalSystem");

        // Interceptors run one at a time in ascending Order, each awaited and given a one-card
        // array.
        foreach (var interceptor in _interceptors.OrderBy(x => x.Order))
            await interceptor.Intercept(applicationId, new[] { card }, actor);
    }

    /// <summary>
    /// The same checks as the query, repeated against current data; bool.TryParse ignores case, so
    /// "True" also passes.
    /// </summary>
    internal static bool IsEligible(ResPartnerEntity card, Guid applicationId, DateTime today)
        => card != null
           && card.ApplicationId == applicationId
           && !card.IsDeleted
           && card.Type == "user-card"
           && card.Date.HasValue
           && card.Date.Value < today
           && bool.TryParse(Value(card, "AllowAutoRenew"), out var allowAutoRenew)
           && allowAutoRenew;

    /// <summary>
    /// Mutates the card in memory only, and the caller saves it; card.Date must be set, which
    /// IsEligible ensures.
    /// </summary>
    internal static void ApplyRenewal(ResPartnerEntity card, DateTime today, int months)
    {
        var historyText = Value(card, "HistoryLimitDetails");
        // Blank history starts a new array, while non-array JSON throws, as does malformed JSON
        // from JsonNode.Parse.
        var history = !string.IsNullOrWhiteSpace(historyText)
            ? JsonNode.Parse(historyText) as JsonArray
                ?? throw new InvalidOperationException("HistoryLimitDetails must be a JSON array.")
            : new JsonArray();

        // The new term counts from today, not from the old expiry, so a card expired on 2025-02-28
        // and renewed on 2025-03-10 for 12 months runs to 2026-03-10.
        var limitDate = today.AddMonths(months);
        history.Add(new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString(),
            ["LimitNum"] = history.Count + 1,
            ["ExpiredDate"] = card.Date!.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["LimitDate"] = limitDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["renewalDate"] = today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["Description"] = "Gia hạn tự động theo kiểu bạn đọc"
        });

        card.MetadataContentObjs.SetMetaFieldValue("HistoryLimitDetails", history.ToJsonString());
        card.MetadataContentObjs.SetMetaFieldValue(
            "RenewalDate",
            today.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
        // Set last, because the history entry above records the old expiry from card.Date.
        card.Date = limitDate;
    }

    /// <summary>
    /// Returns the first field with that name, or null when there are no metadata or no such field.
    /// </summary>
    private static string? Value(ResPartnerEntity card, string name)
        => card.MetadataContentObjs?.FirstOrDefault(x => x.FieldName == name)?.FieldValues;
}
