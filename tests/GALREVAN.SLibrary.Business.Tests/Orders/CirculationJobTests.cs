/*
 * Drives the library's circulation and stock endpoints end to end through one shared host. Each
 * test opens an OrdersDesk on the fixture and sets up loans, either with the desk's lending and
 * command calls or by writing order rows straight into OrderServiceDbContext. It then calls
 * LibraryReturnService, LibraryRenewalService or IStockQuantLibraryService by service and method
 * name and checks the JSON answer or the 400 message. Renewal tests first create circulation
 * policies through PolicyAsync and pass a policy id into each call, so one loan can be judged
 * against several policies.
 */
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.SWarehouse.Business.Stock.StockQuant;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Orders;

/// <summary>Returns with receipts and history (ORD12), renewal (ORD13) and stock quants (ORD15) through the host.</summary>
public class CirculationJobTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// xUnit's IClassFixture gives every test of this class the same HostFixture, so they share its
    /// host and data; item ids carry per-test prefixes (ORD12-, ORD13-, ORD15-), so lookups by item
    /// id don't match another test's rows.
    /// </summary>
    private readonly HostFixture _host;
    public CirculationJobTests(HostFixture host) => _host = host;

    [Fact]
    public async Task ReturnCommandWritesAReceiptOfItsLinesThatTheHistoryListsWithItsNumberAndDates()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var due = DateTime.Today.AddDays(7);
        // Lends two copies under order number ORD12-1; the loan's Id is used below to find the
        // order and its forms.
        var loan = await desk.LendAsync("ORD12-1", due, "ORD12-A", "ORD12-B");

        // Both copies go back in one command; the null is the date argument, which only the
        // borrow-extend calls below fill.
        await desk.CommandAsync("return", null, "ORD12-A", "ORD12-B");

        // Of the order's forms exactly one must have Type "return"; Single throws if the command
        // wrote none or several.
        var receipt = (await desk.FindOrderAsync(loan["Id"]!.ToString()))["OrderFormEntities"]!.Single(f => (string?)f["Type"] == "return");
        // Sorting the item ids keeps the check independent of the order the lines were stored in.
        Assert.Equal(new[] { "ORD12-A", "ORD12-B" }, receipt["LineItemEntities"]!.Select(l => (string?)l["ItemId"]).OrderBy(x => x));
        // A null customerId asks for the history of every reader in the application.
        var history = await desk.OkAsync("LibraryReturnService", "GetHistoryAsync", new { appId = desk.App, customerId = (string?)null, page = 1, pageSize = 50 });
        var item = history["Content"]!.Single(x => (string?)x["ItemId"] == "ORD12-A");
        // The history entry must point at the receipt's form, tying it back to the return just
        // written.
        Assert.Equal(receipt["OrderFormId"]!.ToString(), item["OrderFormId"]!.ToString());
        Assert.Equal(OrdersDesk.Returned, (int)item["Status"]!);
        // The receipt number is expected as the loan's order number followed by "/T1".
        Assert.Equal("ORD12-1/T1", (string?)item["ReceiptNumber"]);
        // Dates come back as yyyy-MM-dd strings: DueOn is the date given at lending, ReturnedOn is
        // today.
        Assert.Equal(due.ToString("yyyy-MM-dd"), (string?)item["DueOn"]);
        Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string?)item["ReturnedOn"]);
        // A copy due today and returned today still gets the plain Returned status.
        await desk.LendAsync("ORD12-2", DateTime.Today, "ORD12-T");
        Assert.Equal(OrdersDesk.Returned, (int)(await desk.CommandAsync("return", null, "ORD12-T")).Single()["Status"]!);
    }

    [Fact]
    public async Task CopyHistoryShowsEachLoanOfTheCopyAtItsLatestStep()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var reader = Guid.NewGuid();
        using (var scope = _host.Scope())
        {
            var db = scope.ServiceProvider.GetRequiredService<OrderServiceDbContext>();
            // Two loans of the same copy by the same reader, 30 and 2 days ago; each line reuses
            // its order's Id as LineItemId.
            var loans = new[] { (Guid.NewGuid(), DateTime.Today.AddDays(-30)), (Guid.NewGuid(), DateTime.Today.AddDays(-2)) };
            foreach (var (orderId, on) in loans)
            {
                db.BaseOrders.Add(new BaseOrderEntity { Id = orderId, ApplicationId = desk.App, Type = "borrow", PartnersFormId = reader, PartnersName = "Reader ORD12" });
                db.BaseOrderLineItems.Add(new BaseOrderLineItemEntity
                {
                    LineItemId = orderId, OrderId = orderId, OrderFormId = Guid.NewGuid(), ApplicationId = desk.App, ItemId = "ORD12-COPY",
                    Status = OrdersDesk.OnLoan, RecordedAt = on, Metadata = "{\"barcode\":\"BC-ORD12\"}", CreatedOnDate = on,
                });
            }
            // A third loan, of a copy whose barcode BC-ORD123 begins with BC-ORD12; the count of 2
            // below shows the barcode lookup does not match by prefix.
            var other = Guid.NewGuid();
            db.BaseOrders.Add(new BaseOrderEntity { Id = other, ApplicationId = desk.App, Type = "borrow", PartnersFormId = reader });
            db.BaseOrderLineItems.Add(new BaseOrderLineItemEntity
            {
                LineItemId = other, OrderId = other, OrderFormId = Guid.NewGuid(), ApplicationId = desk.App, ItemId = "ORD12-COPY3",
                Status = OrdersDesk.OnLoan, Metadata = "{\"barcode\":\"BC-ORD123\",\"note\":\"\"}", CreatedOnDate = DateTime.Today,
            });
            // The return step of the older loan carries no barcode metadata; it is linked only
            // through OrderId and OrigLineItemId, both equal to that loan's Id, plus the ItemId.
            db.BaseOrderLineItems.Add(new BaseOrderLineItemEntity
            {
                LineItemId = Guid.NewGuid(), OrderId = loans[0].Item1, OrderFormId = Guid.NewGuid(), ApplicationId = desk.App, ItemId = "ORD12-COPY",
                OrigLineItemId = loans[0].Item1, Status = OrdersDesk.Returned, CreatedOnDate = DateTime.Today.AddDays(-20),
            });
            // Saving inside the scope commits all four rows before the context is disposed and the
            // endpoint reads them.
            await db.SaveChangesAsync();
        }

        var history = await desk.OkAsync("LibraryReturnService", "GetVariantCirculationHistoryAsync", new { appId = desk.App, barcode = "BC-ORD12" });

        var items = history["Content"]!.ToList();
        // Two entries, one per loan of BC-ORD12: the return step folds into its loan instead of
        // adding a third row, and the ORD12-COPY3 loan is left out.
        Assert.Equal(2, items.Count);
        // Only the loan from 2 days ago is still out, so it is items[0]; items[1] is the
        // 30-day-old loan shown at its later Returned step.
        Assert.True((bool)items[0]["IsCurrentlyBorrowing"]!);
        Assert.Equal(OrdersDesk.Returned, (int)items[1]["Status"]!);
        Assert.False((bool)items[1]["IsCurrentlyBorrowing"]!);
        // BorrowerName comes from the order's PartnersName.
        Assert.All(items, x => Assert.Equal("Reader ORD12", (string?)x["BorrowerName"]));
        // An empty barcode yields an empty page rather than every copy.
        var none = await desk.OkAsync("LibraryReturnService", "GetVariantCirculationHistoryAsync", new { appId = desk.App, barcode = "" });
        Assert.Empty(none["Content"]!);
    }

    [Fact]
    public async Task ReturnRefusesARequestThatIsNotAReturnAndACopyWithNoLoan()
    {
        var desk = await OrdersDesk.OpenAsync(_host);

        // ORD12-X has no loan, yet the message is InvalidReturnRequest, so the check on the
        // command comes before the loan lookup.
        Assert.Equal("InvalidReturnRequest", await desk.FailAsync("LibraryReturnService", "ReturnAsync",
            new { appId = desk.App, request = new { command = "borrow-extend", itemIds = new[] { "ORD12-X" } } }));
        // A copy with no open loan fails with LoanNotFoundOrAmbiguous.
        Assert.Equal("LoanNotFoundOrAmbiguous", await desk.FailAsync("LibraryReturnService", "ReturnAsync",
            new { appId = desk.App, request = new { command = "return", itemIds = new[] { "ORD12-NO-LOAN" } } }));
    }

    [Fact]
    public async Task RenewalInfoCountsTheLoansRenewalsAgainstThePolicyLimit()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var policy = await PolicyAsync(desk, "ORD13-P1", 1, true);
        var loan = await desk.LendAsync("ORD13-1", DateTime.Today.AddDays(7), "ORD13-A");
        // GetInfoAsync is keyed by the loan's line id, taken from the single line of the lending
        // answer.
        var lineId = OrdersDesk.Lines(loan).Single()["LineItemId"]!.ToString();

        var before = await desk.OkAsync("LibraryRenewalService", "GetInfoAsync", new { appId = desk.App, lineItemId = lineId, circulationPolicyId = policy });
        // Moving the due date to 21 days out counts as one renewal.
        await desk.CommandAsync("borrow-extend", DateTime.Today.AddDays(21), "ORD13-A");
        var after = await desk.OkAsync("LibraryRenewalService", "GetInfoAsync", new { appId = desk.App, lineItemId = lineId, circulationPolicyId = policy });

        Assert.Equal("ORD13-1", (string?)before["OrderNumber"]);
        Assert.Equal("Reader ORD13-1", (string?)before["ReaderName"]);
        Assert.Equal(DateTime.Today.AddDays(7), (DateTime)before["CurrentDueDate"]!);
        Assert.Equal(0, (int)before["RenewalCount"]!);
        Assert.True((bool)before["CanRenew"]!);
        Assert.Equal(DateTime.Today.AddDays(21), (DateTime)after["CurrentDueDate"]!);
        // With limit 1, count 0 gives CanRenew true; after one extension the count reaches the
        // limit and CanRenew turns false.
        Assert.Equal(1, (int)after["RenewalCount"]!);
        Assert.False((bool)after["CanRenew"]!);
    }

    [Fact]
    public async Task RenewalLimitOfThePolicyIsNoneWhenUnsetAndAllWhenZero()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        // One policy with a null maxRenewalCount and one with zero; the same loan is checked
        // against both.
        var unlimited = await PolicyAsync(desk, "ORD13-P2", null, true);
        var never = await PolicyAsync(desk, "ORD13-P3", 0, true);
        var loan = await desk.LendAsync("ORD13-2", DateTime.Today.AddDays(7), "ORD13-B");
        var lineId = OrdersDesk.Lines(loan).Single()["LineItemId"]!.ToString();
        // Two extensions bring RenewalCount to 2.
        await desk.CommandAsync("borrow-extend", DateTime.Today.AddDays(14), "ORD13-B");
        await desk.CommandAsync("borrow-extend", DateTime.Today.AddDays(21), "ORD13-B");

        var free = await desk.OkAsync("LibraryRenewalService", "GetInfoAsync", new { appId = desk.App, lineItemId = lineId, circulationPolicyId = unlimited });
        var none = await desk.OkAsync("LibraryRenewalService", "GetInfoAsync", new { appId = desk.App, lineItemId = lineId, circulationPolicyId = never });

        Assert.Equal(2, (int)free["RenewalCount"]!);
        // With no limit, 2 renewals still allow another; with a limit of 0 no renewal is allowed
        // at all.
        Assert.True((bool)free["CanRenew"]!);
        Assert.False((bool)none["CanRenew"]!);
    }

    [Fact]
    public async Task RenewalRefusesAnInactivePolicyAReturnedLoanAndARequestWithoutItsLoan()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        // Both policies allow 3 renewals; only their active flag differs.
        var inactive = await PolicyAsync(desk, "ORD13-P4", 3, false);
        var active = await PolicyAsync(desk, "ORD13-P5", 3, true);
        var loan = await desk.LendAsync("ORD13-3", DateTime.Today.AddDays(7), "ORD13-C");
        var lineId = OrdersDesk.Lines(loan).Single()["LineItemId"]!.ToString();

        // GetInfoAsync refuses a policy that is not active.
        Assert.Equal("ActiveCirculationPolicyNotFound", await desk.FailAsync("LibraryRenewalService", "GetInfoAsync",
            new { appId = desk.App, lineItemId = lineId, circulationPolicyId = inactive }));
        // A RenewAsync request without an extendDate is refused as InvalidRenewalRequest.
        Assert.Equal("InvalidRenewalRequest", await desk.FailAsync("LibraryRenewalService", "RenewAsync",
            new { appId = desk.App, request = new { command = "borrow-extend", circulationPolicyId = active, itemIds = new[] { "ORD13-C" }, lineItemIds = new[] { lineId } } }));
        // A dated request whose lineItemIds entry is not the copy's current loan line is answered
        // with LoanChangedPleaseReload.
        Assert.Equal("LoanChangedPleaseReload", await desk.FailAsync("LibraryRenewalService", "RenewAsync",
            new { appId = desk.App, request = new { command = "borrow-extend", extendDate = DateTime.Today.AddDays(30), circulationPolicyId = active, itemIds = new[] { "ORD13-C" }, lineItemIds = new[] { Guid.NewGuid() } } }));
        // The return comes last because every check above needs the loan still open.
        await desk.CommandAsync("return", null, "ORD13-C");
        Assert.Equal("LoanNotFoundOrNotActive", await desk.FailAsync("LibraryRenewalService", "GetInfoAsync",
            new { appId = desk.App, lineItemId = lineId, circulationPolicyId = active }));
    }

    [Fact]
    public async Task StockQuantOfALotStaysWithOnePackage()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var lot = Guid.NewGuid();
        var first = Guid.NewGuid();
        var other = Guid.NewGuid();
        // Each call builds one quant of quantity 1 on the same lot, differing only by name.
        object Quants(string name) => new[] { new { LotId = lot, Name = name, Quantity = 1m } };

        await desk.OkAsync("IStockQuantLibraryService", "SaveAsync", new { applicationId = desk.App, stockQuantPackageId = first, stockQuants = Quants("ORD15-1"), actorId = Guid.NewGuid() });
        // A second save for the same package and lot succeeds and replaces the name.
        await desk.OkAsync("IStockQuantLibraryService", "SaveAsync", new { applicationId = desk.App, stockQuantPackageId = first, stockQuants = Quants("ORD15-2"), actorId = Guid.NewGuid() });
        // The same lot under another package is refused with StockQuantUsed.
        var refused = await desk.FailAsync("IStockQuantLibraryService", "SaveAsync", new { applicationId = desk.App, stockQuantPackageId = other, stockQuants = Quants("ORD15-3"), actorId = Guid.NewGuid() });
        // A blank lot id string yields an empty answer rather than an error.
        var byBlankLot = await desk.OkAsync("IStockQuantLibraryService", "GetByLotIdAsync", new { applicationId = desk.App, lotId = " " });

        Assert.Equal("StockQuantUsed", refused);
        Assert.Empty(byBlankLot);
        using var scope = _host.Scope();
        // Reading through the repository in a new scope shows the refused save left the lot with
        // the first package and the name from the second save.
        var quant = await scope.ServiceProvider.GetRequiredService<IStockQuantRepository>().FindAsyncByLotId(desk.App, lot);
        Assert.Equal(first, quant!.PackageId);
        Assert.Equal("ORD15-2", quant.Name);
    }

    /// <summary>
    /// Derives the name, group type and archive type from the code, e.g. ORD13-P1 gives "Policy
    /// ORD13-P1" and "g-ORD13-P1". A null maxRenewalCount is sent as null. Returns the Id of the
    /// created policy.
    /// </summary>
    private static async Task<Guid> PolicyAsync(OrdersDesk desk, string code, int? maxRenewalCount, bool isActive)
    {
        var created = await desk.OkAsync("ICirculationPolicyService", "Create", new
        {
            applicationId = desk.App,
            model = new { code, name = "Policy " + code, groupTypeId = "g-" + code, archiveTypeId = "a-" + code, maxRenewalCount, isActive }
        });
        return Guid.Parse(created["Id"]!.ToString());
    }
}
