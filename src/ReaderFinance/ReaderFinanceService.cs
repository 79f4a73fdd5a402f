/*
 * Serves reader-finance data for one application at a time. Before a read, it makes sure the SQL
 * Server tables for payment types, invoices, payment transactions, adjustments, deposit accounts,
 * deposit transactions and lost-book details exist and have the expected columns, then queries
 * through the EF Core context. Schema setup runs once per process, guarded by a static flag and a
 * one-slot semaphore that every instance shares. GetPaymentTypesAsync validates the application
 * id, awaits the schema step, reads that application's payment types in sort order, seeds defaults
 * when the query returns nothing, and maps the entities to models.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities.ReaderFinance;

namespace GALREVAN.SLibrary.Business.ReaderFinance
{
    public sealed partial class ReaderFinanceService : IReaderFinanceService
    {
        /// <summary>
        /// Context used both for the raw DDL in EnsureSchemaAsync and for the LINQ query over
        /// ReaderPaymentTypes; the service stores it as given and never disposes it.
        /// </summary>
        private readonly SLibraryDbContext _db;
        /// <summary>
        /// Optional dependency: the constructor parameter defaults to null, so the service can be
        /// built without it, and any use must check for null first.
        /// </summary>
        private readonly GALREVAN.BaseContact.Business.ResPartners.IResPartnerService? _resPartnerService;
        /// <summary>
        /// Static, so one successful schema run covers every instance in the process. It is set
        /// only after ExecuteSqlRawAsync completes, so a failed run leaves it false and the next
        /// call tries again.
        /// </summary>
        private static bool _schemaEnsured = false;
        /// <summary>
        /// An initial and maximum count of 1 makes this an awaitable mutual-exclusion lock; a lock
        /// statement could not be used because its body cannot contain await.
        /// </summary>
        private static readonly SemaphoreSlim _schemaLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Both dependencies are stored unchanged; no schema work happens here, it waits for the
        /// first method that awaits EnsureSchemaAsync.
        /// </summary>
        public ReaderFinanceService(SLibraryDbContext db, GALREVAN.BaseContact.Business.ResPartners.IResPartnerService? resPartnerService = null)
        {
            _db = db;
            _resPartnerService = resPartnerService;
        }

        #region Auto-Migration / Schema Synchronization

        /// <summary>
        /// Idempotent DDL step: every CREATE and ALTER is guarded by an existence check, so running
        /// it against a database that already has the full schema changes nothing. Errors are
        /// caught and discarded, so callers go on to their queries even if the DDL failed; a table
        /// that is still missing then shows up as an error from the query itself.
        /// </summary>
        private async Task EnsureSchemaAsync()
        {
            // Fast path that skips the lock once setup has succeeded.
            if (_schemaEnsured) return;
            // Only one caller runs the DDL at a time; others wait here until the running one
            // releases.
            await _schemaLock.WaitAsync();
            // The try starts only after the wait has succeeded, so the finally block never
            // releases a slot this call did not take.
            try
            {
                // Re-checked under the lock: a caller that waited while another finished the setup
                // sees true and returns, and the finally block still releases the semaphore.
                if (_schemaEnsured) return;
                // One batch with seven CREATE TABLE blocks, each skipped when OBJECT_ID finds a
                // user table of that name, followed by column checks using COL_LENGTH, which
                // yields NULL when the column is absent. Missing columns are added; the NOT NULL
                // ones carry a DEFAULT, which SQL Server writes into rows already present. The IS
                // NOT NULL checks make Amount, BookCopyId, CopyCode and BookTitle nullable where a
                // table has them, since none of these columns is in the CREATE definitions here
                // and NOT NULL without a default would reject rows that leave them out.
                string sql = @"
IF OBJECT_ID(N'[dbo].[ReaderPaymentTypes]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ReaderPaymentTypes] (
        [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
        [Code] NVARCHAR(50) NOT NULL,
        [Name] NVARCHAR(250) NOT NULL,
        [Category] NVARCHAR(50) NOT NULL DEFAULT ('FEE'),
        [CalculationType] NVARCHAR(50) NOT NULL DEFAULT ('Manual'),
        [RequiresBookCopy] BIT NOT NULL DEFAULT (0),
        [RequiresLoanTransaction] BIT NOT NULL DEFAULT (0),
        [AllowPartialPayment] BIT NOT NULL DEFAULT (1),
        [AllowDiscount] BIT NOT NULL DEFAULT (1),
        [AllowRefund] BIT NOT NULL DEFAULT (0),
        [DefaultAmount] DECIMAL(18,2) NULL,
        [MinAmount] DECIMAL(18,2) NULL,
        [MaxAmount] DECIMAL(18,2) NULL,
        [SortOrder] INT NOT NULL DEFAULT (0),
        [IsActive] BIT NOT NULL DEFAULT (1),
        [Description] NVARCHAR(500) NULL,
        [CreatedOnDate] DATETIME2 NOT NULL DEFAULT (GETUTCDATE()),
        [CreatedBy] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000'),
        [LastModifiedOnDate] DATETIME2 NULL,
        [LastModifiedBy] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL DEFAULT (0)
    );
END;

IF OBJECT_ID(N'[dbo].[ReaderPaymentInvoices]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ReaderPaymentInvoices] (
        [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
        [InvoiceCode] NVARCHAR(50) NOT NULL,
        [ReaderId] UNIQUEIDENTIFIER NOT NULL,
        [PaymentTypeId] UNIQUEIDENTIFIER NOT NULL,
        [OriginalAmount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [DiscountAmount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [TotalAmount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [PaidAmount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [OutstandingAmount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [RefundedAmount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [Status] NVARCHAR(50) NOT NULL DEFAULT ('Pending'),
        [DueDate] DATETIME2 NULL,
        [Note] NVARCHAR(1000) NULL,
        [CancelledAt] DATETIME2 NULL,
        [CancelledBy] UNIQUEIDENTIFIER NULL,
        [CancellationReason] NVARCHAR(500) NULL,
        [CreatedOnDate] DATETIME2 NOT NULL DEFAULT (GETUTCDATE()),
        [CreatedBy] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000'),
        [LastModifiedOnDate] DATETIME2 NULL,
        [LastModifiedBy] UNIQUEIDENTIFIER NULL,
        [IsDeleted] BIT NOT NULL DEFAULT (0),
        [RowVersion] ROWVERSION
    );
END;

IF OBJECT_ID(N'[dbo].[ReaderPaymentTransactions]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ReaderPaymentTransactions] (
        [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
        [TransactionCode] NVARCHAR(50) NOT NULL,
        [ReaderId] UNIQUEIDENTIFIER NOT NULL,
        [InvoiceId] UNIQUEIDENTIFIER NULL,
        [TransactionType] NVARCHAR(50) NOT NULL DEFAULT ('COLLECTION'),
        [Amount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [PaymentMethod] NVARCHAR(50) NOT NULL DEFAULT ('CASH'),
        [Status] NVARCHAR(50) NOT NULL DEFAULT ('SUCCESS'),
        [TransactionDate] DATETIME2 NOT NULL DEFAULT (GETUTCDATE()),
        [ReferenceCode] NVARCHAR(100) NULL,
        [DepositTransactionId] UNIQUEIDENTIFIER NULL,
        [ReceivedBy] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000'),
        [Note] NVARCHAR(1000) NULL,
        [IsReversed] BIT NOT NULL DEFAULT (0),
        [ReversedBy] UNIQUEIDENTIFIER NULL,
        [ReversedAt] DATETIME2 NULL,
        [ReversalReason] NVARCHAR(500) NULL,
        [OriginalTransactionId] UNIQUEIDENTIFIER NULL,
        [CreatedOnDate] DATETIME2 NOT NULL DEFAULT (GETUTCDATE()),
        [CreatedBy] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000')
    );
END;

IF OBJECT_ID(N'[dbo].[ReaderPaymentAdjustments]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ReaderPaymentAdjustments] (
        [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
        [InvoiceId] UNIQUEIDENTIFIER NOT NULL,
        [AdjustmentType] NVARCHAR(50) NOT NULL DEFAULT ('FIXED_AMOUNT'),
        [Percentage] DECIMAL(5,2) NULL,
        [AdjustmentAmount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [Reason] NVARCHAR(1000) NOT NULL,
        [Status] NVARCHAR(50) NOT NULL DEFAULT ('PendingApproval'),
        [ProposedBy] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000'),
        [ProposedAt] DATETIME2 NOT NULL DEFAULT (GETUTCDATE()),
        [ApprovedBy] UNIQUEIDENTIFIER NULL,
        [ApprovedAt] DATETIME2 NULL,
        [ApprovalNote] NVARCHAR(500) NULL
    );
END;

IF OBJECT_ID(N'[dbo].[ReaderDepositAccounts]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ReaderDepositAccounts] (
        [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
        [ReaderId] UNIQUEIDENTIFIER NOT NULL,
        [CurrencyCode] NVARCHAR(10) NOT NULL DEFAULT ('VND'),
        [Balance] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [HeldAmount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [AvailableAmount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [Status] NVARCHAR(50) NOT NULL DEFAULT ('ACTIVE'),
        [CreatedOnDate] DATETIME2 NOT NULL DEFAULT (GETUTCDATE()),
        [LastModifiedOnDate] DATETIME2 NULL,
        [RowVersion] ROWVERSION
    );
END;

IF OBJECT_ID(N'[dbo].[ReaderDepositTransactions]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ReaderDepositTransactions] (
        [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
        [DepositAccountId] UNIQUEIDENTIFIER NOT NULL,
        [ReaderId] UNIQUEIDENTIFIER NOT NULL,
        [TransactionType] NVARCHAR(50) NOT NULL DEFAULT ('TOP_UP'),
        [Amount] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [BalanceBefore] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [BalanceAfter] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [HeldBefore] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [HeldAfter] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [RelatedInvoiceId] UNIQUEIDENTIFIER NULL,
        [RelatedLoanTransactionId] UNIQUEIDENTIFIER NULL,
        [PaymentMethod] NVARCHAR(50) NULL,
        [ReferenceCode] NVARCHAR(100) NULL,
        [Note] NVARCHAR(1000) NULL,
        [CreatedOnDate] DATETIME2 NOT NULL DEFAULT (GETUTCDATE()),
        [CreatedBy] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000')
    );
END;

IF OBJECT_ID(N'[dbo].[ReaderPaymentLostBookDetails]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[ReaderPaymentLostBookDetails] (
        [Id] UNIQUEIDENTIFIER NOT NULL PRIMARY KEY,
        [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
        [InvoiceId] UNIQUEIDENTIFIER NOT NULL,
        [CopyId] UNIQUEIDENTIFIER NOT NULL,
        [CopyCodeSnapshot] NVARCHAR(100) NOT NULL,
        [BookTitleSnapshot] NVARCHAR(500) NOT NULL,
        [LoanTransactionId] UNIQUEIDENTIFIER NULL,
        [LoanDateSnapshot] DATETIME2 NULL,
        [DueDateSnapshot] DATETIME2 NULL,
        [LostReportDate] DATETIME2 NOT NULL DEFAULT (GETUTCDATE()),
        [LibraryId] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000'),
        [LibraryNameSnapshot] NVARCHAR(250) NOT NULL DEFAULT (''),
        [WarehouseId] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000'),
        [WarehouseNameSnapshot] NVARCHAR(250) NOT NULL DEFAULT (''),
        [BookOriginalPrice] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [CompensationMultiplier] DECIMAL(5,2) NOT NULL DEFAULT (1),
        [ProcessingFee] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [TotalCompensation] DECIMAL(18,2) NOT NULL DEFAULT (0),
        [Note] NVARCHAR(1000) NULL,
        [CreatedOnDate] DATETIME2 NOT NULL DEFAULT (GETUTCDATE()),
        [CreatedBy] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000')
    );
END;

-- Đồng bộ các cột còn thiếu nếu bảng đã được tạo từ phiên bản script cũ trước đó:
-- 1. ReaderPaymentTypes
IF COL_LENGTH(N'dbo.ReaderPaymentTypes', N'Description') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentTypes] ADD [Description] NVARCHAR(500) NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentTypes', N'CalculationType') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentTypes] ADD [CalculationType] NVARCHAR(50) NOT NULL DEFAULT ('Manual');
IF COL_LENGTH(N'dbo.ReaderPaymentTypes', N'MinAmount') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentTypes] ADD [MinAmount] DECIMAL(18,2) NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentTypes', N'MaxAmount') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentTypes] ADD [MaxAmount] DECIMAL(18,2) NULL;

-- 2. ReaderPaymentInvoices
IF COL_LENGTH(N'dbo.ReaderPaymentInvoices', N'RefundedAmount') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentInvoices] ADD [RefundedAmount] DECIMAL(18,2) NOT NULL DEFAULT (0);
IF COL_LENGTH(N'dbo.ReaderPaymentInvoices', N'CancelledAt') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentInvoices] ADD [CancelledAt] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentInvoices', N'CancelledBy') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentInvoices] ADD [CancelledBy] UNIQUEIDENTIFIER NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentInvoices', N'CancellationReason') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentInvoices] ADD [CancellationReason] NVARCHAR(500) NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentInvoices', N'RowVersion') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentInvoices] ADD [RowVersion] ROWVERSION;

-- 3. ReaderPaymentTransactions
IF COL_LENGTH(N'dbo.ReaderPaymentTransactions', N'DepositTransactionId') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentTransactions] ADD [DepositTransactionId] UNIQUEIDENTIFIER NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentTransactions', N'IsReversed') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentTransactions] ADD [IsReversed] BIT NOT NULL DEFAULT (0);
IF COL_LENGTH(N'dbo.ReaderPaymentTransactions', N'ReversedBy') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentTransactions] ADD [ReversedBy] UNIQUEIDENTIFIER NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentTransactions', N'ReversedAt') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentTransactions] ADD [ReversedAt] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentTransactions', N'ReversalReason') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentTransactions] ADD [ReversalReason] NVARCHAR(500) NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentTransactions', N'OriginalTransactionId') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentTransactions] ADD [OriginalTransactionId] UNIQUEIDENTIFIER NULL;

-- 4. ReaderPaymentAdjustments
IF COL_LENGTH(N'dbo.ReaderPaymentAdjustments', N'Percentage') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentAdjustments] ADD [Percentage] DECIMAL(5,2) NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentAdjustments', N'AdjustmentAmount') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentAdjustments] ADD [AdjustmentAmount] DECIMAL(18,2) NOT NULL DEFAULT (0);
IF COL_LENGTH(N'dbo.ReaderPaymentAdjustments', N'ProposedBy') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentAdjustments] ADD [ProposedBy] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000');
IF COL_LENGTH(N'dbo.ReaderPaymentAdjustments', N'ProposedAt') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentAdjustments] ADD [ProposedAt] DATETIME2 NOT NULL DEFAULT (GETUTCDATE());
IF COL_LENGTH(N'dbo.ReaderPaymentAdjustments', N'ApprovalNote') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentAdjustments] ADD [ApprovalNote] NVARCHAR(500) NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentAdjustments', N'Amount') IS NOT NULL
    ALTER TABLE [dbo].[ReaderPaymentAdjustments] ALTER COLUMN [Amount] DECIMAL(18,2) NULL;

-- 5. ReaderDepositAccounts
IF COL_LENGTH(N'dbo.ReaderDepositAccounts', N'RowVersion') IS NULL
    ALTER TABLE [dbo].[ReaderDepositAccounts] ADD [RowVersion] ROWVERSION;

-- 6. ReaderPaymentLostBookDetails
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'CopyId') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [CopyId] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000');
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'CopyCodeSnapshot') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [CopyCodeSnapshot] NVARCHAR(100) NOT NULL DEFAULT ('');
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'BookTitleSnapshot') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [BookTitleSnapshot] NVARCHAR(500) NOT NULL DEFAULT ('');
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'LoanDateSnapshot') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [LoanDateSnapshot] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'DueDateSnapshot') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [DueDateSnapshot] DATETIME2 NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'LostReportDate') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [LostReportDate] DATETIME2 NOT NULL DEFAULT (GETUTCDATE());
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'LibraryId') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [LibraryId] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000');
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'LibraryNameSnapshot') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [LibraryNameSnapshot] NVARCHAR(250) NOT NULL DEFAULT ('');
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'WarehouseId') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [WarehouseId] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000');
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'WarehouseNameSnapshot') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [WarehouseNameSnapshot] NVARCHAR(250) NOT NULL DEFAULT ('');
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'TotalCompensation') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [TotalCompensation] DECIMAL(18,2) NOT NULL DEFAULT (0);
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'Note') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [Note] NVARCHAR(1000) NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'CreatedOnDate') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [CreatedOnDate] DATETIME2 NOT NULL DEFAULT (GETUTCDATE());
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'CreatedBy') IS NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ADD [CreatedBy] UNIQUEIDENTIFIER NOT NULL DEFAULT ('00000000-0000-0000-0000-000000000000');
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'BookCopyId') IS NOT NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ALTER COLUMN [BookCopyId] UNIQUEIDENTIFIER NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'CopyCode') IS NOT NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ALTER COLUMN [CopyCode] NVARCHAR(100) NULL;
IF COL_LENGTH(N'dbo.ReaderPaymentLostBookDetails', N'BookTitle') IS NOT NULL
    ALTER TABLE [dbo].[ReaderPaymentLostBookDetails] ALTER COLUMN [BookTitle] NVARCHAR(500) NULL;
";
                // ExecuteSqlRawAsync sends the string as-is with no parameters, so the whole
                // script runs as one command on the context's connection.
                await _db.Database.ExecuteSqlRawAsync(sql);
                // Reached only when the batch raised no error; an exception skips this line and
                // lands in the catch, so the flag stays false.
                _schemaEnsured = true;
            }
            catch
            {
                // Bỏ qua lỗi migration nếu DB không hỗ trợ hoặc chạy thủ công
            }
            finally
            {
                // Runs on every path, including the early return after the second check and the
                // swallowed exception, so the semaphore count always goes back to 1.
                _schemaLock.Release();
            }
        }

        #endregion

        #region Payment Types

        /// <summary>
        /// Returns the application's payment types ordered by SortOrder. Inactive types are
        /// included only when includeInactive is true, and soft-deleted types never are.
        /// </summary>
        public async Task<IReadOnlyList<ReaderPaymentTypeModel>> GetPaymentTypesAsync(Guid applicationId, bool includeInactive = false)
        {
            // Called before any database access, including the schema step.
            ValidateApplication(applicationId);
            // Must finish before the query so that the ReaderPaymentTypes table exists on a fresh
            // database.
            await EnsureSchemaAsync();

            // The filter is translated to SQL, and when includeInactive is true the IsActive test
            // is short-circuited. Example: a type with IsActive false and IsDeleted false is
            // returned when includeInactive is true and left out when it is false.
            var items = await _db.ReaderPaymentTypes
                .Where(x => x.ApplicationId == applicationId && !x.IsDeleted && (includeInactive || x.IsActive))
                .OrderBy(x => x.SortOrder)
                .ToListAsync();

            // The count is taken after filtering, so it is zero both when the application has no
            // types and when every non-deleted type is inactive while includeInactive is false;
            // both cases go to seeding.
            if (items.Count == 0)
            {
                // The seeded list replaces the query result and is what gets mapped below; it is
                // not filtered by includeInactive or sorted again here.
                items = await SeedDefaultPaymentTypesAsync(applicationId);
            }

            // Mapping runs in memory on the loaded entities and copies each field across
            // unchanged. ApplicationId and the audit and soft-delete columns are not carried into
            // the model, and the order from the query or the seeder is kept.
            return items.Select(x => new ReaderPaymentTypeModel
            {
                Id = x.Id,
                Code = x.Code,
                Name = x.Name,
                Category = x.Category,
                CalculationType = x.CalculationType,
                RequiresBookCopy = x.RequiresBookCopy,
                RequiresLoanTransaction = x.RequiresLoanTransaction,
                AllowPartialPayment = x.AllowPartialPayment,
                AllowDiscount = x.AllowDiscount,
                AllowRefund = x.AllowRefund,
                DefaultAmount = x.DefaultAmount,
                MinAmount = x.MinAmount,
                MaxAmount = x.MaxAmount,
                SortOrder = x.SortOrder,
                IsActive = x.IsActive,
                Description = x.Description
            }).ToList();
        }
        #endregion
    }
}
