/*
 * Manages the payment-type catalogue for one application and builds a suggested compensation for a
 * lost loaned copy. Create, update and soft delete go through the EF context _db, and each public
 * method starts with ValidateApplication and then EnsureSchemaAsync. Payment-type codes are
 * trimmed and upper-cased, and must be unique among non-deleted rows of the same application. The
 * loss lookup runs three independent Dapper queries on the context's own connection and
 * transaction. Any query that throws or finds nothing leaves its default values, so the response
 * is always filled.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities.ReaderFinance;
using GALREVAN.SLibrary.Business.ReaderFinance.Models;

namespace GALREVAN.SLibrary.Business.ReaderFinance
{
    public sealed partial class ReaderFinanceService : IReaderFinanceService
    {
        // =======================================================================
        // 7. Master Data: Loại Thanh Toán Tài Chính (reader_payment_type)
        // =======================================================================

        public async Task<ReaderPaymentTypeModel> CreatePaymentTypeAsync(Guid applicationId, ReaderPaymentTypeUpsertRequest request, Guid actorId)
        {
            // The application check and schema step run before the request is inspected, so a null
            // request with an invalid application fails on the application first.
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            if (request == null) throw new ArgumentNullException(nameof(request));

            // The code is stored upper-cased, so " fe01 " becomes "FE01", and the uniqueness check
            // below compares that normalized form; a null code or name becomes empty and is
            // rejected.
            var normalizedCode = (request.Code ?? string.Empty).Trim().ToUpperInvariant();
            var normalizedName = (request.Name ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(normalizedCode)) throw new ArgumentException("Mã loại thanh toán không được để trống.");
            if (string.IsNullOrEmpty(normalizedName)) throw new ArgumentException("Tên loại thanh toán không được để trống.");

            // Uniqueness is per application and ignores soft-deleted rows, so a code freed by
            // deletion can be reused.
            var exists = await _db.ReaderPaymentTypes.AnyAsync(x => x.ApplicationId == applicationId && !x.IsDeleted && x.Code == normalizedCode);
            if (exists) throw new InvalidOperationException($"Mã loại thanh toán '{normalizedCode}' đã tồn tại.");

            // A blank Category falls back to "FEE" and a blank CalculationType to "Manual"; the
            // other values are copied as given, with no range check between MinAmount, MaxAmount
            // and DefaultAmount.
            var entity = new ReaderPaymentType
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                Code = normalizedCode,
                Name = normalizedName,
                Category = string.IsNullOrWhiteSpace(request.Category) ? "FEE" : request.Category.Trim(),
                CalculationType = string.IsNullOrWhiteSpace(request.CalculationType) ? "Manual" : request.CalculationType.Trim(),
                RequiresBookCopy = request.RequiresBookCopy,
                RequiresLoanTransaction = request.RequiresLoanTransaction,
                AllowPartialPayment = request.AllowPartialPayment,
                AllowDiscount = request.AllowDiscount,
                AllowRefund = request.AllowRefund,
                DefaultAmount = request.DefaultAmount,
                MinAmount = request.MinAmount,
                MaxAmount = request.MaxAmount,
                SortOrder = request.SortOrder,
                IsActive = request.IsActive,
                Description = request.Description,
                CreatedOnDate = DateTime.UtcNow,
                CreatedBy = actorId,
                IsDeleted = false
            };

            // The entity is saved only after every validation has passed, so a rejected request
            // writes nothing.
            await _db.ReaderPaymentTypes.AddAsync(entity);
            await _db.SaveChangesAsync();

            // The model is built from the saved entity, so the caller sees the normalized code and
            // name and the applied defaults.
            return new ReaderPaymentTypeModel
            {
                Id = entity.Id,
                Code = entity.Code,
                Name = entity.Name,
                Category = entity.Category,
                CalculationType = entity.CalculationType,
                RequiresBookCopy = entity.RequiresBookCopy,
                RequiresLoanTransaction = entity.RequiresLoanTransaction,
                AllowPartialPayment = entity.AllowPartialPayment,
                AllowDiscount = entity.AllowDiscount,
                AllowRefund = entity.AllowRefund,
                DefaultAmount = entity.DefaultAmount,
                MinAmount = entity.MinAmount,
                MaxAmount = entity.MaxAmount,
                SortOrder = entity.SortOrder,
                IsActive = entity.IsActive,
                Description = entity.Description
            };
        }

        public async Task<ReaderPaymentTypeModel> UpdatePaymentTypeAsync(Guid applicationId, Guid id, ReaderPaymentTypeUpsertRequest request, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            if (request == null) throw new ArgumentNullException(nameof(request));

            // Only a non-deleted row of the same application can be updated; an id belonging to
            // another application is reported as not found.
            var entity = await _db.ReaderPaymentTypes.FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId && !x.IsDeleted);
            if (entity == null) throw new InvalidOperationException("Không tìm thấy loại thanh toán.");

            var normalizedCode = (request.Code ?? string.Empty).Trim().ToUpperInvariant();
            var normalizedName = (request.Name ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(normalizedCode)) throw new ArgumentException("Mã loại thanh toán không được để trống.");
            if (string.IsNullOrEmpty(normalizedName)) throw new ArgumentException("Tên loại thanh toán không được để trống.");

            // The row being edited is excluded, so saving it with its own unchanged code is not
            // treated as a duplicate.
            var dup = await _db.ReaderPaymentTypes.AnyAsync(x => x.ApplicationId == applicationId && !x.IsDeleted && x.Code == normalizedCode && x.Id != id);
            if (dup) throw new InvalidOperationException($"Mã loại thanh toán '{normalizedCode}' đã tồn tại.");

            entity.Code = normalizedCode;
            entity.Name = normalizedName;
            // The same defaults as on create apply, so clearing Category on update resets it to
            // "FEE" rather than keeping the old value.
            entity.Category = string.IsNullOrWhiteSpace(request.Category) ? "FEE" : request.Category.Trim();
            entity.CalculationType = string.IsNullOrWhiteSpace(request.CalculationType) ? "Manual" : request.CalculationType.Trim();
            entity.RequiresBookCopy = request.RequiresBookCopy;
            entity.RequiresLoanTransaction = request.RequiresLoanTransaction;
            entity.AllowPartialPayment = request.AllowPartialPayment;
            entity.AllowDiscount = request.AllowDiscount;
            entity.AllowRefund = request.AllowRefund;
            entity.DefaultAmount = request.DefaultAmount;
            entity.MinAmount = request.MinAmount;
            entity.MaxAmount = request.MaxAmount;
            entity.SortOrder = request.SortOrder;
            entity.IsActive = request.IsActive;
            entity.Description = request.Description;
            // Every field is overwritten from the request, so a caller must send the full record;
            // the created-by fields are left untouched.
            entity.LastModifiedOnDate = DateTime.UtcNow;
            entity.LastModifiedBy = actorId;

            await _db.SaveChangesAsync();

            return new ReaderPaymentTypeModel
            {
                Id = entity.Id,
                Code = entity.Code,
                Name = entity.Name,
                Category = entity.Category,
                CalculationType = entity.CalculationType,
                RequiresBookCopy = entity.RequiresBookCopy,
                RequiresLoanTransaction = entity.RequiresLoanTransaction,
                AllowPartialPayment = entity.AllowPartialPayment,
                AllowDiscount = entity.AllowDiscount,
                AllowRefund = entity.AllowRefund,
                DefaultAmount = entity.DefaultAmount,
                MinAmount = entity.MinAmount,
                MaxAmount = entity.MaxAmount,
                SortOrder = entity.SortOrder,
                IsActive = entity.IsActive,
                Description = entity.Description
            };
        }

        public async Task<bool> DeletePaymentTypeAsync(Guid applicationId, Guid id, Guid actorId)
        {
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            // Deleting an already deleted or foreign row throws rather than returning false, so
            // the method returns true or throws.
            var entity = await _db.ReaderPaymentTypes.FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId && !x.IsDeleted);
            if (entity == null) throw new InvalidOperationException("Không tìm thấy loại thanh toán.");

            // Kiểm tra ràng buộc (nếu loại thanh toán này đã được sử dụng ở trường khác - định hướng soft check)
            var used = await _db.ReaderPaymentInvoices.AnyAsync(x => x.ApplicationId == applicationId && x.PaymentTypeId == id && !x.IsDeleted);
            if (used) throw new InvalidOperationException($"Loại thanh toán này đã phát sinh hóa đơn nên không thể xóa. Vui lòng chuyển sang trạng thái Ngừng sử dụng.");

            // The row is soft deleted, and from then on the create and update duplicate checks and
            // the lookups in this class no longer see it.
            entity.IsDeleted = true;
            entity.LastModifiedOnDate = DateTime.UtcNow;
            entity.LastModifiedBy = actorId;
            await _db.SaveChangesAsync();
            return true;
        }

        // =======================================================================
        // 8. Lookups: Hỗ trợ hóa đơn đền bù (LoanLossLookupResponse)
        // =======================================================================

        public async Task<LoanLossLookupResponse> LookupLoanLossAsync(Guid applicationId, string copyCode, Guid readerId)
        {
            // Read-only lookup that combines copy, loan and stock data into one suggestion, with
            // no writes to the database.
            ValidateApplication(applicationId);
            await EnsureSchemaAsync();

            if (string.IsNullOrWhiteSpace(copyCode))
                throw new ArgumentException("Mã ĐKCB không được để trống.", nameof(copyCode));

            // Dapper needs an open connection; reusing the context's connection keeps these
            // queries on the same session as EF.
            var conn = _db.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
            {
                await conn.OpenAsync();
            }

            // When an EF transaction is active, its underlying transaction is passed to each
            // query; otherwise it is null and the queries run outside one.
            var dbTx = _db.Database.CurrentTransaction?.GetDbTransaction();

            // 1. Dò lookup thông tin Sách & Bản sao (VirtualFolders)
            Guid copyId = Guid.Empty;
            // This title stays when no matching copy row is found, for example "Sách mã ĐKCB
            // ABC123" for code " ABC123 ".
            string bookTitle = "Sách mã ĐKCB " + copyCode.Trim();
            // No query below changes this price, so every suggestion is based on 85000.
            decimal bookPrice = 85000m; // Fallback

            // Each of the three lookups has its own try block, so a failure in one does not stop
            // the others, and any exception leaves that step's defaults in place.
            try
            {
                var copyRecord = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT TOP 1 vf.Id, vf.Code, vf.Name, vf.ParentId
                      FROM dbo.VirtualFolders vf
                      WHERE vf.Code = @copyCode AND vf.Type = 'variant' AND vf.ApplicationId = @applicationId AND vf.IsDeleted = 0",
                    new { copyCode = copyCode.Trim(), applicationId }, dbTx);

                if (copyRecord != null)
                {
                    // The copy id is taken from the first non-deleted 'variant' folder whose code
                    // matches; a null name keeps the fallback title.
                    copyId = copyRecord.Id;
                    bookTitle = copyRecord.Name ?? bookTitle;
                }
            }
            catch { }

            // 2. Dò lookup thông tin Mượn sách gần nhất (BaseOrderLineItems)
            dynamic? loan = null;
            try
            {
                // This takes the newest matching line item for this reader and application by
                // CreatedOnDate, so an older loan of the same copy is ignored.
                loan = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT TOP 1 LineItemId, OrderId, ItemId, ItemName, CreatedOnDate
                      FROM dbo.BaseOrderLineItems
                      WHERE ItemId = @copyCode AND CustomerId = @readerId AND ApplicationId = @applicationId
                      ORDER BY CreatedOnDate DESC",
                    new { copyCode = copyCode.Trim(), readerId, applicationId }, dbTx);
            }
            catch { }

            // 3. Dò lookup thông tin Tồn kho / Thư viện (StockQuant & StockLocation)
            dynamic? stock = null;
            try
            {
                // This takes the first stock row whose LotName equals the code; the left join
                // keeps the row with a null name and library when the location is missing.
                stock = await conn.QueryFirstOrDefaultAsync<dynamic>(
                    @"SELECT TOP 1 sq.LocationId, sl.Name AS LocationName, sl.PartnerId AS LibraryId
                      FROM dbo.StockQuant sq
                      LEFT JOIN dbo.StockLocation sl ON sq.LocationId = sl.Id
                      WHERE sq.LotName = @copyCode AND sq.ApplicationId = @applicationId",
                    new { copyCode = copyCode.Trim(), applicationId }, dbTx);
            }
            catch { }

            // Empty Guids and the fixed warehouse name stand in when no stock row was read or its
            // columns are null.
            Guid warehouseId = stock?.LocationId ?? Guid.Empty;
            string warehouseName = stock?.LocationName ?? "Kho Mượn Đọc Tổng Hợp";
            Guid libraryId = stock?.LibraryId ?? Guid.Empty;
            // The library name is always this fixed text, whatever LibraryId was found.
            string libraryName = "Thư viện quản lý";

            // 4. Tính toán công thức gợi ý đền bù
            DateTime? loanDate = loan?.CreatedOnDate;
            // The due date is the loan date plus 14 days, so a loan created on the 1st gets a due
            // date on the 15th; it stays null when no loan was found.
            DateTime? dueDate = loanDate.HasValue ? loanDate.Value.AddDays(14) : (DateTime?)null;

            decimal suggestedMultiplier = 1.5m;
            decimal suggestedProcessingFee = 10000m;
            // With the fixed values this is 85000 × 1.5 + 10000 = 137500 for every lookup.
            decimal totalSuggestedCompensation = (bookPrice * suggestedMultiplier) + suggestedProcessingFee;

            // LoanTransactionId is the line item id of the newest loan, or null when none matched.
            return new LoanLossLookupResponse
            {
                CopyId = copyId,
                CopyCode = copyCode.Trim(),
                BookTitle = bookTitle,
                BookOriginalPrice = bookPrice,
                LoanTransactionId = loan?.LineItemId,
                LoanDate = loanDate,
                DueDate = dueDate,
                LibraryId = libraryId,
                LibraryName = libraryName,
                WarehouseId = warehouseId,
                WarehouseName = warehouseName,
                SuggestedMultiplier = suggestedMultiplier,
                SuggestedProcessingFee = suggestedProcessingFee,
                TotalSuggestedCompensation = totalSuggestedCompensation
            };
        }
    }
}
