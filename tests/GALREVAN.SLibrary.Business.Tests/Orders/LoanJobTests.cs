/*
 * Drives the loan jobs end to end through the host with OrdersDesk, which calls IOrderService,
 * ICartService, IProcessLineItemsService and the status and search services as the signed-in
 * administrator. All tests share one HostFixture and so one application's data, which is why each
 * uses its own order numbers, item ids or fresh Guids and filters answers by them. Most tests save
 * a loan with LendAsync and change it, either by saving the reloaded order back with an extra form
 * or by a line command. They then reload it with FindOrderAsync and read it with Lines and Meta.
 */
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Orders;

/// <summary>The loan jobs (ORD1-ORD7, ORD11, ORD14) through the host as it joins them.</summary>
public class LoanJobTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public LoanJobTests(HostFixture host) => _host = host;

    [Fact]
    public async Task LoanIsSavedWithItsTermAndLoadedWithLinesInSortOrder()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var due = new DateTime(2031, 3, 5);
        // The lines are sent B first, then A, and their SortOrder values 2 and 1 are what put A
        // first when the order is read back.
        var saved = await desk.SaveOrderAsync(new
        {
            Type = "borrow", OrderNumber = "ORD1-1", CustomerId = "reader-ord1", Status = OrdersDesk.OnLoan, CustomTermEndDate = due,
            OrderFormEntities = new[] { new { Type = "borrow", Name = "borrow", LineItemEntities = new[]
            {
                new { ItemId = "ORD1-B", Quantity = 1.0, MetadataContentObjs = new[] { new { FieldName = "SortOrder", FieldValues = "2" } } },
                new { ItemId = "ORD1-A", Quantity = 1.0, MetadataContentObjs = new[] { new { FieldName = "SortOrder", FieldValues = "1" } } },
            } } }
        });

        var found = await desk.FindOrderAsync(saved["Id"]!.ToString());
        var lines = OrdersDesk.Lines(found).ToList();
        Assert.Equal(new[] { "ORD1-A", "ORD1-B" }, lines.Select(l => (string?)l["ItemId"]));
        // The lines are sent with no Status and no customTermEndDate, yet each comes back OnLoan
        // with the order's due date, so the save copies both down from the order.
        Assert.All(lines, l => Assert.Equal(OrdersDesk.OnLoan, (int)l["Status"]!));
        Assert.All(lines, l => Assert.Equal(due, DateTime.Parse(OrdersDesk.Meta(l, "customTermEndDate")!)));
        // Saving does not duplicate SortOrder: each line still has one such entry.
        Assert.All(lines, l => Assert.Single(l["MetadataContentObjs"]!, m => (string?)m["FieldName"] == "SortOrder"));
        // CustomerId is also copied from the order onto the lines.
        Assert.Equal("reader-ord1", (string?)lines[0]["CustomerId"]);

        // No other test uses reader-ord1, so filtering by type and customer must give exactly this
        // order.
        var listed = await desk.OkAsync("IOrderService", "GetAllAsync", new { applicationId = desk.App, queryModel = new { Type = "borrow", CustomerId = "reader-ord1" } });
        Assert.Equal(saved["Id"]!.ToString(), listed["Content"]!.Single()["Id"]!.ToString());
    }

    [Fact]
    public async Task ReturnFormRecalculatesTheLoanLinesAndCompletesTheOrder()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var loan = await desk.LendAsync("ORD2-1", DateTime.Today.AddDays(10), "ORD2-A", "ORD2-B");
        // The reloaded order is edited in place and saved back whole, so the new form sits beside
        // the borrow form already stored.
        var order = (JObject)await desk.FindOrderAsync(loan["Id"]!.ToString());
        var forms = (JArray)order["OrderFormEntities"]!;
        // Each return line points at a borrow line through OrigLineItemId; both lines are marked
        // Returned, so which return line pairs with which borrow line does not change the outcome.
        forms.Add(JObject.FromObject(new { Type = "return", Name = "1", LineItemEntities = new[]
        {
            new { ItemId = "ORD2-A", Quantity = 1.0, Status = OrdersDesk.Returned, OrigLineItemId = OrdersDesk.Lines(order).First()["LineItemId"] },
            new { ItemId = "ORD2-B", Quantity = 1.0, Status = OrdersDesk.Returned, OrigLineItemId = OrdersDesk.Lines(order).Last()["LineItemId"] },
        } }));

        var saved = await desk.SaveOrderAsync(order);

        // Once every loan line is returned the whole order becomes Returned, and the save's answer
        // already carries that status.
        Assert.Equal(OrdersDesk.Returned, (int)saved["Status"]!);
        var found = await desk.FindOrderAsync(loan["Id"]!.ToString());
        Assert.All(OrdersDesk.Lines(found), l => Assert.Equal(OrdersDesk.Returned, (int)l["Status"]!));
    }

    [Fact]
    public async Task OrderStaysPartiallyShippedWhileALoanIsOutAndExtensionLinesAlreadyCompletedAreSkipped()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var loan = await desk.LendAsync("ORD2-2", DateTime.Today.AddDays(10), "ORD2-C", "ORD2-D");
        var order = (JObject)await desk.FindOrderAsync(loan["Id"]!.ToString());
        ((JArray)order["OrderFormEntities"]!).Add(JObject.FromObject(new { Type = "borrow-extend", Name = "1", LineItemEntities = new[]
        {
            new { ItemId = "ORD2-C", Quantity = 1.0, Status = OrdersDesk.Returned },
            new { ItemId = "ORD2-D", Quantity = 1.0, Status = OrdersDesk.Overdue },
        } }));

        // The extension form carries one line already Returned and one Overdue, and neither has
        // OrigLineItemId.
        var saved = await desk.SaveOrderAsync(order);

        // ORD2-D is still out, so the order is PartiallyShipped rather than Returned.
        Assert.Equal(OrdersDesk.PartiallyShipped, (int)saved["Status"]!);
        var lines = OrdersDesk.Lines(await desk.FindOrderAsync(loan["Id"]!.ToString())).ToDictionary(l => (string)l["ItemId"]!);
        // The Returned extension line is skipped, so ORD2-C keeps OnLoan, while the Overdue one is
        // carried onto ORD2-D.
        Assert.Equal(OrdersDesk.OnLoan, (int)lines["ORD2-C"]["Status"]!);
        Assert.Equal(OrdersDesk.Overdue, (int)lines["ORD2-D"]["Status"]!);
    }

    [Fact]
    public async Task CartLinesAreEnrichedFromTheCatalogueAndAddedUp()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        // The line's ItemId matches this node's Code, and the stored line's bookId, equal to the
        // node's Id, shows that this node is what the cart read.
        var book = await desk.OkAsync("INodeService", "SaveAsync", new
        {
            applicationId = desk.App, getAncestors = false, createNewWorkContentVersion = false,
            nodeEntity = new
            {
                Type = "variant", Code = "ORD3-BOOK", Name = "Truyen Kieu",
                MetadataContentObj = new[]
                {
                    new { FieldName = "100a", FieldValues = "Nguyen Du" }, new { FieldName = "110b", FieldValues = "Thi hao" },
                    new { FieldName = "260b", FieldValues = "Van hoc" }, new { FieldName = "260c", FieldValues = "2020" },
                    new { FieldName = "300a", FieldValues = "320" },
                }
            }
        });
        var line = new { ItemId = "ORD3-BOOK", Quantity = 1.0 };
        // The same line is added twice, and the second add merges into the first, giving one line
        // of Quantity 2.0 rather than two lines.
        await desk.OkAsync("ICartService", "AddItemToCartAsync", new { applicationId = desk.App, cartType = "cart", orderFormType = "cart", newLineItems = new[] { line } });
        var cart = await desk.OkAsync("ICartService", "AddItemToCartAsync", new { applicationId = desk.App, cartType = "cart", orderFormType = "cart", newLineItems = new[] { line } });

        // The cart is stored as an order whose id is the answer's CartId, and its lines sit in a
        // form of type "cart".
        var stored = OrdersDesk.Lines(await desk.FindOrderAsync(cart["CartId"]!.ToString()), "cart").Single();
        Assert.Equal(2.0, (double)stored["Quantity"]!);
        Assert.Equal("Truyen Kieu", (string?)stored["ItemName"]);
        Assert.Equal(book["Id"]!.ToString(), OrdersDesk.Meta(stored, "bookId"));
        // tentacgia joins 100a and 110b with "; ". thongtinxuatban puts fixed labels before 260b
        // and 260c, and motavatly puts one before 300a.
        Assert.Equal("Nguyen Du; Thi hao", OrdersDesk.Meta(stored, "tentacgia"));
        Assert.Equal("Nhà xuất bản Van hoc; năm xuất bản 2020", OrdersDesk.Meta(stored, "thongtinxuatban"));
        Assert.Equal("Số trang 320", OrdersDesk.Meta(stored, "motavatly"));
    }

    [Fact]
    public async Task LineUpsertInsertsThenUpdatesTheSameRowAndRefusesALineWithoutItsOrder()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var loan = await desk.LendAsync("ORD5-1", DateTime.Today.AddDays(7), "ORD5-A");
        var orderId = Guid.Parse(loan["Id"]!.ToString());
        var formId = Guid.Parse(loan["OrderFormEntities"]![0]!["OrderFormId"]!.ToString());
        // The repository is resolved from a scope of the host's own services, bypassing the HTTP
        // endpoint, and the scope is disposed when the test ends.
        using var scope = _host.Scope();
        var repository = scope.ServiceProvider.GetRequiredService<IOrderLineItemRepository>();
        // The line belongs to the loan's existing order and borrow form, taking both ids from the
        // saved answer.
        var line = new BaseOrderLineItemEntity { OrderId = orderId, OrderFormId = formId, ItemId = "ORD5-B", Quantity = 1, Status = OrdersDesk.OnLoan };

        // The same entity instance is saved twice. The equal LineItemIds and the single ORD5-B row
        // show that the second save updates the inserted row rather than adding one.
        var inserted = (await repository.SaveAsync(desk.App, new[] { line }, Guid.NewGuid())).Single();
        line.Status = OrdersDesk.Returned;
        line.ItemName = "Renamed";
        var updated = (await repository.SaveAsync(desk.App, new[] { line }, Guid.NewGuid())).Single();

        Assert.Equal(inserted.LineItemId, updated.LineItemId);
        var rows = (await repository.GetByOrderFormAsync(desk.App, formId)).Where(x => x.ItemId == "ORD5-B").ToList();
        Assert.Equal(OrdersDesk.Returned, Assert.Single(rows).Status);
        Assert.Equal("Renamed", rows[0].ItemName);
        // A line with a form but no OrderId is refused with an ArgumentException whose message is
        // the code OrderIdMissing.
        var error = await Assert.ThrowsAsync<ArgumentException>(() =>
            repository.SaveAsync(desk.App, new[] { new BaseOrderLineItemEntity { OrderFormId = formId, ItemId = "ORD5-C" } }, Guid.NewGuid()));
        Assert.Equal("OrderIdMissing", error.Message);
    }

    [Fact]
    public async Task LineStatusQueriesFindTheItemsStillOnLoan()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        // The item ids are fresh Guids because the open-loan answer is parsed back as a Guid, and
        // fresh ids keep lines from other tests out of the counts.
        var out1 = Guid.NewGuid().ToString();
        var back = Guid.NewGuid().ToString();
        await desk.LendAsync("ORD6-1", DateTime.Today.AddDays(7), out1, back);
        // Only back is returned, so out1 is the one line still OnLoan: the count is 1 and the open
        // check lists out1 alone.
        await desk.CommandAsync("return", null, back);

        var count = await desk.OkAsync("ILibraryOrderStatusService", "CountLineItemStatus", new { applicationId = desk.App, itemIds = new[] { out1, back }, statuses = new[] { OrdersDesk.OnLoan } });
        var open = await desk.OkAsync("ILibraryOrderStatusService", "LibraryOrderCheckStatus", new { applicationId = desk.App, itemIds = new[] { out1, back } });

        Assert.Equal(1, (int)count);
        Assert.Equal(Guid.Parse(out1), Guid.Parse(open.Single().ToString()));
    }

    [Fact]
    public async Task SavedLoanIsLoggedAndIndexedButANewOrderIsNot()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        // The audit log is attached before both saves, so the log events of either would be
        // captured.
        var audit = AuditLog.Attach(_host);
        var loan = await desk.LendAsync("ORD7-1", DateTime.Today.AddDays(7), "ORD7-A");
        // With Status 0 and a form with no lines this is a new order, which is expected to be
        // neither logged nor indexed.
        var draft = await desk.SaveOrderAsync(new { Type = "borrow", OrderNumber = "ORD7-2", Status = 0, OrderFormEntities = new[] { new { Type = "borrow", Name = "borrow" } } });

        // Exactly one audit event names [ORD7-1], and it carries the application id as a named
        // value.
        Assert.Equal(desk.App, Assert.Single(audit.WithMessage("[ORD7-1]"))["ApplicationId"]);
        Assert.Empty(audit.WithMessage("[ORD7-2]"));
        // The loan's document turns up within the default wait, while the draft is polled for just
        // one second and is expected never to appear.
        Assert.NotNull(await IndexedOrderAsync(loan["Id"]!.ToString()));
        Assert.Null(await IndexedOrderAsync(draft["Id"]!.ToString(), TimeSpan.FromSeconds(1)));
        // Line items are indexed under lineitem-borrow. Polling goes on until ORD7-A is among
        // them, and its CustomerName comes from the loan that LendAsync built.
        var lines = await HostFixture.EventuallyAsync(() => desk.OkAsync("ILibrarySearchService", "FilterLineItem", new
        {
            applicationId = desk.App,
            query = new { applicationId = desk.App, type = "lineitem-borrow", pageSize = 1000 }
        }), x => x["Content"]!.Any(l => (string?)l["ItemId"] == "ORD7-A"));
        Assert.Contains(lines["Content"]!, l => (string?)l["ItemId"] == "ORD7-A" && (string?)l["CustomerName"] == "Reader ORD7-1");
    }

    /// <summary>The order's document in the search index of the host's application, once the queued job has run.</summary>
    private Task<SearchDocumentResponseModel?> IndexedOrderAsync(string id, TimeSpan? wait = null) =>
        HostFixture.EventuallyAsync(async () =>
        {
            // Each poll opens its own scope, so every try resolves a fresh ISearchService.
            using var scope = _host.Scope();
            var search = scope.ServiceProvider.GetRequiredService<ISearchService>();
            // Filtering by id and the order-borrow type, with a page size of 1, gives at most the
            // one document.
            var found = await search.FilterAsync(new SearchDocumentQueryModel { ApplicationId = _host.ApplicationId, Id = Guid.Parse(id), ObjectType = "order-borrow", PageSize = 1 });
            // A null answer or empty Content gives null, which the predicate treats as not yet
            // indexed.
            return found?.Content?.FirstOrDefault();
        }, document => document != null, wait);

    [Fact]
    public async Task LoanIsExtendedReturnedAndItsReturnCancelledByLineCommands()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        // The loan is due in five days, so neither later return is late.
        var loan = await desk.LendAsync("ORD11-1", DateTime.Today.AddDays(5), "ORD11-A", "ORD11-B");
        var newDue = DateTime.Today.AddDays(20);

        // borrow-extend needs the new date. It rewrites ORD11-A's customTermEndDate as yyyy-MM-dd,
        // records the extension as a line in a borrow-extend form and leaves ORD11-B alone.
        await desk.CommandAsync("borrow-extend", newDue, "ORD11-A");
        var extended = await desk.FindOrderAsync(loan["Id"]!.ToString());
        Assert.Equal(newDue.ToString("yyyy-MM-dd"), OrdersDesk.Meta(OrdersDesk.Lines(extended).First(l => (string?)l["ItemId"] == "ORD11-A"), "customTermEndDate"));
        Assert.Equal("ORD11-A", (string?)OrdersDesk.Lines(extended, "borrow-extend").Single()["ItemId"]);

        // The command answers with the lines it changed.
        var returned = await desk.CommandAsync("return", null, "ORD11-A", "ORD11-B");
        Assert.All(returned, l => Assert.Equal(OrdersDesk.Returned, (int)l["Status"]!));
        var order = await desk.FindOrderAsync(loan["Id"]!.ToString());
        Assert.Equal(OrdersDesk.Returned, (int)order["Status"]!);
        // Each borrow line gets a NgayTra field holding the day of the return as yyyy-MM-dd.
        Assert.All(OrdersDesk.Lines(order), l => Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), OrdersDesk.Meta(l, "NgayTra")));

        // Cancelling the return of ORD11-B reopens that line: it goes back to OnLoan, loses
        // NgayTra, and the order drops to PartiallyShipped.
        await desk.CommandAsync("cancel-return", null, "ORD11-B");
        var reopened = await desk.FindOrderAsync(loan["Id"]!.ToString());
        var lineB = OrdersDesk.Lines(reopened).Single(l => (string?)l["ItemId"] == "ORD11-B");
        Assert.Equal(OrdersDesk.OnLoan, (int)lineB["Status"]!);
        Assert.Null(OrdersDesk.Meta(lineB, "NgayTra"));
        Assert.Equal(OrdersDesk.PartiallyShipped, (int)reopened["Status"]!);
        // The return form keeps both of its lines after the cancel, and the cancel is recorded as
        // a line of its own in a cancel-return form.
        Assert.Equal(new[] { "ORD11-A", "ORD11-B" }, OrdersDesk.Lines(reopened, "return").Select(l => (string?)l["ItemId"]).OrderBy(x => x));
        Assert.Equal("ORD11-B", (string?)OrdersDesk.Lines(reopened, "cancel-return").Single()["ItemId"]);
    }

    [Fact]
    public async Task LateReturnIsMarkedReturnedLateAndCommandsWithoutTheirLoanOrDateAreRefused()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        // The loan was due three days ago, and the return finds that date passed, so it marks the
        // line ReturnedLate.
        await desk.LendAsync("ORD11-2", DateTime.Today.AddDays(-3), "ORD11-C");

        var returned = await desk.CommandAsync("return", null, "ORD11-C");

        Assert.Equal(OrdersDesk.ReturnedLate, (int)returned.Single()["Status"]!);
        // FailAsync expects a 400. borrow-extend without an extendDate is refused as
        // MissingRenewalDate, and a return of an item that no loan holds is refused as
        // NotFoundLineItems.
        Assert.Equal("MissingRenewalDate", await desk.FailAsync("IProcessLineItemsService", "ProcessLineItems",
            new { appId = desk.App, requestModel = new { command = "borrow-extend", itemIds = new[] { "ORD11-C" } } }));
        Assert.Equal("NotFoundLineItems", await desk.FailAsync("IProcessLineItemsService", "ProcessLineItems",
            new { appId = desk.App, requestModel = new { command = "return", itemIds = new[] { "ORD11-NONE" } } }));
    }
}
