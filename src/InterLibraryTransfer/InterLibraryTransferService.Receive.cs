using Dapper;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using GALREVAN.SWarehouse.Business;
using GALREVAN.SWarehouse.Business.Models.StockMoveLine;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseContact.Business;
using GALREVAN.BaseService.Business;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.Dictionary.Entities;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Entities;
using GALREVAN.Metadata.Models;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.SLibrary.Business.InterLibraryTransfer;
using GALREVAN.SWarehouse.Business.Models.StockMove;
using GALREVAN.SWarehouse.Entities;
using GALREVAN.ResContacts.Models;
using StockStateEnum = GALREVAN.SWarehouse.Entities.Enums.StockStateEnum;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer
{
    public partial class InterLibraryTransferService : IInterLibraryTransferService
    {
        /// <summary>
        /// ReceiveTransferAsync luồng tiếp nhận điều chuyển sách kèm theo phân luồng lựa chọn từng bản sách rành mạch
        /// Được phép chọn một phần danh sách để đẩy nhanh tiến độ kiểm 
        /// </summary>
        public async Task<bool> ReceiveTransferAsync(Guid applicationId, ReceiveTransferRequestModel request, RequestUser actor)
        {
            // Every copy is handled as a quantity of one, both for the lines created below and for
            // QtyDone on receipt.
            int totalQty = 1;
            // A missing request or an empty transfer id is rejected before any read.
            if (request == null || request.OrderId == Guid.Empty)
            {
                throw new ArgumentException("Mã phiếu luân chuyển không hợp lệ");
            }

            // Nếu được chuyển tổng kho, bắt buộc yêu cầu phải chọn kho cho các bản sách được chọn xử lý
            if (string.IsNullOrWhiteSpace(request.DestinationWarehouseId))
            {
                // Without a default warehouse, at least one item must name its own warehouse.
                // Items without one then still fall back to the empty default.
                if (request.Items == null || !request.Items.Any(i => !string.IsNullOrWhiteSpace(i.WarehouseId)))
                {
                    throw new ArgumentException("Vui lòng chọn Kho đích tiếp nhận nhập sách");
                }
            }

            // One timestamp is taken so that all rows written in this call carry the same time.
            DateTime recordedAt = DateTime.UtcNow;

            // 1. Truy vấn danh sách bản sách của luân chuyển thông qua service
            var moveLinesRes = await _stockMoveLineService.ListAllAsync(applicationId, new StockMoveLineQueryModel
            {
                PickingId = request.OrderId
            });
            var allMoveLines = moveLinesRes.ToList();

            if (!allMoveLines.Any())
            {
                var connDb = _db.Database.GetDbConnection();
                if (connDb.State != ConnectionState.Open)
                {
                    await connDb.OpenAsync();
                }

                // Kiểm tra StockMoves xem có bản sách nào chứa PickingId này không nếu StockMoveLines rỗng
                var moveIds = (await connDb.QueryAsync<Guid>("SELECT Id FROM [dbo].[StockMoves] WITH (NOLOCK) WHERE PickingId = @PickingId", new { PickingId = request.OrderId })).ToList();
                if (moveIds.Any())
                {
                    var moveLinesRes2 = await _stockMoveLineService.ListAllAsync(applicationId, new StockMoveLineQueryModel
                    {
                        MoveIds = moveIds.Cast<Guid?>().ToList()
                    });
                    allMoveLines = moveLinesRes2.ToList();
                }
                // Fallback tự động khởi tạo Lines nếu Picking tồn tại nhưng chưa được liên kết StockMoveLine (lỗi seed cũ)
                if (!allMoveLines.Any())
                {
                    // Some transfers have moves but no move lines. One line is built per move,
                    // with ProductQty 1, QtyDone 0 and state assigned, so that receipt can
                    // proceed. The lines are then read back by transfer id, so that what follows
                    // works on saved rows with ids.
                    var moves = (await connDb.QueryAsync("\r\n                        SELECT sm.Id, sm.PickingId, sm.ObjectId, sm.ObjectCode, sm.ObjectName, sm.Name,\r\n                               sm.LocationSrcId, sm.LocationSrcName, sm.LocationDestId, sm.LocationDestName, sm.Reference\r\n                        FROM [dbo].[StockMoves] sm WITH (NOLOCK)\r\n                        WHERE sm.PickingId = @PickingId", new { PickingId = request.OrderId })).ToList();

                    if (moves.Any())
                    {
                        var requests = new List<StockMoveLineRequestModel>();
                        foreach (var mv in moves)
                        {
                            Guid moveId = (Guid)mv.Id;
                            string objCode = (string)(mv.ObjectCode ?? string.Empty);
                            string objId = (string)(mv.ObjectId?.ToString() ?? string.Empty);
                            // The lot id is set only when ObjectId parses as a Guid. Otherwise it
                            // stays null, and the copy is later skipped by the stock, metadata and
                            // search sync.
                            Guid? lotId = Guid.TryParse(objId, out var gLot) ? gLot : (Guid?)null;

                            requests.Add(new StockMoveLineRequestModel
                            {
                                PickingId = request.OrderId,
                                MoveId = moveId,
                                Reference = (string)mv.Reference,
                                ReferenceType = "STOCK_TRANSFER",
                                LocationSrcId = (Guid?)mv.LocationSrcId,
                                LocationSrcName = (string)mv.LocationSrcName,
                                LocationDestId = (Guid?)mv.LocationDestId,
                                LocationDestName = (string)mv.LocationDestName,
                                ObjectId = objId,
                                ObjectName = (string)(mv.ObjectName ?? mv.Name ?? "Tài liệu"),
                                ObjectCode = objCode,
                                ObjectType = "variant",
                                LotId = lotId,
                                LotName = !string.IsNullOrEmpty(objCode) ? objCode : objId,
                                ProductQty = totalQty,
                                QtyDone = 0,
                                StateObj = StockStateEnum.Assigned,
                                IsDone = false
                            });
                        }

                        if (requests.Any())
                        {
                            await _stockMoveLineService.PatchUpdateAsync(applicationId, requests, actor.UserId, false);
                            var moveLinesRes3 = await _stockMoveLineService.ListAllAsync(applicationId, new StockMoveLineQueryModel
                            {
                                PickingId = request.OrderId
                            });
                            allMoveLines = moveLinesRes3.ToList();
                        }
                    }
                }
            }

            // The error tells apart a transfer that does not exist from one that exists with no
            // copies.
            if (!allMoveLines.Any())
            {
                var hasPicking = (await _stockPickingService.FindAsync(applicationId, request.OrderId)) != null;
                if (!hasPicking)
                {
                    throw new ArgumentException("Không tìm thấy phiếu luân chuyển phù hợp");
                }
                throw new ArgumentException("Phiếu luân chuyển không có bản sách nào");
            }

            // Kiểm tra xem tất cả bản sách trong phiếu đã được tiếp nhận trước đó chưa (tránh vòng lặp tiếp nhận lại)
            if (allMoveLines.All(l => l.IsDone))
            {
                var connDb = _db.Database.GetDbConnection();
                if (connDb.State != ConnectionState.Open)
                {
                    await connDb.OpenAsync();
                }

                await connDb.ExecuteAsync(@"
                    UPDATE [dbo].[StockPickings]
                    SET State = 'completed',
                        DateDone = @Now,
                        LastModifiedOnDate = @Now,
                        LastModifiedByUserId = @ActorId
                    WHERE Id = @OrderId AND ApplicationId = @ApplicationId;

                    UPDATE [dbo].[StockMoves]
                    SET State = 'completed',
                        LastModifiedOnDate = @Now,
                        LastModifiedByUserId = @ActorId
                    WHERE PickingId = @OrderId AND ApplicationId = @ApplicationId;

                    UPDATE vf
                    SET vf.Status = 0, vf.LastModifiedOnDate = @Now
                    FROM [dbo].[VirtualFolders] vf
                    JOIN [dbo].[StockMoveLines] sml ON (sml.LotId = vf.Id OR sml.ObjectId = CAST(vf.Id AS NVARCHAR(36)) OR sml.LotName = vf.Code)
                    WHERE (sml.PickingId = @OrderId OR sml.MoveId IN (SELECT Id FROM [dbo].[StockMoves] WHERE PickingId = @OrderId));
                ", new { OrderId = request.OrderId, ApplicationId = applicationId, Now = recordedAt, ActorId = actor.UserId });

                return true;
            }

            // Xây dựng HashMap ánh xạ các bản sách cần xử lý phát triển phương thức "Tiếp nhận từng mã sách"
            var selectedItemMap = request.Items != null && request.Items.Any()
                ? request.Items
                    .Where(i => !string.IsNullOrWhiteSpace(i.ItemId))
                    .ToDictionary(i => i.ItemId!.Trim(), i => i, StringComparer.OrdinalIgnoreCase)
                : null;

            List<StockMoveLine> linesToProcess = new List<StockMoveLine> ();
            if (selectedItemMap != null)
            {
                // Lọc những bản sách khớp với danh sách mã ID/Barcode được chọn trong lô gửi
                linesToProcess = allMoveLines.Where(l => TryGetSelectedItem(selectedItemMap, l, out _)).ToList();
            }

            // Items that were sent with keys must match at least one line of the transfer.
            if (selectedItemMap != null && selectedItemMap.Count > 0 && !linesToProcess.Any())
            {
                throw new ArgumentException("Không tìm thấy bản sách được chọn trong phiếu luân chuyển");
            }

            // This covers the case where no item keys were sent: every line not yet done is
            // received, into the default warehouse.
            if (!linesToProcess.Any())
            {
                // Mac định: Nếu không chỉ định từng loại mã, ta có thể quét tất cả các dòng chưa tiếp nhận hoặc theo từng line ID
                linesToProcess = allMoveLines.Where(l => !l.IsDone).ToList();
            }

            // This is reached only when every line is done, which the check above already handles.
            // It repeats the same completion step.
            if (!linesToProcess.Any())
            {
                // Toàn bộ bản sách trong phiếu đã được tiếp nhận trước đó (đề phòng trường hợp được chọn mã nằm ngoài danh sách)
                var connDb = _db.Database.GetDbConnection();
                if (connDb.State != ConnectionState.Open)
                {
                    await connDb.OpenAsync();
                }

                await connDb.ExecuteAsync(@"
                    UPDATE [dbo].[StockPickings]
                    SET State = 'completed',
                        DateDone = @Now,
                        LastModifiedOnDate = @Now,
                        LastModifiedByUserId = @ActorId
                    WHERE Id = @OrderId AND ApplicationId = @ApplicationId;

                    UPDATE [dbo].[StockMoves]
                    SET State = 'completed',
                        LastModifiedOnDate = @Now,
                        LastModifiedByUserId = @ActorId
                    WHERE PickingId = @OrderId AND ApplicationId = @ApplicationId;

                    UPDATE vf
                    SET vf.Status = 0, vf.LastModifiedOnDate = @Now
                    FROM [dbo].[VirtualFolders] vf
                    JOIN [dbo].[StockMoveLines] sml ON (sml.LotId = vf.Id OR sml.ObjectId = CAST(vf.Id AS NVARCHAR(36)) OR sml.LotName = vf.Code)
                    WHERE (sml.PickingId = @OrderId OR sml.MoveId IN (SELECT Id FROM [dbo].[StockMoves] WHERE PickingId = @OrderId));
                ", new { OrderId = request.OrderId, ApplicationId = applicationId, Now = recordedAt, ActorId = actor.UserId });

                return true;
            }

            // Cờ default kho đích
            Guid.TryParse(request.DestinationWarehouseId, out var defaultWhGuid);

            // Ghi nhận sự kiện Transfer vào StockMoveLine cho các bản sách đã chọn
            var lineUpdates = new List<StockMoveLineRequestModel>();
            foreach (var l in linesToProcess)
            {
                Guid? itemWhGuid = defaultWhGuid;
                // The name falls back to the raw id text when no name was sent.
                string? itemWhName = request.DestinationWarehouseName ?? request.DestinationWarehouseId;

                // Nếu được chọn tiếp nhận từng bản sách, đối chiếu đúng kho đích chi tiết bản sách đó
                if (selectedItemMap != null)
                {
                    // The same lookup as the filter above, so every line kept there finds its
                    // selection here.
                    if (TryGetSelectedItem(selectedItemMap, l, out var itemSel))
                    {
                        if (Guid.TryParse(itemSel.WarehouseId, out var iw)) itemWhGuid = iw;
                        if (!string.IsNullOrWhiteSpace(itemSel.WarehouseName)) itemWhName = itemSel.WarehouseName.Trim();
                    }
                }

                lineUpdates.Add(new StockMoveLineRequestModel
                {
                    Id = l.Id,
                    PickingId = l.PickingId.HasValue && l.PickingId.Value != Guid.Empty ? l.PickingId.Value : request.OrderId,
                    MoveId = l.MoveId,
                    LocationDestId = itemWhGuid == Guid.Empty ? (Guid?)null : itemWhGuid,
                    LocationDestName = itemWhName,
                    QtyDone = totalQty,
                    StateObj = StockStateEnum.Done,
                    IsDone = true
                });
            }

            // Ghi nhận sự kiện Transfer vào StockMoveLine qua Service để đảm bảo Metadata được đồng bộ
            await _stockMoveLineService.PatchUpdateAsync(applicationId, lineUpdates, actor.UserId);

            var conn = _db.Database.GetDbConnection();
            if (conn.State != ConnectionState.Open)
            {
                await conn.OpenAsync();
            }

            // Lines linked only through their move get the transfer id written here. The count
            // query below and the later updates that filter on sml.PickingId then also see these
            // lines.
            await conn.ExecuteAsync(@"
                UPDATE sml
                SET sml.PickingId = @OrderId
                FROM [dbo].[StockMoveLines] sml
                JOIN [dbo].[StockMoves] sm ON sml.MoveId = sm.Id
                WHERE sm.PickingId = @OrderId
                  AND (sml.PickingId IS NULL OR sml.PickingId = '00000000-0000-0000-0000-000000000000');
            ", new { OrderId = request.OrderId });

            // --- BỔ SUNG: Nâng State cha (StockPickings) và các con (StockMoves / StockMoveLines) thành 'done' ---
            // Kiểm tra xem sau khi tiếp nhận các bản sách được chọn, toàn bộ bản sách còn lại của phiếu đã có trạng thái 'done' hoàn tất chưa
            var finalStateCheck = await conn.QueryFirstOrDefaultAsync<(int TotalCount, int DoneCount)>(@"
                SELECT 
                    COUNT(*) AS TotalCount,
                    SUM(CASE WHEN sml.IsDone = 1 OR sml.State IN ('completed', 'done') THEN 1 ELSE 0 END) AS DoneCount
                FROM [dbo].[StockMoveLines] sml WITH (NOLOCK)
                LEFT JOIN [dbo].[StockMoves] sm WITH (NOLOCK) ON sml.MoveId = sm.Id
                WHERE (sml.PickingId = @OrderId OR sm.PickingId = @OrderId)", new { OrderId = request.OrderId });

            bool isAllPickingDone = false;
            if (finalStateCheck.TotalCount > 0)
            {
                // With at least one line found, the transfer counts as complete only when every
                // line counted is done, either by IsDone or by state 'completed' or 'done'. For
                // example, 3 done out of 5 lines keeps the transfer open.
                isAllPickingDone = finalStateCheck.DoneCount >= finalStateCheck.TotalCount;
            }
            else
            {
                // Nếu bảng StockMoveLines không có dòng nào, đối chiếu bản sách trực tiếp từ bảng StockMoves
                var movesState = await conn.QueryFirstOrDefaultAsync<(int TotalCount, int DoneCount)>(@"
                    SELECT 
                        COUNT(*) AS TotalCount,
                        SUM(CASE WHEN sm.State IN ('completed', 'done') THEN 1 ELSE 0 END) AS DoneCount
                    FROM [dbo].[StockMoves] sm WITH (NOLOCK)
                    WHERE sm.PickingId = @OrderId", new { OrderId = request.OrderId });

                if (movesState.TotalCount > 0)
                {
                    isAllPickingDone = movesState.DoneCount >= movesState.TotalCount;
                }
                else
                {
                    // Dự phòng cuối: Nếu số lượng bản sách tiếp nhận < tổng số bản sách của phiếu thì chưa hoàn tất
                    isAllPickingDone = selectedItemMap == null || linesToProcess.Count >= allMoveLines.Count(l => !l.IsDone);
                }
            }

            // Gọi service update thẻ StockMoves con
            try {
                await _stockMoveService.UpdateState(applicationId, new StockMoveUpdateStateRequestModel
                {
                    PickingId = request.OrderId
                }, isAllPickingDone ? StockStateEnum.Done : StockStateEnum.Assigned, false, actor.UserId);
            }
            catch { }

            // Gọi service update trạng thái tổng thể của Picking
            try {
                await _stockPickingRepository.UpdateState(applicationId, new[] { request.OrderId }, isAllPickingDone ? StockStateEnum.Done : StockStateEnum.Assigned, actor.UserId);
            }
            catch { }

            // Fallback kiểm tra Dapper nếu Service FromBase Picking & Moves không cập nhật
            if (isAllPickingDone)
            {
                // When complete, the SQL also forces every line of the transfer to done, with
                // QtyDone equal to ProductQty. This includes lines linked only through a move.
                await conn.ExecuteAsync(@"
                    UPDATE [dbo].[StockPickings]
                    SET State = 'completed',
                        DateDone = @Now,
                        LastModifiedOnDate = @Now,
                        LastModifiedByUserId = @ActorId
                    WHERE Id = @OrderId AND ApplicationId = @ApplicationId;

                    UPDATE [dbo].[StockMoves]
                    SET State = 'completed',
                        LastModifiedOnDate = @Now,
                        LastModifiedByUserId = @ActorId
                    WHERE PickingId = @OrderId AND ApplicationId = @ApplicationId;

                    UPDATE [dbo].[StockMoveLines]
                    SET IsDone = 1,
                        State = 'completed',
                        QtyDone = ProductQty,
                        PickingId = @OrderId,
                        LastModifiedOnDate = @Now,
                        LastModifiedByUserId = @ActorId
                    WHERE (PickingId = @OrderId OR MoveId IN (SELECT Id FROM [dbo].[StockMoves] WHERE PickingId = @OrderId))
                      AND ApplicationId = @ApplicationId;
                ", new { OrderId = request.OrderId, ApplicationId = applicationId, Now = recordedAt, ActorId = actor.UserId });
            }
            else
            {
                // Cập nhật trạng thái các Move lẻ nếu toàn bộ bản sách của Move đó đã xong
                await conn.ExecuteAsync(@"
                    UPDATE sm
                    SET sm.State = 'completed',
                        sm.LastModifiedOnDate = @Now,
                        sm.LastModifiedByUserId = @ActorId
                    FROM [dbo].[StockMoves] sm
                    WHERE sm.PickingId = @OrderId
                      AND sm.ApplicationId = @ApplicationId
                      AND NOT EXISTS (
                          SELECT 1 FROM [dbo].[StockMoveLines] sml
                          WHERE sml.MoveId = sm.Id
                            AND (sml.IsDone = 0 OR sml.State NOT IN ('completed', 'done'))
                      );
                ", new { OrderId = request.OrderId, ApplicationId = applicationId, Now = recordedAt, ActorId = actor.UserId });
            }

            // --- BỔ SUNG: Đồng bộ DbQuants & Metadata variant (Đánh dấu đã tiếp nhận vào kho đích mới) ---
            foreach (var line in linesToProcess)
            {
                // Only lines with a lot id update the stock slice, the variant metadata and
                // VirtualFolders. Lines without one are counted as received but change none of
                // these.
                if (line.LotId.HasValue)
                {
                    Guid lotId = line.LotId.Value;
                    string lotName = line.LotName ?? string.Empty;

                    // Xác định ObjectId variant
                    Guid? objectGuid = line.LotId;
                    // The object id is used when it parses as a Guid. Otherwise the lot id stands
                    // in for it.
                    if (!string.IsNullOrEmpty(line.ObjectId) && Guid.TryParse(line.ObjectId, out var objectGuidLine))
                    {
                        objectGuid = objectGuidLine;
                    }

                    // Xác định mã kho đích cụ thể cho bản sách
                    Guid itemWhGuid = defaultWhGuid;
                    string itemWhName = request.DestinationWarehouseName ?? request.DestinationWarehouseId ?? string.Empty;

                    // Nếu bản sách này nằm trong danh sách chọn tiếp nhận từng cái, ghi đè đúng mã kho
                    if (selectedItemMap != null)
                    {
                        // The same lookup as for the move line, so stock and metadata get the
                        // warehouse that the move line recorded.
                        if (TryGetSelectedItem(selectedItemMap, line, out var itemSel))
                        {
                            if (Guid.TryParse(itemSel.WarehouseId, out var iw)) itemWhGuid = iw;
                            if (!string.IsNullOrWhiteSpace(itemSel.WarehouseName)) itemWhName = itemSel.WarehouseName.Trim();
                        }
                    }

                    // Guid.Empty means no warehouse was resolved. Stock and metadata then get a
                    // null location, and the entry below is left out.
                    Guid? whGuidOrNull = itemWhGuid == Guid.Empty ? (Guid?)null : itemWhGuid;

                    // --- BỔ SUNG: Cập nhật Lát cắt (Slice) cho SQL cache variant ---
                    await UpsertStockQuantLocationByPkAsync(
                        conn, applicationId, lotId, objectGuid, lotName,
                        whGuidOrNull, itemWhName, recordedAt);

                    // --- BỔ SUNG: Cập nhật Thuộc tính variant (JSON Extensions) ---
                    var extraMeta = new Dictionary<string, (string? Value, string? Title)>(StringComparer.OrdinalIgnoreCase)
                    {
                        // These keys and values are written exactly as given, and the key comparer
                        // ignores case.
                        ["9520"] = ("true", "Xếp giá/ Sẵn sàng cho mượn"),
                        ["KhoDangKiCaBietName"] = (itemWhName, itemWhName),
                        ["WarehouseName"] = (itemWhName, itemWhName),
                        ["IsInterLibrary"] = ("0", "Nội bộ")
                    };

                    if (whGuidOrNull.HasValue)
                    {
                        extraMeta["952b"] = (whGuidOrNull.Value.ToString(), itemWhName);
                    }

                    await UpsertVariantMetadataByPkAsync(conn, applicationId, lotId, extraMeta);

                    // Đồng bộ Status = 0 (Hoàn tất luân chuyển, Lưu thông trong kho) trong SQL VirtualFolders
                    await conn.ExecuteAsync(@"UPDATE [dbo].[VirtualFolders] SET Status = 0, LastModifiedOnDate = @Now WHERE Id = @LotId", new { Now = recordedAt, LotId = lotId });
                }
            }

            // --- BỔ SUNG: Đồng bộ nodeCache và nodeSearch cho variant ---
            var variantIds = linesToProcess
                .Where(l => l.LotId.HasValue)
                .Select(l => l.LotId!.Value)
                .Distinct()
                .ToList();

            if (variantIds.Count > 0)
            {
                await SyncVariantsToNodeCacheAndSearchAsync(applicationId, variantIds);
            }

            return true;
        }

        /// <summary>
        /// Finds the selected item of a move line. The keys are tried in this order: line id, lot
        /// name, lot id, object code, object id; the first key found in the map is the selection.
        /// </summary>
        private static bool TryGetSelectedItem(Dictionary<string, ReceiveTransferItemModel> selectedItemMap, StockMoveLine line,
            [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out ReceiveTransferItemModel? itemSel)
        {
            string key2 = (line.LotName ?? string.Empty).Trim();
            string key3 = line.LotId.HasValue ? line.LotId.Value.ToString() : string.Empty;
            string key4 = (line.ObjectCode ?? string.Empty).Trim();
            string key5 = (line.ObjectId ?? string.Empty).Trim();

            return selectedItemMap.TryGetValue(line.Id.ToString(), out itemSel) ||
                (!string.IsNullOrEmpty(key2) && selectedItemMap.TryGetValue(key2, out itemSel)) ||
                (!string.IsNullOrEmpty(key3) && selectedItemMap.TryGetValue(key3, out itemSel)) ||
                (!string.IsNullOrEmpty(key4) && selectedItemMap.TryGetValue(key4, out itemSel)) ||
                (!string.IsNullOrEmpty(key5) && selectedItemMap.TryGetValue(key5, out itemSel));
        }
    }
}
