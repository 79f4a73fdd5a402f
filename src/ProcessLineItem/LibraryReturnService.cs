/*
 * Records library returns: it validates the requested item ids, locks the matching borrow orders
 * and their open loan lines in one database transaction, and adds one return form per order and
 * one return line per loan. After commit, ReturnAsync moves each returned item's stock record and
 * item metadata to the receiving warehouse with raw SQL through Dapper, then evicts each changed
 * order from the cache and runs the interceptors. Failures after commit are logged and never undo
 * the return. Two read methods page return history and the circulation history of a single
 * barcode. Loans are lines whose OrigLineItemId is Guid.Empty, and their follow-up lines point
 * back to them through OrigLineItemId.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using System.Runtime.CompilerServices;

namespace GALREVAN.SLibrary.Business.ProcessLineItem;

public class LibraryReturnService
{
    private readonly OrderServiceDbContext _db;
    private readonly ICacheService _cache;
    /// <summary>
    /// Both interceptor sets run only after the transaction has committed. Each set runs in
    /// ascending Order, and the before set runs before the after set.
    /// </summary>
    private readonly IEnumerable<IOrderGroupBeforeSaveInterceptor> _beforeInterceptors;
    private readonly IEnumerable<IOrderGroupAfterSavedInterceptor> _afterInterceptors;
    private readonly ILogger<LibraryReturnService> _logger;

    public LibraryReturnService(
        OrderServiceDbContext db,
        ICacheService cache,
        IEnumerable<IOrderGroupBeforeSaveInterceptor> beforeInterceptors,
        IEnumerable<IOrderGroupAfterSavedInterceptor> afterInterceptors,
        ILogger<LibraryReturnService> logger)
    {
        _db = db; _cache = cache; _beforeInterceptors = beforeInterceptors; _afterInterceptors = afterInterceptors; _logger = logger;
    }

    /// <summary>
    /// Returns the loan lines that were closed, not the new return lines. Any ArgumentException is
    /// thrown before commit, so the whole transaction is discarded and nothing is written.
    /// </summary>
    public async Task<IEnumerable<ILineItem>> ReturnAsync(CommandLineItemModel request, Guid appId, RequestUser actor)
    {
        // A null request fails here too, because a null Command never equals the case-sensitive
        // "return". One to 999 non-blank ids are allowed.
        if (request?.Command != "return" || request.ItemIds == null || request.ItemIds.Count == 0 || request.ItemIds.Count > 999 || request.ItemIds.Any(string.IsNullOrWhiteSpace))
            throw new ArgumentException("InvalidReturnRequest");
        // Duplicates are dropped without regard to case, and the first spelling is kept. For
        // example, ["A1","a1","B2"] becomes ["A1","B2"], so exactly two open loans must be found
        // later.
        var itemIds = request.ItemIds.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        List<BaseOrderEntity> changedOrders = new();
        List<BaseOrderLineItemEntity> returnedLoans = new();
        // recordedAt is a UTC timestamp. businessDate is the server's local calendar day.
        var recordedAt = DateTime.UtcNow;
        var businessDate = DateTime.Now.Date;
        await using (var transaction = await _db.Database.BeginTransactionAsync())
        {
            // 1. Find OrderIds that have loan items matching ItemIds
            var orderIds = await _db.BaseOrderLineItems
                .AsNoTracking()
                .Where(x => x.ApplicationId == appId && x.OrigLineItemId == Guid.Empty && itemIds.Contains(x.ItemId))
                .Select(x => x.OrderId)
                .Distinct()
                .ToListAsync();

            // Lock each borrow order and pre-fetch its loan lines (OrigLineItemId = Guid.Empty) for status and re-matching
            List<BaseOrderLineItemEntity> originalLines = new();
            // Orders are locked in ascending id order, so concurrent returns request the same rows
            // in the same sequence. UPDLOCK with HOLDLOCK keeps each locked row and the range it
            // matched until commit.
            foreach (var orderId in orderIds.OrderBy(x => x))
            {
                var order = await _db.BaseOrders.FromSqlInterpolated($@"
                    SELECT * FROM BaseOrders WITH (UPDLOCK, HOLDLOCK)
                    WHERE ApplicationId = {appId} AND Id = {orderId}").SingleOrDefaultAsync();
                // A missing or non-borrow order is skipped, and its lines are never loaded. Any
                // item that exists only on such an order then fails the count check below.
                if (order == null || order.Type != "borrow")
                    continue;
                changedOrders.Add(order);
                originalLines.AddRange(await _db.BaseOrderLineItems
                    .FromSqlInterpolated($@"
                    SELECT * FROM BaseOrderLineItems WITH (UPDLOCK, HOLDLOCK)
                    WHERE ApplicationId = {appId} AND OrderId = {orderId} AND OrigLineItemId = {Guid.Empty}")
                    .ToListAsync());
            }
            // Only loans that are still open (Borrowing or Overdue) can be returned. The item
            // match here ignores case, like the deduplication above.
            var selected = originalLines.Where(x => itemIds.Contains(x.ItemId, StringComparer.OrdinalIgnoreCase) && (x.OrderStatusObj == OrderStatusEnum.Borrowing || x.OrderStatusObj == OrderStatusEnum.Overdue)).ToList();
            // An optional LineItemIds list pins the exact loan lines. For example, if {L1,L2} is
            // sent but only L1 is still open, the count is 1 against 2 and the call throws. An
            // empty list always throws.
            if (request.LineItemIds != null)
            {
                var expectedIds = request.LineItemIds.ToHashSet();
                selected = selected.Where(x => expectedIds.Contains(x.LineItemId)).ToList();
                if (expectedIds.Count == 0 || selected.Count != expectedIds.Count)
                    throw new ArgumentException("LoanChangedPleaseReload");
            }
            // Every distinct item must match exactly one open loan. For itemIds ["A1","B2"], two
            // open A1 loans give three lines against two ids. Two lines that are both A1 give one
            // distinct item against two. Both cases throw.
            if (selected.Count != itemIds.Length || selected.Select(x => x.ItemId).Distinct(StringComparer.OrdinalIgnoreCase).Count() != itemIds.Length)
                throw new ArgumentException("LoanNotFoundOrAmbiguous");
            // Locked orders with no selected loan are dropped. They are neither modified nor
            // notified, but their locks are held until commit.
            changedOrders = changedOrders.Where(x => selected.Any(l => l.OrderId == x.Id)).ToList();
            foreach (var order in changedOrders)
            {
                var forms = await _db.BaseOrderForms.AsNoTracking().Where(x => x.ApplicationId == appId && x.OrderId == order.Id).ToListAsync();
                var borrowForm = forms.FirstOrDefault(x => x.Type == "borrow");
                var loans = selected.Where(x => x.OrderId == order.Id).ToList();
                // Every selected loan must sit on a borrow-type form of its own order. The first
                // borrow form found is passed on as the source for the receipt.
                if (borrowForm == null || loans.Any(l => !forms.Any(f => f.OrderFormId == l.OrderFormId && f.Type == "borrow")))
                    throw new ArgumentException("BorrowFormNotFound");
                // One return form is created per order, and one return line per returned loan
                // below.
                var returnForm = ReturnReceiptBuilder.CreateForm(borrowForm, forms, recordedAt, actor.UserId, request);
                _db.BaseOrderForms.Add(returnForm);
                foreach (var loan in loans)
                {
                    _db.BaseOrderLineItems.Add(ReturnReceiptBuilder.ReturnLine(loan, returnForm, businessDate, recordedAt, actor.UserId, request));
                    returnedLoans.Add(loan);
                }
                // Order status is derived from the loan lines read under lock, after the returned
                // ones were marked above. Any line still in Borrowing or Overdue makes the order
                // Partial; otherwise it becomes Fulfilled.
                order.StatusEnumObj = originalLines.Any(x => x.OrderId == order.Id && (x.OrderStatusObj == OrderStatusEnum.Borrowing || x.OrderStatusObj == OrderStatusEnum.Overdue))
                    ? OrderStatusEnum.Partial : OrderStatusEnum.Fulfilled;
                // SaveChanges writes the new forms, the new lines and these order changes inside
                // the transaction. Commit then releases the locks.
                order.LastModifiedOnDate = recordedAt; order.LastModifiedByUserId = actor.UserId;
            }
            await _db.SaveChangesAsync();
            await transaction.CommitAsync();
        }

        // Cập nhật StockQuant và MetadataEntities TRƯỚC khi Publish hay return (đảm bảo chạy luôn dù Publish lỗi)
        await SyncStockQuantOnReturnAsync(request, itemIds, appId, actor.UserId);

        // Cache eviction and each interceptor call are wrapped one by one, so a failure is logged
        // and the remaining steps for that order and later orders still run.
        foreach (var order in changedOrders)
        {
            await PublishAfterCommit(() => _cache.Remove(OrderCacheHelper.BuildCacheKey(appId, (OrderId)order.Id)), order.Id);
            foreach (var interceptor in _beforeInterceptors.OrderBy(x => x.Order)) await PublishAfterCommit(() => interceptor.Intercept(order, actor), order.Id);
            foreach (var interceptor in _afterInterceptors.OrderBy(x => x.Order)) await PublishAfterCommit(() => interceptor.Intercept(order, actor), order.Id);
        }
        return returnedLoans;
    }

    /// <summary>
    /// Runs outside the return transaction, item by item, so items processed before an error keep
    /// their changes. It does nothing without a parseable ReceivingWarehouseId.
    /// </summary>
    private async Task SyncStockQuantOnReturnAsync(CommandLineItemModel request, string[] itemIds, Guid appId, Guid actorId)
    {
        if (string.IsNullOrWhiteSpace(request?.ReceivingWarehouseId) || itemIds == null || itemIds.Length == 0)
        {
            return;
        }
        if (!Guid.TryParse(request.ReceivingWarehouseId.Trim(), out var whId))
        {
            return;
        }

        string whName = request.ReceivingWarehouseName?.Trim();
        Guid? recLibId = request.ReceivingLibraryId;
        var now = DateTime.UtcNow;

        try
        {
            // Uses the DbContext's own connection and opens it only when it is not already open.
            var conn = _db.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
            {
                await conn.OpenAsync();
            }

            if (string.IsNullOrWhiteSpace(whName))
            {
                // Uses CompleteName when present, otherwise Name. If no location row exists, the
                // warehouse id text is stored as the name.
                whName = await conn.QueryFirstOrDefaultAsync<string>(@"SELECT TOP 1 ISNULL(CompleteName, Name) FROM [dbo].[StockLocations] WITH (NOLOCK) WHERE Id = @WhId", new { WhId = whId });
                if (whName == null) whName = whId.ToString();
            }

            foreach (var itemId in itemIds)
            {
                if (string.IsNullOrWhiteSpace(itemId))
                {
                    continue;
                }

                var cleanItemId = itemId.Trim();

                // TRY_CAST yields NULL for text that is not a uniqueidentifier, so such item text
                // can match only on Code. Only undeleted rows of type 'variant' are found.
                const string findVfSql = @"
                    SELECT TOP 1 vf.Id, vf.Code, vf.Name, vf.ApplicationId
                    FROM [dbo].[VirtualFolders] vf WITH (NOLOCK)
                    WHERE (vf.Code = @ItemId OR (TRY_CAST(@ItemId AS UNIQUEIDENTIFIER) IS NOT NULL AND vf.Id = TRY_CAST(@ItemId AS UNIQUEIDENTIFIER)))
                      AND vf.Type = 'variant' AND vf.IsDeleted = 0";
                var vfRow = await conn.QueryFirstOrDefaultAsync(findVfSql, new { ItemId = cleanItemId });

                Guid? variantId = null;
                string actualCode = null;

                if (vfRow != null)
                {
                    variantId = (Guid)vfRow.Id;
                    actualCode = (string)vfRow.Code;
                }
                else if (Guid.TryParse(cleanItemId, out var guidId))
                {
                    variantId = guidId;
                }

                if (variantId.HasValue)
                {
                    // The ORDER BY ranks a 'DepartmentGroup' row ahead of a '852b' row. A
                    // StringValue that is not a Guid gives a NULL OwnerId but still supplies
                    // OwnerName.
                    const string getManagingLibSql = @"
                    SELECT TOP 1 
                        TRY_CAST(me.StringValue AS UNIQUEIDENTIFIER) AS OwnerId,
                        me.FieldValueTexts AS OwnerName
                    FROM [dbo].[MetadataEntities] me WITH (NOLOCK)
                    WHERE me.NodeId = @VariantId
                      AND me.MetaFieldName IN ('DepartmentGroup', '852b')
                      AND me.StringValue IS NOT NULL AND me.StringValue <> ''
                    ORDER BY CASE WHEN me.MetaFieldName = 'DepartmentGroup' THEN 1 ELSE 2 END";

                    var managingLibRow = await conn.QueryFirstOrDefaultAsync(getManagingLibSql, new { VariantId = variantId.Value });
                    // The row is dynamic. A null row or a NULL OwnerId leaves managingLibId null,
                    // and the SQL then keeps existing owner values.
                    Guid? managingLibId = managingLibRow != null && managingLibRow.OwnerId != null ? (Guid?)(Guid)managingLibRow.OwnerId : null;
                    string managingLibName = managingLibRow != null ? (string)managingLibRow.OwnerName : null;

                    // The UPDATE can touch several StockQuant rows, since it matches on id, lot,
                    // item text or code within the application. Owner fields are filled only where they are empty. A new
                    // row starts with quantity 1 and reserved 0.
                    const string updateStockSql = @"
                    IF EXISTS (SELECT 1 FROM [dbo].[StockQuant] WHERE ApplicationId = @ApplicationId AND (Id = @VariantId OR LotId = @VariantId OR Name = @ItemId OR (@ActualCode IS NOT NULL AND Name = @ActualCode)))
                    BEGIN
                        UPDATE [dbo].[StockQuant]
                        SET LocationId = @WhId,
                            LocationName = @WhName,
                            LastModifiedOnDate = @Now,
                            LastModifiedByUserId = @ActorId,
                            OwnerId = CASE WHEN OwnerId IS NULL AND @ManagingLibId IS NOT NULL THEN @ManagingLibId ELSE OwnerId END,
                            Owner = CASE WHEN (Owner IS NULL OR Owner = '') AND @ManagingLibName IS NOT NULL THEN @ManagingLibName ELSE Owner END
                        WHERE ApplicationId = @ApplicationId AND (Id = @VariantId OR LotId = @VariantId OR Name = @ItemId OR (@ActualCode IS NOT NULL AND Name = @ActualCode));
                    END
                    ELSE
                    BEGIN
                        INSERT INTO [dbo].[StockQuant] (
                            Id, LotId, ObjectId, Name, LotName, LocationId, LocationName, 
                            Quantity, ReservedQuantity, CompanyId, ApplicationId, 
                            OwnerId, Owner, CreatedOnDate, LastModifiedOnDate, 
                            CreatedByUserId, LastModifiedByUserId
                        )
                        VALUES (
                            @VariantId, @VariantId, CAST(@VariantId AS NVARCHAR(36)), ISNULL(@ActualCode, @ItemId), ISNULL(@ActualCode, @ItemId), @WhId, @WhName,
                            1, 0, @ApplicationId, @ApplicationId,
                            @ManagingLibId, @ManagingLibName, @Now, @Now,
                            @ActorId, @ActorId
                        );
                    END";

                    // When no StockQuant row matches, the new row uses the variant id as Id, LotId
                    // and ObjectId text. Its Name and LotName come from the folder code, or the
                    // item text when there is no code, and its CompanyId is the application id.
                    await conn.ExecuteAsync(updateStockSql, new
                    {
                        VariantId = variantId.Value,
                        ItemId = cleanItemId,
                        ActualCode = actualCode,
                        WhId = whId,
                        WhName = whName,
                        Now = now,
                        ActorId = actorId,
                        ApplicationId = appId,
                        ManagingLibId = managingLibId,
                        ManagingLibName = managingLibName
                    });

                    // Xác định Lưu giữ liên thư viện
                    string isInterLbr = (recLibId.HasValue && recLibId.Value != Guid.Empty && managingLibId.HasValue && recLibId.Value != managingLibId.Value) ? "1" : "0";
                    // isInterLbr is "1" only when a non-empty receiving library is given, the
                    // managing library is known, and the two differ. For example, receiving X and
                    // managing Y give "1", while a missing receiving library or an unknown
                    // managing library gives "0".
                    string interLibText = isInterLbr == "1" ? "Lưu giữ liên thư viện" : "Nội bộ";

                    // The script first deletes duplicate non-content rows for the four fields and
                    // keeps the lowest Id of each, so each UPDATE below changes at most one of
                    // those rows. Each field is inserted only when its UPDATE reports @@ROWCOUNT
                    // 0.
                    const string updateMetadataSql = @"
                    -- Dọn dẹp các bản ghi MetadataEntities bị trùng lặp của cùng 1 NodeId & MetaFieldName
                    ;WITH DupMeta AS (
                        SELECT Id, ROW_NUMBER() OVER (PARTITION BY NodeId, MetaFieldName ORDER BY Id) AS rn
                        FROM [dbo].[MetadataEntities]
                        WHERE NodeId = @VariantId AND (IsMetadataContent = 0 OR IsMetadataContent IS NULL)
                          AND MetaFieldName IN ('9520', '952b', 'KhoDangKiCaBietName', 'IsInterLibrary')
                    )
                    DELETE FROM DupMeta WHERE rn > 1;

                    -- Cập nhật 9520 (Sẵn sàng cho mượn)
                    UPDATE [dbo].[MetadataEntities] SET StringValue = 'true', FieldValueTexts = N'Sẵn sàng cho mượn' WHERE NodeId = @VariantId AND MetaFieldName = '9520';
                    IF @@ROWCOUNT = 0
                    BEGIN
                        INSERT INTO [dbo].[MetadataEntities] (Id, NodeId, MetaFieldName, StringValue, FieldValueTexts, ApplicationId, FieldType, IsCultureSpecific, IsMetadataContent, AllowNulls, AllowSearch, AllowToModify, AllowToView, IsMultipleLanguage, Sort)
                        VALUES (NEWID(), @VariantId, '9520', 'true', N'Sẵn sàng cho mượn', @ApplicationId, 1, 0, 0, 0, 0, 0, 0, 0, 0);
                    END

                    -- Cập nhật 952b (Kho thực tế nhận trả)
                    UPDATE [dbo].[MetadataEntities] SET StringValue = CAST(@WhId AS NVARCHAR(36)), FieldValueTexts = @WhName WHERE NodeId = @VariantId AND MetaFieldName = '952b';
                    IF @@ROWCOUNT = 0
                    BEGIN
                        INSERT INTO [dbo].[MetadataEntities] (Id, NodeId, MetaFieldName, StringValue, FieldValueTexts, ApplicationId, FieldType, IsCultureSpecific, IsMetadataContent, AllowNulls, AllowSearch, AllowToModify, AllowToView, IsMultipleLanguage, Sort)
                        VALUES (NEWID(), @VariantId, '952b', CAST(@WhId AS NVARCHAR(36)), @WhName, @ApplicationId, 1, 0, 0, 0, 0, 0, 0, 0, 0);
                    END

                    -- Cập nhật KhoDangKiCaBietName
                    UPDATE [dbo].[MetadataEntities] SET StringValue = @WhName, FieldValueTexts = @WhName WHERE NodeId = @VariantId AND MetaFieldName = 'KhoDangKiCaBietName';
                    IF @@ROWCOUNT = 0
                    BEGIN
                        INSERT INTO [dbo].[MetadataEntities] (Id, NodeId, MetaFieldName, StringValue, FieldValueTexts, ApplicationId, FieldType, IsCultureSpecific, IsMetadataContent, AllowNulls, AllowSearch, AllowToModify, AllowToView, IsMultipleLanguage, Sort)
                        VALUES (NEWID(), @VariantId, 'KhoDangKiCaBietName', @WhName, @WhName, @ApplicationId, 1, 0, 0, 0, 0, 0, 0, 0, 0);
                    END

                    -- Cập nhật IsInterLibrary
                    UPDATE [dbo].[MetadataEntities] SET StringValue = @IsInterLib, FieldValueTexts = @InterLibText WHERE NodeId = @VariantId AND MetaFieldName = 'IsInterLibrary';
                    IF @@ROWCOUNT = 0
                    BEGIN
                        INSERT INTO [dbo].[MetadataEntities] (Id, NodeId, MetaFieldName, StringValue, FieldValueTexts, ApplicationId, FieldType, IsCultureSpecific, IsMetadataContent, AllowNulls, AllowSearch, AllowToModify, AllowToView, IsMultipleLanguage, Sort)
                        VALUES (NEWID(), @VariantId, 'IsInterLibrary', @IsInterLib, @InterLibText, @ApplicationId, 1, 0, 0, 0, 0, 0, 0, 0, 0);
                    END";
                    await conn.ExecuteAsync(updateMetadataSql, new
                    {
                        VariantId = variantId.Value,
                        WhId = whId,
                        WhName = whName,
                        ApplicationId = appId,
                        IsInterLib = isInterLbr,
                        InterLibText = interLibText
                    });
                }
            }
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed, so the return already committed stands and
            // ReturnAsync goes on to the cache and interceptor steps.
            _logger.LogError(ex, "Lỗi khi cập nhật StockQuant và Metadata cho ĐKCB khi ghi trả tài liệu");
        }
    }

    /// <summary>
    /// Awaits one post-commit step and logs any exception with the order id instead of rethrowing
    /// it.
    /// </summary>
    private async Task PublishAfterCommit(Func<Task> publish, Guid orderId)
    {
        try
        {
            await publish();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Return committed for order {OrderId}; cache/index notification failed", orderId);
        }
    }

    /// <summary>
    /// Pages the lines that belong to return-type forms, newest first. Lines with no RecordedAt
    /// sort last through DateTime.MinValue, and LineItemId breaks ties so pages stay stable.
    /// </summary>
    public async Task<Pagination<ReturnHistoryItem>> GetHistoryAsync(Guid appId, string customerId, int page, int pageSize)
    {
        IQueryable<BaseOrderLineItemEntity> lines = _db.BaseOrderLineItems.AsNoTracking()
            .Where(x => x.ApplicationId == appId && x.OrigLineItemId != Guid.Empty);
        IQueryable<BaseOrderFormEntity> forms = _db.BaseOrderForms.AsNoTracking().Where(x => x.ApplicationId == appId && x.Type == "return");
        if (!string.IsNullOrWhiteSpace(customerId))
        {
            // ids stays an unexecuted query, so the customer filter becomes a subquery in the same
            // SQL statement. The customer is matched by comparing the text form of PartnersFormId.
            var ids = _db.BaseOrders.AsNoTracking().Where(x => x.ApplicationId == appId && x.PartnersFormId.ToString() == customerId).Select(x => x.Id);
            lines = lines.Where(x => ids.Contains(x.OrderId));
            forms = forms.Where(x => ids.Contains(x.OrderId));
        }
        var sql = lines.Join(forms, line => line.OrderFormId, form => form.OrderFormId, (line, form) => new ReturnHistoryItem
        {
            OrderFormId = form.OrderFormId, OrderId = line.OrderId, LineItemId = line.LineItemId, ItemId = line.ItemId, Quantity = line.Quantity,
            PartnerId = line.PartnerId, PartnersName = line.PartnersName, RecordedAt = line.RecordedAt, Status = line.Status, Notes = line.Notes,
            BorrowNumber = form.OrderNumber, ReceiptSequence = form.Name, MetadataContent = line.MetadataContent
        }).OrderByDescending(x => x.RecordedAt ?? DateTime.MinValue).ThenBy(x => x.LineItemId);
        var result = await Pagination<ReturnHistoryItem>.CreateAsync(sql, page, pageSize);
        // ReadDates runs in memory on each item of the fetched page only.
        foreach (var item in result.Content) item.ReadDates();
        return result;
    }

    /// <summary>
    /// Finds loan lines whose Metadata text contains "barcode" and the barcode in double quotes.
    /// For example, "123" matches "\"123\"" but not "\"1234\"". A null or blank barcode matches
    /// nothing and yields an empty page.
    /// </summary>
    public async Task<Pagination<VariantCirculationHistoryItem>> GetVariantCirculationHistoryAsync(Guid appId, string barcode, int page = 1, int pageSize = 20)
    {
        var cleanBarcode = barcode?.Trim();

        // Tìm các mã phiếu mượn (OrderId) có chi tiết mượn khớp với mã cá biệt/biên mục
        var loanLinesQuery = _db.BaseOrderLineItems.AsNoTracking()
            .Where(x => x.ApplicationId == appId && x.Metadata != null && !string.IsNullOrEmpty(cleanBarcode) && x.Metadata.Contains("barcode") && x.Metadata.Contains("\"" + cleanBarcode + "\""))
            .Join(_db.BaseOrders.AsNoTracking().Where(o => o.Type == "borrow"),
                line => line.OrderId,
                order => order.Id,
                (line, order) => new { Line = line, Order = order });

        // All matching loans, and later all their follow-up lines, are loaded before paging, so
        // the cost grows with the item's full history.
        var loanLines = await loanLinesQuery.ToListAsync();
        var loanLineIds = loanLines.Select(x => x.Line.LineItemId).ToList();
        if (loanLineIds.Count == 0)
        {
            return await Pagination<VariantCirculationHistoryItem>.CreateAsync(
                new List<VariantCirculationHistoryItem>().AsQueryable(), page, pageSize);
        }

        // Lấy tất cả các dòng xử lý (Return, Renew, Reissue, Lost, ...) của các dòng mượn này
        var processedLines = await _db.BaseOrderLineItems.AsNoTracking()
            .Where(x => x.ApplicationId == appId && loanLineIds.Contains(x.OrigLineItemId))
            .ToListAsync();

        var items = new List<VariantCirculationHistoryItem>();

        foreach (var loan in loanLines)
        {
            // The newest follow-up line by CreatedOnDate decides the current status. A loan with
            // no follow-up keeps its own status.
            var children = processedLines.Where(c => c.OrigLineItemId == loan.Line.LineItemId).OrderByDescending(c => c.CreatedOnDate).ToList();
            var lastChild = children.FirstOrDefault();

            var currentStatus = lastChild == null
                ? (int)loan.Line.OrderStatusObj
                : (int)lastChild.OrderStatusObj;

            items.Add(new VariantCirculationHistoryItem
            {
                LineItemId = loan.Line.LineItemId,
                OrderId = loan.Line.OrderId,
                ItemId = loan.Line.ItemId,
                Barcode = cleanBarcode,
                BorrowerId = loan.Order.PartnersFormId,
                BorrowerName = loan.Line.PartnersName ?? loan.Order.PartnersName ?? "",
                BorrowedOn = loan.Line.RecordedAt ?? loan.Order.OrderAtDateOnly?.ToDateTime(new TimeOnly(0, 0, 0)),
                DueOn = loan.Line.DueAtDateOnly,
                Status = currentStatus,
                IsCurrentlyBorrowing = currentStatus == (int)OrderStatusEnum.Borrowing || currentStatus == (int)OrderStatusEnum.Overdue
            });
        }

        // Sorting and paging run in memory: loans still Borrowing or Overdue come first, then
        // newest borrow date, then LineItemId descending.
        IQueryable<VariantCirculationHistoryItem> queryable = items.AsQueryable()
            .OrderByDescending(x => x.IsCurrentlyBorrowing)
            .ThenByDescending(x => x.BorrowedOn ?? DateTime.MinValue)
            .ThenByDescending(x => x.LineItemId);

        return await Pagination<VariantCirculationHistoryItem>.CreateAsync(queryable, page, pageSize);
    }
}
