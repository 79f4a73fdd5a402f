/*
 * Reads one application's reader payment invoices and returns them as response models, each with
 * its transactions, adjustments and lost-book detail attached. ListInvoicesAsync filters and pages
 * the invoice rows, then loads child rows for just that page in separate queries and matches them
 * to invoices in memory by invoice id. GetInvoiceAsync first looks the invoice up directly, then
 * finds it by paging through its reader's listing. Both methods call ValidateApplication and
 * EnsureSchemaAsync before reading any table.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities.ReaderFinance;

namespace GALREVAN.SLibrary.Business.ReaderFinance
{
    public sealed partial class ReaderFinanceService : IReaderFinanceService
    {
        /// <summary>
        /// Returns one page of invoices, newest first. When no invoice matches, the child queries
        /// run with an empty id list and an empty list is returned. The clamped Size and Page are
        /// written back into the caller's query object.
        /// </summary>
        public async Task<IReadOnlyList<ReaderPaymentInvoiceResponse>> ListInvoicesAsync(Guid applicationId, ReaderPaymentInvoiceQuery query)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            // Đồng bộ hóa phí lập thẻ thư viện nếu có truyền readerId
            if (query.ReaderId.HasValue && query.ReaderId.Value != Guid.Empty)
            {
                // The sync is awaited before the invoice query is built, so that query runs only
                // after the sync has finished.
                await SyncAccountCreationFeeInvoiceAsync(applicationId, query.ReaderId.Value);
            }

            // Size 0 becomes 1 and 500 becomes 100, and Page 0 becomes 1. This keeps the Skip
            // offset below non-negative and bounds how many rows one call loads.
            query.Size = Math.Clamp(query.Size, 1, 100);
            query.Page = Math.Clamp(query.Page, 1, 10000);
            IQueryable<ReaderPaymentInvoice> invoice = _db.ReaderPaymentInvoices.Where(x => x.ApplicationId == applicationId && !x.IsDeleted);
            if (query.ReaderId.HasValue && query.ReaderId.Value != Guid.Empty)
            {
                invoice = invoice.Where(x => x.ReaderId == query.ReaderId.Value);
            }

            if (!string.IsNullOrWhiteSpace(query.Status))
            {
                // Only the incoming value is trimmed, and the comparison is an exact match against
                // the stored Status.
                invoice = invoice.Where(x => x.Status == query.Status.Trim());
            }

            if (query.FromDate.HasValue)
            {
                // The FromDate bound is inclusive, as is the ToDate bound below.
                invoice = invoice.Where(x => x.CreatedOnDate >= query.FromDate.Value);
            }

            if (query.ToDate.HasValue)
            {
                invoice = invoice.Where(x => x.CreatedOnDate <= query.ToDate.Value);
            }

            // For example, Page 3 with Size 20 skips 40 rows and returns the 41st to 60th invoices
            // by descending CreatedOnDate.
            List<ReaderPaymentInvoice> invoices = await invoice
                .OrderByDescending(x => x.CreatedOnDate)
                .Skip((query.Page - 1) * query.Size)
                .Take(query.Size)
                .ToListAsync();
            // These ids limit the child queries to invoices on this page, so children are loaded
            // for at most Size invoices.
            List<Guid> invoiceIds = invoices.Select(x => x.Id).ToList();
            // The ascending TransactionDate order survives the per-invoice Where below, so each
            // invoice lists its transactions oldest first.
            List<ReaderPaymentTransaction> transactions = await _db.ReaderPaymentTransactions
                .Where(x => x.ApplicationId == applicationId && x.InvoiceId.HasValue && invoiceIds.Contains(x.InvoiceId.Value))
                .OrderBy(x => x.TransactionDate)
                .ToListAsync();
            // Adjustments keep this order per invoice, with the newest proposal first.
            List<ReaderPaymentAdjustment> adjustments = await _db.ReaderPaymentAdjustments
                .Where(x => x.ApplicationId == applicationId && invoiceIds.Contains(x.InvoiceId))
                .OrderByDescending(x => x.ProposedAt)
                .ToListAsync();
            List<ReaderPaymentLostBookDetail> lostBookDetails = await _db.ReaderPaymentLostBookDetails
                .Where(x => x.ApplicationId == applicationId && invoiceIds.Contains(x.InvoiceId))
                .ToListAsync();
            // Payment types are loaded for the whole application, not only this page, and are
            // keyed by Id for the lookup below.
            Dictionary<Guid, ReaderPaymentType> paymentTypes = await _db.ReaderPaymentTypes
                .Where(x => x.ApplicationId == applicationId)
                .ToDictionaryAsync(x => x.Id, x => x);
            return invoices.Select(inv =>
            {
                // When an invoice's PaymentTypeId has no entry, type stays null and the response
                // gets empty strings for the code and name.
                paymentTypes.TryGetValue(inv.PaymentTypeId, out ReaderPaymentType? type);
                List<ReaderPaymentTransactionModel> invTransactions = transactions
                    .Where(t => t.InvoiceId == inv.Id)
                    .Select(t => new ReaderPaymentTransactionModel
                    {
                        Id = t.Id,
                        TransactionCode = t.TransactionCode,
                        TransactionType = t.TransactionType,
                        Amount = t.Amount,
                        PaymentMethod = t.PaymentMethod,
                        Status = t.Status,
                        TransactionDate = t.TransactionDate,
                        ReferenceCode = t.ReferenceCode,
                        Note = t.Note,
                        IsReversed = t.IsReversed,
                        ReversalReason = t.ReversalReason
                    })
                    .ToList();

                // Amount and AdjustmentAmount are both filled from AdjustmentAmount, and
                // CreatedOnDate and ProposedAt are both filled from ProposedAt.
                List<ReaderPaymentAdjustmentModel> invAdjustments = adjustments
                    .Where(a => a.InvoiceId == inv.Id)
                    .Select(a => new ReaderPaymentAdjustmentModel
                    {
                        Id = a.Id,
                        InvoiceId = a.InvoiceId,
                        AdjustmentType = a.AdjustmentType,
                        Percentage = a.Percentage,
                        Amount = a.AdjustmentAmount,
                        AdjustmentAmount = a.AdjustmentAmount,
                        Reason = a.Reason,
                        Status = a.Status,
                        CreatedOnDate = a.ProposedAt,
                        ProposedAt = a.ProposedAt,
                        ApprovedAt = a.ApprovedAt,
                        ApprovalNote = a.ApprovalNote
                    })
                    .ToList();

                // Only the first lost-book detail found for an invoice is mapped. An invoice with
                // none gets a null LostBookDetail.
                ReaderPaymentLostBookDetail? lbDetail = lostBookDetails.FirstOrDefault(l => l.InvoiceId == inv.Id);
                ReaderPaymentLostBookDetailModel? lbModel = lbDetail == null ? null : new ReaderPaymentLostBookDetailModel
                {
                    Id = lbDetail.Id,
                    CopyId = lbDetail.CopyId,
                    CopyCodeSnapshot = lbDetail.CopyCodeSnapshot,
                    BookTitleSnapshot = lbDetail.BookTitleSnapshot,
                    LoanTransactionId = lbDetail.LoanTransactionId,
                    LoanDateSnapshot = lbDetail.LoanDateSnapshot,
                    DueDateSnapshot = lbDetail.DueDateSnapshot,
                    LostReportDate = lbDetail.LostReportDate,
                    LibraryId = lbDetail.LibraryId,
                    LibraryNameSnapshot = lbDetail.LibraryNameSnapshot,
                    WarehouseId = lbDetail.WarehouseId,
                    WarehouseNameSnapshot = lbDetail.WarehouseNameSnapshot,
                    BookOriginalPrice = lbDetail.BookOriginalPrice,
                    CompensationMultiplier = lbDetail.CompensationMultiplier,
                    ProcessingFee = lbDetail.ProcessingFee,
                    TotalCompensation = lbDetail.TotalCompensation,
                    Note = lbDetail.Note
                };

                return new ReaderPaymentInvoiceResponse
                {
                    Id = inv.Id,
                    InvoiceCode = inv.InvoiceCode,
                    ReaderId = inv.ReaderId,
                    PaymentTypeId = inv.PaymentTypeId,
                    PaymentTypeCode = type?.Code ?? string.Empty,
                    PaymentTypeName = type?.Name ?? string.Empty,
                    OriginalAmount = inv.OriginalAmount,
                    DiscountAmount = inv.DiscountAmount,
                    TotalAmount = inv.TotalAmount,
                    PaidAmount = inv.PaidAmount,
                    OutstandingAmount = inv.OutstandingAmount,
                    RefundedAmount = inv.RefundedAmount,
                    Status = inv.Status,
                    DueDate = inv.DueDate,
                    Note = inv.Note,
                    CreatedOnDate = inv.CreatedOnDate,
                    CancelledAt = inv.CancelledAt,
                    CancellationReason = inv.CancellationReason,
                    Transactions = invTransactions,
                    Adjustments = invAdjustments,
                    LostBookDetail = lbModel
                };
            }).ToList();
        }

        /// <summary>
        /// Throws KeyNotFoundException when no undeleted invoice with this id exists in the
        /// application, or when the reader's listing never returns it.
        /// </summary>
        public async Task<ReaderPaymentInvoiceResponse> GetInvoiceAsync(Guid applicationId, Guid invoiceId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();
            await ListInvoicesAsync(applicationId, new ReaderPaymentInvoiceQuery { Size = 1 });
            // This direct lookup fails early for an unknown id and supplies the ReaderId used to
            // filter the listing below.
            ReaderPaymentInvoice invoice = await _db.ReaderPaymentInvoices
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == invoiceId && !x.IsDeleted)
                ?? throw new KeyNotFoundException("Không tìm thấy hóa đơn.");
            // The invoice is returned through the listing so it carries the same shape and child
            // data as list results. Passing its reader id also triggers the fee sync for that
            // reader. The reader's invoices are read page by page until the invoice is found.
            for (int page = 1; ; page++)
            {
                // Each page request repeats the sync and all child queries, so an invoice far down
                // a long reader history costs several full listing calls.
                IReadOnlyList<ReaderPaymentInvoiceResponse> pageItems = await ListInvoicesAsync(applicationId, new ReaderPaymentInvoiceQuery { ReaderId = invoice.ReaderId, Size = 100, Page = page });
                ReaderPaymentInvoiceResponse? found = pageItems.FirstOrDefault(x => x.Id == invoiceId);
                if (found != null)
                {
                    return found;
                }

                // A page shorter than 100 rows is the last one. The 10000 limit matches the Page
                // clamp in ListInvoicesAsync, because any higher page would be clamped back to
                // 10000 and the loop would never end. For example, if the invoice is the 150th
                // newest for its reader, page 1 returns 100 rows without it and page 2 finds it.
                if (pageItems.Count < 100 || page >= 10000)
                {
                    throw new KeyNotFoundException("Không tìm thấy hóa đơn.");
                }
            }
        }
    }
}
