// Stand-in for the GALREVAN OrderService platform module (not the real one): order, line and payment statuses.
namespace GALREVAN.OrderService.Entities.Enums
{
    /// <summary>
    /// The status of an order group or a line, stored as an int (BaseOrders.Status,
    /// BaseOrderLineItems.Status). The numbers of the loan states are those the product's own
    /// LibraryOrderStatusEnum / LibraryLineItemStatusEnum keep and its SQL and filters use (1, 2,
    /// 3, 5, 8, 16, 27). Where the product names one state by two words, both names have the same
    /// value: Canceled/Cancelled; Partial/PartiallyShipped and Fulfilled/Completed (an order with
    /// some / none of its loans still out); Borrowing, Borrowed, Loan and Lending/InProgress (the
    /// copy is with the reader); Overdue/InProgressOutOfDate (still with the reader, past its due
    /// date); Returned/Completed (a loan line closed on time).
    /// </summary>
    public enum OrderStatusEnum
    {
        NewOrder = 0,
        OnHold = 1,
        PartiallyShipped = 2,
        Partial = PartiallyShipped,
        InProgress = 3,
        Borrowing = InProgress,
        Borrowed = InProgress,
        Loan = InProgress,
        Lending = InProgress,
        Confirmed = 4,
        InProgressOutOfDate = 5,
        Overdue = InProgressOutOfDate,
        Approved = 6,
        Ongoing = 7,
        Completed = 8,
        Fulfilled = Completed,
        Returned = Completed,
        Expected = 9,
        ExpireAlert = 10,
        Missing = 11,
        SkippedIntentional = 12,
        Renewed = 13,
        LoanExtend = 14,
        Cancelled = 16,
        Canceled = Cancelled,
        OutOfDate = 27,
    }

    public enum PaymentStatusEnum
    {
        Pending = 0,
        Completed = 1,
    }
}

namespace GALREVAN.OrderService.Entities
{
    /// <summary>
    /// Line statuses as the dashboard counts them, on the same numbers as OrderStatusEnum: a copy
    /// delivered to the reader is on loan (InProgress), a loan past its date is the dashboard's
    /// overdue (InProgressOutOfDate), a returned loan is Completed. The request steps before
    /// delivery and the receipt of a return have their own numbers, which nothing here writes.
    /// </summary>
    public enum BaseOrderLineItemStatus
    {
        OrderLoanDelivered = 3,
        OrderLoanExtend = 5,
        OrderReturned = 8,
        OrderLoanApproved = 40,
        OrderLoanWaiting = 41,
        OrderLoanSending = 42,
        OrderLoanDelivering = 43,
        ReturnOrderLoanReceive = 44,
    }
}
