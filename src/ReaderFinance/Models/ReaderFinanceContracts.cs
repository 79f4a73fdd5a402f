/*
 * Defines the data shapes that reader finance operations take in and hand back. There is a
 * per-reader summary of debts and deposit, payment type catalog entries with their upsert input, a
 * paged invoice filter, and an invoice response that nests its transactions, adjustments and
 * lost-book detail. There are also request bodies for creating, paying, adjusting, cancelling and
 * refunding invoices, voiding transactions and moving deposit money. None of these classes have
 * methods, so the property initializers are the only rules here, and they set the values a client
 * gets when it omits a field.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.SLibrary.Business.ReaderFinance.Models
{
    /// <summary>
    /// Per-reader totals: invoice amounts (receivable, paid, debt, discount) next to deposit
    /// figures (balance, held, available). DepositStatus reads "ACTIVE" unless something assigns
    /// another value.
    /// </summary>
    public sealed class ReaderFinancialSummaryResponse
    {
        public Guid ReaderId { get; set; }
        public string ReaderCode { get; set; } = string.Empty;
        public string ReaderName { get; set; } = string.Empty;
        public decimal TotalReceivable { get; set; }
        public decimal TotalPaid { get; set; }
        public decimal TotalDebt { get; set; }
        public decimal TotalDiscount { get; set; }
        public bool HasOverdueDebt { get; set; }
        public decimal DepositBalance { get; set; }
        public decimal DepositHeldAmount { get; set; }
        public decimal DepositAvailableAmount { get; set; }
        public string DepositStatus { get; set; } = "ACTIVE";
    }

    /// <summary>
    /// A payment type as read back from the catalog. DefaultAmount, MinAmount and MaxAmount are
    /// nullable, so an unset bound stays null rather than zero.
    /// </summary>
    public sealed class ReaderPaymentTypeModel
    {
        public Guid Id { get; set; }
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = string.Empty;
        public string CalculationType { get; set; } = string.Empty;
        public bool RequiresBookCopy { get; set; }
        public bool RequiresLoanTransaction { get; set; }
        public bool AllowPartialPayment { get; set; }
        public bool AllowDiscount { get; set; }
        public bool AllowRefund { get; set; }
        public decimal? DefaultAmount { get; set; }
        public decimal? MinAmount { get; set; }
        public decimal? MaxAmount { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>
    /// Input for creating or updating a payment type. When the client leaves fields out, the
    /// initializers give category "FEE", calculation "Manual", partial payment and discount
    /// allowed, refund not allowed, and active.
    /// </summary>
    public sealed class ReaderPaymentTypeUpsertRequest
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Category { get; set; } = "FEE";
        public string CalculationType { get; set; } = "Manual";
        public bool RequiresBookCopy { get; set; }
        public bool RequiresLoanTransaction { get; set; }
        public bool AllowPartialPayment { get; set; } = true;
        public bool AllowDiscount { get; set; } = true;
        public bool AllowRefund { get; set; }
        public decimal? DefaultAmount { get; set; }
        public decimal? MinAmount { get; set; }
        public decimal? MaxAmount { get; set; }
        public int SortOrder { get; set; }
        public bool IsActive { get; set; } = true;
        public string? Description { get; set; }
    }

    /// <summary>
    /// Invoice list filter in which every criterion is nullable. Paging defaults to page 1 with 20
    /// rows when the client sends neither value.
    /// </summary>
    public sealed class ReaderPaymentInvoiceQuery
    {
        public Guid? ReaderId { get; set; }
        public string? Status { get; set; }
        public string? PaymentTypeCode { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public string? Keyword { get; set; }
        public int Page { get; set; } = 1;
        public int Size { get; set; } = 20;
    }

    /// <summary>
    /// An invoice with its money split into original, discount, total, paid, outstanding and
    /// refunded amounts. Transactions and Adjustments start as empty lists, so a response built
    /// without them still serializes as empty arrays rather than null.
    /// </summary>
    public sealed class ReaderPaymentInvoiceResponse
    {
        public Guid Id { get; set; }
        public string InvoiceCode { get; set; } = string.Empty;
        public Guid ReaderId { get; set; }
        public string ReaderCode { get; set; } = string.Empty;
        public string ReaderName { get; set; } = string.Empty;
        public Guid PaymentTypeId { get; set; }
        public string PaymentTypeCode { get; set; } = string.Empty;
        public string PaymentTypeName { get; set; } = string.Empty;
        public decimal OriginalAmount { get; set; }
        public decimal DiscountAmount { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal PaidAmount { get; set; }
        public decimal OutstandingAmount { get; set; }
        public decimal RefundedAmount { get; set; }
        public string Status { get; set; } = string.Empty;
        public DateTime? DueDate { get; set; }
        public string? Note { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public DateTime? CancelledAt { get; set; }
        public string? CancellationReason { get; set; }
        public ReaderPaymentLostBookDetailModel? LostBookDetail { get; set; }
        public List<ReaderPaymentTransactionModel> Transactions { get; set; } = new();
        public List<ReaderPaymentAdjustmentModel> Adjustments { get; set; } = new();
    }

    /// <summary>
    /// A proposed change to an invoice amount. It carries both Amount and AdjustmentAmount and an
    /// optional Percentage; ProposedAt is always set, while ApprovedAt and ApprovalNote stay null
    /// until a value is assigned.
    /// </summary>
    public sealed class ReaderPaymentAdjustmentModel
    {
        public Guid Id { get; set; }
        public Guid InvoiceId { get; set; }
        public string AdjustmentType { get; set; } = string.Empty;
        public decimal? Percentage { get; set; }
        public decimal Amount { get; set; }
        public decimal AdjustmentAmount { get; set; }
        public string Reason { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime CreatedOnDate { get; set; }
        public DateTime ProposedAt { get; set; }
        public DateTime? ApprovedAt { get; set; }
        public string? ApprovalNote { get; set; }
    }

    /// <summary>
    /// A money movement on an invoice. IsReversed and ReversalReason keep a voided row in place
    /// with its reason instead of removing it.
    /// </summary>
    public sealed class ReaderPaymentTransactionModel
    {
        public Guid Id { get; set; }
        public string TransactionCode { get; set; } = string.Empty;
        public string TransactionType { get; set; } = string.Empty;
        public string PaymentMethod { get; set; } = string.Empty;
        public decimal Amount { get; set; }
        public DateTime TransactionDate { get; set; }
        public string Status { get; set; } = string.Empty;
        public string? ReferenceCode { get; set; }
        public string? Note { get; set; }
        public bool IsReversed { get; set; }
        public string? ReversalReason { get; set; }
    }

    /// <summary>
    /// Lost-copy compensation detail. The fields ending in Snapshot copy the copy code, title, loan
    /// dates and library and warehouse names as text, next to the price, multiplier, processing fee
    /// and total that the compensation was worked out from.
    /// </summary>
    public sealed class ReaderPaymentLostBookDetailModel
    {
        public Guid Id { get; set; }
        public Guid CopyId { get; set; }
        public string CopyCodeSnapshot { get; set; } = string.Empty;
        public string BookTitleSnapshot { get; set; } = string.Empty;
        public Guid? LoanTransactionId { get; set; }
        public DateTime? LoanDateSnapshot { get; set; }
        public DateTime? DueDateSnapshot { get; set; }
        public DateTime LostReportDate { get; set; }
        public Guid LibraryId { get; set; }
        public string LibraryNameSnapshot { get; set; } = string.Empty;
        public Guid WarehouseId { get; set; }
        public string WarehouseNameSnapshot { get; set; } = string.Empty;
        public decimal BookOriginalPrice { get; set; }
        public decimal CompensationMultiplier { get; set; }
        public decimal ProcessingFee { get; set; }
        public decimal TotalCompensation { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Invoice creation input. It carries Amount and OriginalAmount, and both LostBookInfo and
    /// LostBookDetail of the same type. Optional ImmediateAdjustment and InitialPayment fields let
    /// an adjustment and a first payment travel in the same request.
    /// </summary>
    public sealed class ReaderPaymentInvoiceCreateRequest
    {
        public Guid ReaderId { get; set; }
        public Guid PaymentTypeId { get; set; }
        public decimal? Amount { get; set; }
        public DateTime? DueDate { get; set; }
        public string? Note { get; set; }
        public LostBookInfoRequest? LostBookInfo { get; set; }
        public string? PaymentTypeCode { get; set; }
        public string? PaymentTypeName { get; set; }
        public decimal? OriginalAmount { get; set; }
        public LostBookInfoRequest? LostBookDetail { get; set; }
        public ReaderAdjustmentCreateRequest? ImmediateAdjustment { get; set; }
        public decimal? InitialPaymentAmount { get; set; }
        public string? InitialPaymentMethod { get; set; }
        public string? InitialPaymentReference { get; set; }
    }

    /// <summary>
    /// Identifies a lost copy by CopyCode. Every field is nullable, so the multiplier and fee can
    /// be omitted.
    /// </summary>
    public sealed class LostBookInfoRequest
    {
        public string? CopyCode { get; set; }
        public decimal? CompensationMultiplier { get; set; }
        public decimal? ProcessingFee { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// A payment against an invoice; the method is "CASH" unless the client sends another.
    /// </summary>
    public sealed class ReaderInvoicePaymentRequest
    {
        public string PaymentMethod { get; set; } = "CASH";
        public decimal Amount { get; set; }
        public string? ReferenceCode { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Defaults to a fixed-amount adjustment. AutoApprove is a nullable bool, so "not sent" stays
    /// distinguishable from an explicit false.
    /// </summary>
    public sealed class ReaderAdjustmentCreateRequest
    {
        public string AdjustmentType { get; set; } = "FIXED_AMOUNT";
        public decimal? Percentage { get; set; }
        public decimal AdjustmentAmount { get; set; }
        public decimal? Amount { get; set; }
        public string Reason { get; set; } = string.Empty;
        public bool? AutoApprove { get; set; }
    }

    /// <summary>
    /// Deposit top-up, paid in "CASH" unless stated otherwise.
    /// </summary>
    public sealed class ReaderDepositTopUpRequest
    {
        public decimal Amount { get; set; }
        public string PaymentMethod { get; set; } = "CASH";
        public string? ReferenceCode { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Puts part of the deposit on hold, optionally tied to a loan transaction.
    /// </summary>
    public sealed class ReaderDepositHoldRequest
    {
        public decimal Amount { get; set; }
        public Guid? LoanTransactionId { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Releases held deposit, optionally tied to the same loan transaction id used for the hold.
    /// </summary>
    public sealed class ReaderDepositReleaseRequest
    {
        public decimal Amount { get; set; }
        public Guid? LoanTransactionId { get; set; }
        public string? Note { get; set; }
    }

    /// <summary>
    /// Deposit withdrawal. Reason is nullable; RefundDepositAsync writes a default note when it is
    /// null.
    /// </summary>
    public sealed class ReaderDepositRefundRequest
    {
        public decimal Amount { get; set; }
        public string PaymentMethod { get; set; } = "CASH";
        public string? Reason { get; set; }
    }

    /// <summary>
    /// Reason for voiding a transaction; starts as an empty string, not null.
    /// </summary>
    public sealed class ReaderTransactionVoidRequest
    {
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Reason for cancelling an invoice; starts as an empty string, not null.
    /// </summary>
    public sealed class ReaderInvoiceCancelRequest
    {
        public string Reason { get; set; } = string.Empty;
    }

    /// <summary>
    /// Invoice refund input carrying both Amount and a nullable RefundAmount; the method defaults
    /// to "CASH".
    /// </summary>
    public sealed class ReaderInvoiceRefundRequest
    {
        public decimal Amount { get; set; }
        public decimal? RefundAmount { get; set; }
        public string RefundMethod { get; set; } = "CASH";
        public string Reason { get; set; } = string.Empty;
    }
}
