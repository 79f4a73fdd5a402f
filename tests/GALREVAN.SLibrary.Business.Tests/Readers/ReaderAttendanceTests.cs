/*
 * Exercises IReaderAttendanceService through ReaderDesk. CheckIn opens a visit for a card number
 * in a room, CheckOut closes it, and GetCurrentActiveSession returns the open visit. List pages
 * the log, and GetUnreturnedOnSiteBooks reads a reader's on-site loans from orders saved through
 * IOrderService. The tests check the input rules: card and room are required, a card may have one
 * open visit, and check-out must happen in the room of that visit. Card numbers and room ids are
 * matched after trimming and regardless of case. CheckInAsync fills the user fields every check-in
 * needs, so the tests vary only card, room and names.
 */
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Readers;

/// <summary>The library's entry/exit log and the on-site books a reader has not returned (RDR13).</summary>
public class ReaderAttendanceTests : IClassFixture<HostFixture>
{
    private const string Attendance = "IReaderAttendanceService";
    private readonly HostFixture _host;
    public ReaderAttendanceTests(HostFixture host) => _host = host;

    [Fact]
    public async Task ReaderChecksInAndOut_AndTheLogListsTheVisit()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var checkedIn = await CheckInAsync(desk, "AT-VISIT-1", "room-1", readerName: "Visiting reader", warehouseName: "Reading room 1");
        // An open visit has status 1 and echoes the room name and the user who checked the reader
        // in.
        Assert.Equal((1, "Reading room 1", "librarian"), ((int)checkedIn["Status"]!, (string)checkedIn["WarehouseName"]!, (string)checkedIn["CheckInByUserName"]!));
        // The card number is padded with spaces and still finds the visit.
        var active = await desk.OkAsync(Attendance, "GetCurrentActiveSession", new { applicationId = desk.App, cardNumber = " AT-VISIT-1 " });
        Assert.Equal(checkedIn["Id"]!.ToString(), (string?)active["Id"]);

        // The room id differs in case and has a trailing space, yet check-out accepts it as the
        // visit's room.
        var checkedOut = await desk.OkAsync(Attendance, "CheckOut", new { applicationId = desk.App, userId = Guid.NewGuid(), userName = "guard", model = new { cardNumber = "AT-VISIT-1", warehouseId = "ROOM-1 " } });
        // A closed visit has status 2; a check-out made right after check-in is expected to report
        // one minute.
        Assert.Equal((2, 1, "guard"), ((int)checkedOut["Status"]!, (int)checkedOut["DurationMinutes"]!, (string)checkedOut["CheckOutByUserName"]!));
        // With no open visit, the call returns JSON null.
        Assert.Equal(JTokenType.Null, (await desk.OkAsync(Attendance, "GetCurrentActiveSession", new { applicationId = desk.App, cardNumber = "AT-VISIT-1" })).Type);

