/*
 * Builds a reader's financial summary from the reader's identity, invoice totals and deposit
 * account figures, and also offers a deposit refund entry point. The summary first syncs the
 * account creation fee invoice so that the totals include it. It then reads the reader's code and
 * name through Dapper on the EF Core connection. Finally it aggregates invoices and the deposit
 * account through EF Core queries.
 */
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
    public async Task<ReaderFinancialSummaryResponse> GetFinancialSummaryAsync(Guid applicationId, Guid readerId)
    {
        ValidateApplication(applicationId);
        await EnsureSchemaAsync();
        if (readerId == Guid.Empty)
        {
            throw new ArgumentException("ReaderId không hợp lệ.", nameof(readerId));
        }

        // Runs before the invoice query so that whatever this sync writes is counted in the totals
        // below.
        await SyncAccountCreationFeeInvoiceAsync(applicationId, readerId);

        var readerCode = string.Empty;
        var readerName = string.Empty;
        try
        {
            var connection = _db.Database.GetDbConnection();
            if (connection.State != ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            // Passing EF's current transaction, or null when none is open, keeps the Dapper query
            // inside the same transaction as the context.
            var transaction = _db.Database.CurrentTransaction?.GetDbTransaction();
            var reader = await connection.QueryFirstOrDefaultAsync<dynamic>(
                @"SELECT Id, Code, Name 
FROM dbo.ResPartner 
WHERE Id = @readerId AND ApplicationId = @applicationId AND IsDeleted = 0",
                new { readerId, applicationId },
                transaction);

            // A missing reader gives null, so code and name fall back to empty strings instead of
            // failing the summary.
            readerCode = reader?.Code ?? string.Empty;
            readerName = reader?.Name ?? string.Empty;
        }
        catch
        {
            // Reader code and name stay empty if the ResPartner lookup fails.
        }

        // Cancelled and soft-deleted invoices are left out of every total. With no invoices, the
        // sums are zero and there is no overdue debt.
        var invoices = await _db.ReaderPaymentInvoices
            .Where(x => x.ApplicationId == applicationId && x.ReaderId == readerId && !x.IsDeleted && x.Status != "Cancelled")
            .ToListAsync();

        // For example, invoices totalling 100 and 50 with 30 and 50 paid give receivable 150 and
        // paid 80.
        var totalReceivable = invoices.Sum(x => x.TotalAmount);
        var totalPaid = invoices.Sum(x => x.PaidAmount);
        var totalDebt = invoices.Sum(x => x.OutstandingAmount);
        var totalDiscount = invoices.Sum(x => x.DiscountAmount);
        // An invoice is overdue only if it has an outstanding amount and a due date before the
        // current UTC time, so one with no due date never counts.
        var hasOverdueDebt = invoices.Any(x => x.OutstandingAmount > 0m && x.DueDate.HasValue && x.DueDate.Value < DateTime.UtcNow);

        var account = await _db.ReaderDepositAccounts
            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.ReaderId == readerId);

        // Without a deposit account, the amounts default to zero and the status to ACTIVE.
        var depositBalance = account?.Balance ?? 0m;
        var depositHeldAmount = account?.HeldAmount ?? 0m;
        var depositAvailableAmount = account?.AvailableAmount ?? 0m;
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
    /// Refunds part of a reader's deposit and records it as a REFUND ledger entry, as
    /// RefundDepositAsync does.
    /// </summary>
    public Task<ReaderDepositAccount> RefundReaderDepositAsync(Guid applicationId, Guid readerId, ReaderDepositRefundRequest request, Guid actorId) =>
        RefundDepositAsync(applicationId, readerId, request, actorId);
}
