/*
 * Tests serial subscriptions through ISerialOrderService. Each test creates a catalogue node, a
 * frequency definition and a numbering pattern, then a serial order starting 2030-01-01 that
 * refers to them by id. Receiving an issue posts Confirm for one prediction. The answer is the
 * order with its updated Predictions, which the tests read for labels, dates, statuses and
 * tracking. A received issue also creates a serial-issue node linked to the catalogue and the
 * order. Refusals come back as a 400 with the service's message, read through FailAsync.
 */
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Orders;

/// <summary>Serial orders (ORD8): issues predicted from a frequency and a numbering pattern, received one at a time.</summary>
public class SerialJobTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// These are prediction status codes as the service returns them.
    /// </summary>
    private const int Expected = 0, Arrived = 1, NotIssued = 20;
    private readonly HostFixture _host;
    public SerialJobTests(HostFixture host) => _host = host;

    [Fact]
    public async Task SerialOrderStartsWithItsFirstIssueAndEachReceiptPublishesTheIssueAndExpectsTheNext()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var catalog = await CatalogAsync(desk, "ORD8-CAT", "Bao Nhan Dan");
        // The order asks for three issues, yet only the first is predicted until one is received.
        var order = await CreateAsync(desk, "ORD8-1", catalog, await MonthlyAsync(desk), await PatternAsync(desk, "So {X}"), 3);

        var first = Assert.Single(order["Predictions"]!);
        Assert.Equal("So 1", (string?)first["IssueLabel"]);
        Assert.Equal(Expected, (int)first["Status"]!);

        // Receiving the first issue fills in all three predictions and makes the second the one
        // expected.
        var published = await PublishAsync(desk, order, first, Arrived);

        var issues = published["Predictions"]!.ToList();
        Assert.Equal(new[] { "So 1", "So 2", "So 3" }, issues.Select(i => (string?)i["IssueLabel"]));
        // The monthly steps from FirstIssueDate 2030-01-01 give the first day of each month.
        Assert.Equal(new[] { "2030-01-01", "2030-02-01", "2030-03-01" }, issues.Select(i => (string?)i["PublicationDate"]));
        Assert.Equal(new[] { Arrived, Expected }, issues.Take(2).Select(i => (int)i["Status"]!));
        // 2 is the IssuePublishQuantity that Confirm always sends.
        Assert.Equal(2, (int)issues[0]["IssuePublishQuantity"]!);
        // The expected second issue is tracked, and the third is not yet tracked.
        Assert.True((bool)issues[1]["IsTracked"]!);
        Assert.False((bool)issues[2]["IsTracked"]!);
        // The catalogue id is new in this test, so exactly one serial-issue node refers to it.
        var nodes = await desk.OkAsync("INodeService", "ListAllAsync", new { applicationId = desk.App, query = new { Type = "serial-issue" } });
        var node = nodes.Single(n => (string?)n["ObjectId"] == catalog);
        // The node's name joins the catalogue name and the issue label with " - ".
        Assert.Equal("Bao Nhan Dan - So 1", (string?)node["Name"]);
        Assert.Equal(order["Id"]!.ToString(), (string?)node["MetadataContentObj"]!.Single(m => (string?)m["FieldName"] == "OrderId")["FieldValues"]);
        var listed = await desk.OkAsync("ISerialOrderService", "GetSerialOrders", new { applicationId = desk.App, filterModel = new { Keyword = "ORD8-1" } });
        Assert.Equal(order["Id"]!.ToString(), listed["Content"]!.Single()["Id"]!.ToString());
    }

    [Fact]
    public async Task LastIssueReceivedLeavesNoneExpectedAndOnlyTheExpectedIssueCanBeReceived()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var order = await CreateAsync(desk, "ORD8-2", await CatalogAsync(desk, "ORD8-CAT2", "Tap chi"), await MonthlyAsync(desk), await PatternAsync(desk, "No.{X}"), 2);
        var first = order["Predictions"]!.Single();

        // A code other than the expected issue's, and a status left at Expected, are both refused.
        // The first issue can still be received right after, so neither refusal changed it.
        var wrongCode = await desk.FailAsync("ISerialOrderService", "PublishSerialIssue", new { applicationId = desk.App, requestModel = Confirm(order, first, Arrived, "NO_9") });
        var stillExpected = await desk.FailAsync("ISerialOrderService", "PublishSerialIssue", new { applicationId = desk.App, requestModel = Confirm(order, first, Expected) });
        // Receiving issue 1 predicts issue 2, and receiving that one completes the two-issue
        // order.
        var second = (await PublishAsync(desk, order, first, Arrived))["Predictions"]!.Single(i => (int)i["IssueOrdinal"]! == 2);
        var done = await PublishAsync(desk, order, second, Arrived);
        // With both issues received, a third receipt finds nothing expected.
        var nothingLeft = await desk.FailAsync("ISerialOrderService", "PublishSerialIssue", new { applicationId = desk.App, requestModel = Confirm(order, second, Arrived) });

        Assert.Equal("Kỳ NO_9 không phải kỳ đang chờ xử lý.", wrongCode);
        Assert.StartsWith("Trạng thái xử lý kỳ phát hành không hợp lệ.", stillExpected);
        Assert.All(done["Predictions"]!, i => Assert.Equal(Arrived, (int)i["Status"]!));
        Assert.Equal("Không có kỳ phát hành nào đang chờ xử lý.", nothingLeft);
        Assert.Equal("Serial subscription was not found.", await desk.FailAsync("ISerialOrderService", "GetSerialOrderById", new { applicationId = desk.App, id = Guid.NewGuid() }));
    }

    [Fact]
    public async Task NumbersRollOverTheirCyclesAndASkippedIssueKeepsItsNumberUnlessSkippingConsumesIt()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var catalog = await CatalogAsync(desk, "ORD8-CAT3", "Bao tuan");
        // The weekly frequency steps dates by seven days, as the asserted dates show.
        var weekly = await FrequencyAsync(desk, "Weekly", 2);
        // Y steps 1, 2 and then wraps back to its start of 1, while X steps once every two issues,
        // so issue 3 is Vol.2 No.1.
        var pattern = await PatternAsync(desk, "Vol.{X} No.{Y}", xIssuesPerStep: 2, yCycleEnd: 2);
        var cycled = await CreateAsync(desk, "ORD8-3", catalog, weekly, pattern, 4, new { ManagedX = 0 });
        // Reading by id gives all four predictions, not only the expected one.
        var viewed = await desk.OkAsync("ISerialOrderService", "GetSerialOrderById", new { applicationId = desk.App, id = cycled["Id"] });
        Assert.Equal(new[] { "Vol.1 No.1", "Vol.1 No.2", "Vol.2 No.1", "Vol.2 No.2" }, viewed["Predictions"]!.Select(i => (string?)i["IssueLabel"]));
        Assert.Equal(new[] { "2030-01-01", "2030-01-08", "2030-01-15", "2030-01-22" }, viewed["Predictions"]!.Select(i => (string?)i["PublicationDate"]));

        var simple = await PatternAsync(desk, "So {X}");
        // The first issue is sent as skipped, and the second reuses the label So 1.
        var skipFirst = new[]
        {
            new { IssueOrdinal = 1, IssueLabel = "So 1", PublicationDate = "2030-01-01", IsSkipped = true },
            new { IssueOrdinal = 2, IssueLabel = "So 1", PublicationDate = "2030-01-08", IsSkipped = false },
        };
        // Both orders get the same two predictions and differ only in IrregularSkipSequence.
        var kept = await CreateAsync(desk, "ORD8-4", catalog, weekly, simple, 3, new { Predictions = skipFirst });
        var consumed = await CreateAsync(desk, "ORD8-5", catalog, weekly, simple, 3, new { Predictions = skipFirst, IrregularSkipSequence = true });

        // The skipped issue is NotIssued and the next one is Expected.
        Assert.Equal(new[] { NotIssued, Expected }, kept["Predictions"]!.Select(i => (int)i["Status"]!));
        // Without IrregularSkipSequence the skip uses up no number: issue 2 is So 1, so issue 3 is
        // So 2. With it, the skip takes So 1 and issue 3 becomes So 3.
        Assert.Equal("So 2", await ThirdLabelAsync(desk, kept));
        Assert.Equal("So 3", await ThirdLabelAsync(desk, consumed));
    }

    /// <summary>
    /// The order is read again by id because that answer holds every prediction, including issue 3.
    /// </summary>
    private static async Task<string?> ThirdLabelAsync(OrdersDesk desk, JToken order) =>
        (string?)(await desk.OkAsync("ISerialOrderService", "GetSerialOrderById", new { applicationId = desk.App, id = order["Id"] }))["Predictions"]!
            .Single(i => (int)i["IssueOrdinal"]! == 3)["IssueLabel"];

    /// <summary>
    /// Builds the receipt request for one prediction; a given code replaces the issue's own code,
    /// which is how a wrong code is sent.
    /// </summary>
    private static object Confirm(JToken order, JToken issue, int status, string? code = null) => new
    {
        IssueId = issue["Id"], OrderId = order["Id"], OrderFormId = order["OrderFormId"], IssueCode = code ?? (string?)issue["IssueCode"],
        Status = status, ActualDate = DateTime.Today, IssuePublishQuantity = 2, Notes = " ok ",
    };

    private static Task<JToken> PublishAsync(OrdersDesk desk, JToken order, JToken issue, int status) =>
        desk.OkAsync("ISerialOrderService", "PublishSerialIssue", new { applicationId = desk.App, requestModel = Confirm(order, issue, status) });

    /// <summary>
    /// The base fields are fixed to 2030 dates, and the catalogue name is the same for every order.
    /// </summary>
    private static Task<JToken> CreateAsync(OrdersDesk desk, string code, string catalog, string frequency, string pattern, int quantity, object? more = null)
    {
        var model = JObject.FromObject(new
        {
            Code = code, CatalogId = catalog, CatalogName = "Bao Nhan Dan", SupplierId = "supplier-" + code, FrequencyDefinitionId = frequency,
            NumberingPatternId = pattern, FirstIssueDate = new DateTime(2030, 1, 1), QuantityValue = quantity,
            SubscriptionStartDate = new DateTime(2030, 1, 1), SubscriptionEndDate = new DateTime(2030, 12, 31),
        });
        // Merging adds more's keys to the base model or replaces base values with the same key.
        if (more != null) model.Merge(JObject.FromObject(more));
        return desk.OkAsync("ISerialOrderService", "CreateSerialModel", new { applicationId = desk.App, requestModel = model });
    }

    internal static async Task<string> CatalogAsync(OrdersDesk desk, string code, string name) =>
        (await desk.OkAsync("INodeService", "SaveAsync", new
        {
            applicationId = desk.App, getAncestors = false, createNewWorkContentVersion = false,
            nodeEntity = new { Type = "filenet-record", Code = code, Name = name },
        }))["Id"]!.ToString();

    /// <summary>
    /// The frequency has unit 3 and the description Monthly, and the dates asserted above show it
    /// stepping by a month.
    /// </summary>
    private static Task<string> MonthlyAsync(OrdersDesk desk) => FrequencyAsync(desk, "Monthly", 3);

    private static async Task<string> FrequencyAsync(OrdersDesk desk, string description, int unit) =>
        (await desk.OkAsync("IFrequencyDefinitionService", "CreateAsync", new
        {
            applicationId = desk.App, model = new { Description = description, Unit = unit, UnitsPerIssue = 1, IssuesPerUnit = 1 },
        }))["Id"]!.ToString();

    /// <summary>
    /// The label gets a fresh Guid so that each call's label is distinct on the shared host, and
    /// NumberingMethod carries the template with its {X} and {Y} slots.
    /// </summary>
    private static async Task<string> PatternAsync(OrdersDesk desk, string method, int xIssuesPerStep = 1, int yCycleEnd = 0) =>
        (await desk.OkAsync("INumberingPatternService", "CreateAsync", new
        {
            applicationId = desk.App,
            model = new
            {
                Label = method + " " + Guid.NewGuid(), Description = method, NumberingMethod = method,
                XStepValue = 1, XIssuesPerStep = xIssuesPerStep, XCycleStartValue = 1,
                YStepValue = 1, YIssuesPerStep = 1, YCycleStartValue = 1, YCycleEndValue = yCycleEnd, ZIssuesPerStep = 1,
            },
        }))["Id"]!.ToString();
}
