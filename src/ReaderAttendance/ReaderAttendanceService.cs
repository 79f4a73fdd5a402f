/*
 * Records reader visits to library reading rooms as attendance log entries and, on lookup or
 * leaving, reports books the reader borrowed to read on site and has not returned. Check-in
 * refuses to open a second session while the repository still reports an active one for the card.
 * Check-out finds that active session, rejects a scan at a different warehouse, and appends a
 * separate checked-out entry with the visit length. The unreturned-book list resolves the reader
 * through the base database's partner table, then reads borrow orders and their line items from
 * the order database and filters them in memory by on-site metadata.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Business.ReaderAttendance.Models;

namespace GALREVAN.SLibrary.Business.ReaderAttendance;

public sealed class ReaderAttendanceService : IReaderAttendanceService
{
    /// <summary>
    /// The attendance repository holds the visit log; the two database contexts are read with no
    /// tracking, only to build the unreturned-book list.
    /// </summary>
    private readonly IReaderAttendanceRepository _repo;
    private readonly GALREVAN.OrderService.DB.OrderServiceDbContext _orderDb;
    private readonly GALREVAN.BaseService.DB.BaseServiceDbContext _baseDb;

    public ReaderAttendanceService(IReaderAttendanceRepository repo, GALREVAN.OrderService.DB.OrderServiceDbContext orderDb, GALREVAN.BaseService.DB.BaseServiceDbContext baseDb)
    {
        _repo = repo;
        _orderDb = orderDb;
        _baseDb = baseDb;
    }

    public async Task<ReaderAttendanceResponseModel?> GetCurrentActiveSessionAsync(Guid applicationId, string cardNumber)
    {
        // A blank card number returns null without touching the repository; the untrimmed number
        // is passed on below because the book lookup trims it itself.
        if (string.IsNullOrWhiteSpace(cardNumber)) return null;
        
        var session = await _repo.GetActiveSessionByCardAsync(applicationId, cardNumber.Trim());
        if (session == null) return null;

        var resp = MapToResponse(session);
        // Also fetch unreturned book warning so page auto-load shows it
        resp.UnreturnedOnSiteBooks = await GetUnreturnedOnSiteBooksAsync(applicationId, cardNumber, session.ReaderCardId);
        return resp;
    }

    public async Task<List<UnreturnedOnSiteBookModel>> GetUnreturnedOnSiteBooksAsync(Guid applicationId, string cardNumber, Guid? readerCardId = null)
    {
        // With neither a card number nor a non-empty reader id, there is nothing to match orders
        // against, so an empty list is returned before any query.
        if (string.IsNullOrWhiteSpace(cardNumber) && (!readerCardId.HasValue || readerCardId.Value == Guid.Empty))
        {
            return new List<UnreturnedOnSiteBookModel>();
        }

        // 1. Chuẩn hóa thông tin
        string cleanCardNumber = cardNumber?.Trim() ?? string.Empty;

        // 1.5. Tra cứu mã cụ thể (Code) từ bảng ResPartner nếu người dùng quét Barcode
        if (readerCardId == null || readerCardId == Guid.Empty)
        {
            // If the partner query throws, the exception is swallowed and readerCardId stays
            // unset, so the search continues by card-number text only.
            if (!string.IsNullOrEmpty(cleanCardNumber))
            {
                try
                {
                    var partner = await _baseDb.Set<GALREVAN.BaseService.Entities.ResPartnerEntity>()
                        .AsNoTracking()
                        .FirstOrDefaultAsync(p => p.ApplicationId == applicationId && p.Code == cleanCardNumber);
                    
                    if (partner != null)
                    {
                        readerCardId = partner.Id;
                    }
                }
                catch
                {
                }
            }
        }

        // 2. Tra cứu tất cả đơn Borrow hợp lệ cho bạn đọc
        var orderQuery = _orderDb.BaseOrders.AsNoTracking()
            .Where(o => o.ApplicationId == applicationId && o.Type == "borrow");

        // The reader id is compared as text in its default Guid string form, so it only matches
        // CustomerId values stored in that same form.
        var customerIdStr = readerCardId.HasValue && readerCardId.Value != Guid.Empty ? readerCardId.Value.ToString() : null;

        if (!string.IsNullOrEmpty(customerIdStr) && !string.IsNullOrEmpty(cleanCardNumber))
        {
            // With both keys, an order qualifies if either its customer id matches or its metadata
            // text contains the card number anywhere.
            orderQuery = orderQuery.Where(o => o.CustomerId == customerIdStr || (o.MetadataContent != null && o.MetadataContent.Contains(cleanCardNumber)));
        }
        else if (!string.IsNullOrEmpty(customerIdStr))
        {
            orderQuery = orderQuery.Where(o => o.CustomerId == customerIdStr);
        }
        else
        {
            orderQuery = orderQuery.Where(o => o.MetadataContent != null && o.MetadataContent.Contains(cleanCardNumber));
        }

        var readerOrdersFull = await orderQuery.Select(o => new { o.Id, o.OrderNumber, o.CreatedOnDate, o.CustomTermEndDate, o.MetadataContent }).ToListAsync();
        var readerOrderIds = readerOrdersFull.Select(o => o.Id).ToList();
        
        // When no orders match and there is no reader id, no line-item filter remains, so an empty
        // list is returned; past this point customerIdStr is non-null whenever readerOrderIds is
        // empty.
        if (readerOrderIds.Count == 0 && string.IsNullOrEmpty(customerIdStr))
        {
            return new List<UnreturnedOnSiteBookModel>();
        }

        // Orders are keyed by Id so each line item can find its parent order's number, creation
        // date, end date and metadata.
        var orderDict = readerOrdersFull.ToDictionary(o => o.Id, o => o);

        // 3. Lấy các dòng sách đang hoạt động, loại TRỪ phiếu trả sách (Return)
        var activeStatusInts = new[] { 3, 5, 1 };

        // Only lines with status 3, 5 or 1 and an empty OrigLineItemId are kept.
        var lineItemsQuery = _orderDb.BaseOrderLineItems.AsNoTracking()
            .Where(l => l.ApplicationId == applicationId && activeStatusInts.Contains(l.Status) && l.OrigLineItemId == Guid.Empty);

        if (readerOrderIds.Count > 0 && !string.IsNullOrEmpty(customerIdStr))
        {
            lineItemsQuery = lineItemsQuery.Where(l => readerOrderIds.Contains(l.OrderId) || l.CustomerId == customerIdStr);
        }
        else if (readerOrderIds.Count > 0)
        {
            lineItemsQuery = lineItemsQuery.Where(l => readerOrderIds.Contains(l.OrderId));
        }
        else
        {
            // Reached only with no matching orders, so customerIdStr is guaranteed non-null here
            // by the early return above.
            lineItemsQuery = lineItemsQuery.Where(l => l.CustomerId == customerIdStr);
        }

        var lineItems = await lineItemsQuery.ToListAsync();

        // 4. Lọc phiếu đọc tại chỗ trong bộ nhớ và lấy hạn trả sách
        var result = new List<UnreturnedOnSiteBookModel>();
        foreach (var l in lineItems)
        {
            bool isOnSite = false;
            string? orderNumber = null;
            DateTime? borrowDate = null;
            DateTime? dueDate = null;
            string? warehouseName = null;

            // Line items found only through CustomerId may belong to orders not in orderDict; they
            // then get no order dates and can qualify only through their own metadata.
            if (orderDict.TryGetValue(l.OrderId, out var parentMeta))
            {
                orderNumber = parentMeta.OrderNumber;
                borrowDate = parentMeta.CreatedOnDate;
                dueDate = parentMeta.CustomTermEndDate;

                if (IsOnSiteMeta(parentMeta.MetadataContent))
                {
                    isOnSite = true;
                }
            }

            // Fallback kiểm tra metadata của line item
            if (!isOnSite && IsOnSiteMeta(l.MetadataContent))
            {
                isOnSite = true;
            }

            if (isOnSite)
            {
                // Cắt từ Metadata nếu OrderNumber bị thiếu
                if (!string.IsNullOrWhiteSpace(l.MetadataContent))
                {
                    // A parseable customTermEndDate on the line replaces the order's end date;
                    // DateTime.TryParse reads it with the current culture, and an unparseable
                    // value keeps the order's date.
                    var customDueDateStr = ExtractMetaValue(l.MetadataContent, "customTermEndDate");
                    if (!string.IsNullOrWhiteSpace(customDueDateStr) && DateTime.TryParse(customDueDateStr, out var dt))
                    {
                        dueDate = dt;
                    }
                    // LendingWarehouseName is preferred; KhoTaiLieu is read only when the first
                    // field yields null.
                    warehouseName = ExtractMetaValue(l.MetadataContent, "LendingWarehouseName") 
                                    ?? ExtractMetaValue(l.MetadataContent, "KhoTaiLieu");
                    if (string.IsNullOrWhiteSpace(orderNumber))
                    {
                        // MaPhieu from the line metadata is used only when the parent order
                        // supplied no usable order number.
                        orderNumber = ExtractMetaValue(l.MetadataContent, "MaPhieu");
                    }
                }

                // The book title falls back to the item id, which is also reported as the barcode,
                // when the line has no name.
                result.Add(new UnreturnedOnSiteBookModel
                {
                    LineItemId = l.LineItemId,
                    OrderId = l.OrderId,
                    OrderNumber = orderNumber,
                    Barcode = l.ItemId,
                    BookTitle = !string.IsNullOrWhiteSpace(l.ItemName) ? l.ItemName : l.ItemId,
                    BorrowDate = borrowDate,
                    DueDate = dueDate,
                    WarehouseName = warehouseName
                });
            }
        }

        return result;
    }

    private static string? ExtractMetaValue(string metadataContent, string fieldName)
    {
        if (string.IsNullOrWhiteSpace(metadataContent) || string.IsNullOrWhiteSpace(fieldName)) return null;
        try
        {
            // The pattern finds a fieldName entry with the requested name and takes the
            // fieldValues string after it within the same brace-free span; for example
            // {"fieldName":"MaPhieu","fieldValues":"P001"} yields P001, while an empty value does
            // not match because the group needs at least one character.
            var pattern = "\"fieldName\"\\s*:\\s*\"" + fieldName + "\"[^}]*?\"fieldValues\"\\s*:\\s*\"([^\"]+)\"";
            var match = System.Text.RegularExpressions.Regex.Match(metadataContent, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value;
        }
        catch { }
        return null;
    }

    private static bool IsOnSiteMeta(string? metadataContent)
    {
        if (string.IsNullOrWhiteSpace(metadataContent)) return false;

        // The key test only looks for either name anywhere in the text; the truth test below also
        // scans the whole text, so a "true", "1" or :true belonging to another field also
        // satisfies it.
        bool hasKey = metadataContent.Contains("IsReadOnSite", StringComparison.OrdinalIgnoreCase) ||
                      metadataContent.Contains("DocTaiCho", StringComparison.OrdinalIgnoreCase);
        if (!hasKey) return false;

        return metadataContent.Contains("\"true\"", StringComparison.OrdinalIgnoreCase) ||
               metadataContent.Contains("\"1\"") ||
               metadataContent.Contains(":true", StringComparison.OrdinalIgnoreCase);
    }

    public async Task<ReaderAttendanceResponseModel> CheckInAsync(Guid applicationId, Guid? userId, string userName, ReaderCheckInRequestModel model)
    {
        if (string.IsNullOrWhiteSpace(model.CardNumber))
        {
            throw new ArgumentException("Số thẻ bạn đọc là bắt buộc.");
        }

        if (string.IsNullOrWhiteSpace(model.WarehouseId))
        {
            throw new ArgumentException("Kho tài liệu / Phòng đọc là bắt buộc.");
        }

        // Kiểm tra nếu bạn đọc đã check-in mà chưa check-out vào ngày hiện tại
        var existingActive = await _repo.GetActiveSessionByCardAsync(applicationId, model.CardNumber.Trim());
        if (existingActive != null)
        {
            throw new InvalidOperationException($"Bạn đọc số thẻ {model.CardNumber} hiện đang ở trong {existingActive.WarehouseName} (vào lúc {existingActive.CheckInTime:HH:mm}). Vui lòng xác nhận Check-out trước khi Check-in lại.");
        }

        // One local timestamp serves as both check-in time and creation time, so the two fields
        // are equal on a new session.
        var now = DateTime.Now;

        var session = new ReaderAttendanceLog
        {
            Id = Guid.NewGuid(),
            ApplicationId = applicationId,
            ReaderCardId = model.ReaderCardId,
            CardNumber = model.CardNumber.Trim(),
            ReaderName = !string.IsNullOrWhiteSpace(model.ReaderName) ? model.ReaderName.Trim() : model.CardNumber.Trim(),
            ReaderType = model.ReaderType,
            Department = model.Department,
            ImageUrl = model.ImageUrl,
            WarehouseId = model.WarehouseId.Trim(),
            WarehouseName = !string.IsNullOrWhiteSpace(model.WarehouseName) ? model.WarehouseName.Trim() : model.WarehouseId.Trim(),
            CheckInTime = now,
            CheckInByUserId = userId,
            CheckInByUserName = userName,
            Status = ReaderAttendanceStatus.CheckedIn,
            Note = model.Note,
            CreatedOnDate = now
        };

        await _repo.AddAsync(session);
        // Saving immediately makes the session visible to the next active-session lookup for this
        // card.
        await _repo.SaveChangesAsync();

        return MapToResponse(session);
    }

    public async Task<ReaderAttendanceResponseModel> CheckOutAsync(Guid applicationId, Guid? userId, string userName, ReaderCheckOutRequestModel model)
    {
        ReaderAttendanceLog? activeSession = null;

        if (!string.IsNullOrWhiteSpace(model.CardNumber))
        {
            activeSession = await _repo.GetActiveSessionByCardAsync(applicationId, model.CardNumber.Trim());
        }

        if (activeSession == null)
        {
            // A session id is used only to recover the card number: the record must be from today,
            // and the active session is then looked up again by that card, so an older or unknown
            // id ends in the not-found error.
            if (model.SessionId.HasValue)
            {
                var recordById = await _repo.GetByIdAsync(applicationId, model.SessionId.Value);
                if (recordById != null)
                {
                    if (recordById.CheckInTime.Date == DateTime.Today)
                    {
                        activeSession = await _repo.GetActiveSessionByCardAsync(applicationId, recordById.CardNumber);
                    }
                }
            }
        }

        if (activeSession == null)
        {
            throw new InvalidOperationException($"Không tìm thấy phiên Tới thư viện nào đang mở trong ngày hôm nay của bạn đọc để xác nhận Rời thư viện.");
        }

        // The warehouse check runs only when both sides carry an id; the comparison trims both and
        // ignores case, and an empty scan warehouse skips it.
        if (!string.IsNullOrWhiteSpace(model.WarehouseId) && !string.IsNullOrWhiteSpace(activeSession.WarehouseId) &&
            !string.Equals(model.WarehouseId.Trim(), activeSession.WarehouseId.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            var checkedInWarehouse = !string.IsNullOrWhiteSpace(activeSession.WarehouseName) ? activeSession.WarehouseName : activeSession.WarehouseId;
            var scanWarehouse = !string.IsNullOrWhiteSpace(model.WarehouseName) ? model.WarehouseName : model.WarehouseId;
            throw new InvalidOperationException($"Quét sai kho! Bạn đọc đã điểm danh vào tại '{checkedInWarehouse}', không thể xác nhận rời tại '{scanWarehouse}'. Vui lòng thiết lập đúng kho để quét rời.");
        }

        var now = DateTime.Now;
        // Minutes are rounded with Math.Round's default to-even rule and floored at 1; for example
        // 09:00:00 to 09:00:20 gives 0.33, rounded to 0, reported as 1, and 10:00:00 to 11:29:40
        // gives 89.67, reported as 90.
        var duration = (int)Math.Max(1, Math.Round((now - activeSession.CheckInTime).TotalMinutes));

        // Check-out adds a new log entry rather than editing the session; reader details are
        // copied from the session, and warehouse and note come from the request when supplied.
        var checkOutRecord = new ReaderAttendanceLog
        {
            Id = Guid.NewGuid(),
            ApplicationId = applicationId,
            ReaderCardId = activeSession.ReaderCardId,
            CardNumber = activeSession.CardNumber,
            ReaderName = activeSession.ReaderName,
            ReaderType = activeSession.ReaderType,
            Department = activeSession.Department,
            ImageUrl = activeSession.ImageUrl,
            WarehouseId = !string.IsNullOrWhiteSpace(model.WarehouseId) ? model.WarehouseId.Trim() : activeSession.WarehouseId,
            WarehouseName = !string.IsNullOrWhiteSpace(model.WarehouseName) ? model.WarehouseName.Trim() : activeSession.WarehouseName,
            CheckInTime = now,
            CheckOutTime = now,
            CheckOutByUserId = userId,
            CheckOutByUserName = userName,
            DurationMinutes = duration,
            Status = ReaderAttendanceStatus.CheckedOut,
            Note = !string.IsNullOrWhiteSpace(model.Note) ? model.Note : activeSession.Note,
            CreatedOnDate = now
        };

        await _repo.AddAsync(checkOutRecord);
        await _repo.SaveChangesAsync();

        var resp = MapToResponse(checkOutRecord);
        // The book list is looked up with the session's stored card number and reader id, not the
        // request's, so it works even when the session was found by id.
        resp.UnreturnedOnSiteBooks = await GetUnreturnedOnSiteBooksAsync(applicationId, activeSession.CardNumber, activeSession.ReaderCardId);
        return resp;
    }

    public async Task<(IEnumerable<ReaderAttendanceResponseModel> Data, int Total)> ListAsync(Guid applicationId, ReaderAttendanceQueryModel query)
    {
        var (items, total) = await _repo.ListAsync(applicationId, query);
        // The Select is deferred, so mapping happens when the caller enumerates Data; Total comes
        // straight from the repository and is not recounted.
        return (items.Select(MapToResponse), total);
    }

    /// <summary>
    /// The status enum is exposed as its integer value, and UnreturnedOnSiteBooks is left unset
    /// here so callers attach it where needed.
    /// </summary>
    private static ReaderAttendanceResponseModel MapToResponse(ReaderAttendanceLog x) => new()
    {
        Id = x.Id,
        ReaderCardId = x.ReaderCardId,
        CardNumber = x.CardNumber,
        ReaderName = x.ReaderName,
        ReaderType = x.ReaderType,
        Department = x.Department,
        ImageUrl = x.ImageUrl,
        WarehouseId = x.WarehouseId,
        WarehouseName = x.WarehouseName,
        CheckInTime = x.CheckInTime,
        CheckInByUserName = x.CheckInByUserName,
        CheckOutTime = x.CheckOutTime,
        CheckOutByUserName = x.CheckOutByUserName,
        DurationMinutes = x.DurationMinutes,
        Status = (int)x.Status,
        Note = x.Note
    };
}
