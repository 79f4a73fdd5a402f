/*
 * Dispatches an inter-library transfer in one pass. It cleans the requested item identifiers and
 * resolves them, by code or id, to variant rows and their title and author metadata with a single
 * SQL batch. It then saves a stock picking and stock moves grouped by parent node, and marks each
 * resolved variant as dispatched. The picking id and order number generated at the start tie the
 * picking, moves and move lines together. The picking is saved before the moves, the moves before
 * the move-line check, and the variant metadata and status updates come last, all on the context's
 * shared connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Logging.Business;
using GALREVAN.SLibrary.Business;
using GALREVAN.SLibrary.DB;
using GALREVAN.SWarehouse.Business.Models.StockMove;
using GALREVAN.SWarehouse.Business.Models.StockMoveLine;
using GALREVAN.SWarehouse.Business.Stock.StockMove;
using GALREVAN.SWarehouse.Business.Stock.StockMoveLine;
using GALREVAN.SWarehouse.Business.Stock.StockPicking;
using GALREVAN.SWarehouse.Business.Stock.StockPicking.Models;
using GALREVAN.SWarehouse.Entities.Enums;
using Microsoft.Extensions.Logging;
namespace GALREVAN.SLibrary.Business.InterLibraryTransfer
{
    public partial class InterLibraryTransferService : IInterLibraryTransferService
    {
        /// <summary>
        /// Returns an order model built from the request plus the generated id, number and
        /// timestamp, and throws ArgumentException when no usable item identifier is supplied.
        /// </summary>
        public async Task<InterLibraryTransferOrderModel> DispatchTransferAsync(Guid applicationId, DispatchTransferRequestModel request, RequestUser actor)
        {
            // Every move line, and every move for an item without a parent, uses this quantity,
            // while a grouped move's quantity is the number of items in its group.
            int qtyDefault = 1;
            // ItemIds wins whenever it has at least one entry, and VariantIds is used only
            // otherwise; entries in either list may be codes or Guid strings.
            var rawItems = (request.ItemIds != null && request.ItemIds.Any()) ? request.ItemIds : (request.VariantIds ?? new List<string>());
            if (request == null || rawItems == null || !rawItems.Any())
                throw new ArgumentException("Danh sách ĐKCB luân chuyển không được để trống");

            // Blank entries are dropped, the rest trimmed, and duplicates removed
            // case-insensitively, keeping the first spelling seen, so [" A1", "a1", "", "B2"]
            // becomes ["A1", "B2"].
            var cleanItemIds = rawItems
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => x.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Reached when every supplied entry was null or whitespace.
            if (!cleanItemIds.Any())
                throw new ArgumentException("Danh sách ĐKCB không hợp lệ");

            // The UTC time stamps the picking, the moves, the variant updates and the returned
            // order, while the local time is used only to build the order number, "LC" followed by
            // fourteen digits from year to second.
            var recordedAt = DateTime.UtcNow;
            var pickingId = Guid.NewGuid();
            var now = DateTime.Now;
            var orderNumber = "LC" + now.ToString("yyyyMMddHHmmss");

            // The connection comes from the EF context and is opened here if needed so the Dapper
            // queries and the helper methods below all share it; this method does not close it.
            var conn = this._db.Database.GetDbConnection();
            if (conn.State != ConnectionState.Open) await conn.OpenAsync();

            // Only entries that parse as a Guid go into the Ids list, but every cleaned entry also
            // goes into Codes, so a Guid-shaped entry is tested against both Code and Id.
            var variantIds = cleanItemIds.Where(x => Guid.TryParse(x, out _)).Select(x => Guid.Parse(x)).ToList();

            // The batch first collects distinct non-deleted 'variant' folders of the application
            // matched by code or by id, then for each adds the parent's name and a title and
            // author taken from the variant's own metadata, falling back to the parent's; NULLIF
            // turns empty strings into NULL so COALESCE moves on to the next source, and the
            // author lookups prefer '100a', then 'TacGia', then '245c'.
            var infoSql = @"
                DECLARE @MatchedVariants TABLE (
                    Id UNIQUEIDENTIFIER PRIMARY KEY,
                    Code NVARCHAR(256),
                    Name NVARCHAR(512),
                    ParentId UNIQUEIDENTIFIER
                );

                INSERT INTO @MatchedVariants (Id, Code, Name, ParentId)
                SELECT DISTINCT u.Id, u.Code, u.Name, u.ParentId
                FROM (
                    SELECT v1.Id, v1.Code, v1.Name, v1.ParentId
                    FROM [dbo].[VirtualFolders] v1 WITH (NOLOCK)
                    WHERE v1.ApplicationId = @ApplicationId AND v1.Type = 'variant' AND v1.IsDeleted = 0 AND v1.Code IN @Codes
                    UNION ALL
                    SELECT v2.Id, v2.Code, v2.Name, v2.ParentId
                    FROM [dbo].[VirtualFolders] v2 WITH (NOLOCK)
                    WHERE v2.ApplicationId = @ApplicationId AND v2.Type = 'variant' AND v2.IsDeleted = 0 AND v2.Id IN @Ids
                ) u;

                SELECT v.Id, v.Code, v.Name, v.ParentId, p.Name AS ParentName,
                       COALESCE(NULLIF(m245v.StringValue, ''), m245p.StringValue) AS Title245,
                       COALESCE(NULLIF(m100v.StringValue, ''), m100p.StringValue) AS Author100
                FROM @MatchedVariants v
                LEFT JOIN [dbo].[VirtualFolders] p WITH (NOLOCK) ON v.ParentId = p.Id
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = v.Id AND MetaFieldName IN ('245a', 'NhanDe', 'Title')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                ) m245v
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE v.ParentId IS NOT NULL AND NodeId = v.ParentId AND MetaFieldName IN ('245a', 'NhanDe', 'Title')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                ) m245p
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = v.Id AND MetaFieldName IN ('100a', 'TacGia', '245c')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                    ORDER BY CASE WHEN MetaFieldName = '100a' THEN 1 WHEN MetaFieldName = 'TacGia' THEN 2 ELSE 3 END
                ) m100v
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE v.ParentId IS NOT NULL AND NodeId = v.ParentId AND MetaFieldName IN ('100a', 'TacGia', '245c')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                    ORDER BY CASE WHEN MetaFieldName = '100a' THEN 1 WHEN MetaFieldName = 'TacGia' THEN 2 ELSE 3 END
                ) m100p";

            // Dapper expands the IN @Codes and IN @Ids lists into parameter lists; when no entry
            // parses as a Guid the Ids list holds a single Guid.Empty so that IN list is never
            // empty.
            var variantInfos = (await conn.QueryAsync<VariantInfoRaw>(infoSql, new
            {
                ApplicationId = applicationId,
                Codes = cleanItemIds,
                Ids = variantIds.Any() ? variantIds : new List<Guid> { Guid.Empty }
            })).ToList();

            // Each variant is keyed both by its code and by its Id string, case-insensitively, so
            // an input given either way, in any letter case, finds the same record; if two
            // variants share a code the one read later replaces the earlier under that key.
            var variantLookup = new Dictionary<string, VariantInfoRaw>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in variantInfos)
            {
                var code = v.Code ?? string.Empty;
                var idStr = v.Id.ToString();
                // A variant with no code is reachable only through its Id string.
                if (!string.IsNullOrEmpty(code)) variantLookup[code] = v;
                variantLookup[idStr] = v;
            }

            // Metadata chuyển giao
            var metadata = new List<GALREVAN.Framework.Entities.Metadata.MetadataValue>();
            // Every transfer metadata entry stores the same string in FieldValues and
            // FieldValueTexts, and null names or ids become empty strings rather than being left
            // out.
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "SourceLibraryId", FieldValues = request.SourceLibraryId.ToString(), FieldValueTexts = request.SourceLibraryId.ToString() });
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "SourceLibraryName", FieldValues = request.SourceLibraryName ?? string.Empty, FieldValueTexts = request.SourceLibraryName ?? string.Empty });
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "SourceWarehouseId", FieldValues = request.SourceWarehouseId ?? string.Empty, FieldValueTexts = request.SourceWarehouseId ?? string.Empty });
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "SourceWarehouseName", FieldValues = request.SourceWarehouseName ?? string.Empty, FieldValueTexts = request.SourceWarehouseName ?? string.Empty });

            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "TargetLibraryId", FieldValues = request.TargetLibraryId.ToString(), FieldValueTexts = request.TargetLibraryId.ToString() });
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "TargetLibraryName", FieldValues = request.TargetLibraryName ?? string.Empty, FieldValueTexts = request.TargetLibraryName ?? string.Empty });
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "TargetWarehouseId", FieldValues = request.TargetWarehouseId ?? string.Empty, FieldValueTexts = request.TargetWarehouseId ?? string.Empty });
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "TargetWarehouseName", FieldValues = request.TargetWarehouseName ?? string.Empty, FieldValueTexts = request.TargetWarehouseName ?? string.Empty });

            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "TransferType", FieldValues = "InterLibraryTransfer", FieldValueTexts = "InterLibraryTransfer" });
            // TotalItems and ItemIds describe the cleaned list, including entries that matched no
            // variant.
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "TotalItems", FieldValues = cleanItemIds.Count.ToString(), FieldValueTexts = cleanItemIds.Count.ToString() });
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "ItemIds", FieldValues = string.Join(",", cleanItemIds), FieldValueTexts = string.Join(",", cleanItemIds) });
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "Note", FieldValues = request.Note ?? string.Empty, FieldValueTexts = request.Note ?? string.Empty });

            // The creator name falls back from FullName to UserName to a fixed label.
            var createdName = actor.FullName ?? actor.UserName ?? "Thủ thư";
            metadata.Add(new GALREVAN.Framework.Entities.Metadata.MetadataValue { FieldName = "CreatedByUserName", FieldValues = createdName, FieldValueTexts = createdName });

            var metadataObjs = metadata;
            // The same list is kept twice on the picking, serialized as JSON in Metadata and as
            // objects in MetadataContentObjs.
            var metadataJson = Newtonsoft.Json.JsonConvert.SerializeObject(metadataObjs);

            // A warehouse id that is missing or not a Guid gives a null location id here, while
            // its name is still passed through.
            var srcWhGuid = Guid.TryParse(request.SourceWarehouseId, out var sw) ? sw : (Guid?)null;
            var destWhGuid = Guid.TryParse(request.TargetWarehouseId, out var dw) ? dw : (Guid?)null;

            // The picking's Id is the pre-generated pickingId that every move and move line below
            // points to; its Description uses the note whenever it is non-null, even if empty, and
            // otherwise a sentence built from the two library names.
            var picking = new StockPickingRequestModel
            {
                Id = pickingId,
                Name = orderNumber,
                Origin = "INTER_LIBRARY_TRANSFER",
                VoucherType = "STOCK_TRANSFER",
                Description = request.Note ?? $"Luân chuyển từ {request.SourceLibraryName} sang {request.TargetLibraryName}",
                MoveType = "direct",
                State = "assigned",
                StateObj = StockStateEnum.Assigned,
                LocationSrcId = srcWhGuid,
                LocationSrcName = request.SourceWarehouseName,
                LocationDestId = destWhGuid,
                LocationDestName = request.TargetWarehouseName,
                AccountingObjectId = request.TargetLibraryId,
                AccoungtingObjectName = request.TargetLibraryName,
                EffectiveDate = recordedAt,
                TotalPicking = cleanItemIds.Count,
                IsLocked = false,
                ImmediateTransfer = false,
                Printed = false,
                Reference = orderNumber,
                Metadata = metadataJson,
                MetadataContentObjs = metadataObjs
            };

            // The picking is saved before any move so the moves and lines saved later refer to an
            // existing picking.
            await _stockPickingService.SaveAsync(applicationId, picking, actor.UserId);

            var itemsProcessed = new List<InterLibraryTransferItemDetailModel>();

            // Gom nhóm variant theo ParentId (cùng một đầu sách/work node)
            var grouped = new Dictionary<Guid, List<(string ItemId, VariantInfoRaw Info)>>();
            var others = new List<(string ItemId, VariantInfoRaw? Info)>();

            foreach (var itemCode in cleanItemIds)
            {
                // An entry lands in a group only when the lookup found it and its ParentId is
                // present and not Guid.Empty.
                if (variantLookup.TryGetValue(itemCode, out var info) && info != null && info.ParentId.HasValue && info.ParentId.Value != Guid.Empty)
                {
                    var pid = info.ParentId.Value;
                    if (!grouped.ContainsKey(pid))
                        grouped[pid] = new List<(string ItemId, VariantInfoRaw Info)>();
                    grouped[pid].Add((itemCode, info));
                }
                else
                {
                    others.Add((itemCode, info));
                }
            }

            var stockMoveRequests = new List<StockMoveRequestModel>();

            // 1. Xử lý các đầu sách có parentId - gom thành một dòng phiếu xuất
            foreach (var group in grouped)
            {
                var parentId = group.Key;
                var itemsInGroup = group.Value;
                // The group's first item, in cleaned-list order, decides the display name and the
                // move's ObjectCode for the whole group.
                var firstInfo = itemsInGroup[0].Info;

                var parentTitle = firstInfo.Title245;
                var parentAuthor = firstInfo.ParentName;
                var variantName = firstInfo.Name;

                // The display name is the first usable value among the resolved title, the parent
                // name, and the variant name, where the literal "type-variant" counts as unusable,
                // with a fixed label as the last fallback.
                var displayName = !string.IsNullOrWhiteSpace(parentTitle) ? parentTitle :
                                  (!string.IsNullOrWhiteSpace(parentAuthor) && parentAuthor != "type-variant" ? parentAuthor :
                                  (!string.IsNullOrWhiteSpace(variantName) && variantName != "type-variant" ? variantName : "Tài liệu luân chuyển"));

                // The move id is generated here so each line can carry MoveId before the move is
                // saved.
                var stockMoveId = Guid.NewGuid();
                var moveLines = new List<StockMoveLineRequestModel>();

                foreach (var item in itemsInGroup)
                {
                    var variantUid = item.Info.Id;
                    // An item whose variant has no code falls back to the identifier the caller
                    // sent.
                    var variantCode = item.Info.Code != null ? item.Info.Code : item.ItemId;

                    // In a grouped line ObjectId is the parent id while LotId is the variant id,
                    // so each physical item is recorded as a lot of the parent object, with
                    // nothing done yet (QtyDone 0).
                    moveLines.Add(new StockMoveLineRequestModel
                    {
                        PickingId = pickingId,
                        MoveId = stockMoveId,
                        Reference = orderNumber,
                        ReferenceType = "STOCK_TRANSFER",
                        LocationSrcId = srcWhGuid,
                        LocationSrcName = request.SourceWarehouseName,
                        LocationDestId = destWhGuid,
                        LocationDestName = request.TargetWarehouseName,
                        ObjectId = parentId.ToString(),
                        ObjectName = displayName,
                        ObjectCode = variantCode,
                        ObjectType = "variant",
                        LotId = variantUid,
                        LotName = variantCode,
                        ProductQty = qtyDefault,
                        QtyDone = 0M,
                        StateObj = StockStateEnum.Assigned,
                        IsDone = false
                    });

                    // One detail row is returned per item, with the target library set as the
                    // managing library and status "InProgress".
                    itemsProcessed.Add(new InterLibraryTransferItemDetailModel
                    {
                        LineItemId = Guid.NewGuid(),
                        ItemId = variantCode,
                        ItemName = displayName,
                        ManagingLibraryName = request.TargetLibraryName,
                        SourceWarehouseName = request.SourceWarehouseName,
                        DestinationWarehouseName = request.TargetWarehouseName,
                        Status = "InProgress"
                    });
                }

                // The grouped move carries the parent id as ObjectId and the number of items in
                // the group as ProductQty.
                stockMoveRequests.Add(new StockMoveRequestModel
                {
                    Id = stockMoveId,
                    PickingId = pickingId,
                    Name = displayName,
                    Origin = "INTER_LIBRARY_TRANSFER",
                    Reference = orderNumber,
                    ReferenceType = "STOCK_TRANSFER",
                    LocationSrcId = srcWhGuid,
                    LocationSrcName = request.SourceWarehouseName,
                    LocationDestId = destWhGuid,
                    LocationDestName = request.TargetWarehouseName,
                    ProductQty = itemsInGroup.Count,
                    ObjectId = parentId,
                    ObjectName = displayName,
                    ObjectCode = firstInfo.Code != null ? firstInfo.Code : string.Empty,
                    ObjectType = "variant",
                    StateObj = StockStateEnum.Assigned,
                    Date = recordedAt,
                    DateExpected = recordedAt,
                    Movelines = moveLines
                });
            }

            // 2. Xử lý các item không có parentId
            foreach (var other in others)
            {
                // Each ungrouped item gets its own move id and a move holding exactly one line.
                var uId = Guid.NewGuid();
                // Info is null for entries that matched no variant, so name and code fall back to
                // the caller's identifier.
                var otherName = other.Info != null ? other.Info.Name : other.ItemId;
                var otherCode = other.Info != null ? (other.Info.Code != null ? other.Info.Code : other.ItemId) : other.ItemId;
                // The object and lot id is the variant's Id when known, else the entry itself when
                // it parses as a Guid, else a fresh Guid that links to no stored record.
                var otherStateId = other.Info != null ? other.Info.Id : (Guid.TryParse(other.ItemId, out var parsedGuid) ? parsedGuid : Guid.NewGuid());

                // Unlike grouped items, an ungrouped item falls back straight to its code when its
                // name is empty or "type-variant".
                var displayName = !string.IsNullOrWhiteSpace(otherName) && otherName != "type-variant" ? otherName : otherCode;

                var moveLines = new List<StockMoveLineRequestModel>
                {
                    new StockMoveLineRequestModel
                    {
                        PickingId = pickingId,
                        MoveId = uId,
                        Reference = orderNumber,
                        ReferenceType = "STOCK_TRANSFER",
                        LocationSrcId = srcWhGuid,
                        LocationSrcName = request.SourceWarehouseName,
                        LocationDestId = destWhGuid,
                        LocationDestName = request.TargetWarehouseName,
                        ObjectId = otherStateId.ToString(),
                        ObjectName = displayName,
                        ObjectCode = otherCode,
                        ObjectType = "variant",
                        LotId = otherStateId,
                        LotName = otherCode,
                        ProductQty = qtyDefault,
                        QtyDone = 0M,
                        StateObj = StockStateEnum.Assigned,
                        IsDone = false
                    }
                };

                stockMoveRequests.Add(new StockMoveRequestModel
                {
                    Id = uId,
                    PickingId = pickingId,
                    Name = displayName,
                    Origin = "INTER_LIBRARY_TRANSFER",
                    Reference = orderNumber,
                    ReferenceType = "STOCK_TRANSFER",
                    LocationSrcId = srcWhGuid,
                    LocationSrcName = request.SourceWarehouseName,
                    LocationDestId = destWhGuid,
                    LocationDestName = request.TargetWarehouseName,
                    ProductQty = qtyDefault,
                    ObjectId = otherStateId,
                    ObjectName = displayName,
                    ObjectCode = otherCode,
                    ObjectType = "variant",
                    StateObj = StockStateEnum.Assigned,
                    Date = recordedAt,
                    DateExpected = recordedAt,
                    Movelines = moveLines
                });

                itemsProcessed.Add(new InterLibraryTransferItemDetailModel
                {
                    LineItemId = Guid.NewGuid(),
                    ItemId = otherCode,
                    ItemName = displayName,
                    ManagingLibraryName = request.TargetLibraryName,
                    SourceWarehouseName = request.SourceWarehouseName,
                    DestinationWarehouseName = request.TargetWarehouseName,
                    Status = "InProgress"
                });
            }

            // Chèn mảng StockMoves
            if (stockMoveRequests.Any())
            {
                // Moves are saved with their nested line lists in one call.
                await _stockMoveService.SaveAsync(applicationId, stockMoveRequests, true, actor.UserId);

                // Kiểm tra MoveLines
                var savedLines = await _stockMoveLineService.ListAllAsync(applicationId, new StockMoveLineQueryModel { PickingId = pickingId });
                if (!savedLines.ToList().Any())
                {
                    var lineRequests = stockMoveRequests.SelectMany(m => m.Movelines).ToList();
                    if (lineRequests.Any())
                    {
                        await _stockMoveLineService.PatchUpdateAsync(applicationId, lineRequests, actor.UserId, false);
                    }
                }
            }

            // Cập nhật trạng thái để biết sách/tài liệu có luân chuyển hoặc không
            var dispatchedStatusText = $"Đang vận chuyển ({request.SourceLibraryName} -> {request.TargetLibraryName})";

            // These two fields are written to every dispatched variant, and their keys are
            // compared case-insensitively.
            var dispatchMetaFields = new Dictionary<string, (string FieldValues, string TextValue)>(StringComparer.OrdinalIgnoreCase)
            {
                { "9520", ("false", "Đang luân chuyển") },
                { "KhoDangKiCaBietName", (dispatchedStatusText, dispatchedStatusText) }
            };

            // The set collects each variant id once, so the final sync sees no duplicates even
            // when two entries resolve to the same variant.
            var dispatchedVariantIds = new HashSet<Guid>();
            // Entries already found by the batch query use its id; any other entry is resolved one
            // at a time through ResolveVariantWithOperationalMetaAsync, which may also return
            // metadata rows that are handed to the upsert.
            foreach (var itemCode in cleanItemIds)
            {
                Guid? dispatchedVid = null;
                List<(Guid NodeId, string FieldValues)>? preloadedMeta = null;
                if (variantLookup.TryGetValue(itemCode, out var vInfo) && vInfo != null && vInfo.Id != Guid.Empty)
                {
                    dispatchedVid = vInfo.Id;
                }
                else
                {
                    // This fallback runs a separate lookup for every entry the first query did not
                    // match, so unmatched entries cost one call each.
                    var resolved = await ResolveVariantWithOperationalMetaAsync(conn, applicationId, itemCode);
                    if (resolved != null)
                    {
                        dispatchedVid = resolved.Id;
                        preloadedMeta = resolved.RegularMetaRows;
                    }
                }

                // Entries that still resolve to no variant are skipped here without error, though
                // they keep their move and still appear in the returned items.
                if (dispatchedVid.HasValue && dispatchedVid.Value != Guid.Empty)
                {
                    await UpsertVariantMetadataByPkAsync(conn, applicationId, dispatchedVid.Value, dispatchMetaFields, preloadedMeta);

                    // Each variant's Status is set to 1 and its modified time to the same UTC
                    // stamp as the picking, as a separate statement per variant on the shared
                    // connection.
                    await conn.ExecuteAsync(
                        @"UPDATE [dbo].[VirtualFolders] SET Status = 1, LastModifiedOnDate = @Now WHERE Id = @VariantId",
                        new { Now = recordedAt, VariantId = dispatchedVid.Value });

                    dispatchedVariantIds.Add(dispatchedVid.Value);
                }
            }

            // The sync runs only when at least one variant was updated, and then once for the
            // whole set.
            if (dispatchedVariantIds.Count > 0)
            {
                await SyncVariantsToNodeCacheAndSearchAsync(applicationId, dispatchedVariantIds);
            }

            // Items are listed with grouped items first, group by group, then the ungrouped ones,
            // so their order can differ from the request; the order-level status is always
            // "InProgress".
            return new InterLibraryTransferOrderModel
            {
                OrderId = pickingId,
                OrderNumber = orderNumber,
                SourceLibraryId = request.SourceLibraryId,
                SourceLibraryName = request.SourceLibraryName,
                SourceWarehouseId = request.SourceWarehouseId ?? string.Empty,
                SourceWarehouseName = request.SourceWarehouseName ?? string.Empty,
                TargetLibraryId = request.TargetLibraryId,
                TargetLibraryName = request.TargetLibraryName,
                TargetWarehouseId = request.TargetWarehouseId,
                TargetWarehouseName = request.TargetWarehouseName,
                CreatedOnDate = recordedAt,
                Status = "InProgress",
                StatusText = "Đang vận chuyển",
                Note = request.Note,
                TotalItems = cleanItemIds.Count,
                ItemIds = cleanItemIds,
                Items = itemsProcessed
            };
        }
    }
}
