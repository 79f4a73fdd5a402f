using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GALREVAN.Framework.Logging.Business;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities.ReaderFinance;
using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.ReaderFinance;

public sealed partial class ReaderFinanceService : IReaderFinanceService
{
    /// <summary>
    /// Builds the reader's totals from invoices that are not deleted and not Cancelled, plus the
    /// deposit account figures.
    /// </summary>
    public async Task<ReaderFinancialSummaryResponse> GetFinancialSummaryAsync(Guid applicationId, Guid readerId)
    {
        ValidateApplication(applicationId);
        await EnsureSchemaAsync();
        if (readerId == Guid.Empty)
        {
            throw new ArgumentException("ReaderId không hợp lệ.", nameof(readerId));
        }

        // The account creation fee invoice is synced first so that it is counted in the invoice
        // totals below.
        await SyncAccountCreationFeeInvoiceAsync(applicationId, readerId);

        var readerCode = string.Empty;
        var readerName = string.Empty;
        try
        {
            var connection = _DbContext.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            // The lookup joins any open EF transaction, so it sees uncommitted rows from the sync
            // step.
            var transaction = _DbContext.Database.CurrentTransaction?.GetDbTransaction();
            var reader = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"SELECT Id, Code, Name 
FROM dbo.ResPartner 
WHERE Id = @readerId AND ApplicationId = @applicationId AND IsDeleted = 0",
                new { readerId, applicationId },
                transaction);

            readerCode = reader?.Code ?? string.Empty;
            readerName = reader?.Name ?? string.Empty;
        }
        catch
        {
            // Reader code and name stay empty if the ResPartner lookup fails.
        }

        var invoices = await _DbContext.ReaderPaymentInvoices
            .Where(x => x.ApplicationId == applicationId && x.ReaderId == readerId && !x.IsDeleted && x.Status != "Cancelled")
            .ToListAsync();

        var totalReceivable = invoices.Sum(x => x.TotalAmount);
        var totalPaid = invoices.Sum(x => x.PaidAmount);
        var totalDebt = invoices.Sum(x => x.OutstandingAmount);
        var totalDiscount = invoices.Sum(x => x.DiscountAmount);
        // Overdue means some amount is still owed and the due date has passed in UTC. Invoices
        // with no due date are never overdue.
        var hasOverdueDebt = invoices.Any(x => x.OutstandingAmount > 0m && x.DueDate.HasValue && x.DueDate.Value < DateTime.UtcNow);

        var account = await _DbContext.ReaderDepositAccounts
            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ReaderId == readerId);

        var depositBalance = account?.Balance ?? 0m;
        var depositHeldAmount = account?.HeldAmount ?? 0m;
        var depositAvailableAmount = account?.AvailableAmount ?? 0m;
        // A reader without a deposit account gets zero amounts and is reported as ACTIVE.
        var depositStatus = account?.Status ?? "ACTIVE";

        return new ReaderFinancialSummaryResponse
        {
            ReaderId = readerId,
            ReaderCode = readerCode,
            ReaderName = readerName,
            TotalReceivable = totalReceivable,
            TotalPaid = totalPaid,
            TotalDebt = totalDebt,
            TotalDiscount = totalDiscount,
            HasOverdueDebt = hasOverdueDebt,
            DepositBalance = depositBalance,
            DepositHeldAmount = depositHeldAmount,
            DepositAvailableAmount = depositAvailableAmount,
            DepositStatus = depositStatus
        };
    }

    /// <summary>
    /// Refunds part of a reader's deposit and records it as a REFUND ledger entry. The account must
    /// exist, be ACTIVE, and have at least the refund amount available.
    /// </summary>
    public async Task<ReaderDepositAccount> RefundReaderDepositAsync(Guid applicationId, Guid readerId, ReaderDepositRefundRequest request, Guid actorId)
    {
        ValidateApplication(applicationId);
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // A missing amount becomes zero, so it is rejected by the same check as zero or negative
        // amounts.
        var amount = request.RefundAmount ?? 0m;
        if (amount <= 0)
        {
            throw new ArgumentException("RefundAmount phải lớn hơn 0.");
        }

        var account = await _DbContext.ReaderDepositAccounts
            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ReaderId == readerId);
        if (account == null)
        {
            throw new InvalidOperationException("Không tìm thấy tài khoản cọc của bạn đọc.");
        }

        if (!string.Equals(account.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Tài khoản cọc không ở trạng thái hoạt động.");
        }

        if (amount > account.AvailableAmount)
        {
            throw new InvalidOperationException("Số tiền hoàn trả vượt quá số dư khả dụng.");
        }

        // The refund is refused while the transaction ledger disagrees with the account balance,
        // so a new entry is never added on top of a mismatch.
        if (await HasInvalidTransactionBalanceAnchorAsync(applicationId, account.Id))
        {
            throw new InvalidOperationException("Không thể hoàn cọc bạn đọc do sổ cái giao dịch lệch so với số dư tài khoản. Vui lòng quyết toán chênh lệch trước khi hoàn cọc.");
        }

        // The reference is trimmed and upper-cased before the duplicate check and before storage,
        // so "ab1 " and "AB1" count as the same refund. An empty reference skips the duplicate
        // check.
        var referenceNo = (request.RefundReferenceNo?.Trim() ?? string.Empty).ToUpperInvariant();
        if (!string.IsNullOrWhiteSpace(referenceNo))
        {
            var existedTransaction = await _DbContext.ReaderDepositTransactions
                .AnyAsync(x => x.ApplicationId == applicationId
                    && x.ReaderId == readerId
                    && x.ReferenceNo == referenceNo
                    && (x.TransactionType == "REFUND" || x.TransactionType == "REFUND_WRITEOFF"));
            if (existedTransaction)
            {
                throw new InvalidOperationException("Tran has been processed.");
            }
        }

        var now = DateTime.Now;
        account.Balance -= amount;
        // Available is recomputed as balance minus held. Example: balance 500, held 100, refund
        // 300 gives balance 200 and available 100.
        account.AvailableAmount = account.Balance - account.HeldAmount;
        // The account closes only when both balance and held reach zero or below. Otherwise it
        // stays ACTIVE.
        account.Status = account.Balance <= 0 && account.HeldAmount <= 0 ? "CLOSED" : "ACTIVE";
        account.LastTransactionDate = now;
        account.UpdatedAt = now;
        account.UpdatedBy = actorId;

        await _DbContext.ReaderDepositTransactions.AddAsync(new ReaderDepositTransaction
        {
            Id = Guid.NewGuid(),
            ApplicationId = applicationId,
            ReaderId = readerId,
            DepositAccountId = account.Id,
            TransactionCode = now.ToString("yyyyMMddHHmmssfff"),
            TransactionType = "REFUND",
            Amount = amount,
            TransactionDate = now,
            ReferenceNo = referenceNo,
            Description = request.Description?.Trim() ?? string.Empty,
            BranchId = account.BranchId,
            LibraryUnitId = account.LibraryUnitId,
            CreatedAt = now,
            CreatedBy = actorId
        });

        // The account change and the ledger row are saved in one call, so both are stored or
        // neither is.
        await _DbContext.SaveChangesAsync();
        return account;
    }
}
