/*
 * Runs the reader finance service end to end through the shared host. Each test sends anonymous
 * objects as request bodies through the fixture's OkAsync or FailsAsync and asserts on the JToken
 * that comes back. xUnit gives every test in the class the same HostFixture instance, so most
 * tests start from a fresh Guid reader or library to keep their invoices, deposits and payment
 * types apart. Tests chain calls in a fixed order and re-fetch the invoice after each one, so
 * every assertion checks the state the previous call left behind. A few tests reach the finance
 * data through the user-card service or a directly saved partner, to check that card fees and
 * invoices stay in step.
 */
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.TransferFinance;

/// <summary>
/// Reader finance (IReaderFinanceService) through the host: EF LINQ over the Reader* tables the
/// host creates; its schema script (T-SQL) fails on SQLite and is passed over, as the code means.
/// </summary>
public class ReaderFinanceTests : IClassFixture<HostFixture>
{
    /// <summary>
    /// Service name the fixture routes to. Every finance call in the file goes through Ok or Fail
    /// with this name, except the IUserCardServices calls.
    /// </summary>
    private const string Finance = "IReaderFinanceService";
    /// <summary>
    /// Fixed acting user sent as actorId on each write, so all records in a run share one actor.
    /// </summary>
    private static readonly Guid Actor = Guid.Parse("0f1e2d3c-4b5a-6978-8796-a5b4c3d2e1f0");
    private readonly HostFixture _host;

    public ReaderFinanceTests(HostFixture host) => _host = host;

    /// <summary>
    /// Returns the result token of a call the test expects to succeed; the fixture handles the
    /// assertion on success.
    /// </summary>
    private async Task<JToken> Ok(HttpClient client, string method, object body) => await _host.OkAsync(client, Finance, method, body);
    /// <summary>
    /// Mirror of Ok for calls the test expects the service to refuse. It returns the error text so
    /// a test can check what was said, as the deposit refund test does.
    /// </summary>
    private async Task<string> Fail(HttpClient client, string method, object body) => await _host.FailsAsync(client, Finance, method, body);

    /// <summary>
    /// Shortest valid invoice: a MANUAL_FEE charge for the given amount in the host application,
    /// with no due date or note.
    /// </summary>
    private Task<JToken> NewInvoice(HttpClient client, Guid reader, decimal amount) =>
        Ok(client, "CreateInvoice", new { applicationId = _host.ApplicationId, actorId = Actor, request = new { readerId = reader, paymentTypeCode = "MANUAL_FEE", amount } });

