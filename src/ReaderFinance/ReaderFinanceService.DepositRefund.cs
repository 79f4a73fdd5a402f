/*
 * Withdraws money from a reader's deposit account. It refuses the withdrawal when the amount is
 * not positive, when no account exists, when the available amount is too small, or while any
 * non-deleted, non-cancelled invoice still has an outstanding amount. Otherwise it lowers the
 * balance and available amount, records a "REFUND" transaction with before and after snapshots,
 * and saves both in one SaveChangesAsync call.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Entities;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;
using GALREVAN.SLibrary.Entities.ReaderFinance;

namespace GALREVAN.SLibrary.Business.ReaderFinance;

public sealed partial class ReaderFinanceService : IReaderFinanceService
{
    public async Task<ReaderDepositAccount> RefundDepositAsync(Guid applicationId, Guid readerId, ReaderDepositRefundRequest request, Guid actorId)
    {
        ValidateApplication(applicationId);
        await EnsureSchemaAsync();

        ArgumentNullException.ThrowIfNull(request);

        // Zero and negative amounts are rejected before any database read.
        if (request.Amount <= 0)
            throw new ArgumentException("Số tiền hoàn trả phải lớn hơn 0.");

        var account = await _db.ReaderDepositAccounts
            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ReaderId == readerId);

        // A missing account falls into the same error, shown with 0 đ. The check uses
        // AvailableAmount, not Balance: with 300,000 available, a request for 400,000 is refused
        // even if Balance is higher.
        if (account == null || account.AvailableAmount < request.Amount)
            throw new InvalidOperationException($"Số dư ký quỹ khả dụng ({(account?.AvailableAmount ?? 0m):N0} đ) không đủ để rút {request.Amount:N0} đ.");

        // Check for any unpaid outstanding invoices
        var hasOutstandingDebt = await _db.ReaderPaymentInvoices
            .AnyAsync(x =>
                x.ApplicationId == applicationId &&
                x.ReaderId == readerId &&
                !x.IsDeleted &&
                x.OutstandingAmount > 0 &&
                x.Status != "Cancelled");

        if (hasOutstandingDebt)
            throw new InvalidOperationException("Bạn đọc vẫn còn khoản nợ chưa thanh toán. Vui lòng tất toán công nợ trước khi rút tiền ký quỹ.");

        // Snapshots are taken before the subtraction so the transaction can store both sides of
        // the change.
        var balanceBefore = account.Balance;
        var heldBefore = account.HeldAmount;

        // HeldAmount is left untouched, so HeldBefore equals HeldAfter. For example, Balance
        // 500,000 and Available 300,000 minus 100,000 become 400,000 and 200,000.
        account.Balance -= request.Amount;
        account.AvailableAmount -= request.Amount;
        account.LastModifiedOnDate = DateTime.UtcNow;

        var transaction = new ReaderDepositTransaction
        {
            Id = Guid.NewGuid(),
            ApplicationId = applicationId,
            DepositAccountId = account.Id,
            ReaderId = readerId,
            TransactionType = "REFUND",
            Amount = request.Amount,
            BalanceBefore = balanceBefore,
            BalanceAfter = account.Balance,
            HeldBefore = heldBefore,
            HeldAfter = account.HeldAmount,
            PaymentMethod = request.PaymentMethod,
            Note = request.Reason ?? "Hoàn trả rút tiền ký quỹ cho bạn đọc",
            CreatedOnDate = DateTime.UtcNow,
            CreatedBy = actorId
        };

        // The new transaction and the changed account go to the database in one save, and the
        // returned account already holds the reduced figures.
        await _db.ReaderDepositTransactions.AddAsync(transaction);
        await _db.SaveChangesAsync();
        return account;
    }
}
