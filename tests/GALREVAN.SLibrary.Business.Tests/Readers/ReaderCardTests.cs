/*
 * Tests the reader-card service end to end through the shared host. Each test opens a ReaderDesk
 * as the signed-in client and saves cards through IUserCardServices.Save. It then reads the
 * results back through GetById, Filter, the search index, the audit log, reader invoices or loan
 * orders, and asserts on the JSON answers. Extra card fields such as birthday, gender and fees
 * come back in MetadataContentObjs and are read with ReaderDesk.Meta. All tests of the class share
 * one HostFixture and its data, so each test uses its own card codes to keep searches and
 * single-match assertions from seeing other tests' cards.
 */
using GALREVAN.BaseService.DB;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Readers;

/// <summary>Reader cards (RDR1-RDR3) and the contact interceptors they run through (RDR7-RDR9).</summary>
public class ReaderCardTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// xUnit builds one HostFixture for the whole class and hands the same instance to every test,
    /// so the database, index and loggers are shared between tests.
    /// </summary>
    private readonly HostFixture _host;
    public ReaderCardTests(HostFixture host) => _host = host;

    [Fact]
    public async Task CardIsSavedReadListedAndDeleted()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // The birthday is sent as a DateTime, but the card gives it back as a year-month-day
        // string inside the metadata rather than as a top-level property.
        var saved = await desk.SaveCardAsync(new { code = "RC-LIST-1", name = "Trần Thị Listed", email = "listed@lib.vn", cardStatus = 32, birthday = new DateTime(2001, 5, 4) });
        var id = saved["Id"]!.ToString();

        var read = await desk.CardAsync(id);
        Assert.Equal("RC-LIST-1", (string?)read["Code"]);
        Assert.Equal(32, (int?)read["CardStatus"]);
        Assert.Equal("2001-05-04", ReaderDesk.Meta(read, "Birthday"));

        // The search text is a lowercase fragment of the code, so the Filter must match
        // case-insensitively on part of the code. Assert.Single also proves that no other card in
        // the shared data matches.
        var page = await desk.OkAsync("IUserCardServices", "Filter", new { appId = desk.App, queryModel = new { listTextSearch = new[] { "rc-list" } } });
        Assert.Equal(id, (string?)Assert.Single(page["Content"]!)["Id"]);

        // Delete answers with the cards it removed, so the single entry must be this card.
        var deleted = await desk.OkAsync("IUserCardServices", "Delete", new { appId = desk.App, ids = new[] { id } });
        Assert.Equal(id, (string?)Assert.Single(deleted)["Id"]);
        // A deleted card is reported exactly like an unknown id, and it also drops out of the
        // Filter results below.
        Assert.Equal("ResPartnerNotFound", await desk.FailAsync("IUserCardServices", "GetById", new { appId = desk.App, id }));
        page = await desk.OkAsync("IUserCardServices", "Filter", new { appId = desk.App, queryModel = new { listTextSearch = new[] { "rc-list" } } });
        Assert.Empty(page["Content"]!);
    }

    /// <summary>
    /// The second save sends only id, code and name. The stored user account, birthday and gender
    /// must survive, so fields missing from the request are not blanked.
    /// </summary>
    [Fact]
    public async Task SavingACardAgainKeepsItsStoredBirthdayGenderAndAccount()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var userId = Guid.NewGuid();
        // The gender is sent as an object carrying a name, and only that name is kept in the
        // card's Gender metadata.
        var id = (await desk.SaveCardAsync(new { code = "RC-KEEP-1", name = "Kept", userId, birthday = new DateTime(1999, 1, 2), gender = new { name = "Nữ" } }))["Id"]!.ToString();

        var again = await desk.SaveCardAsync(new { id, code = "RC-KEEP-1", name = "Kept renamed" });

        Assert.Equal("Kept renamed", (string?)again["Name"]);
        Assert.Equal(userId.ToString(), (string?)again["UserId"]);
        Assert.Equal("1999-01-02", ReaderDesk.Meta(again, "Birthday"));
        Assert.Equal("Nữ", ReaderDesk.Meta(again, "Gender"));
    }

    [Fact]
    public async Task ContactsOfAnotherTypeAreNoCards_AndOneOfThemStopsTheWholeDelete()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // A partner of type supplier shares the partner store with cards. The card service must
        // ignore it for reads, refuse to overwrite it, and reject a delete that includes it.
        var supplier = await desk.OkAsync("IResPartnerService", "Save", new { applicationId = desk.App, resPartner = new { type = "supplier", code = "SUP-RC-1", name = "Supplier" } });
        var supplierId = supplier["Id"]!.ToString();
        var cardId = (await desk.SaveCardAsync(new { code = "RC-MIX-1", name = "Mixed" }))["Id"]!.ToString();

        Assert.Equal("ResPartnerNotFound", await desk.FailAsync("IUserCardServices", "GetById", new { appId = desk.App, id = supplierId }));
        Assert.Equal("The supplied record is not a user card.", await desk.FailAsync("IUserCardServices", "Save", new { appId = desk.App, model = new { id = supplierId, code = "SUP-RC-1", name = "Now a card?" } }));
        // The whole delete fails with the not-found key. The two checks that follow prove nothing
        // was removed: the real card is still readable and the supplier keeps its type.
        Assert.Equal("ResPartnerNotFound", await desk.FailAsync("IUserCardServices", "Delete", new { appId = desk.App, ids = new[] { cardId, supplierId } }));

        Assert.Equal("RC-MIX-1", (string?)(await desk.CardAsync(cardId))["Code"]);
        var stillSupplier = await desk.OkAsync("IResPartnerService", "Find", new { applicationId = desk.App, id = supplierId });
        Assert.Equal("supplier", (string?)stillSupplier["Type"]);
    }

    [Fact]
    public async Task BatchPaymentLowersEachCardsDebt_AndPaysItsFeeInvoice()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // Worked case: a fee of 50000 with 20000 paid leaves 30000, and the status stays unpaid.
        var partly = (await desk.SaveCardAsync(new { code = "RC-PAY-1", name = "Pays part", accountCreationFee = 50000, accountCreationFeeStatus = "unpaid" }))["Id"]!.ToString();
        // Worked case: a fee of 10000 with 15000 paid brings the fee to 0, not below it, and the
        // status changes to paid.
        var over = (await desk.SaveCardAsync(new { code = "RC-PAY-2", name = "Pays more", accountCreationFee = 10000, accountCreationFeeStatus = "unpaid" }))["Id"]!.ToString();

        var paid = await desk.OkAsync("IUserCardServices", "BatchPayDebt", new
        {
            appId = desk.App,
            model = new { items = new object[] { new { id = partly, paymentAmount = 20000 }, new { id = over, paymentAmount = 15000 }, new { id = Guid.NewGuid(), paymentAmount = 1 } } }
        });

        // The random third id matches no card and is left out without failing the batch. The
        // answer keeps the request order of the cards it paid.
        Assert.Equal(new[] { partly, over }, paid.Select(x => x["Id"]!.ToString()));
        var partlyCard = await desk.CardAsync(partly);
        Assert.Equal("30000", ReaderDesk.Meta(partlyCard, "AccountCreationFee"));
        Assert.Equal("unpaid", ReaderDesk.Meta(partlyCard, "AccountCreationFeeStatus"));
        var overCard = await desk.CardAsync(over);
        Assert.Equal("0", ReaderDesk.Meta(overCard, "AccountCreationFee"));
        Assert.Equal("paid", ReaderDesk.Meta(overCard, "AccountCreationFeeStatus"));

        // Each card has exactly one fee invoice, and the payment is recorded on it: 20000 paid and
        // 30000 outstanding, matching the card's remaining fee.
        var invoice = Assert.Single(await desk.OkAsync("IReaderFinanceService", "ListInvoices", new { applicationId = desk.App, query = new { readerId = partly } }));
        Assert.Equal(20000m, invoice["PaidAmount"]!.Value<decimal>());
        Assert.Equal(30000m, invoice["OutstandingAmount"]!.Value<decimal>());
        invoice = Assert.Single(await desk.OkAsync("IReaderFinanceService", "ListInvoices", new { applicationId = desk.App, query = new { readerId = over } }));
        Assert.Equal(0m, invoice["OutstandingAmount"]!.Value<decimal>());

        // An empty batch is not an error; it simply pays nothing.
        Assert.Empty(await desk.OkAsync("IUserCardServices", "BatchPayDebt", new { appId = desk.App, model = new { items = Array.Empty<object>() } }));
    }

    [Fact]
    public async Task SavedCardIsIndexed_AndADeletedCardLeavesTheIndex()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var id = (await desk.SaveCardAsync(new { code = "IDX-0042", name = "indexed reader", cardStatus = 32, allowAutoRenew = true }))["Id"]!.ToString();

        var document = Assert.Single(await desk.IndexedCardsAsync("IDX-0042"));
        Assert.Equal(id, (string?)document["Id"]);
        // The search keyword is the code and the name joined by one space.
        Assert.Equal("IDX-0042 indexed reader", (string?)document["SearchKeyword"]);
        // The code is split at the dash. The prefix is kept as text, and the digits after it
        // become the number 42, losing the leading zeros.
        Assert.Equal("IDX", (string?)document["Metadata"]!["CodePrefix"]);
        Assert.Equal(42, (int?)document["Metadata"]!["CodeSuffix"]);
        // The initial is the first letter of the name in upper case ("indexed" gives I, and later
        // "Renamed" gives R).
        Assert.Equal("I", (string?)document["Metadata"]!["FullNameInitial"]);
        Assert.Equal("true", (string?)document["Metadata"]!["AllowAutoRenew"]);

        // Saving again must update the same index document, not add a second one, because
        // Assert.Single is applied again below.
        await desk.SaveCardAsync(new { id, code = "IDX-0042", name = "Renamed reader", cardStatus = 27 });
        document = Assert.Single(await desk.IndexedCardsAsync("IDX-0042"));
        Assert.Equal("27", (string?)document["Metadata"]!["CardStatus"]);
        Assert.Equal("R", (string?)document["Metadata"]!["FullNameInitial"]);

        await desk.OkAsync("IUserCardServices", "Delete", new { appId = desk.App, ids = new[] { id } });
        // Removal from the index can lag behind the delete answer, so the lookup is repeated until
        // it returns nothing.
        Assert.Empty(await HostFixture.EventuallyAsync(() => desk.IndexedCardsAsync("IDX-0042"), x => x.Length == 0));
    }

    [Fact]
    public async Task CardsSavedAndDeletedAreWrittenToTheAuditLog()
    {
        // The provider is attached before any card is saved, so that it receives the audit
        // messages. Because it keeps collecting for the rest of the class, the unique code in each
        // message keeps Assert.Single exact.
        var audit = AuditMessages.Attach(_host);
        var desk = await ReaderDesk.OpenAsync(_host);
        var id = (await desk.SaveCardAsync(new { code = "RC-AUDIT-1", name = "Audited" }))["Id"]!.ToString();
        Assert.Single(audit.Containing("Thêm mới thẻ bạn đọc thành công [Mã thẻ]: RC-AUDIT-1"));

        // A card made more than two minutes ago is logged as updated when it is saved again.
        using (var scope = _host.Scope())
        {
            // A fresh scope gives a separate DbContext. Writing the creation time straight to the
            // database is the only way the test moves the card out of the newly-created window,
            // and the change is saved before the next save call.
            var db = scope.ServiceProvider.GetRequiredService<BaseServiceDbContext>();
            var card = await db.ResPartners.SingleAsync(x => x.Id == Guid.Parse(id));
            card.CreatedOnDate = DateTime.Now.AddHours(-1);
            await db.SaveChangesAsync();
        }
        await desk.SaveCardAsync(new { id, code = "RC-AUDIT-1", name = "Audited again" });
        Assert.Single(audit.Containing("Cập nhật thẻ bạn đọc thành công [Mã thẻ]: RC-AUDIT-1"));

        await desk.OkAsync("IUserCardServices", "Delete", new { appId = desk.App, ids = new[] { id } });
        Assert.Single(audit.Containing("Xóa thành công thẻ bạn đọc [Mã thẻ]: RC-AUDIT-1"));
    }

    [Fact]
    public async Task RenamedCardsNameIsCopiedToTheLoansMadeOnItsCode()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var id = (await desk.SaveCardAsync(new { code = "RC-NAME-1", name = "Old name" }))["Id"]!.ToString();
        // Loans refer to the card through the code in their line-item metadata, not through its
        // id.
        var loan = await SaveLoanAsync(desk, "RC-NAME-1", "Old name");
        // A loan on a different code must be left alone by the rename.
        var otherLoan = await SaveLoanAsync(desk, "RC-NAME-2", "Someone else");
        // The copy runs in a background job after each save; the first save's job ends before the rename.
        await HostFixture.JobsIdleAsync();

        await desk.SaveCardAsync(new { id, code = "RC-NAME-1", name = "New name" });

        // The rename reaches loans through a background job, so the order is re-read until its
        // customer name changes.
        var renamed = await HostFixture.EventuallyAsync(() => FindOrderAsync(desk, loan), x => (string?)x["CustomerName"] == "New name");
        Assert.Equal("New name", (string?)renamed["CustomerName"]);
        // The new name must reach every line item of every order form, not only the order header.
        Assert.All(renamed["OrderFormEntities"]!.SelectMany(f => f["LineItemEntities"]!), line => Assert.Equal("New name", (string?)line["CustomerName"]));
        Assert.Equal("Someone else", (string?)(await FindOrderAsync(desk, otherLoan))["CustomerName"]);
    }

    [Fact]
    public async Task PlaceholderCodesAreDrawnFromTheUserCardSequence_AndGivenCodesAreKept()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // An all-zero Guid sent as the code asks the service to draw a code from the user-card
        // sequence.
        var placeholder = Guid.Empty.ToString();

        var first = (string)(await desk.SaveCardAsync(new { code = placeholder, name = "Sequenced one" }))["Code"]!;
        var given = (string?)(await desk.SaveCardAsync(new { code = "RC-OWN-7", name = "Own code" }))["Code"];
        var second = (string)(await desk.SaveCardAsync(new { code = placeholder, name = "Sequenced two" }))["Code"]!;

        // A sequenced code is a fixed prefix followed by six digits, so first[2..] strips the
        // prefix and leaves the number.
        Assert.Matches("^BD[0-9]{6}$", first);
        Assert.Equal("RC-OWN-7", given);
        // The card saved in between with its own code did not use up a sequence number, so the
        // second drawn code is exactly one more than the first.
        Assert.Equal(int.Parse(first[2..]) + 1, int.Parse(second[2..]));
    }

    /// <summary>
    /// Saves a borrow order with one form and one line item for the given code. The card link is
    /// the line's "SoThe" metadata field holding the card code, and the customer name is set on
    /// both the order and the line. Returns the new order's id.
    /// </summary>
    private static async Task<string> SaveLoanAsync(ReaderDesk desk, string cardCode, string customerName)
    {
        var order = await desk.OkAsync("IOrderService", "SaveAsync", new
        {
            applicationId = desk.App,
            isSaveAllDetails = true,
            orderGroup = new
            {
                Type = "borrow", Name = "Loan of " + cardCode, CustomerName = customerName, Status = 3,
                OrderFormEntities = new[]
                {
                    new
                    {
                        Type = "borrow", Name = "borrow",
                        LineItemEntities = new[] { new { ItemId = "BOOK-" + cardCode, Quantity = 1.0, CustomerName = customerName, MetadataContentObjs = new[] { new { FieldName = "SoThe", FieldValues = cardCode } } } }
                    }
                }
            }
        });
        return order["Id"]!.ToString();
    }

    /// <summary>
    /// Reads an order back with its forms and line items, which the rename test walks to check
    /// every line.
    /// </summary>
    private static Task<JToken> FindOrderAsync(ReaderDesk desk, string id) =>
        desk.OkAsync("IOrderService", "FindAsync", new { applicationId = desk.App, orderId = id });
}
