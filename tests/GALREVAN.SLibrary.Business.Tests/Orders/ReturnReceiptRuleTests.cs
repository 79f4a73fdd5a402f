/*
 * Unit tests of ReturnReceiptBuilder's static rules, run on entities built in memory with no host.
 * Loan builds a line with a given status and its due date in customTermEndDate as yyyy-MM-dd, and
 * Receipt builds an empty return form. ReturnLine changes the loan in place and returns the
 * receipt line. CreateForm builds the receipt form from the borrow form and the order's other
 * forms.
 */
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SLibrary.Business.ProcessLineItem;

namespace GALREVAN.SLibrary.Business.Tests.Orders;

/// <summary>The receipt rules a return with receipt (ORD12) rests on: which loans may be returned, the state a return leaves them in, the receipt's number.</summary>
public class ReturnReceiptRuleTests
{
    /// <summary>
    /// A fixed day lets due dates and NgayTra be compared as plain text.
    /// </summary>
    private static readonly DateTime Today = new(2030, 6, 10);

    private static BaseOrderLineItemEntity Loan(OrderStatusEnum status, DateTime due) => new()
    {
        LineItemId = Guid.NewGuid(), OrderId = Guid.NewGuid(), ItemId = "RR-1", Quantity = 1, OrderStatusObj = status,
        MetadataContentObjs = new List<MetadataValue> { new("customTermEndDate", due.ToString("yyyy-MM-dd")) },
    };

    private static BaseOrderFormEntity Receipt() => new() { OrderFormId = Guid.NewGuid(), Type = "return" };

    [Fact]
    public void LoanReturnedByItsDueDateIsReturnedAndItsReceiptLinePointsBackToIt()
    {
        var loan = Loan(OrderStatusEnum.Borrowing, Today);
        var receipt = Receipt();

        // Returning on the due date itself counts as on time: the loan becomes Returned and takes
        // NgayTra from the date passed in.
        var line = ReturnReceiptBuilder.ReturnLine(loan, receipt, Today, DateTime.UtcNow, Guid.NewGuid());

        Assert.Equal(OrderStatusEnum.Returned, loan.OrderStatusObj);
        Assert.Equal("2030-06-10", loan.MetadataContentObjs!.Single(x => x.FieldName == "NgayTra").FieldValues);
        Assert.Equal(loan.LineItemId, line.OrigLineItemId);
        Assert.Equal(receipt.OrderFormId, line.OrderFormId);
        Assert.Equal(OrderStatusEnum.Returned, line.OrderStatusObj);
        Assert.Equal(1, line.ReturnQuantity);
    }

    [Fact]
    public void OverdueLoanIsReturnedLateAndCannotBeReturnedAgain()
    {
        var loan = Loan(OrderStatusEnum.Overdue, Today.AddDays(-4));

        ReturnReceiptBuilder.ReturnLine(loan, Receipt(), Today, DateTime.UtcNow, Guid.NewGuid());

        // An Overdue loan becomes OutOfDate when returned. That status is refused on a second
        // return with LoanChangedPleaseReload.
        Assert.Equal(OrderStatusEnum.OutOfDate, loan.OrderStatusObj);
        var again = Assert.Throws<ArgumentException>(() => ReturnReceiptBuilder.ReturnLine(loan, Receipt(), Today, DateTime.UtcNow, Guid.NewGuid()));
        Assert.Equal("LoanChangedPleaseReload", again.Message);
    }

    [Fact]
    public void ReceiptLineIsNotReturnedItself()
    {
        var copy = Loan(OrderStatusEnum.Borrowing, Today);
        // A set OrigLineItemId marks a receipt line, and returning one is refused even though its
        // status is Borrowing.
        copy.OrigLineItemId = Guid.NewGuid();

        Assert.Throws<ArgumentException>(() => ReturnReceiptBuilder.ReturnLine(copy, Receipt(), Today, DateTime.UtcNow, Guid.NewGuid()));
    }

    [Fact]
    public void ReceiptIsNumberedAfterTheOtherFormsAndReceivedWhereTheCopyWasLent()
    {
        var borrow = new BaseOrderFormEntity
        {
            OrderId = Guid.NewGuid(), Type = "borrow", Name = "borrow", OrderNumber = "PM-RR",
            MetadataContentObjs = new List<MetadataValue> { new("LendingLibraryId", "lib-1"), new("LendingLibraryName", "Main library") },
        };
        // Besides the borrow form there is an extension named "2" and a return named "x".
        var forms = new[] { borrow, new BaseOrderFormEntity { Type = "borrow-extend", Name = "2" }, new BaseOrderFormEntity { Type = "return", Name = "x" } };

        // The warehouse name is passed with spaces around it.
        var receipt = ReturnReceiptBuilder.CreateForm(borrow, forms, DateTime.UtcNow, Guid.NewGuid(), new CommandLineItemModel { ReceivingWarehouseName = " Store B " });

        // After forms named "borrow", "2" and "x", the receipt's Name comes out as "3".
        Assert.Equal("3", receipt.Name);
        Assert.Equal("return", receipt.Type);
        Assert.Equal("PM-RR", receipt.OrderNumber);
        Assert.Equal(borrow.OrderId, receipt.OrderId);
        var fields = receipt.MetadataContentObjs!.ToDictionary(x => x.FieldName, x => x.FieldValues);
        // The receiving library is the one the borrow form lent from, and the warehouse name is
        // trimmed.
        Assert.Equal("lib-1", fields["ReceivingLibraryId"]);
        Assert.Equal("Main library", fields["ReceivingLibraryName"]);
        Assert.Equal("Store B", fields["ReceivingWarehouseName"]);
    }
}
