/*
 * Declares reader finance operations: a reader's financial summary, the account creation fee
 * invoice, payment types, loss lookup for a loaned copy by its code, invoices with payments,
 * voids, cancellation and refunds, invoice adjustments, and deposit accounts. Every member takes
 * the application id as its first argument.
 */
using GALREVAN.SLibrary.Business.ReaderFinance.Models;
using GALREVAN.SLibrary.Entities.ReaderFinance;

namespace GALREVAN.SLibrary.Business.ReaderFinance;

public interface IReaderFinanceService
{
    Task<ReaderFinancialSummaryResponse> GetFinancialSummaryAsync(Guid applicationId, Guid readerId);
    /// <summary>
    /// The fee amount and paid flag are nullable and default to null, and actorId falls back to
    /// default(Guid) when a caller omits it.
    /// </summary>
    Task SyncAccountCreationFeeInvoiceAsync(Guid applicationId, Guid readerId, decimal? explicitFeeAmount = null, bool? isPaid = null, Guid actorId = default);

    Task<IReadOnlyList<ReaderPaymentTypeModel>> GetPaymentTypesAsync(Guid applicationId, bool includeInactive = false);
    Task<ReaderPaymentTypeModel> CreatePaymentTypeAsync(Guid applicationId, ReaderPaymentTypeUpsertRequest request, Guid actorId);
    Task<ReaderPaymentTypeModel> UpdatePaymentTypeAsync(Guid applicationId, Guid id, ReaderPaymentTypeUpsertRequest request, Guid actorId);
    Task<bool> DeletePaymentTypeAsync(Guid applicationId, Guid id, Guid actorId);

    Task<LoanLossLookupResponse> LookupLoanLossAsync(Guid applicationId, string copyCode, Guid readerId);

    Task<IReadOnlyList<ReaderPaymentInvoiceResponse>> ListInvoicesAsync(Guid applicationId, ReaderPaymentInvoiceQuery query);
    /// <summary>
    /// The result is nullable, so callers must handle the case where no invoice is returned.
    /// </summary>
    Task<ReaderPaymentInvoiceResponse?> GetInvoiceAsync(Guid applicationId, Guid invoiceId);
    Task<ReaderPaymentInvoiceResponse> CreateInvoiceAsync(Guid applicationId, ReaderPaymentInvoiceCreateRequest request, Guid actorId);
    Task<ReaderPaymentTransactionModel> MakePaymentAsync(Guid applicationId, Guid invoiceId, ReaderInvoicePaymentRequest request, Guid actorId);
    Task<bool> VoidTransactionAsync(Guid applicationId, Guid transactionId, ReaderTransactionVoidRequest request, Guid actorId);
    Task<bool> CancelInvoiceAsync(Guid applicationId, Guid invoiceId, ReaderInvoiceCancelRequest request, Guid actorId);
    Task<bool> RefundInvoiceAsync(Guid applicationId, Guid invoiceId, ReaderInvoiceRefundRequest request, Guid actorId);

    /// <summary>
    /// Proposing returns only a bool, while approval is keyed by adjustment id rather than invoice
    /// id, so the caller must get the adjustment id from another source.
    /// </summary>
    Task<bool> ProposeAdjustmentAsync(Guid applicationId, Guid invoiceId, ReaderAdjustmentCreateRequest request, Guid actorId);
    Task<bool> ApproveAdjustmentAsync(Guid applicationId, Guid adjustmentId, Guid actorId);

    /// <summary>
    /// Each deposit operation takes the reader id and returns a ReaderDepositAccount, and
    /// ListDepositTransactionsAsync also reads by reader id.
    /// </summary>
    Task<ReaderDepositAccount> TopUpDepositAsync(Guid applicationId, Guid readerId, ReaderDepositTopUpRequest request, Guid actorId);
    Task<ReaderDepositAccount> HoldDepositAsync(Guid applicationId, Guid readerId, ReaderDepositHoldRequest request, Guid actorId);
    Task<ReaderDepositAccount> ReleaseDepositAsync(Guid applicationId, Guid readerId, ReaderDepositReleaseRequest request, Guid actorId);
    Task<ReaderDepositAccount> RefundDepositAsync(Guid applicationId, Guid readerId, ReaderDepositRefundRequest request, Guid actorId);
    Task<IReadOnlyList<ReaderDepositTransaction>> ListDepositTransactionsAsync(Guid applicationId, Guid readerId);
}
