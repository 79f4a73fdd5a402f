/*
 * Triggers the host's recurring Hangfire jobs for one application and checks what they do to
 * reader cards. The auto-renew job extends expired cards that allow auto renewal by the months
 * stored on their reader-type category. The status job changes the status of past-date cards that
 * have status 32. Cards are saved through ReaderDesk, and reader types are written straight into
 * the category DbContext. Because jobs run in the background, the tests poll with EventuallyAsync
 * for the expected change, then wait for JobsIdleAsync before checking cards that must stay
 * unchanged.
 */
using GALREVAN.BaseCategory.DB;
using GALREVAN.Framework.Entities.Assets.Categories;
using GALREVAN.Framework.Entities.Metadata;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Readers;

/// <summary>The recurring card jobs the host schedules: auto renewal (RDR4) and status expiry (RDR5).</summary>
public class CardScheduleTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public CardScheduleTests(HostFixture host) => _host = host;

    /// <summary>Today in the zone the renewal job counts days in.</summary>
    private static DateTime Today => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Asia/Ho_Chi_Minh")).Date;

    [Fact]
    public async Task ScheduledRenewalExtendsExpiredAutoRenewCardsByTheirReaderTypesMonths()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var student = await ReaderTypeAsync("12");
        // The expiry is two days in the past so the card is already due, while the current card,
        // five days ahead, must be skipped despite allowing auto renewal.
        var expired = Today.AddDays(-2);
        var renewed = await SaveAsync(desk, "AR-RENEW-1", expired, true, student);
        var notAuto = await SaveAsync(desk, "AR-MANUAL-1", expired, false, student);
        var current = await SaveAsync(desk, "AR-CURRENT-1", Today.AddDays(5), true, student);

        // Each application has its own recurring job id, built from the application id.
        Trigger($"user-card-auto-renew-{desk.App}");

        // The test polls until Date changes, then expects it to count 12 months from Today and not
        // from the old expiry.
        var card = await HostFixture.EventuallyAsync(() => desk.CardAsync(renewed), x => DateOf(x) != expired);
        Assert.Equal(Today.AddMonths(12), DateOf(card));
        // RenewalDate is stored as a metadata string at midnight of the renewal day.
        Assert.Equal(Today.ToString("yyyy-MM-dd 00:00:00"), ReaderDesk.Meta(card, "RenewalDate"));
        // The renewal leaves exactly one history entry, recording the old expiry as ExpiredDate
        // and the new limit as LimitDate.
        var history = Assert.Single(JArray.Parse(ReaderDesk.Meta(card, "HistoryLimitDetails")!));
        Assert.Equal(expired.ToString("yyyy-MM-dd"), (string?)history["ExpiredDate"]);
        Assert.Equal(Today.AddMonths(12).ToString("yyyy-MM-dd"), (string?)history["LimitDate"]);
        // The search index must carry the new expiry too, read from AdditionProperties.
        var document = Assert.Single(await desk.IndexedCardsAsync("AR-RENEW-1"));
        Assert.Equal(Today.AddMonths(12), ((DateTime)document["AdditionProperties"]!["ExpiryDate"]!).Date);

        // Without waiting for the jobs to go idle, the unchanged-card checks could pass before the
        // job had reached those cards.
        await HostFixture.JobsIdleAsync();
        Assert.Equal(expired, DateOf(await desk.CardAsync(notAuto)));
        Assert.Equal(Today.AddDays(5), DateOf(await desk.CardAsync(current)));
    }

    [Fact]
    public async Task RenewalSkipsCardsWithoutAReaderTypeDuration()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var expired = Today.AddDays(-1);
        // Three cards are set up that renewal must skip: a category with no AccountDurationMonths,
        // one with "0", and a random id that names no category.
        var noDuration = await SaveAsync(desk, "AR-NODUR-1", expired, true, await ReaderTypeAsync(null));
        var zeroMonths = await SaveAsync(desk, "AR-ZERO-1", expired, true, await ReaderTypeAsync("0"));
        var unknownType = await SaveAsync(desk, "AR-UNKNOWN-1", expired, true, Guid.NewGuid());

        Trigger($"user-card-auto-renew-{desk.App}");
        // There is no change to poll for here, so the test waits for the jobs to finish before
        // asserting nothing moved.
        await HostFixture.JobsIdleAsync();

        foreach (var id in new[] { noDuration, zeroMonths, unknownType })
        {
            var card = await desk.CardAsync(id);
            Assert.Equal(expired, DateOf(card));
            Assert.Null(ReaderDesk.Meta(card, "RenewalDate"));
        }
    }

    [Fact]
    public async Task ScheduledStatusJobExpiresActiveCardsPastTheirDate()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // These cards use DateTime.Today rather than the Today property. Only the card with status
        // 32 and a past date is expected to change, to 23.
        var pastActive = (await desk.SaveCardAsync(new { code = "ST-PAST-32", name = "Past active", cardStatus = 32, date = DateTime.Today.AddDays(-1) }))["Id"]!.ToString();
        var futureActive = (await desk.SaveCardAsync(new { code = "ST-FUTURE-32", name = "Future active", cardStatus = 32, date = DateTime.Today.AddMonths(1) }))["Id"]!.ToString();
        var pastLocked = (await desk.SaveCardAsync(new { code = "ST-PAST-27", name = "Past locked", cardStatus = 27, date = DateTime.Today.AddDays(-1) }))["Id"]!.ToString();

        Trigger($"user-card-status-{desk.App}");

        var expired = await HostFixture.EventuallyAsync(() => desk.CardAsync(pastActive), x => (int?)x["CardStatus"] != 32);
        Assert.Equal(23, (int?)expired["CardStatus"]);
        await HostFixture.JobsIdleAsync();
        Assert.Equal(32, (int?)(await desk.CardAsync(futureActive))["CardStatus"]);
        Assert.Equal(27, (int?)(await desk.CardAsync(pastLocked))["CardStatus"]);
    }

    /// <summary>
    /// The manager is cast to IRecurringJobManagerV2 to reach TriggerJob; if TriggerJob returns
    /// null, the assertion fails the test.
    /// </summary>
    private void Trigger(string recurringJobId) =>
        Assert.NotNull(((IRecurringJobManagerV2)_host.Services.GetRequiredService<IRecurringJobManager>()).TriggerJob(recurringJobId));

    /// <summary>
    /// Dates are compared by day only, dropping any time part the card returns.
    /// </summary>
    private static DateTime DateOf(JToken card) => ((DateTime)card["Date"]!).Date;

    /// <summary>
    /// groupType carries the reader-type category id that renewal looks up for its months.
    /// </summary>
    private static async Task<string> SaveAsync(ReaderDesk desk, string code, DateTime date, bool allowAutoRenew, Guid readerType) =>
        (await desk.SaveCardAsync(new { code, name = "Reader " + code, date, allowAutoRenew, groupType = new { id = readerType, name = "Reader type" } }))["Id"]!.ToString();

    /// <summary>A "reader-type" category, as the platform's category admin holds it, with its AccountDurationMonths.</summary>
    private async Task<Guid> ReaderTypeAsync(string? months)
    {
        // The category is written directly through BaseCategoryDbContext. A null months value
        // stores no metadata field at all, and six hex characters of a new Guid keep each code
        // distinct.
        using var scope = _host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<BaseCategoryDbContext>();
        var category = new BaseCategoryEntity
        {
            Id = Guid.NewGuid(), ApplicationId = _host.ApplicationId, Type = "reader-type", Code = "RT-" + Guid.NewGuid().ToString("N")[..6], Name = "Reader type",
            MetadataContentObjs = months == null ? new List<MetaField>() : new List<MetaField> { new("AccountDurationMonths", months) },
        };
        db.BaseCategories.Add(category);
        await db.SaveChangesAsync();
        return category.Id;
    }
}
