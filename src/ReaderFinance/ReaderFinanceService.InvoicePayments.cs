/*
 * Creates reader invoices, records payments against them, voids payments and cancels invoices,
 * with every query scoped to one application id. CreateInvoiceAsync resolves or creates a payment
 * type and works out the amount, using a lost-copy lookup when needed. It saves a Pending invoice
 * and can then pass it to ProposeAdjustmentAsync and MakePaymentAsync for an immediate adjustment
 * and a first instalment. MakePaymentAsync and VoidTransactionAsync keep PaidAmount,
 * OutstandingAmount and Status consistent with TotalAmount, and they debit or credit the reader's
 * deposit account when the deposit method is used. Every public method calls ValidateApplication
 * and EnsureSchemaAsync first, and each one that changes payments calls
 * SyncCardFeeBackToResPartnerAsync after saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;
using GALREVAN.SLibrary.Entities.ReaderFinance;

namespace GALREVAN.SLibrary.Business.ReaderFinance
{
    /// <summary>
    /// Dịch vụ quản trị Tài chính bạn đọc, hóa đơn trễ hạn, xử lý mất sách và Ký quỹ.
    /// </summary>
    public sealed partial class ReaderFinanceService : IReaderFinanceService
    {
        /// <summary>
        /// Builds and saves one invoice, then optionally runs an adjustment and a first payment,
        /// and returns the invoice reloaded through GetInvoiceAsync so the result reflects those
        /// follow-up calls.
        /// </summary>
        public async Task<ReaderPaymentInvoiceResponse> CreateInvoiceAsync(Guid applicationId, ReaderPaymentInvoiceCreateRequest request, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            ArgumentNullException.ThrowIfNull(request, nameof(request));

            if (request.ReaderId == Guid.Empty)
            {
                throw new ArgumentException("ReaderId không được để trống.");
            }
            // A payment type can be given by id, by code or by both, so the request fails only
            // when both are missing.
            if (request.PaymentTypeId == Guid.Empty && string.IsNullOrWhiteSpace(request.PaymentTypeCode))
            {
                throw new ArgumentException("Loại thanh toán không được để trống.");
            }

            // Đảm bảo dữ liệu loại thanh toán mặc định được khởi tạo
            var hasTypes = await _db.ReaderPaymentTypes.AnyAsync(x => x.ApplicationId == applicationId && !x.IsDeleted);
            // Default types are seeded only when the application has no non-deleted type at all,
            // before any lookup by id or code.
            if (!hasTypes)
            {
                await SeedDefaultPaymentTypesAsync(applicationId);
            }

            ReaderPaymentType? pType = null;
            // The id lookup runs first. A code is used only when the id is empty or matches no
            // non-deleted type.
            if (request.PaymentTypeId != Guid.Empty)
            {
                pType = await _db.ReaderPaymentTypes.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == request.PaymentTypeId && !x.IsDeleted);
            }
            if (pType == null && !string.IsNullOrWhiteSpace(request.PaymentTypeCode))
            {
                // Codes are trimmed and upper-cased before matching, so " late_fee " matches a
                // stored "LATE_FEE".
                var normalizedCode = request.PaymentTypeCode.Trim().ToUpperInvariant();
                pType = await _db.ReaderPaymentTypes.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Code == normalizedCode && !x.IsDeleted);
            }
            // An unknown code creates a new type instead of failing. A request that gives only an
            // unknown id still ends in the KeyNotFoundException below.
            if (pType == null && !string.IsNullOrWhiteSpace(request.PaymentTypeCode))
            {
                var normalizedCode = request.PaymentTypeCode.Trim().ToUpperInvariant();
                // The flags come from the code text. "LOST_BOOK" sets both RequiresBookCopy and
                // RequiresLoanTransaction, while "LATE_FEE" sets only RequiresLoanTransaction.
                pType = new ReaderPaymentType
                {
                    Id = Guid.NewGuid(),
                    ApplicationId = applicationId,
                    Code = normalizedCode,
                    Name = !string.IsNullOrWhiteSpace(request.PaymentTypeName) ? request.PaymentTypeName.Trim() : normalizedCode,
                    Category = "FEE",
                    RequiresBookCopy = normalizedCode.Contains("LOST"),
                    RequiresLoanTransaction = normalizedCode.Contains("LOST") || normalizedCode.Contains("LATE"),
                    AllowPartialPayment = true,
                    AllowDiscount = true,
                    AllowRefund = true,
                    DefaultAmount = request.OriginalAmount ?? request.Amount ?? 0m,
                    IsActive = true,
                    SortOrder = 99,
                    CreatedOnDate = DateTime.UtcNow,
                    CreatedBy = actorId
                };
                await _db.ReaderPaymentTypes.AddAsync(pType);
                // The new type is saved at once, so it stays stored even if the amount check
                // further down throws.
                await _db.SaveChangesAsync();
            }

            if (pType == null)
            {
                throw new KeyNotFoundException("Loại thanh toán không tồn tại hoặc đã ngừng sử dụng.");
            }

            // LostBookInfo takes precedence over LostBookDetail when the request fills both.
            var lostInfo = request.LostBookInfo ?? request.LostBookDetail;
            LoanLossLookupResponse? lookup = null;

            // The amount is taken in order from OriginalAmount, then Amount, then the type's
            // DefaultAmount, then 0.
            var originalAmount = request.OriginalAmount ?? request.Amount ?? pType.DefaultAmount ?? 0m;

            // Nếu loại thanh toán yêu cầu thông tin bản sao sách bị mất (Lost Book)
            if (pType.RequiresBookCopy && lostInfo != null && !string.IsNullOrWhiteSpace(lostInfo.CopyCode))
            {
                // The lookup runs only for copy-based types that have a non-blank CopyCode, and it
                // is tied to the requesting reader.
                lookup = await LookupLoanLossAsync(applicationId, lostInfo.CopyCode, request.ReaderId);

                // Nếu amount không được truyền trước thì tính tự động theo giá sách
                if (originalAmount <= 0)
                {
                    // Request values override the suggested ones. For example, a price of 100,000
                    // with multiplier 2 and fee 20,000 gives 220,000.
                    var multiplier = lostInfo.CompensationMultiplier ?? lookup.SuggestedMultiplier;
                    var fee = lostInfo.ProcessingFee ?? lookup.SuggestedProcessingFee;
                    originalAmount = lookup.BookOriginalPrice * multiplier + fee;
                }
            }

            // Reaching this point with 0 means no amount was given, the type has no usable
            // default, and no lost-copy calculation applied.
            if (originalAmount <= 0)
            {
                throw new ArgumentException("Số tiền hóa đơn phải lớn hơn 0.");
            }

            // Mã hóa đơn: HD + yyyyMMdd + - + random
            var invoiceCode = $"HD{DateTime.UtcNow:yyyyMMdd}-{Random.Shared.Next(1000, 9999)}";

            // The invoice code is "HD", the UTC date as yyyyMMdd, a dash and a number from 1000 to
            // 9998. A new invoice has no discount, and its total and outstanding both equal the
            // original amount.
            var invoice = new ReaderPaymentInvoice
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                InvoiceCode = invoiceCode,
                ReaderId = request.ReaderId,
                PaymentTypeId = pType.Id,
                OriginalAmount = originalAmount,
                DiscountAmount = 0m,
                TotalAmount = originalAmount,
                PaidAmount = 0m,
                OutstandingAmount = originalAmount,
                RefundedAmount = 0m,
                Status = "Pending",
                DueDate = request.DueDate,
                Note = request.Note,
                CreatedOnDate = DateTime.UtcNow,
                CreatedBy = actorId
            };

            await _db.ReaderPaymentInvoices.AddAsync(invoice);

            // Lưu thông tin mất sách nếu có
            if (pType.RequiresBookCopy && lostInfo != null && lookup != null)
            {
                // The detail row is written only when the lookup ran. It records the multiplier
                // and fee even when an explicit amount was supplied, in which case
                // TotalCompensation is that amount and not price times multiplier plus fee.
                var lostDetail = new ReaderPaymentLostBookDetail
                {
                    Id = Guid.NewGuid(),
                    ApplicationId = applicationId,
                    InvoiceId = invoice.Id,
                    CopyId = lookup.CopyId,
                    CopyCodeSnapshot = lookup.CopyCode,
                    BookTitleSnapshot = lookup.BookTitle,
                    LoanTransactionId = lookup.LoanTransactionId,
                    LoanDateSnapshot = lookup.LoanDate,
                    DueDateSnapshot = lookup.DueDate,
                    LostReportDate = DateTime.UtcNow,
                    LibraryId = lookup.LibraryId,
                    LibraryNameSnapshot = lookup.LibraryName,
                    WarehouseId = lookup.WarehouseId,
                    WarehouseNameSnapshot = lookup.WarehouseName,
                    BookOriginalPrice = lookup.BookOriginalPrice,
                    CompensationMultiplier = lostInfo.CompensationMultiplier ?? lookup.SuggestedMultiplier,
                    ProcessingFee = lostInfo.ProcessingFee ?? lookup.SuggestedProcessingFee,
                    TotalCompensation = originalAmount,
                    Note = lostInfo.Note,
                    CreatedOnDate = DateTime.UtcNow,
                    CreatedBy = actorId
                };
                await _db.ReaderPaymentLostBookDetails.AddAsync(lostDetail);
            }

            // The invoice and lost-copy detail are saved before the follow-up calls, which load
            // the invoice by id and save on their own.
            await _db.SaveChangesAsync();

            // Nếu truyền luôn quyết định điều chỉnh (giảm trừ/khoanh nợ) ngay khi khởi tạo
            if (request.ImmediateAdjustment != null)
            {
                // The adjustment is proposed before the initial payment is taken.
                await ProposeAdjustmentAsync(applicationId, invoice.Id, request.ImmediateAdjustment, actorId);
            }

            // Nếu thu tiền ngay khi lập hóa đơn (Đợt 1)
            if (request.InitialPaymentAmount.HasValue && request.InitialPaymentAmount.Value > 0)
            {
                // The first instalment goes through the normal payment path with CASH as the
                // default method. An amount above the outstanding balance throws there, after the
                // invoice has already been saved.
                await MakePaymentAsync(applicationId, invoice.Id, new ReaderInvoicePaymentRequest
                {
                    Amount = request.InitialPaymentAmount.Value,
                    PaymentMethod = !string.IsNullOrWhiteSpace(request.InitialPaymentMethod) ? request.InitialPaymentMethod : "CASH",
                    ReferenceCode = request.InitialPaymentReference,
                    Note = "Thu tiền đợt 1 khi lập hóa đơn"
                }, actorId);
            }

            return await GetInvoiceAsync(applicationId, invoice.Id);
        }

        /// <summary>
        /// Takes a positive amount, no larger than the outstanding balance, from an invoice that is
        /// neither Paid nor Cancelled. The payment can be cash-like or drawn from the reader's
        /// deposit account.
        /// </summary>
        public async Task<ReaderPaymentTransactionModel> MakePaymentAsync(Guid applicationId, Guid invoiceId, ReaderInvoicePaymentRequest request, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            ArgumentNullException.ThrowIfNull(request, nameof(request));

            if (request.Amount <= 0)
            {
                throw new ArgumentException("Số tiền thanh toán phải lớn hơn 0.");
            }

            var invoice = await _db.ReaderPaymentInvoices.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == invoiceId && !x.IsDeleted);
            if (invoice == null)
            {
                throw new KeyNotFoundException("Không tìm thấy hóa đơn.");
            }

            if (invoice.Status == "Paid")
            {
                throw new InvalidOperationException("Hóa đơn đã được thanh toán đủ.");
            }
            if (invoice.Status == "Cancelled")
            {
                throw new InvalidOperationException("Hóa đơn đã bị hủy, không thể thu tiền.");
            }
            // Overpayment is rejected, so a single payment can at most bring OutstandingAmount to
            // exactly zero.
            if (request.Amount > invoice.OutstandingAmount)
            {
                throw new InvalidOperationException($"Số tiền thu ({request.Amount:N0} đ) vượt quá số tiền còn nợ ({invoice.OutstandingAmount:N0} đ).");
            }

            // These defaults apply to non-deposit methods. The deposit branch replaces them with
            // its own transaction link and DEPOSIT_APPLY.
            Guid? depositTxId = null;
            var transactionType = "COLLECTION";

            // Nếu dùng tiền ký quỹ bù trừ trực tiếp (DEPOSIT)
            if (string.Equals(request.PaymentMethod, "DEPOSIT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(request.PaymentMethod, "DEPOSIT_OFFSET", StringComparison.OrdinalIgnoreCase))
            {
                // Both deposit method names are matched case-insensitively. The deposit account is
                // looked up by reader, and the check is against AvailableAmount, not Balance.
                var account = await _db.ReaderDepositAccounts.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ReaderId == invoice.ReaderId);
                if (account == null || account.AvailableAmount < request.Amount)
                {
                    // When the reader has no account, the message shows an available balance of 0.
                    throw new InvalidOperationException($"Số dư ký quỹ khả dụng ({account?.AvailableAmount ?? 0:N0} đ) không đủ để thanh toán {request.Amount:N0} đ.");
                }

                var balanceBefore = account.Balance;
                var heldBefore = account.HeldAmount;

                // Balance and AvailableAmount both drop while HeldAmount stays the same. For
                // example, balance 500,000 with 100,000 held and 150,000 applied leaves balance
                // 350,000 and available 250,000 if it was 400,000.
                account.Balance -= request.Amount;
                account.AvailableAmount -= request.Amount;
                account.LastModifiedOnDate = DateTime.UtcNow;

                var depositTx = new ReaderDepositTransaction
                {
                    Id = Guid.NewGuid(),
                    ApplicationId = applicationId,
                    DepositAccountId = account.Id,
                    ReaderId = invoice.ReaderId,
                    TransactionType = "APPLY_INVOICE",
                    Amount = request.Amount,
                    BalanceBefore = balanceBefore,
                    BalanceAfter = account.Balance,
                    HeldBefore = heldBefore,
                    HeldAfter = account.HeldAmount,
                    RelatedInvoiceId = invoice.Id,
                    Note = $"Trích ký quỹ thanh toán hóa đơn {invoice.InvoiceCode}",
                    CreatedOnDate = DateTime.UtcNow,
                    CreatedBy = actorId
                };
                await _db.ReaderDepositTransactions.AddAsync(depositTx);
                depositTxId = depositTx.Id;
                // The payment row points back to the deposit movement through
                // DepositTransactionId.
                transactionType = "DEPOSIT_APPLY";
            }

            // Mã giao dịch thu tiền
            var txCode = $"TX{DateTime.UtcNow:yyyyMMdd}-{Random.Shared.Next(1000, 9999)}";

            // The transaction code has the same date-and-number format as invoice codes, with the
            // prefix "TX". PaymentMethod is stored upper-cased, and the deposit check in
            // VoidTransactionAsync relies on that.
            var paymentTx = new ReaderPaymentTransaction
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                TransactionCode = txCode,
                ReaderId = invoice.ReaderId,
                InvoiceId = invoice.Id,
                TransactionType = transactionType,
                Amount = request.Amount,
                PaymentMethod = request.PaymentMethod.ToUpperInvariant(),
                Status = "SUCCESS",
                TransactionDate = DateTime.UtcNow,
                ReferenceCode = request.ReferenceCode,
                DepositTransactionId = depositTxId,
                ReceivedBy = actorId,
                Note = request.Note,
                CreatedOnDate = DateTime.UtcNow,
                CreatedBy = actorId
            };

            await _db.ReaderPaymentTransactions.AddAsync(paymentTx);

            // Cập nhật tổng hóa đơn
            invoice.PaidAmount += request.Amount;
            // Outstanding is recomputed from TotalAmount minus PaidAmount instead of being
            // decremented. For example, a total of 300,000 with 100,000 already paid and 200,000
            // now paid gives 0.
            invoice.OutstandingAmount = invoice.TotalAmount - invoice.PaidAmount;
            // Any remaining balance gives PartiallyPaid, and zero gives Paid, which blocks further
            // payments.
            invoice.Status = invoice.OutstandingAmount <= 0 ? "Paid" : "PartiallyPaid";
            invoice.LastModifiedOnDate = DateTime.UtcNow;
            invoice.LastModifiedBy = actorId;

            // The account, both transaction rows and the invoice are written in one save. The sync
            // runs only after that save succeeds.
            await _db.SaveChangesAsync();

            // Sync Card Fee
            await SyncCardFeeBackToResPartnerAsync(applicationId, invoice.ReaderId, actorId);

            // The result is built from the in-memory row, not re-read from the database.
            return new ReaderPaymentTransactionModel
            {
                Id = paymentTx.Id,
                TransactionCode = paymentTx.TransactionCode,
                TransactionType = paymentTx.TransactionType,
                Amount = paymentTx.Amount,
                PaymentMethod = paymentTx.PaymentMethod,
                Status = paymentTx.Status,
                TransactionDate = paymentTx.TransactionDate,
                ReferenceCode = paymentTx.ReferenceCode,
                Note = paymentTx.Note
            };
        }

        /// <summary>
        /// Reverses one successful payment. It marks the original as VOIDED, adds a negative
        /// REVERSAL row, rolls back the invoice totals and, for deposit payments, returns the money
        /// to the deposit account. It returns true whenever it does not throw.
        /// </summary>
        public async Task<bool> VoidTransactionAsync(Guid applicationId, Guid transactionId, ReaderTransactionVoidRequest request, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var paymentTx = await _db.ReaderPaymentTransactions.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == transactionId);
            if (paymentTx == null)
            {
                throw new KeyNotFoundException("Không tìm thấy giao dịch thu tiền.");
            }

            // Only a SUCCESS transaction that has not been reversed can be voided, so a payment is
            // reversed at most once. A REVERSAL row is itself SUCCESS and not reversed, so it is
            // excluded by its transaction type.
            if (paymentTx.Status != "SUCCESS" || paymentTx.IsReversed || paymentTx.TransactionType == "REVERSAL")
            {
                throw new InvalidOperationException("Giao dịch không hợp lệ hoặc đã bị hủy trước đó.");
            }

            // Hủy giao dịch, ghi nhận bản đảo ngược (Reversal)
            paymentTx.Status = "VOIDED";
            // IsReversed together with the status check above stops the same payment from being
            // reversed twice.
            paymentTx.IsReversed = true;
            paymentTx.ReversedBy = actorId;
            paymentTx.ReversedAt = DateTime.UtcNow;
            paymentTx.ReversalReason = request.Reason;

            // The reversal copies the original's reader, invoice and method, carries the negated
            // amount and the code with "-REV" appended, and links back through
            // OriginalTransactionId.
            var reversalTx = new ReaderPaymentTransaction
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                TransactionCode = paymentTx.TransactionCode + "-REV",
                ReaderId = paymentTx.ReaderId,
                InvoiceId = paymentTx.InvoiceId,
                TransactionType = "REVERSAL",
                Amount = -paymentTx.Amount,
                PaymentMethod = paymentTx.PaymentMethod,
                Status = "SUCCESS",
                TransactionDate = DateTime.UtcNow,
                OriginalTransactionId = paymentTx.Id,
                ReceivedBy = actorId,
                Note = "Bút toán đảo ngược hủy giao dịch: " + request.Reason,
                CreatedOnDate = DateTime.UtcNow,
                CreatedBy = actorId
            };
            await _db.ReaderPaymentTransactions.AddAsync(reversalTx);

            // Điều chỉnh lại hóa đơn
            if (paymentTx.InvoiceId.HasValue)
            {
                // This invoice lookup does not filter on IsDeleted, unlike the lookups in the
                // other methods.
                var invoice = await _db.ReaderPaymentInvoices.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == paymentTx.InvoiceId.Value);
                if (invoice != null)
                {
                    // PaidAmount is floored at zero, so it never goes negative.
                    invoice.PaidAmount = Math.Max(0m, invoice.PaidAmount - paymentTx.Amount);
                    invoice.OutstandingAmount = invoice.TotalAmount - invoice.PaidAmount;
                    // For example, with a total of 300,000 fully paid, voiding 100,000 leaves
                    // 100,000 outstanding and status PartiallyPaid. Voiding the remaining 200,000
                    // brings outstanding back to 300,000 and status to Pending.
                    invoice.Status = invoice.OutstandingAmount >= invoice.TotalAmount ? "Pending" : "PartiallyPaid";
                    invoice.LastModifiedOnDate = DateTime.UtcNow;
                    invoice.LastModifiedBy = actorId;
                }
            }

            // Nếu giao dịch bị hủy là DEPOSIT_APPLY, hoàn lại tiền vào ký quỹ
            if (paymentTx.TransactionType == "DEPOSIT_APPLY" || paymentTx.PaymentMethod == "DEPOSIT" || paymentTx.PaymentMethod == "DEPOSIT_OFFSET")
            {
                // The refund branch matches either the DEPOSIT_APPLY type or the upper-cased
                // method names stored by MakePaymentAsync. With no account, nothing is refunded
                // and no deposit row is written.
                var account = await _db.ReaderDepositAccounts.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ReaderId == paymentTx.ReaderId);
                if (account != null)
                {
                    var balanceBefore = account.Balance;
                    // This mirrors the debit in MakePaymentAsync: Balance and AvailableAmount rise
                    // while HeldAmount stays the same, so HeldBefore equals HeldAfter.
                    account.Balance += paymentTx.Amount;
                    account.AvailableAmount += paymentTx.Amount;
                    account.LastModifiedOnDate = DateTime.UtcNow;

                    var revDepositTx = new ReaderDepositTransaction
                    {
                        Id = Guid.NewGuid(),
                        ApplicationId = applicationId,
                        DepositAccountId = account.Id,
                        ReaderId = paymentTx.ReaderId,
                        TransactionType = "REVERSAL",
                        Amount = paymentTx.Amount,
                        BalanceBefore = balanceBefore,
                        BalanceAfter = account.Balance,
                        HeldBefore = account.HeldAmount,
                        HeldAfter = account.HeldAmount,
                        RelatedInvoiceId = paymentTx.InvoiceId,
                        Note = $"Hoàn tiền ký quỹ do hủy giao dịch {paymentTx.TransactionCode}",
                        CreatedOnDate = DateTime.UtcNow,
                        CreatedBy = actorId
                    };
                    await _db.ReaderDepositTransactions.AddAsync(revDepositTx);
                }
            }

            // The original row, reversal, invoice and deposit changes are saved together before
            // the sync runs.
            await _db.SaveChangesAsync();
            await SyncCardFeeBackToResPartnerAsync(applicationId, paymentTx.ReaderId, actorId);

            return true;
        }

        /// <summary>
        /// Cancels an invoice only when nothing is recorded as paid. Money already collected must
        /// first be voided through VoidTransactionAsync so that PaidAmount returns to zero.
        /// </summary>
        public async Task<bool> CancelInvoiceAsync(Guid applicationId, Guid invoiceId, ReaderInvoiceCancelRequest request, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            ArgumentNullException.ThrowIfNull(request, nameof(request));

            var invoice = await _db.ReaderPaymentInvoices.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == invoiceId && !x.IsDeleted);
            if (invoice == null)
            {
                throw new KeyNotFoundException("Không tìm thấy hóa đơn.");
            }

            // Any positive PaidAmount blocks cancellation, even a small partial payment.
            if (invoice.PaidAmount > 0)
            {
                throw new InvalidOperationException($"Hóa đơn đã có tiền thanh toán ({invoice.PaidAmount:N0} đ). Vui lòng hoàn tiền trước khi hủy hóa đơn.");
            }

            // Setting outstanding to zero and status to Cancelled makes MakePaymentAsync reject
            // later payments. The status is not checked first, so cancelling again overwrites the
            // time, actor and reason.
            invoice.Status = "Cancelled";
            invoice.OutstandingAmount = 0;
            invoice.CancelledAt = DateTime.UtcNow;
            invoice.CancelledBy = actorId;
            invoice.CancellationReason = request.Reason;
            invoice.LastModifiedOnDate = DateTime.UtcNow;
            invoice.LastModifiedBy = actorId;

            // The cancellation is saved before the sync, in the same order MakePaymentAsync and
            // VoidTransactionAsync use.
            await _db.SaveChangesAsync();
            await SyncCardFeeBackToResPartnerAsync(applicationId, invoice.ReaderId, actorId);

            return true;
        }
    }
}
