/*
 * Drives ISerialSubscriptionService in three ways: through the host's orders desk, and by calling
 * the service directly for the Excel import. In the first test, a workbook built in memory is
 * imported into subscription items, and those items are saved as a numbered profile. An issue is
 * then published against one item, and the profile is read back, listed and refused deletion. The
 * second test checks the import's two refusals. The third test follows the audit entries left by
 * create, by an update and by delete. The update is the same create call carrying the existing Id.
 */
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Model;
using GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Service;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using NPOI.XSSF.UserModel;

namespace GALREVAN.SLibrary.Business.Tests.Orders;

/// <summary>Serial subscription profiles (ORD9) with the Excel import, and their audit (ORD10).</summary>
public class SerialSubscriptionJobTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// The fixture is shared by every test in the class, so catalog records and profiles stay in
    /// one store; each test uses its own code prefix to keep its records apart.
    /// </summary>
    private readonly HostFixture _host;
    public SerialSubscriptionJobTests(HostFixture host) => _host = host;

    [Fact]
    public async Task ProfileIsImportedFromAWorkbookNumberedAndItsIssuesPublishedWhichKeepsItFromDeletion()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        var daily = await SerialJobTests.CatalogAsync(desk, "ORD9-MFN1", "Bao hang ngay");
        var monthly = await SerialJobTests.CatalogAsync(desk, "ORD9-MFN2", "Tap chi thang");

        // The second MFN is lowercase, so the import must match catalog records regardless of
        // case. Its quantity cell is left out entirely, and the expected total shows an empty
        // quantity counts as one.
        var items = await ImportAsync(("ORD9-MFN1", 2, 15000), ("ord9-mfn2", null, 5000));
        Assert.Equal(new[] { daily, monthly }, items.Select(i => i.CatalogId));
        Assert.Equal(new[] { "Bao hang ngay", "Tap chi thang" }, items.Select(i => i.CatalogName));
        // TotalPrice is quantity times unit price: the first row gives 2 × 15000 = 30000, and the
        // second row, with no quantity, gives 1 × 5000 = 5000.
        Assert.Equal(new decimal?[] { 30000, 5000 }, items.Select(i => i.TotalPrice));

        var profile = await desk.OkAsync("ISerialSubscriptionService", "CreateSerialSubscription", new
        {
            applicationId = desk.App,
            requestModel = new { SerialSubscriptionName = "ORD9 newspapers", CreatedSubscriptionDate = new DateTime(2030, 1, 2), Items = items },
        });
        // The expected code carries the digits of CreatedSubscriptionDate and a four-digit
        // sequence; TotalAmount sums the item totals, 30000 + 5000 = 35000.
        Assert.Equal("DON-20300102-0001", (string?)profile["SerialSubscriptionCode"]);
        Assert.Equal(35000m, (decimal)profile["TotalAmount"]!);
        var dailyItem = profile["Items"]!.Single(i => (string?)i["CatalogId"] == daily);

        // The published issue is tied to the profile, the daily item and its catalog record; this
        // one publication is what makes the later delete fail.
        var issue = await desk.OkAsync("ISerialSubscriptionService", "PublishSerialIssue", new
        {
            applicationId = desk.App,
            requestModels = new { OrderId = profile["Id"], OrderLineItemId = dailyItem["Id"], CatalogId = daily, LineItemName = "Số 5", ActualReceiveDate = "2030-01-05" },
        });
        var found = await desk.OkAsync("ISerialSubscriptionService", "GetSerialSubscriptionById", new { applicationId = desk.App, id = profile["Id"] });
        var refused = await desk.FailAsync("ISerialSubscriptionService", "DeleteSerialSubscription", new { applicationId = desk.App, id = profile["Id"] });
        // The keyword is only the start of the profile name, and Single at the end requires it to
        // match exactly one profile in the shared store.
        var listed = await desk.OkAsync("ISerialSubscriptionService", "GetSerialSubscriptions", new { applicationId = desk.App, filterModel = new { Keyword = "ORD9 news" } });

        // The issue must appear under the daily item's LineItems with the same LineItemId the
        // publish call returned, while the monthly item's list stays empty.
        var published = found["Items"]!.Single(i => (string?)i["CatalogId"] == daily)["LineItems"]!.Single();
        Assert.Equal(issue["LineItemId"]!.ToString(), published["LineItemId"]!.ToString());
        Assert.Equal("Số 5", (string?)published["LineItemName"]);
        Assert.Equal("2030-01-05", (string?)published["ActualReceiveDate"]);
        Assert.Empty(found["Items"]!.Single(i => (string?)i["CatalogId"] == monthly)["LineItems"]!);
        Assert.Equal("Không thể xóa đơn đặt vì đã có ấn phẩm được phát hành.", refused);
        Assert.Equal(profile["Id"]!.ToString(), listed["Content"]!.Single()["Id"]!.ToString());
    }

    [Fact]
    public async Task ImportRefusesAWorkbookNamingAnUnknownRecordOrWithoutItsColumns()
    {
        // Both failures surface as ArgumentException rather than desk failure messages, because
        // ImportAsync calls the service straight from a scope.
        var unknown = await Assert.ThrowsAsync<ArgumentException>(() => ImportAsync(("ORD9-NOWHERE", 1, 1000)));
        // Column 2 is titled "Code", so the header check fails before any data row is read; the
        // message names MFN and MNF as the accepted titles.
        var badHeader = await Assert.ThrowsAsync<ArgumentException>(() => ImportAsync(new[] { "STT", "Code" }));

        Assert.StartsWith("Không tìm thấy biểu ghi có MFN: ORD9-NOWHERE.", unknown.Message);
        Assert.StartsWith("Cột 2 phải có tiêu đề 'MFN' hoặc 'MNF'.", badHeader.Message);
    }

    [Fact]
    public async Task ProfileIsAuditedWhenRegisteredUpdatedAndDeleted()
    {
        var desk = await OrdersDesk.OpenAsync(_host);
        // The audit log is attached before any call, so the entries from all three operations are
        // captured.
        var audit = AuditLog.Attach(_host);
        var catalog = await SerialJobTests.CatalogAsync(desk, "ORD10-MFN", "Bao ORD10");
        var items = new[] { new { CatalogId = catalog, CatalogName = "Bao ORD10", Quantity = 1 } };

        var created = await desk.OkAsync("ISerialSubscriptionService", "CreateSerialSubscription", new
        {
            applicationId = desk.App, requestModel = new { SerialSubscriptionName = "ORD10 first", Items = items },
        });
        // Passing the created Id back to CreateSerialSubscription updates the profile instead of
        // adding one; the audit entry keeps the old and the new state.
        await desk.OkAsync("ISerialSubscriptionService", "CreateSerialSubscription", new
        {
            applicationId = desk.App, requestModel = new { Id = created["Id"], SerialSubscriptionName = "ORD10 renamed", Items = items },
        });
        await desk.OkAsync("ISerialSubscriptionService", "DeleteSerialSubscription", new { applicationId = desk.App, id = created["Id"] });

        // The number comes from the create response, because every audit message below embeds it
        // in brackets.
        var number = (string)created["SerialSubscriptionCode"]!;
        Assert.Single(audit.WithMessage($"Đăng ký đơn đặt ấn phẩm định kỳ thành công, số phiếu: [{number}]"));
        var update = Assert.Single(audit.WithMessage($"Cập nhật đơn đặt ấn phẩm định kỳ thành công, số phiếu: [{number}]"));
        Assert.Contains("ORD10 first", update["Before"]!.ToString());
        Assert.Contains("ORD10 renamed", update["After"]!.ToString());
        Assert.Single(audit.WithMessage($"Xóa đơn đặt ấn phẩm định kỳ thành công, số phiếu: [{number}]"));
        // After the delete, a direct service call throws KeyNotFoundException. The call is made in
        // its own scope so the exception type can be asserted, rather than a desk failure message.
        await Assert.ThrowsAsync<KeyNotFoundException>(async () =>
        {
            using var scope = _host.Scope();
            await scope.ServiceProvider.GetRequiredService<ISerialSubscriptionService>()
                .GetSerialSubscriptionById(desk.App, Guid.Parse(created["Id"]!.ToString()), new RequestUser { UserId = Guid.NewGuid() });
        });
    }

    /// <summary>
    /// The default header titles the four columns the writer fills: row index, MFN, expected issue
    /// count and unit price.
    /// </summary>
    private Task<List<SerialSubscriptionItemModel>> ImportAsync(params (string Mfn, int? Quantity, int Price)[] rows) =>
        ImportAsync(new[] { "STT", "MFN", "Số đầu báo dự kiến nhận", "Đơn giá (đ)" }, rows);

    /// <summary>
    /// Row 0 holds the header and each tuple fills the next row, with cell 0 numbered from 1. Cell
    /// 2 is created only when Quantity has a value, so a null arrives as a missing cell rather than
    /// zero.
    /// </summary>
    private async Task<List<SerialSubscriptionItemModel>> ImportAsync(string[] header, params (string Mfn, int? Quantity, int Price)[] rows)
    {
        using var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet("Import");
        var top = sheet.CreateRow(0);
        for (var i = 0; i < header.Length; i++) top.CreateCell(i).SetCellValue(header[i]);
        for (var r = 0; r < rows.Length; r++)
        {
            var row = sheet.CreateRow(r + 1);
            row.CreateCell(0).SetCellValue(r + 1);
            row.CreateCell(1).SetCellValue(rows[r].Mfn);
            if (rows[r].Quantity.HasValue) row.CreateCell(2).SetCellValue(rows[r].Quantity!.Value);
            row.CreateCell(3).SetCellValue(rows[r].Price);
        }
        var bytes = new MemoryStream();
        // The second argument keeps the stream open after writing, so its position can be rewound
        // and FormFile can read it from the start.
        workbook.Write(bytes, true);
        bytes.Position = 0;
        using var scope = _host.Scope();
        // The service gets the fixture's ApplicationId and a throwaway user, and its result or
        // exception is passed straight back to the caller.
        return await scope.ServiceProvider.GetRequiredService<ISerialSubscriptionService>().ImportFileExcelAsync(_host.ApplicationId,
            new FormFile(bytes, 0, bytes.Length, "file", "import.xlsx"), new RequestUser { UserId = Guid.NewGuid(), UserName = "ord9" });
    }
}