        await CheckInAsync(desk, "AT-VISIT-1", "room-2");
        var log = await desk.OkAsync(Attendance, "List", new { applicationId = desk.App, query = new { cardNumber = "AT-VISIT-1", page = 1, size = 10 } });
        // List returns a tuple, serialized with the page rows as Item1 and the total match count
        // as Item2, three here.
        Assert.Equal(3, (int)log["Item2"]!);
        Assert.Equal(new[] { 1, 2, 1 }, log["Item1"]!.Select(x => (int)x["Status"]!));
        // searchKeyword matches part of the reader name given at the first check-in, and status 2
        // narrows the result to one row.
        var outs = await desk.OkAsync(Attendance, "List", new { applicationId = desk.App, query = new { searchKeyword = "Visiting", status = 2, page = 1, size = 10 } });
        Assert.Equal(1, (int)outs["Item2"]!);
    }

    [Fact]
    public async Task CheckInNeedsACardAndARoomAndNoOpenVisit_AndCheckOutTheRoomOfTheVisit()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // A card number of only spaces counts as missing.
        Assert.Equal("Số thẻ bạn đọc là bắt buộc.", await desk.FailAsync(Attendance, "CheckIn", new { applicationId = desk.App, userName = "librarian", model = new { cardNumber = " ", warehouseId = "room-1" } }));
        Assert.Equal("Kho tài liệu / Phòng đọc là bắt buộc.", await desk.FailAsync(Attendance, "CheckIn", new { applicationId = desk.App, userName = "librarian", model = new { cardNumber = "AT-RULE-1" } }));
        // Check-out is refused when the card has no open visit.
        Assert.StartsWith("Không tìm thấy phiên", await desk.FailAsync(Attendance, "CheckOut", new { applicationId = desk.App, userName = "guard", model = new { cardNumber = "AT-RULE-1" } }));

        var visit = await CheckInAsync(desk, "AT-RULE-1", "room-1", warehouseName: "Reading room 1");
        // A second check-in is refused while a visit is open, and the message names the room by
        // the warehouseName given at check-in.
        Assert.StartsWith("Bạn đọc số thẻ AT-RULE-1 hiện đang ở trong Reading room 1", await desk.FailAsync(Attendance, "CheckIn", new { applicationId = desk.App, userName = "librarian", model = new { cardNumber = "AT-RULE-1", warehouseId = "room-2" } }));
        // Check-out in a room other than the visit's is refused.
        Assert.StartsWith("Quét sai kho! Bạn đọc đã điểm danh vào tại 'Reading room 1'", await desk.FailAsync(Attendance, "CheckOut", new { applicationId = desk.App, userName = "guard", model = new { cardNumber = "AT-RULE-1", warehouseId = "room-2" } }));

        // The visit's id alone finds the card to check out.
        var checkedOut = await desk.OkAsync(Attendance, "CheckOut", new { applicationId = desk.App, userName = "guard", model = new { sessionId = visit["Id"] } });
        Assert.Equal(("AT-RULE-1", 2), ((string)checkedOut["CardNumber"]!, (int)checkedOut["Status"]!));
    }

    [Fact]
    public async Task OnSiteLoansNotReturnedAreShownWithTheVisit()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var card = (await desk.SaveCardAsync(new { code = "AT-ONSITE-1", name = "On-site reader" }))["Id"]!.ToString();
        // A borrow order with three lines, all in status 3. IsReadOnSite marks the on-site reads,
        // and KhoTaiLieu gives the room name reported later.
        var order = await desk.OkAsync("IOrderService", "SaveAsync", new
        {
            applicationId = desk.App,
            isSaveAllDetails = true,
            orderGroup = new
            {
                Type = "borrow", Name = "On-site loan", OrderNumber = "PM-ONSITE-1", CustomerId = card, CustomerName = "On-site reader", Status = 3,
                CustomTermEndDate = DateTime.Today.AddDays(1),
                OrderFormEntities = new[]
                {
                    new
                    {
                        Type = "borrow", Name = "borrow",
                        LineItemEntities = new object[]
                        {
                            Line("ONSITE-BOOK", "Read here", 3, ("IsReadOnSite", "true"), ("KhoTaiLieu", "Phòng đọc 1")),
                            Line("HOME-BOOK", "Taken home", 3),
                            Line("BACK-BOOK", "Read here, returned", 3, ("IsReadOnSite", "true")),
                        }
                    }
                }
            }
        });
        // The copy read on site and handed back is marked returned (8).
        var back = order["OrderFormEntities"]![0]!["LineItemEntities"]!.Single(x => (string?)x["ItemId"] == "BACK-BOOK");
        // The line is patched through IOrderLineItemService, the same path a librarian's status
        // change takes.
        await desk.OkAsync("IOrderLineItemService", "PatchUpdate", new { applicationId = desk.App, model = new { orderId = order["Id"], lineItemId = back["LineItemId"], statusObj = 8 }, actorId = Guid.NewGuid() });

        // Only ONSITE-BOOK is expected: HOME-BOOK has no IsReadOnSite field and BACK-BOOK has been
        // marked returned.
        var books = await desk.OkAsync(Attendance, "GetUnreturnedOnSiteBooks", new { applicationId = desk.App, cardNumber = "AT-ONSITE-1" });
        var book = Assert.Single(books);
        // WarehouseName comes from the line's KhoTaiLieu field and OrderNumber from the order
        // group.
        Assert.Equal(("ONSITE-BOOK", "Read here", "Phòng đọc 1", "PM-ONSITE-1"), ((string)book["Barcode"]!, (string)book["BookTitle"]!, (string)book["WarehouseName"]!, (string)book["OrderNumber"]!));
        Assert.Equal(order["Id"]!.ToString(), (string?)book["OrderId"]);

        await CheckInAsync(desk, "AT-ONSITE-1", "room-1");
        // Check-out gets no room id here and still succeeds, while flagging the unreturned on-site
        // book.
        var checkedOut = await desk.OkAsync(Attendance, "CheckOut", new { applicationId = desk.App, userName = "guard", model = new { cardNumber = "AT-ONSITE-1" } });
        Assert.True((bool)checkedOut["HasUnreturnedOnSiteBooks"]!);
        Assert.Equal("ONSITE-BOOK", (string?)Assert.Single(checkedOut["UnreturnedOnSiteBooks"]!)["Barcode"]);
    }

    /// <summary>
    /// Metadata pairs become FieldName/FieldValues objects, the shape the order service reads
    /// IsReadOnSite and KhoTaiLieu from.
    /// </summary>
    private static object Line(string itemId, string itemName, int status, params (string Field, string Value)[] metadata) =>
        new { ItemId = itemId, ItemName = itemName, Quantity = 1.0, Status = status, MetadataContentObjs = metadata.Select(x => new { FieldName = x.Field, FieldValues = x.Value }) };

    /// <summary>
    /// Each check-in gets a new user id and the user name "librarian"; readerName and warehouseName
    /// stay null unless given.
    /// </summary>
    private static Task<JToken> CheckInAsync(ReaderDesk desk, string cardNumber, string warehouseId, string? readerName = null, string? warehouseName = null) =>
        desk.OkAsync(Attendance, "CheckIn", new { applicationId = desk.App, userId = Guid.NewGuid(), userName = "librarian", model = new { cardNumber, warehouseId, readerName, warehouseName } });
}
