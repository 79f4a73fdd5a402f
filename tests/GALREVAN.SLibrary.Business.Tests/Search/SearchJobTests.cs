/*
 * Runs the library's search jobs end to end. Records, copies and cards are saved through the
 * host's services and indexed in the background, so each test waits on the index with
 * HostFixture.EventuallyAsync before asserting. It then checks library search, file and line-item
 * search, the dashboard summary or the warehouse summary. RecordAsync and CopyAsync supply the
 * payload shapes those saves take, Filter the smallest library filter, and CheckInAsync writes
 * attendance straight to the library database. Each test uses a fresh application id.
 */
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using static GALREVAN.SLibrary.Business.Tests.Search.SearchHelpers;

namespace GALREVAN.SLibrary.Business.Tests.Search;

/// <summary>The search jobs (SRCH1-SRCH5), each called through the host on documents its indexers wrote.</summary>
public class SearchJobTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public SearchJobTests(HostFixture host) => _host = host;

    /// <summary>
    /// The title goes in metadata field 245a; the Name filter and the platform's title filter below
    /// both find records by it.
    /// </summary>
    private Task<JToken> RecordAsync(Guid app, string code, string title) =>
        _host.OkAsync("IFilenetRecordService", "Save", new
        {
            applicationId = app,
            model = new { code, metadataContentObj = new[] { new { fieldName = "245a", fieldValues = title } } }
        });

    /// <summary>A copy (variant node) saved through the platform's node service, whose after-saved interceptor queues its indexing.</summary>
    private Task<JToken> CopyAsync(Guid app, Guid recordId, string code, string warehouse, int status = 0, string? department = null) =>
        _host.OkAsync("INodeService", "Save", new
        {
            applicationId = app,
            nodeEntity = new
            {
                type = "variant", code, name = code, parentId = recordId, status,
                metadataObj = new[]
                {
                    new { fieldName = "952b", fieldValues = warehouse },
                    new { fieldName = "852b", fieldValues = "Kho " + warehouse[..4] },
                    new { fieldName = "DepartmentGroup", fieldValues = department ?? "" }
                }
            },
            getAncestors = false,
            createNewWorkContentVersion = false
        });

    /// <summary>
    /// Builds one condition holding one field and one comparison, with no combine operator or data
    /// type given.
    /// </summary>
    private static object Filter(string field, string op, string value) => new
    {
        conditions = new[] { new { filters = new[] { new { fieldName = field, comparisons = new[] { new { value, @operator = op } } } } } }
    };

    [Fact]
    public async Task LibrarySearchFindsTheRecordsAndCardsTheirJobsIndexed()
    {
        var app = Guid.NewGuid();
        await RecordAsync(app, "S1-0001", "Giáo trình cơ sở dữ liệu");
        await RecordAsync(app, "S1-0002", "Nhập môn mạng máy tính");
        await _host.OkAsync("IUserCardServices", "Save", new { appId = app, model = new { code = "SJC0001", name = "Le Van Cuong" } });

        // Repeats the search until exactly one record matches, since indexing runs in the
        // background; the text appears only in the first record's title.
        var records = await HostFixture.EventuallyAsync(
            () => _host.SearchAsync(new { applicationId = app, objectType = "filenet-record", filters = Filter("Name", "Contains", "cơ sở") }),
            page => (int)page["TotalRecords"]! == 1);
        Assert.Equal(["S1-0001"], Codes(records));

        // Lowercase "sjc" still finds SJC0001 by its code prefix.
        var cards = await _host.SearchAsync(new { applicationId = app, objectType = "user-card", filters = Filter("Code", "StartsWith", "sjc") });
        Assert.Equal(["SJC0001"], Codes(cards));

        // The platform's forms, which the library search overrides: without an object type every index of the application.
        var all = await HostFixture.EventuallyAsync(() => _host.OkAsync("ISearchService", "Search", new { model = new { applicationId = app } }),
            page => (int)page["TotalRecords"]! == 3);
        // Three hits come back, both records and the card, from the record and card indexes
        // together.
        Assert.Equal(["S1-0001", "S1-0002", "SJC0001"], Codes(all));
        // The platform Filter's title field matches only the second record's title.
        var titled = await _host.OkAsync("ISearchService", "Filter", new { model = new { applicationId = app, objectType = "filenet-record", title = "mạng" } });
        Assert.Equal(["S1-0002"], Codes(titled));
    }

    [Fact]
    public async Task FileAndLineItemSearchesFindCopiesAndBorrowLines()
    {
        var app = Guid.NewGuid();
        // The record Id from the save answer becomes each copy's parentId.
        var recordId = (Guid)(await RecordAsync(app, "S2-0001", "Cấu trúc dữ liệu"))["Id"]!;
        var w1 = Guid.NewGuid().ToString();
        var w2 = Guid.NewGuid().ToString();
        // Two copies in w1 and one in w2 give the 2 and 1 expected in the 952b group counts.
        await CopyAsync(app, recordId, "S2V0001", w1);
        await CopyAsync(app, recordId, "S2V0002", w1);
        await CopyAsync(app, recordId, "S2V0003", w2);

        var query = new
        {
            applicationId = app, type = "variant",
            property = new Dictionary<string, string> { ["ParentId"] = recordId.ToString(), ["GroupNames"] = "[\"952b\"]" }
        };
        // ParentId narrows the search to this record's copies. GroupNames, a JSON array inside a
        // string, asks for counts per 952b value, returned in ExtraData under that key and keyed
        // by warehouse id.
        var documents = await HostFixture.EventuallyAsync(() => _host.OkAsync("ILibrarySearchService", "FilterSearchDocument", new { applicationId = app, query }),
            page => (int)page["TotalRecords"]! == 3);
        Assert.Equal(3, (int)documents["TotalRecords"]!);
        Assert.Equal(2, (int)documents["ExtraData"]!["952b"]![w1]!);
        Assert.Equal(1, (int)documents["ExtraData"]!["952b"]![w2]!);

        // listTextSearch with one code returns that single copy, and the answer carries its
        // ParentId.
        var nodes = await _host.OkAsync("ILibrarySearchService", "Filter", new
        {
            applicationId = app,
            query = new { applicationId = app, type = "variant", listTextSearch = new[] { "S2V0002" } }
        });
        var node = Assert.Single(nodes["Content"]!);
        Assert.Equal("S2V0002", node["Code"]!.ToString());
        Assert.Equal(recordId, (Guid)node["ParentId"]!);

        // Borrow lines, indexed as the order interceptor indexes them (ISearchObjectService<OrderLineItem>).
        var orderId = Guid.NewGuid();
        // The order row is saved first, so each indexed line's OrderId names an order of type
        // "borrow" in the database.
        using (var scope = _host.Scope())
        {
            var orders = scope.ServiceProvider.GetRequiredService<OrderServiceDbContext>();
            orders.BaseOrders.Add(new BaseOrderEntity { Id = orderId, ApplicationId = app, Type = "borrow", CreatedOnDate = DateTime.Now });
            await orders.SaveChangesAsync();
            await scope.ServiceProvider.GetRequiredService<ISearchObjectService<OrderLineItem>>().IndexAsync(app,
            [
                new OrderLineItem { LineItemId = Guid.NewGuid(), OrderId = orderId, ApplicationId = app, CustomerName = "Pham Thi Dung", ItemId = "S2V0001", ItemName = "Cấu trúc dữ liệu", Quantity = 1 },
                new OrderLineItem { LineItemId = Guid.NewGuid(), OrderId = orderId, ApplicationId = app, CustomerName = "Hoang Van Em", ItemId = "S2V0003", ItemName = "Cấu trúc dữ liệu", Quantity = 1 }
            ]);
        }
        // The lineitem-borrow type and the CustomerName property pick out one of the two lines.
        var lines = await _host.OkAsync("ILibrarySearchService", "FilterLineItem", new
        {
            applicationId = app,
            query = new { applicationId = app, type = "lineitem-borrow", property = new Dictionary<string, string> { ["CustomerName"] = "Pham Thi Dung" } }
        });
        var line = Assert.Single(lines["Content"]!);
        Assert.Equal("S2V0001", line["ItemId"]!.ToString());
        Assert.Equal(orderId, (Guid)line["OrderId"]!);
    }

    [Fact]
    public async Task IndexingAndDeletingRecordsCopiesAndCardsRefreshTheCachedDashboard()
    {
        var app = Guid.NewGuid();
        var readerType = await _host.CategoryAsync(app, "reader-type", "PM");
        // Read without forceRefresh, this caches a summary with no cards. Every later read in this
        // test also skips forceRefresh, so its counts show that the writes cleared that cache.
        var before = await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app });
        Assert.Equal(0, (int)before["UserCard"]!["ActiveCards"]!);

        // No forceRefresh below: each index write (or delete) clears the cached summary.
        var recordId = (Guid)(await RecordAsync(app, "S3-0001", "Kinh tế học"))["Id"]!;
        var otherId = (Guid)(await RecordAsync(app, "S3-0002", "Vi mô"))["Id"]!;
        var copyId = (Guid)(await CopyAsync(app, recordId, "S3V0001", Guid.NewGuid().ToString()))["Id"]!;
        // The indexing jobs run in the background: wait on the index itself, so no summary is
        // computed (and cached) while a write is still on its way.
        await HostFixture.EventuallyAsync(() => _host.SearchAsync(new { applicationId = app, objectType = "variant" }), found => (int)found["TotalRecords"]! == 1);
        await HostFixture.EventuallyAsync(() => _host.SearchAsync(new { applicationId = app, objectType = "filenet-record" }), found => (int)found["TotalRecords"]! == 2);
        // Two records and one copy are in the index, and the summary counts them from there.
        var indexed = await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app });
        Assert.Equal(2, (int)indexed["Catalog"]!["TotalRecords"]!);
        Assert.Equal(1, (int)indexed["Variant"]!["TotalRecords"]!);
        // The record deletion is awaited on the index, then the summary shows one record left.
        await _host.OkAsync("IFilenetRecordService", "Delete", new { applicationId = app, ids = new[] { otherId } });
        await HostFixture.EventuallyAsync(() => _host.SearchAsync(new { applicationId = app, objectType = "filenet-record" }), found => (int)found["TotalRecords"]! == 1);
        var unindexed = await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app });
        Assert.Equal(1, (int)unindexed["Catalog"]!["TotalRecords"]!);
        // The platform's delete without an object type looks in every index of the application.
        await _host.OkAsync("ISearchService", "DeleteMany", new { applicationId = app.ToString(), documentIds = new[] { copyId.ToString() } });
        // Read right after the platform delete, with no wait on the index, and expected to show no
        // copies.
        Assert.Equal(0, (int)(await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app }))["Variant"]!["TotalRecords"]!);

        // cardStatus 32 and a groupType naming the PM reader type put this card among ActiveCards,
        // read straight after the save.
        var card = await _host.OkAsync("IUserCardServices", "Save", new
        {
            appId = app,
            model = new { code = "SJD0001", name = "Vu Thi Hoa", cardStatus = 32, groupType = new { id = readerType, name = "PM" } }
        });
        var saved = await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app });
        Assert.Equal(1, (int)saved["UserCard"]!["ActiveCards"]!);

        await _host.OkAsync("IUserCardServices", "Delete", new { appId = app, ids = new[] { (Guid)card["Id"]! } });
        // Waits until the card is gone from the index before reading the summary, so ActiveCards
        // is back to 0.
        await HostFixture.EventuallyAsync(() => _host.SearchAsync(new { applicationId = app, objectType = "user-card" }), found => (int)found["TotalRecords"]! == 0);
        var deleted = await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app });
        Assert.Equal(0, (int)deleted["UserCard"]!["ActiveCards"]!);
    }

    [Fact]
    public async Task DashboardCountsTheIndexAndTheDatabaseAndRefreshesOnDemand()
    {
        var app = Guid.NewGuid();
        var library = Guid.NewGuid();
        var recordId = (Guid)(await RecordAsync(app, "S4-0001", "Hệ điều hành"))["Id"]!;
        // Both copies carry the same DepartmentGroup, which the summary reports under
        // Variant.Libraries.
        await CopyAsync(app, recordId, "S4V0001", Guid.NewGuid().ToString(), department: library.ToString());
        await CopyAsync(app, recordId, "S4V0002", Guid.NewGuid().ToString(), department: library.ToString());
        // Creates one borrow order and one return form dated now, plus four line items of distinct
        // statuses; the circulation counts expected below come from these rows.
        using (var scope = _host.Scope())
        {
            var orders = scope.ServiceProvider.GetRequiredService<OrderServiceDbContext>();
            var borrow = new BaseOrderEntity { Id = Guid.NewGuid(), ApplicationId = app, Type = "borrow", CreatedOnDate = DateTime.Now };
            orders.BaseOrders.Add(borrow);
            orders.BaseOrderForms.Add(new BaseOrderFormEntity { OrderFormId = Guid.NewGuid(), OrderId = borrow.Id, ApplicationId = app, Type = "return", CreatedOnDate = DateTime.Now });
            foreach (var status in new[] { BaseOrderLineItemStatus.OrderLoanDelivered, BaseOrderLineItemStatus.OrderLoanApproved, BaseOrderLineItemStatus.OrderReturned, BaseOrderLineItemStatus.OrderLoanExtend })
                orders.BaseOrderLineItems.Add(new BaseOrderLineItemEntity { LineItemId = Guid.NewGuid(), OrderId = borrow.Id, ApplicationId = app, Status = (int)status });
            await orders.SaveChangesAsync();
        }
        // One check-in now gives CurrentlyInLibrary 1.
        await CheckInAsync(app, DateTime.Now);

        // forceRefresh is sent on every try, and the wait ends only once both index counts are in,
        // so the summary reflects the indexed copies.
        var summary = await HostFixture.EventuallyAsync(() => _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app, forceRefresh = true }),
            s => (int)s["Catalog"]!["TotalRecords"]! == 1 && (int)s["Variant"]!["TotalRecords"]! == 2);
        // Both copies share one DepartmentGroup, so there is one library entry with Count 2.
        var counted = Assert.Single(summary["Variant"]!["Libraries"]!);
        Assert.Equal(library, (Guid)counted["LibraryId"]!);
        Assert.Equal(2, (int)counted["Count"]!);
        var circulation = summary["Circulation"]!;
        Assert.Equal([1, 1, 2, 1, 1], new[] { "BorrowToday", "ReturnToday", "BorrowingCount", "ReturnedCount", "OverdueCount" }.Select(k => (int)circulation[k]!));
        Assert.Equal(1, (int)summary["ReaderAttendance"]!["CurrentlyInLibrary"]!);

        // A check-in the cache does not know of shows only when a refresh is asked for.
        await CheckInAsync(app, DateTime.Now);
        // Without a refresh the second check-in is not seen and TotalCheckInsToday stays 1;
        // forcing a refresh gives 2.
        Assert.Equal(1, (int)(await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app }))["ReaderAttendance"]!["TotalCheckInsToday"]!);
        Assert.Equal(2, (int)(await _host.OkAsync("ILibraryDashboardService", "GetSummary", new { applicationId = app, forceRefresh = true }))["ReaderAttendance"]!["TotalCheckInsToday"]!);
    }

    /// <summary>
    /// Writes an attendance row straight through SLibraryDbContext rather than through a service.
    /// The card number takes the instant's ticks, so each call gets its own.
    /// </summary>
    private async Task CheckInAsync(Guid app, DateTime at)
    {
        using var scope = _host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<GALREVAN.SLibrary.DB.SLibraryDbContext>();
        db.ReaderAttendanceLogs.Add(new GALREVAN.SLibrary.Entities.ReaderAttendanceLog
        {
            Id = Guid.NewGuid(), ApplicationId = app, CardNumber = "S4C" + at.Ticks, ReaderName = "Reader", CheckInTime = at,
            Status = GALREVAN.SLibrary.Entities.ReaderAttendanceStatus.CheckedIn, CreatedOnDate = at
        });
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task WarehouseSummaryAndVariantReportIdsComeFromTheIndexedCopies()
    {
        var app = Guid.NewGuid();
        var recordId = (Guid)(await RecordAsync(app, "S5-0001", "Toán rời rạc"))["Id"]!;
        var w1 = Guid.NewGuid().ToString();
        var w2 = Guid.NewGuid().ToString();
        var copies = new List<Guid>();
        // Copy statuses are 0, 1 and 0: w1 holds one copy of status 0 and one of status 1, w2 one
        // of status 0.
        foreach (var (code, warehouse, status) in new[] { ("S5V0001", w1, 0), ("S5V0002", w1, 1), ("S5V0003", w2, 0) })
            copies.Add((Guid)(await CopyAsync(app, recordId, code, warehouse, status))["Id"]!);

        // The summary is keyed by the record id's string, each entry a list of warehouses. The
        // wait ends when their TotalCount sums to three.
        var summary = await HostFixture.EventuallyAsync(
            () => _host.OkAsync("ILibrarySearchService", "GetCatalogWarehouseSummary", new { applicationId = app, catalogIds = new[] { recordId } }),
            s => s[recordId.ToString()]!.Sum(w => (int)w["TotalCount"]!) == 3);
        var warehouses = summary[recordId.ToString()]!.ToDictionary(w => w["WarehouseId"]!.ToString());
        // The expectations count status 0 as available and status 1 as borrowed, giving w1 2, 1, 1
        // and w2 1, 1, 0.
        Assert.Equal([2, 1, 1], new[] { "TotalCount", "AvailableCount", "BorrowedCount" }.Select(k => (int)warehouses[w1][k]!));
        Assert.Equal([1, 1, 0], new[] { "TotalCount", "AvailableCount", "BorrowedCount" }.Select(k => (int)warehouses[w2][k]!));
        // WarehouseName is the 852b value CopyAsync wrote: Kho plus the warehouse id's first four
        // characters.
        Assert.Equal("Kho " + w1[..4], warehouses[w1]["WarehouseName"]!.ToString());

        // The report's id stream, through the host: the list of the pages it yields.
        var pages = await _host.OkAsync("ILibrarySearchService", "ReadVariantReportIds", new
        {
            applicationId = app, filters = new { Conditions = new[] { new { Filters = new[] { new { FieldName = "952b", Comparisons = new[] { new { Value = w1 } } } } } } }
        });
        // Through the host the id stream comes back as a list of pages. Flattened and sorted, it
        // holds exactly the two w1 copies.
        Assert.Equal(copies.Take(2).Order(), pages.SelectMany(page => page).Select(id => (Guid)id).Order());
    }
}
