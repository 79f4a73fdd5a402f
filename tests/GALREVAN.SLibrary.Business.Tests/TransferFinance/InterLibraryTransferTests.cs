/*
 * Checks the inter-library transfer service through the host's call route, which names the
 * interface and method. One test confirms that each job method binds and reaches its SQL, which
 * SQLite rejects with a 400. The others check that bad input is refused with a message before any
 * SQL runs. Fail wraps each request with the host's application id and returns the error message,
 * so each refusal test compares one exact message.
 */
using GALREVAN.SLibrary.Business.InterLibraryTransfer;
using Newtonsoft.Json.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.SLibrary.Business.Tests.TransferFinance;

/// <summary>
/// Inter-library transfer (IInterLibraryTransferService) through the host. Its jobs run on given
/// T-SQL (Dapper) that SQLite can't run: here they are joined to the host, and the checks they
/// make before their SQL run.
/// </summary>
public class InterLibraryTransferTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// Interface name the host uses to route every call in these tests.
    /// </summary>
    private const string Transfer = "IInterLibraryTransferService";
    private readonly HostFixture _host;

    public InterLibraryTransferTests(HostFixture host) => _host = host;

    /// <summary>
    /// Places the request body beside the application id, the shape these job methods take, and
    /// returns the message of the refused call.
    /// </summary>
    private async Task<string> Fail(HttpClient client, string method, object request) =>
        await _host.FailsAsync(client, Transfer, method, new { applicationId = _host.ApplicationId, request });

    [Fact]
    public async Task EveryTransferJobIsJoinedToTheServiceTheHostCalls()
    {
        // The container must hand out the concrete InterLibraryTransferService, so the calls below
        // reach it.
        using (var scope = _host.Scope())
            Assert.IsType<InterLibraryTransferService>(scope.ServiceProvider.GetRequiredService<IInterLibraryTransferService>());

        var client = await _host.ClientForAsync();
        // Each body carries enough valid input, such as a current library id or one item id, to
        // pass the method's checks and reach its SQL.
        var calls = new (string Method, object Body)[]
        {
            ("GetEligibleVariants", new { applicationId = _host.ApplicationId, query = new { currentLibraryId = Guid.NewGuid() } }),
            ("DispatchTransfer", new { applicationId = _host.ApplicationId, request = new { itemIds = new[] { "ILT-J1" } } }),
            ("ReceiveTransfer", new { applicationId = _host.ApplicationId, request = new { orderId = Guid.NewGuid(), destinationWarehouseId = Guid.NewGuid() } }),
            ("ReceiveTransferV2", new { applicationId = _host.ApplicationId, request = new { orderId = Guid.NewGuid(), items = new[] { new { itemId = "ILT-J1" } } } }),
            ("GetTransferOrders", new { applicationId = _host.ApplicationId, query = new { } }),
            ("GetReturnOrders", new { applicationId = _host.ApplicationId, query = new { } }),
            ("ReceiveReturnOrder", new { applicationId = _host.ApplicationId, request = new { returnOrderId = Guid.NewGuid() } }),
        };
        foreach (var (method, body) in calls)
        {
            // Each call binds to its method and reaches the given SQL, which SQLite refuses.
            var (status, answer) = await _host.CallAsync(Transfer, method, body, client);
            // The assertion message includes the method, status and body, so a failing entry can
            // be identified.
            Assert.True(status == 400, $"{method}: {status} {answer}");
            // A message starting with SQLite Error shows the failure came from the database, not
            // from the input checks.
            Assert.StartsWith("SQLite Error", answer!["message"]!.ToString());
        }
    }

    [Fact]
    public async Task EligibleCopiesWithoutTheCurrentLibraryAreAnEmptyPage()
    {
        var client = await _host.ClientForAsync();
        // With no current library id the query returns an empty page without reaching SQL; page 0
        // and size 0 come back as page 1 of size 20 with no records.
        var page = await _host.OkAsync(client, Transfer, "GetEligibleVariants", new { applicationId = _host.ApplicationId, query = new { currentPage = 0, pageSize = 0, keyword = "ILT" } });
        Assert.Empty(page["Content"]!);
        Assert.Equal((1, 20, 0), (page["CurrentPage"]!.Value<int>(), page["PageSize"]!.Value<int>(), page["TotalRecords"]!.Value<int>()));
    }

    [Fact]
    public async Task DispatchRefusesAnEmptyOrBlankCopyList()
    {
        var client = await _host.ClientForAsync();
        // An empty list of both item and variant ids gets one message; a list holding only blank
        // ids gets another.
        Assert.Equal("Danh sách ĐKCB luân chuyển không được để trống", await Fail(client, "DispatchTransfer", new { itemIds = Array.Empty<string>(), variantIds = Array.Empty<string>() }));
        Assert.Equal("Danh sách ĐKCB không hợp lệ", await Fail(client, "DispatchTransfer", new { itemIds = new[] { " ", "" } }));
    }

    [Fact]
    public async Task ReceiveRefusesAMissingOrderOrDestinationWarehouse()
    {
        var client = await _host.ClientForAsync();
        // An empty order id is refused. With a valid order id, no destination warehouse and only a
        // blank per-item warehouse, the warehouse message is returned.
        Assert.Equal("Mã phiếu luân chuyển không hợp lệ", await Fail(client, "ReceiveTransfer", new { orderId = Guid.Empty, destinationWarehouseId = Guid.NewGuid() }));
        Assert.Equal("Vui lòng chọn Kho đích tiếp nhận nhập sách",
            await Fail(client, "ReceiveTransfer", new { orderId = Guid.NewGuid(), items = new[] { new { itemId = "ILT-R1", warehouseId = " " } } }));
    }

    [Fact]
    public async Task ReceiveV2RefusesAMissingOrderOrAnEmptyItemList()
    {
        var client = await _host.ClientForAsync();
        // V2 refuses an empty order id, and it refuses an empty item list for a valid order id.
        Assert.Equal("Mã phiếu luân chuyển không hợp lệ", await Fail(client, "ReceiveTransferV2", new { orderId = Guid.Empty, items = new[] { new { itemId = "ILT-R2" } } }));
        Assert.Equal("Danh sách bản sách tiếp nhận không được để trống", await Fail(client, "ReceiveTransferV2", new { orderId = Guid.NewGuid(), items = Array.Empty<object>() }));
    }

    [Fact]
    public async Task ReturnOrderReceiptNeedsTheReturnOrder()
    {
        var client = await _host.ClientForAsync();
        // An empty return order id is refused even when missing items are given.
        Assert.Equal("Mã phiếu hoàn trả không hợp lệ", await Fail(client, "ReceiveReturnOrder", new { returnOrderId = Guid.Empty, missingNotFoundItemIds = new[] { "ILT-M1" } }));
    }
}
