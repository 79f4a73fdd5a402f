/*
 * Lists one application's inter-library transfer orders as a page of order models with per-item
 * details. It uses the EF Core context's connection with Dapper to load the transfer picking
 * headers, then their move lines in batches. Each order is then built in memory: metadata JSON
 * supplies the library and warehouse fields, and two fallback queries fill an order that has no
 * lines. An order whose lines are all done is marked completed in the database. Library, direction
 * and status filters run on each built order, and paging is applied last, so the total counts
 * every match.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SLibrary.DB;
using GALREVAN.Framework.Logging.Business;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer
{
    public partial class InterLibraryTransferService : IInterLibraryTransferService
    {
        public async Task<Pagination<InterLibraryTransferOrderModel>> GetTransferOrdersAsync(Guid applicationId, TransferOrderQueryModel query, RequestUser actor)
        {
            // Non-positive paging input falls back to page 1 and size 20. For example, page 3 with
            // size 20 gives offset (3 - 1) * 20 = 40.
            int currentPage = query.CurrentPage <= 0 ? 1 : query.CurrentPage;
            int pageSize = query.PageSize <= 0 ? 20 : query.PageSize;
            int offset = (currentPage - 1) * pageSize;

            // Mở kết nối Dapper ADO.NET
            var conn = _db.Database.GetDbConnection();
            // The connection belongs to the context. It is opened only when it is not already
            // open, and this method never closes it.
            if (conn.State != System.Data.ConnectionState.Open)
                await conn.OpenAsync();

            // Normalize status
            string normStatus = (query.Status?.ToLower() ?? "all").Replace("_", "");

            // 1. Truy vấn nhanh mức Chứng từ (StockPickings) thuần túy SQL Raw
            string searchPattern = !string.IsNullOrWhiteSpace(query.Keyword) ? $"%{query.Keyword.Trim()}%" : null;

            // A row counts as a transfer when its origin or voucher type says so, and return rows
            // are excluded. ISNULL makes a null column compare as empty, so the <> test passes
            // instead of evaluating to unknown and dropping the row.
            string pickingSql = @"
                SELECT sp.Id, sp.Name, sp.Origin, sp.VoucherType, sp.Description, sp.State,
                       sp.LocationSrcId, sp.LocationSrcName, sp.LocationDestId, sp.LocationDestName,
                       sp.AccountingObjectId, sp.AccoungtingObjectName, sp.TotalPicking,
                       sp.MetadataContent, sp.CreatedOnDate, sp.LastModifiedOnDate
                FROM [dbo].[StockPickings] sp WITH (NOLOCK)
                WHERE sp.ApplicationId = @ApplicationId
                  AND (sp.Origin = 'INTER_LIBRARY_TRANSFER' OR sp.VoucherType = 'STOCK_TRANSFER')
                  AND ISNULL(sp.Origin, '') <> 'INTER_LIBRARY_TRANSFER_RETURN'
                  AND ISNULL(sp.VoucherType, '') <> 'STOCK_TRANSFER_RETURN'
            ";
            // The keyword clause is added only when a keyword exists. The pattern wraps the
            // trimmed keyword in %, so "abc" becomes "%abc%" and matches anywhere in name,
            // description or the accounting object name. The keyword is passed as a parameter, not
            // concatenated into the SQL.
            if (!string.IsNullOrWhiteSpace(searchPattern))
            {
                pickingSql += " AND (sp.Name LIKE @KeywordPattern OR sp.Description LIKE @KeywordPattern OR sp.AccoungtingObjectName LIKE @KeywordPattern)";
            }

            // This ordering only sets the loop order, because the built list is sorted again
            // before paging.
            pickingSql += " ORDER BY sp.CreatedOnDate DESC";

            // Rows come back as dynamic objects whose members are read later by the selected
            // column names, so renaming a column here breaks those casts.
            IEnumerable<dynamic> pickingResults = await conn.QueryAsync(pickingSql, new
            {
                ApplicationId = applicationId,
                KeywordPattern = searchPattern
            });

            // The rows are materialized once because they are enumerated both for the Id list and
            // for the main loop.
            var rawPickings = pickingResults.ToList();
            // Picking Ids are sent in IN lists of at most 1000, which Dapper expands into one
            // parameter per Id, so each query stays within the server's parameter limit.
            var pickingIds = rawPickings.Select(p => (Guid)p.Id).ToList();

            // 2. Truy vấn danh sách dòng chi tiết theo từng nhóm Id
            var pickingLines = new List<dynamic>();
            // With no pickings the loop never runs. For 2500 Ids it sends three queries, with
            // 1000, 1000 and 500 Ids.
            for (int i = 0; i < pickingIds.Count; i += 1000)
            {
                // A line belongs to its own PickingId or, failing that, to its move's. NULLIF
                // turns empty strings into nulls, so ItemName falls through object name, move name
                // and lot name to the fixed default text.
                var lineResults = await conn.QueryAsync(@"
                    SELECT sml.Id AS LineItemId, 
                           COALESCE(sml.PickingId, sm.PickingId) AS PickingId, 
                           sml.LotId, sml.LotName,
                           COALESCE(NULLIF(sml.ObjectName, ''), NULLIF(sm.Name, ''), sml.LotName, N'Tài liệu') AS ItemName, 
                           COALESCE(sml.LocationSrcName, sm.LocationSrcName, sp.LocationSrcName) AS LocationSrcName, 
                           COALESCE(sml.LocationDestName, sm.LocationDestName, sp.LocationDestName) AS LocationDestName,
                           sml.State, sml.IsDone
                    FROM [dbo].[StockMoveLines] sml WITH (NOLOCK)
                    LEFT JOIN [dbo].[StockMoves] sm WITH (NOLOCK) ON sml.MoveId = sm.Id
                    LEFT JOIN [dbo].[StockPickings] sp WITH (NOLOCK) ON COALESCE(sml.PickingId, sm.PickingId) = sp.Id
                    WHERE (sml.PickingId IN @PickingIds OR sm.PickingId IN @PickingIds)",
                    new { PickingIds = pickingIds.Skip(i).Take(1000).ToList() });
                pickingLines.AddRange(lineResults);
            }

            var result = new List<InterLibraryTransferOrderModel>();

            // Duyệt in-memory từng phiếu
            foreach (var sp in rawPickings)
            {
                Guid pId = (Guid)sp.Id;
                // Lines are matched to each picking by a linear scan of every loaded line.
                var moveLines = pickingLines.Where(l => (Guid)l.PickingId == pId).ToList();

                // Metadata becomes a field-name-to-value map. A later duplicate name overwrites an
                // earlier one. Malformed JSON is swallowed, which leaves the map empty, so every
                // lookup below yields null.
                Dictionary<string, string> additionProps = new Dictionary<string, string>();
                string metadataContent = sp.MetadataContent;
                if (!string.IsNullOrWhiteSpace(metadataContent))
                {
                    try
                    {
                        var rawMetadataValues = JsonConvert.DeserializeObject<List<MetadataValue>>(metadataContent);
                        if (rawMetadataValues != null && rawMetadataValues.Any())
                        {
                            foreach (var mv in rawMetadataValues)
                            {
                                if (!string.IsNullOrEmpty(mv.FieldName))
                                {
                                    // The value prefers FieldValues, then FieldValueTexts, then
                                    // the empty string.
                                    additionProps[mv.FieldName] = mv.FieldValues ?? mv.FieldValueTexts ?? string.Empty;
                                }
                            }
                        }
                    }
                    catch { }
                }

                // A missing key leaves its out variable null, and the fallbacks further down
                // handle that.
                additionProps.TryGetValue("SourceLibraryId", out var sLibIdStr);
                additionProps.TryGetValue("SourceLibraryName", out var sourceLibName);
                additionProps.TryGetValue("SourceWarehouseId", out var sourceWhId);
                additionProps.TryGetValue("SourceWarehouseName", out var sourceWhName);
                additionProps.TryGetValue("TargetLibraryId", out var tLibIdStr);
                additionProps.TryGetValue("TargetLibraryName", out var targetLibName);
                additionProps.TryGetValue("TargetWarehouseId", out var targetWhId);
                additionProps.TryGetValue("TargetWarehouseName", out var targetWhName);
                additionProps.TryGetValue("Note", out var note);

                // An unparseable or missing source id becomes Guid.Empty. The target id instead
                // falls back to the picking's AccountingObjectId before Guid.Empty.
                Guid sLibId = Guid.TryParse(sLibIdStr, out var guidSLib) ? guidSLib : Guid.Empty;
                Guid tLibId = Guid.TryParse(tLibIdStr, out var guidTLib) ? guidTLib : (sp.AccountingObjectId != null ? (Guid)sp.AccountingObjectId : Guid.Empty);

                // Filter theo LibraryId / Direction
                if (query.LibraryId.HasValue)
                {
                    Guid lid = query.LibraryId.Value;
                    // Direction is checked only when LibraryId is given. Any value other than
                    // "outbound" or "inbound", including null, keeps the order.
                    if (query.Direction == "outbound" && sLibId != lid) continue;
                    if (query.Direction == "inbound" && tLibId != lid) continue;
                }

                string stateStr = ((string)sp.State) ?? string.Empty;
                // "completed" and "done" both count as finished, ignoring case.
                bool isCompleted = stateStr.Equals("completed", StringComparison.OrdinalIgnoreCase) ||
                                   stateStr.Equals("done", StringComparison.OrdinalIgnoreCase);

                // Nếu không có StockMoveLines, tải StockMoves theo PickingId làm dòng chi tiết (fallback)
                if (!moveLines.Any())
                {
                    // This runs one extra query per picking that has no move lines. The stock
                    // moves stand in as lines, with IsDone derived from each move's state.
                    var fallbackMoveLines = (await conn.QueryAsync(@"
                        SELECT sm.Id AS LineItemId, sm.PickingId, sm.ObjectId AS LotId,
                               COALESCE(NULLIF(sm.ObjectCode, ''), sm.Name) AS LotName,
                               sm.Name AS ItemName, sm.LocationSrcName, sm.LocationDestName,
                               sm.State,
                               CASE WHEN sm.State IN ('completed', 'done') THEN CAST(1 AS BIT) ELSE CAST(0 AS BIT) END AS IsDone
                        FROM [dbo].[StockMoves] sm WITH (NOLOCK)
                        WHERE sm.PickingId = @PickingId", new { PickingId = pId })).ToList();
                    if (fallbackMoveLines.Any())
                        moveLines = fallbackMoveLines;
                }

                // Nếu vẫn bằng 0, tra cứu VirtualFolders theo ItemIds trích từ MetadataContent (fallback)
                if (!moveLines.Any() && additionProps.TryGetValue("ItemIds", out var itemIdsStr) && !string.IsNullOrWhiteSpace(itemIdsStr))
                {
                    // The comma list is split with empty entries dropped and the rest trimmed, so
                    // " A1, ,B2 " gives A1 and B2. These values are matched against
                    // VirtualFolders.Code.
                    var itemIds = itemIdsStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    if (itemIds.Any())
                    {
                        // These rows copy state and IsDone from the order itself, so they never
                        // trigger the auto-completion below. An item named 'type-variant' shows
                        // its code instead.
                        var mockLines = (await conn.QueryAsync(@"
                            SELECT v.Id AS LineItemId, @PickingId AS PickingId, v.Id AS LotId, v.Code AS LotName,
                                   COALESCE(NULLIF(v.Name, 'type-variant'), v.Code) AS ItemName,
                                   @SrcName AS LocationSrcName, @DestName AS LocationDestName,
                                   @State AS State, @IsDone AS IsDone
                            FROM [dbo].[VirtualFolders] v WITH (NOLOCK)
                            WHERE v.Code IN @Codes", new
                        {
                            PickingId = pId,
                            Codes = itemIds,
                            SrcName = sourceWhName,
                            DestName = targetWhName,
                            State = isCompleted ? "completed" : "assigned",
                            IsDone = isCompleted
                        })).ToList();

                        if (mockLines.Any())
                            moveLines = mockLines;
                    }
                }

                // The total is the line count when there are lines, otherwise TotalPicking,
                // otherwise 0.
                int totalCount = moveLines.Any() ? moveLines.Count : ((int?)sp.TotalPicking ?? 0);

                // Tự động hoàn tất phiếu nếu toàn bộ chi tiết đã được nhận
                bool allLinesDone = moveLines.Any() && moveLines.All(l => (bool?)l.IsDone ?? false);
                // Listing can write data here: the picking and all its moves are set to completed.
                // isCompleted is set before the update and a failure is ignored, so the returned
                // order shows Completed even if the write failed.
                if (!isCompleted && allLinesDone)
                {
                    isCompleted = true;
                    try
                    {
                        await conn.ExecuteAsync(@"
                            UPDATE [dbo].[StockPickings]
                            SET State = 'completed', DateDone = GETUTCDATE(), LastModifiedOnDate = GETUTCDATE()
                            WHERE Id = @OrderId;
                            UPDATE [dbo].[StockMoves]
                            SET State = 'completed', LastModifiedOnDate = GETUTCDATE()
                            WHERE PickingId = @OrderId;
                        ", new { OrderId = pId });
                    }
                    catch { }
                }

                // Lọc theo trạng thái
                if (normStatus == "inprogress" && isCompleted) continue;
                // The status filter runs after auto-completion, so an order completed just now is
                // excluded from an "inprogress" listing.
                if (normStatus == "completed" && !isCompleted) continue;

                var detailItems = moveLines.Select(l =>
                {
                    // A null IsDone counts as not received. The item id is the lot name, or the
                    // lot id as text when the name is null.
                    bool isDone = (bool?)l.IsDone ?? false;
                    return new InterLibraryTransferItemDetailModel
                    {
                        LineItemId = (Guid)l.LineItemId,
                        ItemId = l.LotName ?? l.LotId.ToString(),
                        ItemName = l.ItemName ?? l.LotName?.ToString() ?? "Tài liệu",
                        ManagingLibraryName = targetLibName ?? sp.AccoungtingObjectName,
                        SourceWarehouseName = l.LocationSrcName ?? sourceWhName,
                        DestinationWarehouseName = l.LocationDestName ?? targetWhName,
                        Status = isDone ? "Đã nhập kho" : "Đang vận chuyển"
                    };
                }).ToList();

                // Warehouse ids and names prefer the picking's columns over metadata. Note prefers
                // metadata over Description, and a null CreatedOnDate becomes the current UTC
                // time.
                result.Add(new InterLibraryTransferOrderModel
                {
                    OrderId = pId,
                    OrderNumber = sp.Name,
                    SourceLibraryId = sLibId,
                    SourceLibraryName = sourceLibName ?? string.Empty,
                    SourceWarehouseId = sp.LocationSrcId?.ToString() ?? sourceWhId ?? string.Empty,
                    SourceWarehouseName = sp.LocationSrcName ?? sourceWhName ?? string.Empty,
                    TargetLibraryId = tLibId,
                    TargetLibraryName = targetLibName ?? sp.AccoungtingObjectName ?? string.Empty,
                    TargetWarehouseId = sp.LocationDestId?.ToString() ?? targetWhId,
                    TargetWarehouseName = sp.LocationDestName ?? targetWhName,
                    CreatedOnDate = sp.CreatedOnDate ?? DateTime.UtcNow,
                    LastModifiedOnDate = sp.LastModifiedOnDate,
                    Status = isCompleted ? "Completed" : "InProgress",
                    StatusText = isCompleted ? "Đã nhập kho kết thúc" : "Đang vận chuyển",
                    Note = note ?? sp.Description,
                    TotalItems = totalCount,
                    ItemIds = detailItems.Select(i => i.ItemId).ToList(),
                    Items = detailItems
                });

                sourceLibName = null; sourceWhId = null;
                targetWhId = null; note = null;
            }

            // Phân trang
            int totalCountRecords = result.Count;
            // Paging happens in memory after all filters. For example, 45 matches with page 3 and
            // size 20 return items 41 to 45, with 45 as the total.
            var pagedResult = result.OrderByDescending(x => x.CreatedOnDate).Skip(offset).Take(pageSize).ToList();

            return new Pagination<InterLibraryTransferOrderModel>(pagedResult, totalCountRecords, currentPage, pageSize);
        }
    }
}
