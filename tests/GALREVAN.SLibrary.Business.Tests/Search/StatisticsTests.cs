/*
 * Drives the monthly statistics service through the host. Each test uses a new application id,
 * writes users and borrow orders straight into the identity and order databases, and creates nodes
 * through the node service. It then saves and reads statistics by month. A month of 0 stands for
 * the whole year: Save returns twelve monthly rows and Get sums them. JobSave and the recurring
 * job do their saving later, so their rows are polled for.
 */
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using static GALREVAN.SLibrary.Business.Tests.Search.SearchHelpers;

namespace GALREVAN.SLibrary.Business.Tests.Search;

/// <summary>Monthly library statistics (STAT1): built from the nodes of a month, stored a row a month, merged on reading.</summary>
public class StatisticsTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public StatisticsTests(HostFixture host) => _host = host;

    /// <summary>A node of the type, created at the given time, with an archive type (value and text) when given.</summary>
    private Task<JToken> NodeAsync(Guid app, string type, string code, DateTime createdOn, Guid? archiveType = null, string? archiveName = null) =>
        _host.OkAsync("INodeService", "Save", new
        {
            applicationId = app,
            nodeEntity = new
            {
                type, code, name = code, createdOnDate = createdOn,
                metadataObj = archiveType == null
                    ? Array.Empty<object>()
                    : new object[] { new { fieldName = "ArchiveTypeId", fieldValues = archiveType.ToString(), fieldValueTexts = archiveName } }
            },
            getAncestors = false,
            createNewWorkContentVersion = false
        });

    private Task<JToken> SaveAsync(Guid app, int month, int year) =>
        _host.OkAsync("IETLLibraryStatisticcService", "Save", new { applicationId = app, model = new { month, year } });

    private Task<JToken> GetAsync(Guid app, int month, int year) =>
        _host.OkAsync("IETLLibraryStatisticcService", "Get", new { applicationId = app, model = new { month, year } });

    /// <summary>
    /// Turns a statistic's list of Label/Value items into a dictionary so whole sets of counts
    /// compare at once; a label repeated in the list makes ToDictionary throw.
    /// </summary>
    private static Dictionary<string, int> Counts(JToken statistic, string list) =>
        statistic[list]!.ToDictionary(c => c["Label"]!.ToString(), c => (int)c["Value"]!);

    /// <summary>A borrow order (its borrow form and a line an archive type) created at the given time.</summary>
    private async Task BorrowAsync(Guid app, DateTime createdOn, OrderStatusEnum status, string reader, DateTime? dueOn, params (Guid Type, string Name)[] lines)
    {
        using var scope = _host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<OrderServiceDbContext>();
        // Every order gets today's date under NgayMuon whatever its CreatedOnDate, which is why
        // the per-day and due-soon counts depend on the day the test runs.
        var order = new BaseOrderEntity
        {
            Id = Guid.NewGuid(), ApplicationId = app, Type = "borrow", CustomerId = reader, Status = (int)status, CreatedOnDate = createdOn, CustomTermEndDate = dueOn,
            MetadataContentObjs = [new MetadataValue { FieldName = "NgayMuon", FieldValues = DateTime.Now.ToString("yyyy-MM-dd") }]
        };
        var form = new BaseOrderFormEntity { OrderFormId = Guid.NewGuid(), OrderId = order.Id, ApplicationId = app, Type = "borrow", Name = "borrow", CreatedOnDate = createdOn };
        db.BaseOrders.Add(order);
        db.BaseOrderForms.Add(form);
        // One line item per tuple, each tagged with the archive type id as value and its name as
        // text, so two tuples of the same type count twice.
        foreach (var (type, name) in lines)
            db.BaseOrderLineItems.Add(new BaseOrderLineItemEntity
            {
                LineItemId = Guid.NewGuid(), OrderId = order.Id, OrderFormId = form.OrderFormId, ApplicationId = app, CustomerId = reader, CreatedOnDate = createdOn,
                MetadataContentObjs = [new MetadataValue { FieldName = "ArchiveTypeId", FieldValues = type.ToString(), FieldValueTexts = name }]
            });
        await db.SaveChangesAsync();
    }

    /// <summary>Users of the application, created at the given times: readers of a group, or staff.</summary>
    private async Task UsersAsync(Guid app, params (DateTime CreatedOn, UserTypeEnum Type, string? Group)[] users)
    {
        using var scope = _host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<IdentityStandInDbContext>();
        // Hashing the group name with MD5 gives the same Guid for the same name, so readers of one
        // group share a GroupId; user names get a random eight-character suffix to keep them
        // apart.
        foreach (var (createdOn, type, group) in users)
            db.IdmUsers.Add(new IdmUser
            {
                Id = Guid.NewGuid(), ApplicationId = app, UserName = "st-" + Guid.NewGuid().ToString("N")[..8], TypeObj = type, CreatedOnDate = createdOn,
                GroupId = group == null ? null : new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(group))), GroupName = group
            });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Two kinds of records, two copies, three readers (and a staff user) and two borrow orders (one still open, due this week)
    /// in March 2024; a record, a reader and an open order in April.
    /// </summary>
    private async Task<(Guid Books, Guid Papers)> SeedAsync(Guid app)
    {
        var (books, papers) = (Guid.NewGuid(), Guid.NewGuid());
        var march = new DateTime(2024, 3, 9, 10, 0, 0);
        // The staff user has no group and the fifth user is created in April, which leaves March
        // with two readers of one group and one of another.
        await UsersAsync(app, (march, UserTypeEnum.ReaderUser, "Sinh viên"), (march, UserTypeEnum.ReaderUser, "Sinh viên"),
            (march, UserTypeEnum.ReaderUser, "Giảng viên"), (march, UserTypeEnum.User, null), (march.AddMonths(1), UserTypeEnum.ReaderUser, "Sinh viên"));
        // Only this order has a due date, three days from now, and it carries two lines of the
        // books type.
        await BorrowAsync(app, new DateTime(2024, 3, 12, 9, 0, 0), OrderStatusEnum.InProgress, "reader-1", DateTime.UtcNow.AddDays(3), (books, "Sách"), (books, "Sách"));
        await BorrowAsync(app, new DateTime(2024, 3, 15, 9, 0, 0), OrderStatusEnum.Confirmed, "reader-1", null, (papers, "Báo"));
        await BorrowAsync(app, new DateTime(2024, 4, 1, 9, 0, 0), OrderStatusEnum.InProgress, "reader-2", null, (books, "Sách"));
        await NodeAsync(app, "filenet-record", "ST-R1", new DateTime(2024, 3, 5, 9, 0, 0), books, "Sách");
        await NodeAsync(app, "filenet-record", "ST-R2", new DateTime(2024, 3, 20, 15, 0, 0), books, "Sách");
        // Created at 23:00 on the last day of March, this record still counts in March.
        await NodeAsync(app, "filenet-record", "ST-R3", new DateTime(2024, 3, 31, 23, 0, 0), papers, "Báo");
        await NodeAsync(app, "filenet-record", "ST-R4", new DateTime(2024, 4, 2, 8, 0, 0), books, "Sách");
        await NodeAsync(app, "variant", "ST-V1", new DateTime(2024, 3, 6, 10, 0, 0));
        await NodeAsync(app, "variant", "ST-V2", new DateTime(2024, 3, 7, 10, 0, 0));
        return (books, papers);
    }

    [Fact]
    public async Task AMonthIsSavedReadAndQueuedFromItsNodes()
    {
        var app = Guid.NewGuid();
        var (books, _) = await SeedAsync(app);

        var saved = Assert.Single(await SaveAsync(app, 3, 2024));
        // 2, as many as the variant nodes seeded in March; April, which has none, later reads 0.
        Assert.Equal(2, (int)saved["RegisterIndividual"]!);
        Assert.Equal(1, (int)saved["RegisterPendingBorrow"]!);
        // The staff user without a group and the reader created in April are left out.
        Assert.Equal(new Dictionary<string, int> { ["Sinh viên"] = 2, ["Giảng viên"] = 1 }, Counts(saved, "ReaderCountObjs"));
        // Borrowed counts come from order lines: two books lines on the first order and one papers
        // line on the second.
        Assert.Equal(new Dictionary<string, int> { ["Sách"] = 2, ["Báo"] = 1 }, Counts(saved, "BorrowedBooksCountObjs"));
        // Taken on the day of the run: readers borrowing today, and loans due within the week.
        Assert.Equal(2, (int)saved["BorrowedForDay"]!);
        // 2 matches the two lines of the only order with a due date, set three days ahead.
        Assert.Equal(2, (int)saved["BooksDueWithin7Days"]!);
        // Counted from March records: R1 and R2 of the books type, R3 of the papers type; R4,
        // created in April, is left out.
        Assert.Equal(new Dictionary<string, int> { ["Sách"] = 2, ["Báo"] = 1 }, Counts(saved, "BooksCountObjs"));
        Assert.Contains(saved["BooksCountObjs"]!, c => c["Key"]!.ToString() == books.ToString());

        var read = await GetAsync(app, 3, 2024);
        Assert.Equal(2, (int)read["RegisterIndividual"]!);
        Assert.Equal(new Dictionary<string, int> { ["Sách"] = 2, ["Báo"] = 1 }, Counts(read, "BooksCountObjs"));

        // The job queues the save of the date's month.
        await _host.OkAsync("IETLLibraryStatisticcService", "JobSave", new { applicationId = app, date = new DateTime(2024, 4, 15) });
        // JobSave only queues the work, so the April row is polled for until Get stops returning
        // null.
        var april = await HostFixture.EventuallyAsync(() => GetAsync(app, 4, 2024), s => s.Type != JTokenType.Null);
        Assert.Equal(new Dictionary<string, int> { ["Sách"] = 1 }, Counts(april, "BooksCountObjs"));
        Assert.Equal(0, (int)april["RegisterIndividual"]!);

        // The host schedules the job for its application, run with the date of the day it runs on.
        _host.Services.GetRequiredService<IRecurringJobManager>().Trigger($"library-statistics-{_host.ApplicationId}");
        var today = DateTime.Now;
        // Polls until a row exists for the current month, then checks that its Month field is that
        // month.
        Assert.Equal(today.Month, (int)(await HostFixture.EventuallyAsync(() => GetAsync(_host.ApplicationId, today.Month, today.Year), s => s.Type != JTokenType.Null))["Month"]!);
    }

    [Fact]
    public async Task AWholeYearIsTwelveMonthsThatReadingSums()
    {
        var app = Guid.NewGuid();
        await SeedAsync(app);

        // Month 0 saves the whole year: twelve rows come back, in month order 1 to 12.
        var months = await SaveAsync(app, 0, 2024);
        Assert.Equal(Enumerable.Range(1, 12), months.Select(m => (int)m["Month"]!));

        var year = await GetAsync(app, 0, 2024);
        // 2 from March and 0 from every other month.
        Assert.Equal(2, (int)year["RegisterIndividual"]!);
        // Books: R1 and R2 in March plus R4 in April make 3; papers: R3 alone makes 1.
        Assert.Equal(new Dictionary<string, int> { ["Sách"] = 3, ["Báo"] = 1 }, Counts(year, "BooksCountObjs"));
    }

    [Fact]
    public async Task SavingAMonthAgainReplacesItsRowAndAnUnsavedMonthReadsAsNothing()
    {
        var app = Guid.NewGuid();
        var (books, _) = await SeedAsync(app);
        await SaveAsync(app, 3, 2024);
        // A further March record of the books type, added after the first save, which counted Sách
        // 2.
        await NodeAsync(app, "filenet-record", "ST-R5", new DateTime(2024, 3, 25, 8, 0, 0), books, "Sách");
        await SaveAsync(app, 3, 2024);

        // Only March was saved in this test, so the year reads March alone.
        var read = await GetAsync(app, 0, 2024);
        // Sách is 3, not 2 + 3 = 5, so the second save replaced the March row instead of adding
        // another.
        Assert.Equal(new Dictionary<string, int> { ["Sách"] = 3, ["Báo"] = 1 }, Counts(read, "BooksCountObjs"));
        // May was never saved, and Get answers with a JSON null for it.
        Assert.Equal(JTokenType.Null, (await GetAsync(app, 5, 2024)).Type);
    }
}
