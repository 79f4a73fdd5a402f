/*
 * Receives an inter-library transfer order by splitting the requested items into an accepted group
 * and a rejected group, based on each item's Decision. For accepted items, it marks the original
 * order's move lines done at a destination stock location that must belong to the receiving
 * library. It then updates each item's stock quant, metadata and folder status. Rejected items are
 * closed with zero quantity, and a new return order is built with its own move and lines pointing
 * back to the source warehouse. Finally, the original order and its moves are marked completed
 * once every line counts as done, and the affected variants are synced. Dapper queries and the
 * injected services share the EF Core connection, which is opened here if needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Data;
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Dapper;
using Hangfire;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SWarehouse.Business.Models.StockMoveLine;
using GALREVAN.SWarehouse.Business.Stock.StockPicking.Models;
using GALREVAN.SWarehouse.Business.Models.StockMove;
using GALREVAN.SWarehouse.Entities;
using GALREVAN.SWarehouse.Entities.Enums;

using GALREVAN.Identity.Models;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer;

public partial class InterLibraryTransferService : IInterLibraryTransferService
{
    /// <summary>
    /// Returns a result carrying the accepted and rejected item counts, the return order id and
    /// number (both null when nothing is rejected), and whether the original order is now complete.
    /// It throws ArgumentException for a bad request, an unknown order, a missing destination
    /// location, or a location owned by another library.
    /// </summary>
    public async Task<ReceiveTransferV2ResultModel> ReceiveTransferV2Async(Guid applicationId, ReceiveTransferV2RequestModel request, GALREVAN.Framework.Business.RequestUser actor)
    {
        // Input validation runs before any database access, so a null request, an empty OrderId or
        // an empty item list writes nothing.
        if (request == null || request.OrderId == Guid.Empty) 
            throw new ArgumentException("Mã phiếu luân chuyển không hợp lệ");
        if (request.Items == null || !request.Items.Any()) 
            throw new ArgumentException("Danh sách bản sách tiếp nhận không được để trống");

        var now = DateTime.UtcNow;
        // A null Decision counts as ACCEPT, and every other value, including REJECT_MISSING or an
        // unknown string, lands in the rejected group. For example, decisions null, "accept" and
        // "REJECT_DAMAGED" give two accepted items and one rejected item, each list in request
        // order.
        var acceptedItems = request.Items.Where(i => (i.Decision ?? "ACCEPT").Equals("ACCEPT", StringComparison.OrdinalIgnoreCase)).ToList();
        var rejectedItems = request.Items.Where(i => !(i.Decision ?? "ACCEPT").Equals("ACCEPT", StringComparison.OrdinalIgnoreCase)).ToList();

        // Dapper runs on the same connection EF Core holds; it is opened only when it is not
        // already open.
        var connection = _db.Database.GetDbConnection();
        if (connection.State != ConnectionState.Open) await connection.OpenAsync();

        // 1. Lấy thông tin phiếu gốc & lô
        var orderOriginal = await connection.QueryFirstOrDefaultAsync<dynamic>(@"
                SELECT Id, Name, Origin, State, LocationSrcId, LocationSrcName, LocationDestId, LocationDestName,
                       AccountingObjectId, AccoungtingObjectName, MetadataContent, Description
                FROM [dbo].[StockPickings] WITH (NOLOCK)
                WHERE Id = @OrderId AND ApplicationId = @ApplicationId", new { request.OrderId, ApplicationId = applicationId });

        // The order must exist under this applicationId, otherwise the call stops before anything
        // is written.
        if (orderOriginal == null) throw new ArgumentException("Không tìm thấy thông tin phiếu luân chuyển gốc");

        // 1.5 Lấy thông tin thư viện gốc từ metadata
        var originalMetadata = new Dictionary<string, string>();
        // MetadataContent is read as a JSON array of MetadataValue. Empty or malformed JSON leaves
        // the dictionary empty, so every lookup below yields null.
        string contentStr = orderOriginal.MetadataContent;
        if (!string.IsNullOrWhiteSpace(contentStr))
        {
            try
            {
                var metaList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<MetadataValue>>(contentStr);
                if (metaList != null)
                {
                    foreach (var m in metaList)
                    {
                        // A later entry with the same FieldName overwrites an earlier one.
                        // FieldValues is preferred over FieldValueTexts, with an empty string when
                        // both are null.
                        if (!string.IsNullOrEmpty(m.FieldName)) originalMetadata[m.FieldName] = m.FieldValues ?? m.FieldValueTexts ?? "";
                    }
                }
            }
            catch { }
        }

        // Missing keys leave these variables null. Guid.TryParse(null) returns false, so
        // rawSourceLibOrderedGuid falls back to Guid.Empty.
        originalMetadata.TryGetValue("SourceLibraryId", out var rawSourceLibId);
        originalMetadata.TryGetValue("SourceLibraryName", out var originalSourceLibName);
        originalMetadata.TryGetValue("SourceWarehouseId", out var originalSourceWarehouseId);
        originalMetadata.TryGetValue("SourceWarehouseName", out var originalSourceWarehouseName);

        originalMetadata.TryGetValue("TargetLibraryId", out var rawTargetLibId);
        originalMetadata.TryGetValue("TargetLibraryName", out var originalTargetLibName);

        Guid rawSourceLibOrderedGuid = Guid.TryParse(rawSourceLibId, out var tmpSrc) ? tmpSrc : Guid.Empty;

        // The dynamic AccountingObjectId is turned into a string first so a null column simply
        // fails the parse. nodeSrcLibId then picks the receiving library in order: metadata
        // TargetLibraryId if it is a non-empty GUID, else the order's AccountingObjectId, else
        // request.TargetLibraryId. For example, with no TargetLibraryId in metadata and
        // AccountingObjectId X, it becomes X.
        Guid accountingObjId = Guid.TryParse(Convert.ToString(orderOriginal.AccountingObjectId), out Guid accObjId) ? accObjId : Guid.Empty;
        
        // Correct Target Library ID under return cycle
        var nodeSrcLibId = (rawTargetLibId != null && Guid.TryParse(rawTargetLibId, out var tgtId) && tgtId != Guid.Empty) 
            ? tgtId 
            : (accountingObjId != Guid.Empty ? accountingObjId : request.TargetLibraryId);

        // 2. Lấy các dòng StockMoveLine của phiếu gốc
        var oldMoveLines = (await _stockMoveLineService.ListAllAsync(applicationId, new StockMoveLineQueryModel { PickingId = request.OrderId })).ToList();

        // When the service finds no move lines for the order, one line per StockMoves row is built
        // instead, each with quantity 1, assigned and not done. These are saved before any item is
        // processed.
        if (!oldMoveLines.Any())
        {
            var fallbackLines = await connection.QueryAsync<dynamic>(@"
                    SELECT sm.Id, sm.PickingId, sm.ObjectId, sm.ObjectCode, sm.ObjectName, sm.Name,
                           sm.LocationSrcId, sm.LocationSrcName, sm.LocationDestId, sm.LocationDestName, sm.Reference
                    FROM [dbo].[StockMoves] sm WITH (NOLOCK)
                    WHERE sm.PickingId = @PickingId", new { PickingId = request.OrderId });
            var fbList = fallbackLines.ToList();
            if (fbList.Any())
            {
                var smLines = new List<StockMoveLineRequestModel>();
                foreach (dynamic fb in fbList)
                {
                    Guid fbMoveId = fb.Id;
                    string fbObjCode = fb.ObjectCode ?? string.Empty;
                    string fbObjId = fb.ObjectId?.ToString() ?? string.Empty;
                    // ObjectId doubles as the lot id only when it parses as a GUID. Otherwise
                    // LotId stays null, and such a line is later skipped by the quant, metadata
                    // and folder updates.
                    Guid? possibleLotId = Guid.TryParse(fbObjId, out var tmp) ? tmp : null;

                    // LotName falls back to the object id string when ObjectCode is empty, so
                    // matching by lot name below still has a non-empty key.
                    smLines.Add(new StockMoveLineRequestModel
                    {
                        PickingId = request.OrderId,
                        MoveId = fbMoveId,
                        Reference = fb.Reference,
                        ReferenceType = "STOCK_TRANSFER",
                        LocationSrcId = fb.LocationSrcId,
                        LocationSrcName = fb.LocationSrcName,
                        LocationDestId = fb.LocationDestId,
                        LocationDestName = fb.LocationDestName,
                        ObjectId = fbObjId,
                        ObjectName = fb.ObjectName ?? fb.Name ?? "Tài liệu",
                        ObjectCode = fbObjCode,
                        ObjectType = "variant",
                        LotId = possibleLotId,
                        LotName = !string.IsNullOrEmpty(fbObjCode) ? fbObjCode : fbObjId,
                        ProductQty = 1,
                        QtyDone = 0,
                        StateObj = GALREVAN.SWarehouse.Entities.Enums.StockStateEnum.Assigned,
                        IsDone = false
                    });
                }
                if (smLines.Any())
                {
                    // After saving, the lines are reloaded through the service so the later steps
                    // work with the stored lines and their Ids rather than the unsaved request
                    // models.
                    await _stockMoveLineService.PatchUpdateAsync(applicationId, smLines, actor.UserId, false);
                    oldMoveLines = (await _stockMoveLineService.ListAllAsync(applicationId, new StockMoveLineQueryModel { PickingId = request.OrderId })).ToList();
                }
            }
        }

        // An unparsable or null header DestinationWarehouseId gives Guid.Empty, which a per-item
        // WarehouseId can still override below.
        Guid destWarehouseGuid = Guid.TryParse(request.DestinationWarehouseId, out var destWid) ? destWid : Guid.Empty;

        // =====================================================================
        // A. Xử lý nhóm các bản sách tiếp nhận bình thường (ACCEPT)
        // =====================================================================
        if (acceptedItems.Any())
        {
            // Đổi chủ sở hữu (AccountingObjectId) và vị trí kho của lô/bản sách
            var acceptedMap = acceptedItems.ToDictionary(i => i.ItemId.Trim(), StringComparer.OrdinalIgnoreCase);
            // The map built just above throws ArgumentException when two ItemIds are equal after
            // trimming and ignoring case (for example "abc" and " ABC"), and throws on a null
            // ItemId. A line is accepted when its Id, lot name, lot id, object code or object id
            // matches an item, so one item can select several lines.
            var acceptedLines = oldMoveLines.Where(l =>
                acceptedMap.ContainsKey(l.Id.ToString()) ||
                acceptedMap.ContainsKey((l.LotName ?? string.Empty).Trim()) ||
                (l.LotId.HasValue && acceptedMap.ContainsKey(l.LotId.Value.ToString())) ||
                acceptedMap.ContainsKey((l.ObjectCode ?? string.Empty).Trim()) ||
                acceptedMap.ContainsKey((l.ObjectId ?? string.Empty).Trim())
            ).ToList();

            var smLinesAccepted = new List<StockMoveLineRequestModel>();
            foreach (var l in acceptedLines)
            {
                // Defaults come from the request header; the name falls back to the raw warehouse
                // id string when no name is given.
                Guid lineDestWid = destWarehouseGuid;
                string lineDestWName = request.DestinationWarehouseName ?? request.DestinationWarehouseId;

                // Lấy kho đích cụ thể của hàng sách này nếu có chỉ định
                if (acceptedMap.TryGetValue(l.Id.ToString(), out var it) ||
                    (!string.IsNullOrEmpty(l.LotName) && acceptedMap.TryGetValue(l.LotName.Trim(), out it)) ||
                    (l.LotId.HasValue && acceptedMap.TryGetValue(l.LotId.Value.ToString(), out it)) ||
                    (!string.IsNullOrEmpty(l.ObjectCode) && acceptedMap.TryGetValue(l.ObjectCode.Trim(), out it)) ||
                    (!string.IsNullOrEmpty(l.ObjectId) && acceptedMap.TryGetValue(l.ObjectId.Trim(), out it)))
                {
                    // Keys are tried in the same order as the filter, and the first hit supplies
                    // the item. A WarehouseId that does not parse keeps the header default instead
                    // of failing.
                    if (Guid.TryParse(it.WarehouseId, out var srvWId)) lineDestWid = srvWId;
                    if (!string.IsNullOrWhiteSpace(it.WarehouseName)) lineDestWName = it.WarehouseName.Trim();
                }


                // Only the line id, picking, move, destination and done state are sent. PickingId
                // falls back to the request's order when the stored value is null or empty.
                smLinesAccepted.Add(new StockMoveLineRequestModel
                {
                    Id = l.Id,
                    PickingId = l.PickingId.HasValue && l.PickingId.Value != Guid.Empty ? l.PickingId.Value : request.OrderId,
                    MoveId = l.MoveId,
                    LocationDestId = lineDestWid != Guid.Empty ? (Guid?)lineDestWid : null,
                    LocationDestName = lineDestWName,
                    QtyDone = 1,
                    StateObj = GALREVAN.SWarehouse.Entities.Enums.StockStateEnum.Done,
                    IsDone = true
                });
            }

            // This guard runs before any accepted line is saved, so a missing destination aborts
            // the accept group entirely. Any lines synthesized by the fallback above are already
            // stored at this point.
            if (smLinesAccepted.Any(p => !p.LocationDestId.HasValue || p.LocationDestId.Value == Guid.Empty))
            {
                throw new ArgumentException("Vui lòng chọn Kho StockQuant nhận thuộc thư viện tiếp nhận của phiếu luân chuyển");
            }

            // Kiểm tra Kho StockQuant (StockLocation) phải thuộc sở hữu của thư viện tiếp nhận (BẮT BUỘC)
            if (nodeSrcLibId != Guid.Empty && smLinesAccepted.Any())
            {
                // This ownership check runs only when a receiving library was resolved; with
                // nodeSrcLibId empty, any destination location passes.
                var destLocIds = smLinesAccepted.Where(p => p.LocationDestId.HasValue && p.LocationDestId.Value != Guid.Empty).Select(p => p.LocationDestId.Value).Distinct().ToList();
                if (destLocIds.Any())
                {
                    // One batch read of all destination locations serves as a fallback for
                    // locations the repository lookup misses or returns without a PartnerId.
                    var locQuery = await connection.QueryAsync<(Guid Id, string Name, Guid? PartnerId)>(@"
                            SELECT Id, Name, PartnerId
                            FROM [dbo].[StockLocation] WITH (NOLOCK)
                            WHERE Id IN @Ids", new { Ids = destLocIds });
                    var locList = locQuery.ToList();
                    var locNameMap = locList.ToDictionary(w => w.Id, w => w);

                    foreach (var locId in destLocIds)
                    {
                        // The repository result is consulted first, and its PartnerId and Name
                        // take priority over the batch row.
                        var loc = await _stockLocationRepository.FindAsync(applicationId, locId);
                        Guid? pId = loc?.PartnerId;
                        string locName = loc?.Name;
                        if (!pId.HasValue && locNameMap.TryGetValue(locId, out var w))
                        {
                            pId = w.PartnerId;
                            locName = locName ?? w.Name;
                        }

                        // A location passes only when one of the two sources knows it and its
                        // partner equals nodeSrcLibId. An unknown location, or one with a null
                        // partner, throws with its name or, lacking one, its id. Locations that
                        // passed earlier do not prevent the throw.
                        if ((loc != null || locNameMap.ContainsKey(locId)) && pId == nodeSrcLibId)
                            continue;

                        throw new ArgumentException($"Kho StockQuant nhận '{(!string.IsNullOrWhiteSpace(locName) ? locName : locId.ToString())}' không thuộc thư viện tiếp nhận của phiếu luân chuyển");
                    }
                }
            }


            // =====================================================================
            // =====================================================================
            // B. Cập nhật trạng thái từng dòng & Metadata bản sách tại thư viện đích
            // =====================================================================
            if (smLinesAccepted.Any())
            {
                // Accepted lines are saved as done with quantity 1 only after every destination
                // location has passed the ownership check.
                await _stockMoveLineService.PatchUpdateAsync(applicationId, smLinesAccepted, actor.UserId);
            }

            foreach (var l in acceptedLines)
            {
                // Lines without a lot id were still marked done above, but they get no quant,
                // metadata or folder update.
                if (l.LotId == null) continue;

                Guid variantId = l.LotId.Value;
                string lName = l.LotName ?? string.Empty;

                // Tìm StockLocationId chuẩn của StockMoveLine (đã được tách biệt hoàn toàn thành SumObjId)
                Guid? stockLocIdTemp = l.LotId;
                // The quant location key defaults to the lot id and switches to ObjectId whenever
                // that parses as a GUID.
                if (!string.IsNullOrEmpty(l.ObjectId) && Guid.TryParse(l.ObjectId, out var sumObjId))
                    stockLocIdTemp = sumObjId;

                // Xác định đúng thư viện và kho đích (Ưu tiên theo danh sách items)
                Guid receivingLibId = destWarehouseGuid;
                // receivingLibId starts as the header's destination warehouse id. recWName falls
                // back to the header warehouse id string, then to an empty string.
                string recWName = request.DestinationWarehouseName ?? request.DestinationWarehouseId ?? string.Empty;

                string lineObjId = (l.ObjectId ?? string.Empty).Trim();
                // This is the same lookup as for the move line, except the lot-id key is tried
                // unconditionally because LotId is known to be non-null here.
                if (acceptedMap.TryGetValue(l.Id.ToString(), out var itmInfo) ||
                    (!string.IsNullOrEmpty(lName) && acceptedMap.TryGetValue(lName.Trim(), out itmInfo)) ||
                    acceptedMap.TryGetValue(variantId.ToString(), out itmInfo) ||
                    (!string.IsNullOrEmpty(l.ObjectCode) && acceptedMap.TryGetValue(l.ObjectCode.Trim(), out itmInfo)) ||
                    (!string.IsNullOrEmpty(lineObjId) && acceptedMap.TryGetValue(lineObjId, out itmInfo)))
                {
                    // Applying the same per-item overrides keeps the quant and the move line
                    // pointing at the same destination.
                    if (Guid.TryParse(itmInfo.WarehouseId, out var targetWgId)) receivingLibId = targetWgId;
                    if (!string.IsNullOrWhiteSpace(itmInfo.WarehouseName)) recWName = itmInfo.WarehouseName.Trim();
                }

                Guid? targetLibIdNullable = receivingLibId != Guid.Empty ? receivingLibId : (Guid?)null;
                // The destination passed to the quant upsert is null, not Guid.Empty, when no
                // warehouse id could be parsed.
                await UpsertStockQuantLocationByPkAsync(connection, applicationId, variantId, stockLocIdTemp, lName, targetLibIdNullable, recWName, now);

                // Đồng bộ metadata của bản sách gốc thành Trạng thái tại kho, Vị trí, Thư viện
                var metaMap = new Dictionary<string, (string val, string name)>(StringComparer.OrdinalIgnoreCase)
                {
                    // Keys in this map compare case-insensitively. Both warehouse name fields
                    // receive the resolved warehouse name as value and display text.
                    ["9520"] = ("true", "Xếp giá/ Sẵn sàng cho mượn"),
                    ["KhoDangKiCaBietName"] = (recWName, recWName),
                    ["WarehouseName"] = (recWName, recWName),
                    ["IsInterLibrary"] = ("0", "Nội bộ")
                };
                if (targetLibIdNullable.HasValue)
                {
                    // The "952b" entry is added only when a destination id is known, so no empty
                    // id is written to the item's metadata.
                    metaMap["952b"] = (targetLibIdNullable.Value.ToString(), recWName);
                }

                // After the metadata upsert, the VirtualFolders row whose Id equals the lot id
                // gets Status 0. Rejected items get Status 1 below.
                await UpsertVariantMetadataByPkAsync(connection, applicationId, variantId, metaMap);

                // Cập nhật VirtualFolder available
                await connection.ExecuteAsync("UPDATE [dbo].[VirtualFolders] SET Status = 0, LastModifiedOnDate = @Now WHERE Id = @LotId",
                                            new { Now = now, LotId = variantId });
            }
        }

        // =====================================================================
        // C. Xử lý & Tạo phiếu luân chuyển Hoàn trả (nhóm bị từ chối)
        // =====================================================================
        Guid? returnOrderId = null;
        // Both return-order values stay null when nothing is rejected, and they are reported that
        // way in the result.
        string? returnOrderNumber = null;
        if (rejectedItems.Any())
        {
            // The same rules for duplicate or null ItemIds apply as for the accepted map.
            var rejectMap = rejectedItems.ToDictionary(i => i.ItemId.Trim(), StringComparer.OrdinalIgnoreCase);
            // Empty keys are skipped here, so an ItemId that trims to an empty string cannot match
            // lines whose lot name, lot id, code or object id is missing.
            var rejectedLines = oldMoveLines.Where(l => {
                var lid = l.Id.ToString();
                var lname = (l.LotName ?? string.Empty).Trim();
                var lotIdStr = l.LotId.HasValue ? l.LotId.Value.ToString() : string.Empty;
                var code = (l.ObjectCode ?? string.Empty).Trim();
                var oId = (l.ObjectId ?? string.Empty).Trim();
                return rejectMap.ContainsKey(lid) ||
                       (!string.IsNullOrEmpty(lname) && rejectMap.ContainsKey(lname)) ||
                       (!string.IsNullOrEmpty(lotIdStr) && rejectMap.ContainsKey(lotIdStr)) ||
                       (!string.IsNullOrEmpty(code) && rejectMap.ContainsKey(code)) ||
                       (!string.IsNullOrEmpty(oId) && rejectMap.ContainsKey(oId));
            }).ToList();

            // 1. Cập nhật trạng thái từng dòng và Metadata sách thành hàng đang hoàn trả
            var smLinesRejectedAll = new List<StockMoveLineRequestModel>();
            foreach (var line in rejectedLines)
            {
                // Rejected lines are closed as done with QtyDone 0 rather than left open, so they
                // still count toward completion.
                smLinesRejectedAll.Add(new StockMoveLineRequestModel
                {
                    Id = line.Id,
                    PickingId = line.PickingId ?? request.OrderId,
                    MoveId = line.MoveId,
                    QtyDone = 0,
                    StateObj = GALREVAN.SWarehouse.Entities.Enums.StockStateEnum.Done,
                    IsDone = true
                });
            }

            if (smLinesRejectedAll.Any())
            {
                // The raw update runs after the service call, so its State 'rejected' is what
                // stays on these lines. 'rejected' is also one of the states the completion check
                // counts as done.
                await _stockMoveLineService.PatchUpdateAsync(applicationId, smLinesRejectedAll, actor.UserId);
                await connection.ExecuteAsync(@"
                        UPDATE [dbo].[StockMoveLines]
                        SET State = 'rejected', IsDone = 1, QtyDone = 0, LastModifiedOnDate = @Now, LastModifiedByUserId = @ActorId
                        WHERE Id IN @LineIds", new { LineIds = rejectedLines.Select(l => l.Id).ToList(), Now = now, ActorId = actor.UserId });
            }

            var rejectMetaMap = new Dictionary<string, (string val, string name)>(StringComparer.OrdinalIgnoreCase)
            {
                // Rejected items get only this one metadata key, set to "false".
                ["9520"] = ("false", "Đang hoàn trả")
            };

            // Đồng bộ metadata của bản sách gốc thành Hàng đang hoàn trả
            foreach (var line in rejectedLines)
            {
                // The metadata and folder are updated only for lines with a non-empty lot id; the
                // folder Status here is 1.
                if (line.LotId != null && line.LotId != Guid.Empty)
                {
                    await UpsertVariantMetadataByPkAsync(connection, applicationId, line.LotId.Value, rejectMetaMap);
                    await connection.ExecuteAsync("UPDATE [dbo].[VirtualFolders] SET Status = 1, LastModifiedOnDate = @Now WHERE Id = @LotId",
                                                new { Now = now, LotId = line.LotId.Value });
                }
            }

            // 2. Tạo Phiếu Hoàn trả mới
            returnOrderId = Guid.NewGuid();
            // The return number is "HT" followed by local time formatted yyyyMMddHHmmss, while the
            // other timestamps in this method use UTC.
            returnOrderNumber = $"HT{DateTime.Now:yyyyMMddHHmmss}";

            // Ghi nhận chi tiết từng cuốn sách bị từ chối
            var rejectedItemDetails = new List<InterLibraryReturnItemDetailModel>();
            foreach (var rItem in rejectedItems)
            {
                // Only REJECT_MISSING is classed as MISSING; every other non-accept decision
                // becomes DAMAGED_LOST.
                bool isMissing = (rItem.Decision ?? "").Equals("REJECT_MISSING", StringComparison.OrdinalIgnoreCase);
                // A detail row is linked to a line only by lot name or lot id, compared against
                // the untrimmed ItemId. When no line is found, LineItemId is a new GUID and
                // ItemName falls back to the ItemId.
                var line = rejectedLines.FirstOrDefault(l =>
                    (l.LotName ?? "").Equals(rItem.ItemId, StringComparison.OrdinalIgnoreCase) ||
                    (l.LotId.HasValue && l.LotId.Value.ToString().Equals(rItem.ItemId, StringComparison.OrdinalIgnoreCase)));

                rejectedItemDetails.Add(new InterLibraryReturnItemDetailModel
                {
                    LineItemId = line?.Id ?? Guid.NewGuid(),
                    ItemId = rItem.ItemId,
                    ItemName = line?.ObjectName ?? line?.LotName ?? rItem.ItemId,
                    RejectType = isMissing ? "MISSING" : "DAMAGED_LOST",
                    RejectTypeText = isMissing ? "Thiếu sách" : "Mất/Hỏng",
                    RejectReasonDetail = rItem.RejectReasonDetail,
                    RejectNote = rItem.RejectNote,
                    IsProcessed = false
                });
            }

            // The target library name is taken in order from the request's TargetLibraryName, then
            // the metadata TargetLibraryName, then the order's AccoungtingObjectName, then an
            // empty string.
            var targetLibName = string.IsNullOrWhiteSpace(request.TargetLibraryName)
                ? (string.IsNullOrWhiteSpace(originalTargetLibName) ? (string)orderOriginal.AccoungtingObjectName ?? string.Empty : originalTargetLibName)
                : request.TargetLibraryName;

            // Resolve Receiver (Target Lib)
            var receiverLib = request.TargetLibraryId != Guid.Empty
                ? request.TargetLibraryId
                : (nodeSrcLibId != Guid.Empty ? nodeSrcLibId : ((Guid?)orderOriginal.AccountingObjectId ?? Guid.Empty));

            // receiverLib, set just above, prefers request.TargetLibraryId, then nodeSrcLibId,
            // then the order's AccountingObjectId. The return order swaps roles: the receiving
            // library becomes its source, and the original source library from metadata becomes
            // its target, with a generic name when metadata has none.
            var returnTargetLibName = !string.IsNullOrWhiteSpace(originalSourceLibName) ? originalSourceLibName : "Thư viện quản lý gốc";
            var returnTargetLibId = rawSourceLibOrderedGuid;

            // Each field stores the same text as both value and display text. For example, three
            // rejected items with one REJECT_MISSING give MissingCount 1 and DamagedLostCount 2.
            var pickingMetadata = new List<MetadataValue>
                {
                    new MetadataValue { FieldName = "ParentTransferOrderId", FieldValues = request.OrderId.ToString(), FieldValueTexts = request.OrderId.ToString() },
                    new MetadataValue { FieldName = "ParentTransferOrderNumber", FieldValues = orderOriginal.Name ?? string.Empty, FieldValueTexts = orderOriginal.Name ?? string.Empty },
                    new MetadataValue { FieldName = "OriginTransferOrderNumber", FieldValues = orderOriginal.Name ?? string.Empty, FieldValueTexts = orderOriginal.Name ?? string.Empty },
                    new MetadataValue { FieldName = "SourceLibraryId", FieldValues = receiverLib.ToString(), FieldValueTexts = receiverLib.ToString() },
                    new MetadataValue { FieldName = "SourceLibraryName", FieldValues = targetLibName, FieldValueTexts = targetLibName },
                    new MetadataValue { FieldName = "TargetLibraryId", FieldValues = returnTargetLibId.ToString(), FieldValueTexts = returnTargetLibId.ToString() },
                    new MetadataValue { FieldName = "TargetLibraryName", FieldValues = returnTargetLibName, FieldValueTexts = returnTargetLibName },
                    new MetadataValue { FieldName = "TransferType", FieldValues = "InterLibraryReturn", FieldValueTexts = "InterLibraryReturn" },
                    new MetadataValue { FieldName = "DamagedLostCount", FieldValues = rejectedItemDetails.Count(d => d.RejectType == "DAMAGED_LOST").ToString(), FieldValueTexts = rejectedItemDetails.Count(d => d.RejectType == "DAMAGED_LOST").ToString() },
                    new MetadataValue { FieldName = "MissingCount", FieldValues = rejectedItemDetails.Count(d => d.RejectType == "MISSING").ToString(), FieldValueTexts = rejectedItemDetails.Count(d => d.RejectType == "MISSING").ToString() },
                    new MetadataValue { FieldName = "RejectedItemsJson", FieldValues = Newtonsoft.Json.JsonConvert.SerializeObject(rejectedItemDetails), FieldValueTexts = Newtonsoft.Json.JsonConvert.SerializeObject(rejectedItemDetails) },
                    new MetadataValue { FieldName = "ItemIds", FieldValues = string.Join(",", rejectedItems.Select(i => i.ItemId)), FieldValueTexts = string.Join(",", rejectedItems.Select(i => i.ItemId)) },
                    new MetadataValue { FieldName = "Note", FieldValues = request.Note ?? $"Hoàn trả ĐKCB từ chối từ phiếu {orderOriginal.Name}", FieldValueTexts = request.Note ?? $"Hoàn trả ĐKCB từ chối từ phiếu {orderOriginal.Name}" },
                    new MetadataValue { FieldName = "CreatedByUserName", FieldValues = actor.FullName ?? actor.UserName ?? "Thủ thư", FieldValueTexts = actor.FullName ?? actor.UserName ?? "Thủ thư" }
                };

            // The return order starts assigned and moves from the request's destination warehouse
            // to the original source warehouse. Location ids are null when those strings do not
            // parse. TotalPicking counts rejected items, not matched lines.
            var returnOrder = new StockPickingRequestModel
            {
                Id = returnOrderId.Value,
                Name = returnOrderNumber,
                Origin = "INTER_LIBRARY_TRANSFER_RETURN",
                VoucherType = "STOCK_TRANSFER_RETURN",
                Description = request.Note ?? $"Hoàn trả ĐKCB từ chối từ phiếu {orderOriginal.Name}",
                MoveType = "direct",
                State = "assigned",
                StateObj = GALREVAN.SWarehouse.Entities.Enums.StockStateEnum.Assigned,
                LocationSrcId = Guid.TryParse(request.DestinationWarehouseId, out var srcW) ? srcW : null,
                LocationSrcName = request.DestinationWarehouseName,
                LocationDestId = Guid.TryParse(originalSourceWarehouseId, out var destW) ? destW : null,
                LocationDestName = originalSourceWarehouseName,
                AccountingObjectId = rawSourceLibOrderedGuid,
                AccoungtingObjectName = originalSourceLibName,
                EffectiveDate = now,
                TotalPicking = rejectedItems.Count,
                IsLocked = false,
                ImmediateTransfer = false,
                Printed = false,
                Reference = returnOrderNumber,
                Metadata = Newtonsoft.Json.JsonConvert.SerializeObject(pickingMetadata), // Lưu metadata JSON string
                MetadataContentObjs = pickingMetadata
            };
            // After the service save, a raw update writes Origin, VoucherType, MetadataContent and
            // the target library name directly onto the new order row.
            await _stockPickingService.SaveAsync(applicationId, returnOrder, actor.UserId);

            // Cập nhật tường minh trường Origin, VoucherType, và MetadataContent lên phiếu
            await connection.ExecuteAsync(@"
                    UPDATE [dbo].[StockPickings]
                    SET MetadataContent = @MetaContent,
                        Origin = 'INTER_LIBRARY_TRANSFER_RETURN',
                        VoucherType = 'STOCK_TRANSFER_RETURN',
                        AccoungtingObjectName = @TargetLibName
                    WHERE Id = @OrderId",
                    new { MetaContent = Newtonsoft.Json.JsonConvert.SerializeObject(pickingMetadata), TargetLibName = returnTargetLibName, OrderId = returnOrderId.Value });

            // Tạo các dòng StockMoveLine cho phiếu Hoàn trả (đảo kho)
            var moveId = Guid.NewGuid();
            // Every return line shares the single move id created just above and starts assigned
            // with quantity 1 and nothing done.
            var returnMoveLines = new List<StockMoveLineRequestModel>();
            foreach (var l in rejectedLines)
            {
                // Source and destination are parsed per line the same way as on the order header,
                // so lines and header agree.
                returnMoveLines.Add(new StockMoveLineRequestModel
                {
                    PickingId = returnOrderId.Value,
                    MoveId = moveId,
                    Reference = returnOrderNumber,
                    ReferenceType = "STOCK_TRANSFER_RETURN",
                    LocationSrcId = Guid.TryParse(request.DestinationWarehouseId, out var returnSrc) ? returnSrc : null,
                    LocationSrcName = request.DestinationWarehouseName, // kho thư viện nhận
                    LocationDestId = Guid.TryParse(originalSourceWarehouseId, out var returnDest) ? returnDest : null,
                    LocationDestName = originalSourceWarehouseName,
                    ObjectId = l.ObjectId,
                    ObjectName = l.ObjectName,
                    ObjectCode = l.ObjectCode,
                    ObjectType = "variant",
                    LotId = l.LotId,
                    LotName = l.LotName,
                    ProductQty = 1,
                    QtyDone = 0,
                    StateObj = GALREVAN.SWarehouse.Entities.Enums.StockStateEnum.Assigned,
                    IsDone = false
                });
            }
            // The move is saved only when at least one rejected line matched. Rejected items that
            // match no line still appear in the order's metadata and counts but get no move.
            // ProductQty equals the number of lines.
            if (returnMoveLines.Any())
            {
                var returnMove = new StockMoveRequestModel
                {
                    Id = moveId,
                    PickingId = returnOrderId.Value,
                    Name = $"Hoàn trả sách từ chối ({orderOriginal.Name})",
                    Origin = "INTER_LIBRARY_TRANSFER_RETURN",
                    Reference = returnOrderNumber,
                    ReferenceType = "STOCK_TRANSFER_RETURN",
                    ProductQty = returnMoveLines.Count,
                    StateObj = GALREVAN.SWarehouse.Entities.Enums.StockStateEnum.Assigned,
                    Date = now,
                    Movelines = returnMoveLines
                };
                await _stockMoveService.SaveAsync(applicationId, new List<StockMoveRequestModel> { returnMove }, true, actor.UserId);
            }
        }

        // Kiểm tra xem phiếu gốc đã hoàn tất chưa (nếu tất cả các dòng sách đều đã xử lý)
        var counters = await connection.QueryFirstOrDefaultAsync<(int TotalCount, int DoneCount)>(@"
                SELECT 
                    COUNT(*) AS TotalCount,
                    SUM(CASE WHEN sml.IsDone = 1 OR sml.State IN ('completed', 'done', 'rejected', 'cancelled') THEN 1 ELSE 0 END) AS DoneCount
                FROM [dbo].[StockMoveLines] sml WITH (NOLOCK)
                WHERE sml.PickingId = @OrderId", new { OrderId = request.OrderId });

        // A line counts as done when IsDone is 1 or its state is in the listed set, and an order
        // with zero lines never completes. For example, five lines with three accepted and two
        // rejected give 5 of 5, so the order completes; a line matched by no item keeps it open.
        bool isOrderCompleted = counters.TotalCount > 0 && counters.DoneCount >= counters.TotalCount;

        if (isOrderCompleted)
        {
            // The order and all of its moves are set completed in one batch of two UPDATE
            // statements, stamped with the same time and actor.
            await connection.ExecuteAsync(@"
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
                ", new { OrderId = request.OrderId, ApplicationId = applicationId, Now = now, ActorId = actor.UserId });
        }

        // Đồng bộ toàn bộ variants vừa thay đổi lên Node Cache & MeilliSearch (Legacy data sync)
        var affectedVariants = oldMoveLines
            .Where(l => l.LotId.HasValue && l.LotId.Value != Guid.Empty)
            .Select(l => l.LotId.Value)
            .Distinct()
            .ToList();

        // The sync covers every lot on the original order's lines, including lines no item in this
        // request touched, and is skipped when no line has a lot id.
        if (affectedVariants.Count > 0)
        {
            await SyncVariantsToNodeCacheAndSearchAsync(applicationId, affectedVariants);
        }

        // The message and counts come from the request's item lists, not from matched lines, and
        // the return number appears only when items were rejected.
        return new ReceiveTransferV2ResultModel
        {
            Success = true,
            Message = rejectedItems.Any() ? $"Đã tiếp nhận {acceptedItems.Count} cuốn và tạo phiếu hoàn trả {returnOrderNumber} cho {rejectedItems.Count} cuốn từ chối" : $"Đã tiếp nhận thành công {acceptedItems.Count} cuốn",
            AcceptedCount = acceptedItems.Count,
            RejectedCount = rejectedItems.Count,
            ReturnOrderId = returnOrderId,
            ReturnOrderNumber = returnOrderNumber,
            IsOrderCompleted = isOrderCompleted
        };
    }
}
