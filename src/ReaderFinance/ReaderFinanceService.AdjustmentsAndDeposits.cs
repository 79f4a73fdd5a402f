/*
 * Records money movements for a reader's invoices and deposit account, staging every change on the
 * shared `_db` context and committing with one `SaveChangesAsync` per operation. Each public
 * method first calls `ValidateApplication` and `EnsureSchemaAsync`, then loads rows scoped by
 * `applicationId`. A refund, or an approved adjustment, rewrites the invoice amounts and then
 * calls `SyncCardFeeBackToResPartnerAsync` after the save. The deposit methods keep `Balance`,
 * `HeldAmount` and `AvailableAmount` moving together, and each writes a transaction row with
 * before and after snapshots. `ProposeAdjustmentAsync` can call `ApproveAdjustmentAsync` itself,
 * once its own save has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.Entities.ReaderFinance;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;

namespace GALREVAN.SLibrary.Business.ReaderFinance
{
    public sealed partial class ReaderFinanceService : IReaderFinanceService
    {
        /// <summary>
        /// Refunds part or all of what was paid on an invoice, and can optionally credit the money
        /// to the reader's deposit account. The payment transaction, the invoice update and any
        /// deposit changes all go into one save.
        /// </summary>
        public async Task<bool> RefundInvoiceAsync(Guid applicationId, Guid invoiceId, ReaderInvoiceRefundRequest request, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();
            ArgumentNullException.ThrowIfNull(request);

            // `RefundAmount` takes precedence, and `Amount` is the fallback. For example, if
            // `RefundAmount` is null and `Amount` is 50,000, then 50,000 is refunded.
            var refundAmt = request.RefundAmount ?? request.Amount;
            if (refundAmt <= 0)
            {
                throw new ArgumentException("Số tiền hoàn trả phải lớn hơn 0.");
            }

            var invoice = await _db.ReaderPaymentInvoices
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == invoiceId && !x.IsDeleted);
            if (invoice is null)
            {
                throw new KeyNotFoundException("Không tìm thấy hóa đơn.");
            }

            // Only money actually paid and not yet refunded can go back. With 100,000 paid and
            // 30,000 already refunded, at most 70,000 is accepted, and a request for 80,000
            // throws.
            var maxRefundable = invoice.PaidAmount - invoice.RefundedAmount;
            if (refundAmt > maxRefundable)
            {
                throw new InvalidOperationException($"Số tiền yêu cầu hoàn ({refundAmt:N0} đ) vượt quá số tiền có thể hoàn ({maxRefundable:N0} đ).");
            }

            // Ghi nhận giao dịch hoàn tiền
            var refundCode = $"RF{DateTime.UtcNow:yyyyMMdd}-{Random.Shared.Next(1000, 9999)}";
            var transaction = new ReaderPaymentTransaction
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                TransactionCode = refundCode,
                ReaderId = invoice.ReaderId,
                InvoiceId = invoice.Id,
                TransactionType = "REFUND",
                Amount = -refundAmt,
                PaymentMethod = request.RefundMethod.ToUpperInvariant(),
                Status = "SUCCESS",
                TransactionDate = DateTime.UtcNow,
                ReceivedBy = actorId,
                Note = request.Reason,
                CreatedOnDate = DateTime.UtcNow,
                CreatedBy = actorId
            };
            await _db.ReaderPaymentTransactions.AddAsync(transaction);

            // Cập nhật hóa đơn
            invoice.RefundedAmount += refundAmt;
            // The status changes only once the cumulative refunds reach the paid amount. A partial
            // refund leaves the current status untouched.
            if (invoice.RefundedAmount >= invoice.PaidAmount)
            {
                invoice.Status = "Refunded";
            }
            invoice.LastModifiedOnDate = DateTime.UtcNow;
            invoice.LastModifiedBy = actorId;

            // Nếu hoàn về ký quỹ độc giả (DEPOSIT/TO_DEPOSIT_ACCOUNT)
            if (string.Equals(request.RefundMethod, "DEPOSIT", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(request.RefundMethod, "TO_DEPOSIT_ACCOUNT", StringComparison.OrdinalIgnoreCase))
            {
                // Either method name matched above (compared case-insensitively) sends the refund
                // into the reader's deposit account, which is created empty if the reader has none
                // yet.
                var depositAccount = await _db.ReaderDepositAccounts
                    .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ReaderId == invoice.ReaderId);
                if (depositAccount is null)
                {
                    depositAccount = new ReaderDepositAccount
                    {
                        Id = Guid.NewGuid(),
                        ApplicationId = applicationId,
                        ReaderId = invoice.ReaderId,
                        Balance = 0,
                        HeldAmount = 0,
                        AvailableAmount = 0,
                        Status = "ACTIVE",
                        CreatedOnDate = DateTime.UtcNow
                    };
                    await _db.ReaderDepositAccounts.AddAsync(depositAccount);
                }

                // The balance is captured before it changes, so that the deposit transaction can
                // record both snapshots.
                var dBefore = depositAccount.Balance;
                depositAccount.Balance += refundAmt;
                // Available rises together with balance and held is untouched, so the refunded
                // money is spendable right away. That is why `HeldBefore` and `HeldAfter` below
                // are equal.
                depositAccount.AvailableAmount += refundAmt;
                depositAccount.LastModifiedOnDate = DateTime.UtcNow;

                var depTran = new ReaderDepositTransaction
                {
                    Id = Guid.NewGuid(),
                    ApplicationId = applicationId,
                    DepositAccountId = depositAccount.Id,
                    ReaderId = invoice.ReaderId,
                    TransactionType = "TOP_UP",
                    Amount = refundAmt,
                    BalanceBefore = dBefore,
                    BalanceAfter = depositAccount.Balance,
                    HeldBefore = depositAccount.HeldAmount,
                    HeldAfter = depositAccount.HeldAmount,
                    RelatedInvoiceId = invoice.Id,
                    Note = $"Nạp số tiền hoàn từ hóa đơn {invoice.InvoiceCode} vào ký quỹ",
                    CreatedOnDate = DateTime.UtcNow,
                    CreatedBy = actorId
                };
                await _db.ReaderDepositTransactions.AddAsync(depTran);
            }

            // One save commits the payment transaction, the invoice changes and any deposit
            // changes together. If it throws, the sync below does not run.
            await _db.SaveChangesAsync();

            // Đồng bộ ngược số tiền thu thẻ mượn sau hoàn tiền
            await SyncCardFeeBackToResPartnerAsync(applicationId, invoice.ReaderId, actorId);

            return true;
        }

        /// <summary>
        /// Records a discount or waiver request against an invoice as `PendingApproval`. If
        /// `AutoApprove` is set, it then approves the request at once.
        /// </summary>
        public async Task<bool> ProposeAdjustmentAsync(Guid applicationId, Guid invoiceId, ReaderAdjustmentCreateRequest request, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();
            ArgumentNullException.ThrowIfNull(request);

            var invoice = await _db.ReaderPaymentInvoices
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == invoiceId && !x.IsDeleted);
            if (invoice is null)
            {
                throw new KeyNotFoundException("Không tìm thấy hóa đơn.");
            }

            // Invoices that are settled or cancelled take no new adjustments. Other statuses,
            // including `Refunded`, pass this check.
            if (invoice.Status == "Paid" || invoice.Status == "Cancelled")
            {
                throw new InvalidOperationException("Không thể đề xuất miễn giảm cho hóa đơn đã tất toán hoặc đã hủy.");
            }

            // Two type names, compared case-insensitively, mean "waive everything". For these, any
            // amount sent in the request is ignored.
            var isFullWaiver = string.Equals(request.AdjustmentType, "FULL_WAIVER", StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(request.AdjustmentType, "FULL_100_PERCENT", StringComparison.OrdinalIgnoreCase);

            // Tự động tính số tiền miễn giảm nếu là miễn giảm toàn bộ 100%
            decimal amountToAdjust = request.Amount ?? request.AdjustmentAmount;
            if (isFullWaiver)
            {
                // Example: if 40,000 is outstanding, a full waiver proposes exactly 40,000. If
                // nothing is outstanding, the amount becomes 0 and the check below rejects it.
                amountToAdjust = invoice.OutstandingAmount;
            }

            // Không được miễn giảm quá số tiền còn nợ của hóa đơn
            if (amountToAdjust <= 0 || amountToAdjust > invoice.OutstandingAmount)
            {
                throw new ArgumentException("Số tiền miễn giảm không hợp lệ.");
            }

            // Only `AdjustmentAmount` is used later, when the invoice is changed. `Percentage` is
            // stored as sent and is not used to compute the amount.
            var adj = new ReaderPaymentAdjustment
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                InvoiceId = invoiceId,
                AdjustmentType = request.AdjustmentType,
                Percentage = request.Percentage,
                AdjustmentAmount = amountToAdjust,
                Reason = request.Reason,
                Status = "PendingApproval",
                ProposedBy = actorId,
                ProposedAt = DateTime.UtcNow
            };

            await _db.ReaderPaymentAdjustments.AddAsync(adj);
            // The proposal is saved before any auto-approval, so that `ApproveAdjustmentAsync` can
            // load it by Id. If approval then fails, the pending proposal stays saved.
            await _db.SaveChangesAsync();

            // Tự động phê duyệt nếu cờ AutoApprove = true
            if (request.AutoApprove == true)
            {
                await ApproveAdjustmentAsync(applicationId, adj.Id, actorId);
            }

            return true;
        }

        /// <summary>
        /// Marks a pending adjustment as approved and applies its amount to the invoice's discount,
        /// then recomputes the totals.
        /// </summary>
        public async Task<bool> ApproveAdjustmentAsync(Guid applicationId, Guid adjustmentId, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            var adj = await _db.ReaderPaymentAdjustments
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == adjustmentId);
            if (adj is null)
            {
                throw new KeyNotFoundException("Không tìm thấy đề xuất miễn giảm.");
            }

            // Only `PendingApproval` can be approved. This stops the same amount being added to
            // the discount twice.
            if (adj.Status != "PendingApproval")
            {
                throw new InvalidOperationException("Đề xuất miễn giảm đã được xử lý.");
            }

            adj.Status = "Approved";
            adj.ApprovedBy = actorId;
            adj.ApprovedAt = DateTime.UtcNow;

            // Cập nhật số dư hóa đơn
            var invoice = await _db.ReaderPaymentInvoices
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == adj.InvoiceId);
            if (invoice != null)
            {
                invoice.DiscountAmount += adj.AdjustmentAmount;
                // Totals are derived again from the original amount rather than adjusted in place.
                // For example, original 200,000 with the discount going from 0 to 50,000 gives a
                // total of 150,000. With 100,000 paid, that leaves 50,000 outstanding. `Math.Max`
                // keeps both values from going below 0.
                invoice.TotalAmount = Math.Max(0, invoice.OriginalAmount - invoice.DiscountAmount);
                invoice.OutstandingAmount = Math.Max(0, invoice.TotalAmount - invoice.PaidAmount);

                // Nếu dư nợ về 0 -> trạng thái hóa đơn là Paid
                if (invoice.OutstandingAmount <= 0)
                {
                    // If the discount covers all of the remaining debt, the invoice counts as
                    // settled without any further payment.
                    invoice.Status = "Paid";
                }

                invoice.LastModifiedOnDate = DateTime.UtcNow;
                invoice.LastModifiedBy = actorId;
            }

            await _db.SaveChangesAsync();

            // Đồng bộ ngược số tiền thu thẻ mượn sau miễn giảm
            if (invoice != null)
            {
                await SyncCardFeeBackToResPartnerAsync(applicationId, invoice.ReaderId, actorId);
            }
            return true;
        }

        /// <summary>
        /// Adds money to a reader's deposit account, creating the account on first use, and logs a
        /// `TOP_UP` transaction. It returns the tracked account with its new totals.
        /// </summary>
        public async Task<ReaderDepositAccount> TopUpDepositAsync(Guid applicationId, Guid readerId, ReaderDepositTopUpRequest request, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();
            ArgumentNullException.ThrowIfNull(request);

            if (request.Amount <= 0)
            {
                throw new ArgumentException("Số tiền nộp ký quỹ phải lớn hơn 0.");
            }

            var account = await _db.ReaderDepositAccounts
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ReaderId == readerId);
            if (account is null)
            {
                // A new account starts with all three amounts at zero. The increments below
                // therefore leave `Balance` equal to `AvailableAmount`.
                account = new ReaderDepositAccount
                {
                    Id = Guid.NewGuid(),
                    ApplicationId = applicationId,
                    ReaderId = readerId,
                    CurrencyCode = "VND",
                    Balance = 0,
                    HeldAmount = 0,
                    AvailableAmount = 0,
                    Status = "ACTIVE",
                    CreatedOnDate = DateTime.UtcNow
                };
                await _db.ReaderDepositAccounts.AddAsync(account);
            }

            var before = account.Balance;
            var heldBefore = account.HeldAmount;

            account.Balance += request.Amount;
            // Balance and available rise by the same amount and held is unchanged. This preserves
            // the relation between the three fields: held plus available equals the balance.
            account.AvailableAmount += request.Amount;
            account.LastModifiedOnDate = DateTime.UtcNow;

            var transaction = new ReaderDepositTransaction
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                DepositAccountId = account.Id,
                ReaderId = readerId,
                TransactionType = "TOP_UP",
                Amount = request.Amount,
                BalanceBefore = before,
                BalanceAfter = account.Balance,
                HeldBefore = heldBefore,
                HeldAfter = account.HeldAmount,
                PaymentMethod = request.PaymentMethod,
                ReferenceCode = request.ReferenceCode,
                Note = request.Note,
                CreatedOnDate = DateTime.UtcNow,
                CreatedBy = actorId
            };
            await _db.ReaderDepositTransactions.AddAsync(transaction);

            await _db.SaveChangesAsync();
            return account;
        }

        /// <summary>
        /// Reserves part of the available deposit as a guarantee, optionally linked to a loan
        /// transaction. The total balance does not change.
        /// </summary>
        public async Task<ReaderDepositAccount> HoldDepositAsync(Guid applicationId, Guid readerId, ReaderDepositHoldRequest request, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();
            ArgumentNullException.ThrowIfNull(request);

            if (request.Amount <= 0)
            {
                throw new ArgumentException("Số tiền giữ cọc phải lớn hơn 0.");
            }

            var account = await _db.ReaderDepositAccounts
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ReaderId == readerId);
            // A missing account is treated like an insufficient one. In that case the message
            // reports an available amount of 0.
            if (account is null || account.AvailableAmount < request.Amount)
            {
                throw new InvalidOperationException($"Số dư ký quỹ khả dụng ({account?.AvailableAmount ?? 0:N0} đ) không đủ để cọc {request.Amount:N0} đ.");
            }

            var before = account.Balance;
            var heldBefore = account.HeldAmount;

            // Money moves from available to held. For example, with 100,000 available and a hold
            // of 30,000, available becomes 70,000, held becomes 30,000 and the balance stays the
            // same. `BalanceBefore` and `BalanceAfter` are therefore equal.
            account.HeldAmount += request.Amount;
            account.AvailableAmount -= request.Amount;
            account.LastModifiedOnDate = DateTime.UtcNow;

            var transaction = new ReaderDepositTransaction
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                DepositAccountId = account.Id,
                ReaderId = readerId,
                TransactionType = "HOLD_GUARANTEE",
                Amount = request.Amount,
                BalanceBefore = before,
                BalanceAfter = account.Balance,
                HeldBefore = heldBefore,
                HeldAfter = account.HeldAmount,
                RelatedLoanTransactionId = request.LoanTransactionId,
                Note = request.Note ?? "Giữ cọc bảo đảm mượn tài liệu",
                CreatedOnDate = DateTime.UtcNow,
                CreatedBy = actorId
            };
            await _db.ReaderDepositTransactions.AddAsync(transaction);

            await _db.SaveChangesAsync();
            return account;
        }

        /// <summary>
        /// Returns held money to available, the reverse of `HoldDepositAsync`. The balance is
        /// unchanged.
        /// </summary>
        public async Task<ReaderDepositAccount> ReleaseDepositAsync(Guid applicationId, Guid readerId, ReaderDepositReleaseRequest request, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();
            ArgumentNullException.ThrowIfNull(request);

            if (request.Amount <= 0)
            {
                throw new ArgumentException("Số tiền giải phóng cọc phải lớn hơn 0.");
            }

            var account = await _db.ReaderDepositAccounts
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ReaderId == readerId);
            // The release cannot exceed what is currently held. For example, with 30,000 held, a
            // release of 40,000 throws, while 30,000 clears the hold completely.
            if (account is null || account.HeldAmount < request.Amount)
            {
                throw new InvalidOperationException($"Số tiền cọc đang giữ ({account?.HeldAmount ?? 0:N0} đ) nhỏ hơn số tiền giải phóng ({request.Amount:N0} đ).");
            }

            var before = account.Balance;
            var heldBefore = account.HeldAmount;

            // For example, with 30,000 held and 70,000 available, releasing 30,000 gives held 0
            // and available 100,000.
            account.HeldAmount -= request.Amount;
            account.AvailableAmount += request.Amount;
            account.LastModifiedOnDate = DateTime.UtcNow;

            var transaction = new ReaderDepositTransaction
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                DepositAccountId = account.Id,
                ReaderId = readerId,
                TransactionType = "RELEASE_HOLD",
                Amount = request.Amount,
                BalanceBefore = before,
                BalanceAfter = account.Balance,
                HeldBefore = heldBefore,
                HeldAfter = account.HeldAmount,
                RelatedLoanTransactionId = request.LoanTransactionId,
                Note = request.Note ?? "Giải phóng cọc mượn tài liệu",
                CreatedOnDate = DateTime.UtcNow,
                CreatedBy = actorId
            };
            await _db.ReaderDepositTransactions.AddAsync(transaction);

            await _db.SaveChangesAsync();
            return account;
        }

        /// <summary>
        /// Lists a reader's deposit transactions within the application, newest first by creation
        /// time.
        /// </summary>
        public async Task<IReadOnlyList<ReaderDepositTransaction>> ListDepositTransactionsAsync(Guid applicationId, Guid readerId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            // An empty reader id returns an empty list without querying the database.
            if (readerId == Guid.Empty)
            {
                return Array.Empty<ReaderDepositTransaction>();
            }

            return await _db.ReaderDepositTransactions
                .Where(x => x.ApplicationId == applicationId && x.ReaderId == readerId)
                .OrderByDescending(x => x.CreatedOnDate)
                .ToListAsync();
        }
    }
}