    /// <summary>
    /// Re-reads an invoice by the Id on a token returned earlier. Tests use it to see totals,
    /// status, transactions and adjustments after each change.
    /// </summary>
    private Task<JToken> Invoice(HttpClient client, JToken invoice) =>
        Ok(client, "GetInvoice", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"] });

    /// <summary>
    /// Pays against an invoice with CASH unless told otherwise. Passing "deposit" instead draws the
    /// money from the reader's deposit account.
    /// </summary>
    private Task<JToken> Pay(HttpClient client, JToken invoice, decimal amount, string method = "CASH") =>
        Ok(client, "MakePayment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { amount, paymentMethod = method } });

    /// <summary>
    /// Top-up, hold, release and refund all take the same body shape, so the method name is the
    /// only thing that varies. Each returns the updated account.
    /// </summary>
    private Task<JToken> Deposit(HttpClient client, string method, Guid reader, decimal amount) =>
        Ok(client, method, new { applicationId = _host.ApplicationId, readerId = reader, actorId = Actor, request = new { amount } });

    // ---- one test per job ----

    [Fact]
    public async Task PaymentTypesOfALibraryStartAsTheSixDefaults_AndAreCreatedUpdatedAndDeleted()
    {
        // A new application Guid stands for a library that has never been seen, so the default
        // payment types are seeded for it on the first read.
        var client = await _host.ClientForAsync();
        var library = Guid.NewGuid();
        var seeded = await Ok(client, "GetPaymentTypes", new { applicationId = library });
        // Checks both which codes are seeded and their order. The first entry, CARD_FEE, must
        // carry a default amount of 30000.
        Assert.Equal(new[] { "CARD_FEE", "LOST_BOOK", "LATE_RETURN", "DEPOSIT", "BOOK_GUARANTEE", "MANUAL_FEE" }, seeded.Select(x => x["Code"]!.ToString()));
        Assert.Equal(30000m, seeded[0]!["DefaultAmount"]!.Value<decimal>());
        var again = await Ok(client, "GetPaymentTypes", new { applicationId = library });
        // The second read returns the same Ids, so seeding happens once per library and a repeat
        // read does not add a second set.
        Assert.Equal(seeded.Select(x => x["Id"]!.ToString()), again.Select(x => x["Id"]!.ToString()));

        // Code and name are sent padded and in lower case. The next two assertions show the code
        // is trimmed and upper-cased and the name is only trimmed.
        var created = await Ok(client, "CreatePaymentType", new { applicationId = library, actorId = Actor, request = new { code = " fin_photo ", name = " Photocopy ", defaultAmount = 500 } });
        Assert.Equal("FIN_PHOTO", created["Code"]!.ToString());
        Assert.Equal("Photocopy", created["Name"]!.ToString());
        // Setting isActive to false deactivates the type; it does not delete it.
        var updated = await Ok(client, "UpdatePaymentType", new { applicationId = library, id = created["Id"], actorId = Actor, request = new { code = "FIN_PHOTO", name = "Photocopy A4", defaultAmount = 700, isActive = false } });
        Assert.False(updated["IsActive"]!.Value<bool>());
        // The default listing leaves out inactive types, while includeInactive brings them back
        // with the updated name.
        Assert.DoesNotContain(await Ok(client, "GetPaymentTypes", new { applicationId = library }), x => x["Code"]!.ToString() == "FIN_PHOTO");
        Assert.Contains(await Ok(client, "GetPaymentTypes", new { applicationId = library, includeInactive = true }), x => x["Name"]!.ToString() == "Photocopy A4");

        // After the delete the type is gone even with includeInactive, so this removes the row
        // rather than deactivating it.
        Assert.True((await Ok(client, "DeletePaymentType", new { applicationId = library, id = created["Id"], actorId = Actor })).Value<bool>());
        Assert.DoesNotContain(await Ok(client, "GetPaymentTypes", new { applicationId = library, includeInactive = true }), x => x["Code"]!.ToString() == "FIN_PHOTO");
    }

    [Fact]
    public async Task LostCopyLookupSuggestsTheCompensation()
    {
        // Each test gets its own client from the shared host.
        var client = await _host.ClientForAsync();
        // The copy, loan and stock lookups are T-SQL: on SQLite they fail and the lookup keeps its fallbacks.
        var lookup = await Ok(client, "LookupLoanLoss", new { applicationId = _host.ApplicationId, copyCode = " FIN-LC1 ", readerId = Guid.NewGuid() });
        // The copy code comes back trimmed, and the title is built from that trimmed code.
        Assert.Equal("FIN-LC1", lookup["CopyCode"]!.ToString());
        Assert.Equal("Sách mã ĐKCB FIN-LC1", lookup["BookTitle"]!.ToString());
        // This total is the figure the fallbacks produce when the stock and loan lookups fail. The
        // lost-book invoice test shows the per-copy pricing behind it.
        Assert.Equal(137500m, lookup["TotalSuggestedCompensation"]!.Value<decimal>());
        // With no loan found, the loan date stays null.
        Assert.Null(lookup["LoanDate"]!.Value<DateTime?>());

        // A copy code of only spaces is refused, so the input is checked after trimming.
        await Fail(client, "LookupLoanLoss", new { applicationId = _host.ApplicationId, copyCode = "  ", readerId = Guid.NewGuid() });
    }

    [Fact]
    public async Task InvoiceIsCreatedListedAndFetched()
    {
        var client = await _host.ClientForAsync();
        var reader = Guid.NewGuid();
        // Kept as UTC midnight so that only the date part has to match when it is read back.
        var due = new DateTime(2031, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        // The type code is sent in lower case on purpose; the response shows it normalised to
        // MANUAL_FEE.
        var created = await Ok(client, "CreateInvoice", new { applicationId = _host.ApplicationId, actorId = Actor, request = new { readerId = reader, paymentTypeCode = "manual_fee", amount = 50000, dueDate = due, note = "FIN3" } });
        Assert.Equal("Pending", created["Status"]!.ToString());
        Assert.Equal("MANUAL_FEE", created["PaymentTypeCode"]!.ToString());
        // Nothing is paid yet, so the whole 50000 is outstanding and the status is Pending.
        Assert.Equal(50000m, created["OutstandingAmount"]!.Value<decimal>());
        Assert.StartsWith("HD", created["InvoiceCode"]!.ToString());

        // A fresh reader Guid means this one invoice is the only match, which lets Assert.Single
        // hold even though other tests share the host.
        var listed = await Ok(client, "ListInvoices", new { applicationId = _host.ApplicationId, query = new { readerId = reader } });
        Assert.Equal(created["Id"]!.ToString(), Assert.Single(listed)["Id"]!.ToString());
        var fetched = await Invoice(client, created);
        Assert.Equal("FIN3", fetched["Note"]!.ToString());
        Assert.Equal(due.Date, fetched["DueDate"]!.Value<DateTime>().Date);
        // Filtering the same reader by status Paid finds nothing, because the invoice is still
        // Pending.
        Assert.Empty(await Ok(client, "ListInvoices", new { applicationId = _host.ApplicationId, query = new { readerId = reader, status = "Paid" } }));
    }

    [Fact]
    public async Task PaymentsSettleTheInvoice_AndVoidRefundAndCancelUndoThem()
    {
        var client = await _host.ClientForAsync();
        var reader = Guid.NewGuid();
        // One 40000 invoice carries the whole sequence. Every later step depends on what the step
        // before it left behind.
        var invoice = await NewInvoice(client, reader, 40000);

        // 15000 of 40000 leaves 25000 outstanding and moves the invoice to PartiallyPaid.
        var first = await Pay(client, invoice, 15000);
        Assert.Equal("COLLECTION", first["TransactionType"]!.ToString());
        var partly = await Invoice(client, invoice);
        Assert.Equal("PartiallyPaid", partly["Status"]!.ToString());
        Assert.Equal(25000m, partly["OutstandingAmount"]!.Value<decimal>());

        // Voiding does not delete the payment. It marks it VOIDED and adds a REVERSAL of -15000,
        // which puts the outstanding amount back to 40000 and the status back to Pending.
        Assert.True((await Ok(client, "VoidTransaction", new { applicationId = _host.ApplicationId, transactionId = first["Id"], actorId = Actor, request = new { reason = "wrong amount" } })).Value<bool>());
        var voided = await Invoice(client, invoice);
        Assert.Equal("Pending", voided["Status"]!.ToString());
        Assert.Equal(40000m, voided["OutstandingAmount"]!.Value<decimal>());
        Assert.Contains(voided["Transactions"]!, t => t["TransactionType"]!.ToString() == "REVERSAL" && t["Amount"]!.Value<decimal>() == -15000m);
        Assert.Contains(voided["Transactions"]!, t => t["Id"]!.ToString() == first["Id"]!.ToString() && t["Status"]!.ToString() == "VOIDED");
        // The reversal row itself is not a payment to void.
        var reversal = voided["Transactions"]!.First(t => t["TransactionType"]!.ToString() == "REVERSAL");
        // Trying to void the reversal is refused, and the outstanding amount stays at 40000, so a
        // refused void leaves the totals untouched.
        await Fail(client, "VoidTransaction", new { applicationId = _host.ApplicationId, transactionId = reversal["Id"], actorId = Actor, request = new { reason = "undo the undo" } });
        Assert.Equal(40000m, (await Invoice(client, invoice))["OutstandingAmount"]!.Value<decimal>());

        // Paying the full 40000 in one go moves the invoice straight to Paid.
        await Pay(client, invoice, 40000);
        Assert.Equal("Paid", (await Invoice(client, invoice))["Status"]!.ToString());
        // Refunding the whole paid amount gives the status Refunded and records 40000 as
        // RefundedAmount.
        await Ok(client, "RefundInvoice", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { amount = 40000, reason = "returned" } });
        var refunded = await Invoice(client, invoice);
        Assert.Equal("Refunded", refunded["Status"]!.ToString());
        Assert.Equal(40000m, refunded["RefundedAmount"]!.Value<decimal>());

        // A second invoice for the same reader, cancelled while nothing is paid against it.
        var other = await NewInvoice(client, reader, 9000);
        await Ok(client, "CancelInvoice", new { applicationId = _host.ApplicationId, invoiceId = other["Id"], actorId = Actor, request = new { reason = "entered twice" } });
        var cancelled = await Invoice(client, other);
        Assert.Equal("Cancelled", cancelled["Status"]!.ToString());
        // Cancelling brings the outstanding amount to 0 and keeps the reason on the invoice.
        Assert.Equal(0m, cancelled["OutstandingAmount"]!.Value<decimal>());
        Assert.Equal("entered twice", cancelled["CancellationReason"]!.ToString());
    }

    [Fact]
    public async Task ApprovedAdjustmentLowersTheInvoiceTotal()
    {
        var client = await _host.ClientForAsync();
        var invoice = await NewInvoice(client, Guid.NewGuid(), 30000);
        // A proposal on its own changes no money: it stays PendingApproval and the invoice still
        // owes 30000.
        await Ok(client, "ProposeAdjustment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { adjustmentAmount = 10000, reason = "student" } });
        var proposed = await Invoice(client, invoice);
        var adjustment = Assert.Single(proposed["Adjustments"]!);
        Assert.Equal("PendingApproval", adjustment["Status"]!.ToString());
        Assert.Equal(30000m, proposed["OutstandingAmount"]!.Value<decimal>());

        // Approval applies the discount. The total goes from 30000 to 20000, the outstanding
        // amount follows, and the status stays Pending because nothing has been paid.
        await Ok(client, "ApproveAdjustment", new { applicationId = _host.ApplicationId, adjustmentId = adjustment["Id"], actorId = Actor });
        var approved = await Invoice(client, invoice);
        Assert.Equal("Approved", approved["Adjustments"]![0]!["Status"]!.ToString());
        Assert.Equal(10000m, approved["DiscountAmount"]!.Value<decimal>());
        Assert.Equal(20000m, approved["TotalAmount"]!.Value<decimal>());
        Assert.Equal(20000m, approved["OutstandingAmount"]!.Value<decimal>());
        Assert.Equal("Pending", approved["Status"]!.ToString());
    }

    [Fact]
    public async Task DepositIsToppedUpHeldReleasedRefundedAndListed()
    {
        var client = await _host.ClientForAsync();
        var reader = Guid.NewGuid();
        // A top-up of 200000 into an empty account makes all of it available.
        var account = await Deposit(client, "TopUpDeposit", reader, 200000);
        Assert.Equal(200000m, account["AvailableAmount"]!.Value<decimal>());
        // Available is balance minus held. Holding 80000 of 200000 leaves 120000 available while
        // the balance stays the same.
        account = await Deposit(client, "HoldDeposit", reader, 80000);
        Assert.Equal((200000m, 80000m, 120000m), (account["Balance"]!.Value<decimal>(), account["HeldAmount"]!.Value<decimal>(), account["AvailableAmount"]!.Value<decimal>()));
        // Releasing 30000 of the 80000 hold leaves 50000 held, so 150000 is available again.
        account = await Deposit(client, "ReleaseDeposit", reader, 30000);
        Assert.Equal((200000m, 50000m, 150000m), (account["Balance"]!.Value<decimal>(), account["HeldAmount"]!.Value<decimal>(), account["AvailableAmount"]!.Value<decimal>()));
        // A refund takes money off the balance, 200000 - 100000 = 100000, and does not touch the
        // 50000 hold, leaving 50000 available.
        account = await Deposit(client, "RefundDeposit", reader, 100000);
        Assert.Equal((100000m, 50000m, 50000m), (account["Balance"]!.Value<decimal>(), account["HeldAmount"]!.Value<decimal>(), account["AvailableAmount"]!.Value<decimal>()));

        var ledger = await Ok(client, "ListDepositTransactions", new { applicationId = _host.ApplicationId, readerId = reader });
        // The ledger is listed newest first, one row per operation above.
        Assert.Equal(new[] { "REFUND", "RELEASE_HOLD", "HOLD_GUARANTEE", "TOP_UP" }, ledger.Select(x => x["TransactionType"]!.ToString()));
        // Each row records balances before and after: the refund row moves the balance from 200000
        // to 100000, and the release row moves the held amount from 80000 to 50000.
        Assert.Equal((200000m, 100000m), (ledger[0]!["BalanceBefore"]!.Value<decimal>(), ledger[0]!["BalanceAfter"]!.Value<decimal>()));
        Assert.Equal((80000m, 50000m), (ledger[1]!["HeldBefore"]!.Value<decimal>(), ledger[1]!["HeldAfter"]!.Value<decimal>()));
    }

    [Fact]
    public async Task SavingACardWithAnUnpaidFeeOpensACardFeeInvoice_AndPaymentsWriteTheRemainderBack()
    {
        var client = await _host.ClientForAsync();
        // Saving a card with an unpaid creation fee also opens a finance invoice for that fee,
        // keyed by the card's Id as the reader.
        var card = await _host.OkAsync(client, "IUserCardServices", "Save", new { appId = _host.ApplicationId, model = new { code = "FIN-CARD-1", name = "Finance reader one", accountCreationFee = 30000, accountCreationFeeStatus = "unpaid" } });
        var reader = card["Id"]!.ToString();
        var invoice = Assert.Single(await Ok(client, "ListInvoices", new { applicationId = _host.ApplicationId, query = new { readerId = reader } }));
        Assert.Equal("CARD_FEE", invoice["PaymentTypeCode"]!.ToString());
        Assert.Equal(30000m, invoice["OutstandingAmount"]!.Value<decimal>());

        // Paying part of the fee invoice writes the remaining 20000 back to the card, and its fee
        // status stays unpaid.
        await Pay(client, invoice, 10000);
        var afterPayment = await _host.OkAsync(client, "IUserCardServices", "GetById", new { appId = _host.ApplicationId, id = reader });
        Assert.Equal(20000m, afterPayment["AccountCreationFee"]!.Value<decimal>());
        Assert.Equal("unpaid", afterPayment["AccountCreationFeeStatus"]!.ToString());

        // The card's batch payment calls the sync with the remainder, which settles the invoice.
        await _host.OkAsync(client, "IUserCardServices", "BatchPayDebt", new { appId = _host.ApplicationId, model = new { items = new[] { new { id = reader, paymentAmount = 20000 } } } });
        // After the card's batch payment of the last 20000, the invoice has received the full
        // 30000 and is Paid, and the card's status turns to paid.
        var settled = await Invoice(client, invoice);
        Assert.Equal("Paid", settled["Status"]!.ToString());
        Assert.Equal(30000m, settled["PaidAmount"]!.Value<decimal>());
        var afterSettle = await _host.OkAsync(client, "IUserCardServices", "GetById", new { appId = _host.ApplicationId, id = reader });
        Assert.Equal("paid", afterSettle["AccountCreationFeeStatus"]!.ToString());
    }

    [Fact]
    public async Task SummaryAddsUpTheReadersInvoicesAndDeposit()
    {
        var client = await _host.ClientForAsync();
        var reader = Guid.NewGuid();
        // Builds a mixed history for one reader: an invoice paid in full, an overdue one with a
        // discount, a cancelled one, and a deposit with a hold.
        var paid = await NewInvoice(client, reader, 20000);
        await Pay(client, paid, 20000);
        // The due date three days in the past is what makes this debt overdue.
        var owed = await Ok(client, "CreateInvoice", new { applicationId = _host.ApplicationId, actorId = Actor, request = new { readerId = reader, paymentTypeCode = "MANUAL_FEE", amount = 15000, dueDate = DateTime.UtcNow.AddDays(-3) } });
        // With autoApprove the discount applies at once, cutting this invoice from 15000 to 10000
        // without a separate approval call.
        await Ok(client, "ProposeAdjustment", new { applicationId = _host.ApplicationId, invoiceId = owed["Id"], actorId = Actor, request = new { adjustmentAmount = 5000, reason = "late notice", autoApprove = true } });
        // The 99000 invoice is cancelled below and must not count towards any total.
        var cancelled = await NewInvoice(client, reader, 99000);
        await Ok(client, "CancelInvoice", new { applicationId = _host.ApplicationId, invoiceId = cancelled["Id"], actorId = Actor, request = new { reason = "not due" } });
        await Deposit(client, "TopUpDeposit", reader, 60000);
        await Deposit(client, "HoldDeposit", reader, 25000);

        var summary = await Ok(client, "GetFinancialSummary", new { applicationId = _host.ApplicationId, readerId = reader });
        Assert.Equal(reader.ToString(), summary["ReaderId"]!.ToString());
        // Receivable is 20000 + 10000 = 30000, with the cancelled 99000 left out. Paid is 20000,
        // debt is 10000 and discount is 5000.
        Assert.Equal(30000m, summary["TotalReceivable"]!.Value<decimal>());
        Assert.Equal(20000m, summary["TotalPaid"]!.Value<decimal>());
        Assert.Equal(10000m, summary["TotalDebt"]!.Value<decimal>());
        Assert.Equal(5000m, summary["TotalDiscount"]!.Value<decimal>());
        Assert.True(summary["HasOverdueDebt"]!.Value<bool>());
        // Deposit figures follow the same rule as the account: 60000 - 25000 held = 35000
        // available.
        Assert.Equal((60000m, 25000m, 35000m), (summary["DepositBalance"]!.Value<decimal>(), summary["DepositHeldAmount"]!.Value<decimal>(), summary["DepositAvailableAmount"]!.Value<decimal>()));
    }

    // ---- rules and error paths ----

    [Fact]
    public async Task AmountsOutsideTheInvoiceAreRefused()
    {
        var client = await _host.ClientForAsync();
        var reader = Guid.NewGuid();
        // An invoice for zero is refused.
        await Fail(client, "CreateInvoice", new { applicationId = _host.ApplicationId, actorId = Actor, request = new { readerId = reader, paymentTypeCode = "MANUAL_FEE", amount = 0 } });
        var invoice = await NewInvoice(client, reader, 10000);
        await Fail(client, "MakePayment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { amount = 0 } });
        // Paying zero, or 10001 against 10000 outstanding, is refused, so a payment must be
        // greater than zero and no more than the outstanding amount.
        await Fail(client, "MakePayment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { amount = 10001 } });
        await Pay(client, invoice, 4000);
        // Only 4000 has been paid, so a 4001 refund is refused. An invoice with money already paid
        // against it cannot be cancelled.
        await Fail(client, "RefundInvoice", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { amount = 4001 } });
        await Fail(client, "CancelInvoice", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { reason = "paid already" } });
        await Pay(client, invoice, 6000);
        // Once fully paid, even a payment of 1 is refused.
        await Fail(client, "MakePayment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { amount = 1 } });

        var after = await Invoice(client, invoice);
        Assert.Equal((10000m, 0m, "Paid"), (after["PaidAmount"]!.Value<decimal>(), after["OutstandingAmount"]!.Value<decimal>(), after["Status"]!.ToString()));
        // Only the two accepted payments are recorded; none of the refused calls left a
        // transaction behind.
        Assert.Equal(2, after["Transactions"]!.Count());

        var cancelled = await NewInvoice(client, reader, 5000);
        await Ok(client, "CancelInvoice", new { applicationId = _host.ApplicationId, invoiceId = cancelled["Id"], actorId = Actor, request = new { reason = "void" } });
        // A cancelled invoice accepts no payment.
        await Fail(client, "MakePayment", new { applicationId = _host.ApplicationId, invoiceId = cancelled["Id"], actorId = Actor, request = new { amount = 5000 } });
    }

    [Fact]
    public async Task LostBookInvoiceIsPricedFromTheLookupAndKeepsItsSnapshot()
    {
        var client = await _host.ClientForAsync();
        // No amount is sent; the invoice is priced from the lookup on the lost copy.
        var invoice = await Ok(client, "CreateInvoice", new
        {
            applicationId = _host.ApplicationId, actorId = Actor,
            request = new { readerId = Guid.NewGuid(), paymentTypeCode = "LOST_BOOK", lostBookInfo = new { copyCode = " FIN-LB1 ", compensationMultiplier = 2, processingFee = 5000 }, initialPaymentAmount = 25000 }
        });
        // Worked price: 85000 book price × 2 + 5000 processing fee = 175000. The initial payment
        // of 25000 leaves 150000 outstanding, so the invoice opens as PartiallyPaid.
        Assert.Equal(175000m, invoice["OriginalAmount"]!.Value<decimal>());
        Assert.Equal((25000m, 150000m, "PartiallyPaid"), (invoice["PaidAmount"]!.Value<decimal>(), invoice["OutstandingAmount"]!.Value<decimal>(), invoice["Status"]!.ToString()));
        var detail = invoice["LostBookDetail"]!;
        // The detail keeps a snapshot of the trimmed copy code and each pricing input alongside
        // the total.
        Assert.Equal("FIN-LB1", detail["CopyCodeSnapshot"]!.ToString());
        Assert.Equal((85000m, 2m, 5000m, 175000m), (detail["BookOriginalPrice"]!.Value<decimal>(), detail["CompensationMultiplier"]!.Value<decimal>(), detail["ProcessingFee"]!.Value<decimal>(), detail["TotalCompensation"]!.Value<decimal>()));
    }

    [Fact]
    public async Task HeldDepositCannotPayAnInvoiceOrBeReleasedBeyondTheHold()
    {
        var client = await _host.ClientForAsync();
        var reader = Guid.NewGuid();
        // Holding money on an account that has never been topped up is refused, and so is a top-up
        // of zero.
        await Fail(client, "HoldDeposit", new { applicationId = _host.ApplicationId, readerId = reader, actorId = Actor, request = new { amount = 1000 } });
        await Fail(client, "TopUpDeposit", new { applicationId = _host.ApplicationId, readerId = reader, actorId = Actor, request = new { amount = 0 } });
        await Deposit(client, "TopUpDeposit", reader, 50000);
        // A hold cannot exceed the balance (50001 against 50000), and a release cannot exceed what
        // is held (40001 against 40000).
        await Fail(client, "HoldDeposit", new { applicationId = _host.ApplicationId, readerId = reader, actorId = Actor, request = new { amount = 50001 } });
        await Deposit(client, "HoldDeposit", reader, 40000);
        await Fail(client, "ReleaseDeposit", new { applicationId = _host.ApplicationId, readerId = reader, actorId = Actor, request = new { amount = 40001 } });

        var invoice = await NewInvoice(client, reader, 15000);
        // With 40000 of 50000 held, only 10000 is available, so a 15000 deposit payment is
        // refused.
        await Fail(client, "MakePayment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { amount = 15000, paymentMethod = "DEPOSIT" } });
        // The method is given in lower case, and the payment is still taken from the deposit as
        // DEPOSIT_APPLY.
        var paid = await Pay(client, invoice, 10000, "deposit");
        Assert.Equal("DEPOSIT_APPLY", paid["TransactionType"]!.ToString());
        var summary = await Ok(client, "GetFinancialSummary", new { applicationId = _host.ApplicationId, readerId = reader });
        // Paying from the deposit lowers the balance to 40000 and leaves the hold at 40000, so
        // nothing is available.
        Assert.Equal((40000m, 40000m, 0m), (summary["DepositBalance"]!.Value<decimal>(), summary["DepositHeldAmount"]!.Value<decimal>(), summary["DepositAvailableAmount"]!.Value<decimal>()));

        // Voiding a payment taken from the deposit puts the money back.
        await Ok(client, "VoidTransaction", new { applicationId = _host.ApplicationId, transactionId = paid["Id"], actorId = Actor, request = new { reason = "wrong reader" } });
        // The newest ledger row is the REVERSAL, which brings the balance back to 50000.
        var ledger = await Ok(client, "ListDepositTransactions", new { applicationId = _host.ApplicationId, readerId = reader });
        Assert.Equal(("REVERSAL", 50000m), (ledger[0]!["TransactionType"]!.ToString(), ledger[0]!["BalanceAfter"]!.Value<decimal>()));
        // Releasing the whole hold leaves 50000 both in balance and available.
        await Deposit(client, "ReleaseDeposit", reader, 40000);
        summary = await Ok(client, "GetFinancialSummary", new { applicationId = _host.ApplicationId, readerId = reader });
        Assert.Equal((50000m, 0m, 50000m), (summary["DepositBalance"]!.Value<decimal>(), summary["DepositHeldAmount"]!.Value<decimal>(), summary["DepositAvailableAmount"]!.Value<decimal>()));
    }

    [Fact]
    public async Task DepositRefundIsBlockedByAnOutstandingInvoiceUntilItIsPaid()
    {
        var client = await _host.ClientForAsync();
        var reader = Guid.NewGuid();
        // A 30000 deposit while an 8000 invoice is still unpaid.
        await Deposit(client, "TopUpDeposit", reader, 30000);
        var invoice = await NewInvoice(client, reader, 8000);
        // A refund is blocked while debt is outstanding, and the error text must contain "nợ".
        var blocked = await Fail(client, "RefundDeposit", new { applicationId = _host.ApplicationId, readerId = reader, actorId = Actor, request = new { amount = 10000 } });
        Assert.Contains("nợ", blocked);
        // Asking for more than the balance is refused as well.
        await Fail(client, "RefundDeposit", new { applicationId = _host.ApplicationId, readerId = reader, actorId = Actor, request = new { amount = 30001 } });

        await Pay(client, invoice, 8000);
        // Once the invoice is paid the refund goes through: 30000 - 10000 = 20000.
        var account = await Deposit(client, "RefundDeposit", reader, 10000);
        Assert.Equal(20000m, account["Balance"]!.Value<decimal>());
    }

    [Fact]
    public async Task AdjustmentIsApprovedOnceAndNeverBeyondTheOutstandingAmount()
    {
        var client = await _host.ClientForAsync();
        var invoice = await NewInvoice(client, Guid.NewGuid(), 20000);
        // An adjustment cannot exceed the 20000 outstanding and cannot be zero.
        await Fail(client, "ProposeAdjustment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { adjustmentAmount = 20001, reason = "too much" } });
        await Fail(client, "ProposeAdjustment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { adjustmentAmount = 0, reason = "nothing" } });
        await Ok(client, "ProposeAdjustment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { amount = 4000, reason = "partial" } });
        var adjustment = (await Invoice(client, invoice))["Adjustments"]![0]!;
        // A second approval of the same adjustment is refused, so the 4000 discount applies once,
        // leaving 20000 - 4000 = 16000.
        await Ok(client, "ApproveAdjustment", new { applicationId = _host.ApplicationId, adjustmentId = adjustment["Id"], actorId = Actor });
        await Fail(client, "ApproveAdjustment", new { applicationId = _host.ApplicationId, adjustmentId = adjustment["Id"], actorId = Actor });
        Assert.Equal(16000m, (await Invoice(client, invoice))["OutstandingAmount"]!.Value<decimal>());

        // A full waiver takes whatever is outstanding and, approved, settles the invoice.
        await Ok(client, "ProposeAdjustment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { adjustmentType = "FULL_WAIVER", reason = "hardship", autoApprove = true } });
        var waived = await Invoice(client, invoice);
        // The waiver takes the whole remaining 16000, making the total discount 4000 + 16000 =
        // 20000. Total and outstanding fall to 0, and the invoice counts as Paid.
        Assert.Equal((20000m, 0m, 0m, "Paid"), (waived["DiscountAmount"]!.Value<decimal>(), waived["TotalAmount"]!.Value<decimal>(), waived["OutstandingAmount"]!.Value<decimal>(), waived["Status"]!.ToString()));
        // Once the invoice is settled by the waiver, it takes no further adjustments.
        await Fail(client, "ProposeAdjustment", new { applicationId = _host.ApplicationId, invoiceId = invoice["Id"], actorId = Actor, request = new { adjustmentAmount = 1, reason = "after paid" } });
    }

    [Fact]
    public async Task PaymentTypeCodesAreUniqueIgnoringCase_AndATypeInUseIsNotDeleted()
    {
        var client = await _host.ClientForAsync();
        // Created in the shared application, so this code must not collide with a type made by
        // another test.
        var type = await Ok(client, "CreatePaymentType", new { applicationId = _host.ApplicationId, actorId = Actor, request = new { code = "FIN_BIND", name = "Binding", defaultAmount = 12000 } });
        // The lower-case copy of an existing code is refused, so uniqueness ignores case. A name
        // of only spaces is refused too.
        await Fail(client, "CreatePaymentType", new { applicationId = _host.ApplicationId, actorId = Actor, request = new { code = "fin_bind", name = "Binding again" } });
        await Fail(client, "CreatePaymentType", new { applicationId = _host.ApplicationId, actorId = Actor, request = new { code = "FIN_EMPTY", name = " " } });

        // Neither a code nor an amount is given: the type is chosen by Id and the invoice takes
        // its default of 12000.
        var invoice = await Ok(client, "CreateInvoice", new { applicationId = _host.ApplicationId, actorId = Actor, request = new { readerId = Guid.NewGuid(), paymentTypeId = type["Id"] } });
        Assert.Equal(12000m, invoice["OriginalAmount"]!.Value<decimal>());
        // Once an invoice uses the type, deleting it is refused.
        await Fail(client, "DeletePaymentType", new { applicationId = _host.ApplicationId, id = type["Id"], actorId = Actor });
    }

    [Fact]
    public async Task ListingAReadersInvoicesOpensTheCardFeeInvoiceFromTheCardsMetadata()
    {
        var client = await _host.ClientForAsync();
        var reader = Guid.NewGuid();
        // The partner is saved straight through IResPartnerService, not through the card service.
        // The fee is therefore only in the metadata when ListInvoices first runs.
        using (var scope = _host.Scope())
        {
            var partners = scope.ServiceProvider.GetRequiredService<IResPartnerService>();
            await partners.SaveAsync(_host.ApplicationId, new ResPartnerEntity
            {
                Id = reader, Type = "user-card", Code = "FIN-CARD-2", Name = "Finance reader two",
                MetadataContentObjs = new List<MetaField>
                {
                    new("AccountCreationFee", "25000"), new("AccountCreationFeeStatus", "unpaid"), new("GroupType", "Sinh viên")
                }
            }, new RequestUser { UserId = Actor, ApplicationId = _host.ApplicationId });
        }

        // Listing the reader's invoices opens the card-fee invoice from that metadata: 25000,
        // Pending.
        var invoice = Assert.Single(await Ok(client, "ListInvoices", new { applicationId = _host.ApplicationId, query = new { readerId = reader } }));
        Assert.Equal(("CARD_FEE", 25000m, "Pending"), (invoice["PaymentTypeCode"]!.ToString(), invoice["OutstandingAmount"]!.Value<decimal>(), invoice["Status"]!.ToString()));
        // The card's group type appears in the invoice note.
        Assert.Contains("Sinh viên", invoice["Note"]!.ToString());
        // A second listing finds the invoice and opens no other.
        Assert.Single(await Ok(client, "ListInvoices", new { applicationId = _host.ApplicationId, query = new { readerId = reader } }));

        // A fee marked paid on the card opens the invoice already paid.
        var paidReader = Guid.NewGuid();
        // The same route with the fee status set to paid.
        using (var scope = _host.Scope())
        {
            await scope.ServiceProvider.GetRequiredService<IResPartnerService>().SaveAsync(_host.ApplicationId, new ResPartnerEntity
            {
                Id = paidReader, Type = "user-card", Code = "FIN-CARD-3", Name = "Finance reader three",
                MetadataContentObjs = new List<MetaField> { new("AccountCreationFee", "25000"), new("AccountCreationFeeStatus", "paid") }
            }, new RequestUser { UserId = Actor, ApplicationId = _host.ApplicationId });
        }
        var paid = Assert.Single(await Ok(client, "ListInvoices", new { applicationId = _host.ApplicationId, query = new { readerId = paidReader } }));
        // The invoice is created already settled: 25000 paid, nothing outstanding.
        Assert.Equal((25000m, 0m, "Paid"), (paid["PaidAmount"]!.Value<decimal>(), paid["OutstandingAmount"]!.Value<decimal>(), paid["Status"]!.ToString()));
    }
}
