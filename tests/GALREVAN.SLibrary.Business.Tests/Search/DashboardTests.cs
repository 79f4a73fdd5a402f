/*
 * Checks the dashboard summary's month window and its reader-type counts. Each test seeds an
 * application of its own through the search index and the library and contact databases, then
 * calls GetSummary through the host. Every call passes forceRefresh, so the summary is computed
 * from the rows just written rather than taken from a cache.
 */
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;
using Microsoft.Extensions.DependencyInjection;
using static GALREVAN.SLibrary.Business.Tests.Search.SearchHelpers;

namespace GALREVAN.SLibrary.Business.Tests.Search;

/// <summary>The dashboard's month window (the library's current month, start included, next month's start not) and its reader-type groups.</summary>
public class DashboardTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public DashboardTests(HostFixture host) => _host = host;

    [Fact]
    public async Task ThisMonthRunsFromItsFirstMomentUpToTheNextMonth()
    {
        var app = Guid.NewGuid();
        var month = CurrentMonth();
        var next = month.AddMonths(1);
        // These are two instants on each side of each boundary. The month's first moment and the
        // second before next month's start fall inside; the second before the month and next
        // month's start fall outside. That gives 4 records in total and 2 new this month.
        var times = new[] { month, month.AddSeconds(-1), next.AddSeconds(-1), next };
        await _host.IndexAsync(times.Select((t, i) => Document(app, "filenet-record", $"DB-R{i}", properties: new() { ["CreatedOnDate"] = t })).ToArray());

        using (var scope = _host.Scope())
        {
            var library = scope.ServiceProvider.GetRequiredService<SLibraryDbContext>();
            // Of check-ins at the month's start, a minute before it and next month's start, only
            // the first lies in the window, hence one visit this month.
            foreach (var t in new[] { month, month.AddMinutes(-1), next })
                library.ReaderAttendanceLogs.Add(new ReaderAttendanceLog { Id = Guid.NewGuid(), ApplicationId = app, CardNumber = "DB-C", ReaderName = "R", CheckInTime = t, CreatedOnDate = t, Status = ReaderAttendanceStatus.CheckedIn });
            await library.SaveChangesAsync();
            var contacts = scope.ServiceProvider.GetRequiredService<BaseServiceDbContext>();
            // The four drafts fall inside the month, on the day before it, inside but deleted, and
            // at next month's start. Only the first is expected as pending, so both the window and
            // the deleted flag apply.
            foreach (var (t, deleted) in new[] { (month.AddDays(1), false), (month.AddDays(-1), false), (month.AddDays(2), true), (next, false) })
                contacts.Set<ResPartnerEntity>().Add(new ResPartnerEntity { Id = Guid.NewGuid(), ApplicationId = app, Type = "user-card-draft", Code = "DB-D", CreatedOnDate = t, IsDeleted = deleted });
            await contacts.SaveChangesAsync();
        }

        var summary = await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app, forceRefresh = true });
        Assert.Equal(4, (int)summary["Catalog"]!["TotalRecords"]!);
        Assert.Equal(2, (int)summary["Catalog"]!["NewRecordsThisMonth"]!);
        Assert.Equal(1, (int)summary["ReaderAttendance"]!["TotalVisitsThisMonth"]!);
        Assert.Equal(1, (int)summary["UserCard"]!["PendingApproval"]!);
    }

    [Fact]
    public async Task ACheckOutEndsAVisitRatherThanCountingAsAnother()
    {
        var app = Guid.NewGuid();
        foreach (var cardNumber in new[] { "DB-A", "DB-B" })
            await _host.OkAsync("IReaderAttendanceService", "CheckIn", new { applicationId = app, userName = "librarian", model = new { cardNumber, warehouseId = "room-1" } });
        await _host.OkAsync("IReaderAttendanceService", "CheckOut", new { applicationId = app, userName = "guard", model = new { cardNumber = "DB-B" } });

        var attendance = (await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app, forceRefresh = true }))["ReaderAttendance"]!;
        // Visits this month equal the two check-ins, not check-ins plus check-outs. DB-B's
        // check-out leaves one reader in the library and counts one check-out today.
        Assert.Equal([1, 2, 1, 2], new[] { "CurrentlyInLibrary", "TotalCheckInsToday", "TotalCheckOutsToday", "TotalVisitsThisMonth" }.Select(k => (int)attendance[k]!));
    }

    [Fact]
    public async Task CardsAreActiveInTheDirectReaderTypesAndNewInAnyReaderTypeThisMonth()
    {
        var app = Guid.NewGuid();
        // Cards in the "pm" category are expected in the active and direct counts; cards in the
        // "BDTDK" category are expected only among new cards.
        var direct = await _host.CategoryAsync(app, "reader-type", "pm");
        var monthlyOnly = await _host.CategoryAsync(app, "reader-type", "BDTDK");
        var month = CurrentMonth();
        var cards = new (Guid Group, string Status, DateTime Created)[]
        {
            (direct, "32", month.AddDays(3)),       // active, new, new direct
            (direct, "32", month.AddDays(-3)),      // active
            (monthlyOnly, "32", month.AddDays(3)),  // new
            (direct, "1", month.AddDays(3)),        // new, new direct
            (Guid.NewGuid(), "32", month.AddDays(3))
        };
        // The fifth card's group is no category of this application, so it is expected in none of
        // the counts. The fourth card's status "1" keeps it out of ActiveCards but not out of the
        // new and direct counts.
        await _host.IndexAsync(cards.Select((c, i) => Document(app, "user-card", $"DBC{i}",
            properties: new() { ["CreatedOnDate"] = c.Created },
            metadata: new() { ["GroupType"] = c.Group.ToString(), ["CardStatus"] = c.Status })).ToArray());

        var summary = (await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app, forceRefresh = true }))["UserCard"]!;
        Assert.Equal([2, 3, 2], new[] { "ActiveCards", "NewCardsThisMonth", "DirectCardsThisMonth" }.Select(k => (int)summary[k]!));
    }
}
