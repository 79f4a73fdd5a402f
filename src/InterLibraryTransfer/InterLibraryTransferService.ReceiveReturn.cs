/*
 * Receives a returned inter-library transfer order and applies the librarian's per-item decisions.
 * The method loads the return picking and reads library ids from its metadata. It then applies
 * damaged, lost or liquidated decisions and still-missing codes to each item's metadata, status
 * and stock. After that it refreshes caches for the touched items and, when requested, dispatches
 * found items again in the original direction. Finally it records each item's action in the
 * order's rejected-items JSON and marks the picking, its moves and its move lines as completed.
 */
using System.Data;
using Dapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;
using Newtonsoft.Json;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer;

public partial class InterLibraryTransferService : IInterLibraryTransferService
{
    /// <summary>
    /// Steps run in a fixed order, and the request's decision lists are modified in place before
    /// use. Any code listed for re-dispatch is removed from the damaged/lost and missing lists so
    /// that steps 3 and 4 leave it unchanged for the transfer in step 6. When a code sits in both
    /// the decisions and the missing list, step 4 runs later, so its lost state and SET_LOST action
    /// win.
    /// </summary>
    public async Task<ReceiveReturnOrderResultModel> ReceiveReturnOrderAsync(
        Guid applicationId,
        ReceiveReturnOrderRequestModel request,
        RequestUser actor)
    {
        // Only a missing request or an empty order id is rejected here; an id for an order that
        // does not exist fails at the lookup below.
        if (request == null || request.ReturnOrderId == Guid.Empty)
        {
            throw new ArgumentException("Mã phiếu hoàn trả không hợp lệ");
        }

        // The connection belongs to the EF context and is opened here only when needed. It is not
        // closed here, so it stays open for the rest of the method and for the helpers it is
        // passed to.
        var conn = _db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open)
        {
            await conn.OpenAsync();
        }

        // One timestamp is taken once and reused by every update below, so all rows touched by
        // this receipt carry the same modification and done time.
        var recordedAt = DateTime.UtcNow;

        // 1. Fetch Return Order Stock Picking
        var returnPicking = await conn.QueryFirstOrDefaultAsync(@"
                SELECT Id, Name, Origin, State, LocationSrcId, LocationSrcName, LocationDestId, LocationDestName,
                       AccountingObjectId, AccoungtingObjectName, MetadataContent, Description
                FROM [dbo].[StockPickings] WITH (NOLOCK)
                WHERE Id = @OrderId AND ApplicationId = @ApplicationId", new { OrderId = request.ReturnOrderId, ApplicationId = applicationId });

        // The lookup is scoped by both order id and application id, so an order from another
        // application is reported the same way as a missing one.
        if (returnPicking == null)
        {
            throw new ArgumentException("Không tìm thấy thông tin phiếu hoàn trả");
        }

        // The state is trimmed and compared without case. Any state other than completed or
        // cancelled, including null, lets processing continue.
        string returnState = returnPicking.State;
        if (string.Equals(returnState?.Trim(), "completed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(returnState?.Trim(), "cancelled", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Phiếu hoàn trả đã được xử lý hoặc đã hủy");
        }

        // Metadata is flattened into name-to-value pairs. FieldValues is preferred and
        // FieldValueTexts is the fallback, and a later entry with the same name overwrites an
        // earlier one. JSON that cannot be parsed is ignored and leaves the dictionary empty.
        var mdict = new Dictionary<string, string>();
        string returnMetaStr = returnPicking.MetadataContent;
        if (!string.IsNullOrWhiteSpace(returnMetaStr))
        {
            try
            {
                var metaList = JsonConvert.DeserializeObject<List<MetadataValue>>(returnMetaStr);
                if (metaList != null)
                {
                    foreach (var m in metaList)
                    {
                        if (!string.IsNullOrEmpty(m.FieldName))
                        {
                            mdict[m.FieldName] = m.FieldValues ?? m.FieldValueTexts ?? string.Empty;
                        }
                    }
                }
            }
            catch { }
        }

        // The roles are swapped on purpose: the return order's source library is the original
        // transfer's target, and its target is the original source. The re-dispatch in step 6
        // therefore runs in the original direction.
        mdict.TryGetValue("SourceLibraryId", out var origTargetLibIdStr);
        mdict.TryGetValue("SourceLibraryName", out var origTargetLibName);
        mdict.TryGetValue("TargetLibraryId", out var origSrcLibIdStr);
        mdict.TryGetValue("TargetLibraryName", out var origSrcLibName);

        // A missing or unparsable id becomes Guid.Empty, which later code treats as no library.
        Guid origTargetLibId = Guid.TryParse(origTargetLibIdStr, out var _oTgt) ? _oTgt : Guid.Empty;
        Guid origSrcLibId = Guid.TryParse(origSrcLibIdStr, out var _oSrc) ? _oSrc : Guid.Empty;

        // Incremented once per decision whose code resolves to an item, whichever action branch
        // runs. Unresolved codes and the missing-item list in step 4 do not count.
        int processedDamaged = 0;
        
        // 2. Separate re-dispatched missing items from the damaged/lost items list (they are sent again in step 6)
        var reDispatchCodeSet = (request.ReDispatchMissingItemIds ?? new List<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Matching is trimmed and case-insensitive. For example, re-dispatch code " B1 " removes a
        // decision for "b1". The null-conditional operators leave a null list null.
        if (reDispatchCodeSet.Any())
        {
            // Filter out these codes from DamagedLostDecisions and MissingNotFoundItemIds (to avoid setting status to lost/found)
            request.DamagedLostDecisions = request.DamagedLostDecisions?
                .Where(d => !string.IsNullOrWhiteSpace(d.ItemId) && !reDispatchCodeSet.Contains(d.ItemId.Trim()))
                .ToList();
            request.MissingNotFoundItemIds = request.MissingNotFoundItemIds?
                .Where(c => !string.IsNullOrWhiteSpace(c) && !reDispatchCodeSet.Contains(c.Trim()))
                .ToList();
        }

        // Track variant IDs that are updated here
        var affectedVariantIds = new HashSet<Guid>();
        
        // Map of itemId/barcode -> action selected in the frontend for appending to JSON log
        var processedActionByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Re-dispatch codes are seeded first, and a later decision for the same key would
        // overwrite them. Step 2 removes such decisions, so in practice these keep REDISPATCH.
        foreach (var c in reDispatchCodeSet)
        {
            processedActionByCode[c] = "REDISPATCH"; // marked as REDISPATCH for tracking in the returning items log
        }

        // Location/warehouse metadata cache to eliminate N+1 queries
        var whInfoCache = new Dictionary<Guid, (string? Name, Guid? PartnerId)>();

        // 3. Process damaged/lost decisions from request
        if (request.DamagedLostDecisions != null && request.DamagedLostDecisions.Any())
        {
            // A decision with a blank code, or a code that does not resolve to an item, is skipped
            // without changes and without an entry in the action map.
            foreach (var dec in request.DamagedLostDecisions)
            {
                var cleanCode = dec.ItemId?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(cleanCode))
                {
                    continue;
                }

                var vInfo = await ResolveVariantWithOperationalMetaAsync(conn, applicationId, cleanCode);
                if (vInfo == null)
                {
                    continue;
                }

                var variantGuid = vInfo.Id;
                // The resolved item code is preferred for logging and stock records, and the
                // trimmed request code is the fallback.
                var actualCode = !string.IsNullOrWhiteSpace(vInfo.Code) ? vInfo.Code : cleanCode;
                var currentStatus = vInfo.Status;
                // These existing values decide the KEEP_EXISTING branch: whether the item was
                // already lost and whether it carries damage information.
                var existing9520 = vInfo.Code9520?.Trim();
                var existing9524 = vInfo.Code9524?.Trim();
                var existing9524Text = vInfo.Text9524?.Trim();
                var managingLibId = vInfo.ManagingLibId;

                // Warehouse resolution & Partner ID lookup (cached)
                Guid? whGuid = Guid.TryParse(dec.WarehouseId, out var parsedWh) && parsedWh != Guid.Empty
                    ? parsedWh
                    : null;
                // A warehouse name sent with the decision wins over the name stored for the
                // location.
                string? whName = !string.IsNullOrWhiteSpace(dec.WarehouseName)
                    ? dec.WarehouseName.Trim()
                    : null;

                Guid? whPartnerId = null;
                if (whGuid.HasValue)
                {
                    // The cache also stores the default tuple returned when no location row
                    // matches. A repeated unknown id therefore does not query again and yields
                    // null name and partner.
                    if (!whInfoCache.TryGetValue(whGuid.Value, out var cached))
                    {
                        cached = await conn.QueryFirstOrDefaultAsync<(string? Name, Guid? PartnerId)>(
                            "SELECT TOP 1 Name, PartnerId FROM [dbo].[StockLocation] WITH (NOLOCK) WHERE Id = @WhId",
                            new { WhId = whGuid.Value });
                        whInfoCache[whGuid.Value] = cached;
                    }

                    whPartnerId = cached.PartnerId;
                    if (string.IsNullOrWhiteSpace(whName))
                    {
                        // The fallback order is the request name, then the location name, then the
                        // warehouse id as text.
                        whName = cached.Name ?? whGuid.Value.ToString();
                    }
                }

                // The warehouse's partner takes precedence over the original source library. With
                // neither, the item counts as internal.
                Guid? assignedCampusId = whPartnerId ?? (origSrcLibId != Guid.Empty ? origSrcLibId : null);

                // Both sides must be known and differ. For example, partner null, original source
                // A and managing library B give A ≠ B, so the flag is "1"; a null managing library
                // gives "0".
                bool isInterLibrary = assignedCampusId.HasValue && managingLibId.HasValue && (assignedCampusId.Value != managingLibId.Value);
                var isInterLibraryStr = isInterLibrary ? "1" : "0";
                var isInterLibraryText = isInterLibrary ? "Lưu giữ liên thư viện" : "Nội bộ";

                // A null action means KEEP_EXISTING, and any unrecognised action also falls into
                // the final else branch.
                var processedAction = (dec.Action ?? "KEEP_EXISTING").Trim().ToUpperInvariant();

                // Log the decision mapping for rejected item logging later
                processedActionByCode[actualCode] = processedAction;
                // Both the resolved code and the request code are keyed, so step 7 finds the
                // action whichever form the rejected-items JSON holds.
                processedActionByCode[cleanCode] = processedAction;

                // Only keys put in this map are upserted onto the item, and keys are compared
                // without case.
                var fieldsMap = new Dictionary<string, (string val, string txt)>(StringComparer.OrdinalIgnoreCase);
                bool shouldZeroStock = false;
                bool shouldUpdateWarehouse = false;
                int? targetVariantStatus = null; // null = keep existing VirtualFolder status

                // All four damage and loss actions share one outcome: the item is marked lost with
                // the damage flag set and given status 1.
                if (processedAction == "SET_DAMAGED_LOST" || processedAction == "SET_DAMAGED_PARTIAL" || processedAction == "SET_DAMAGED_TOTAL" || processedAction == "SET_LOST")
                {
                    // When a book is damaged, lost, or missing, mark the variant status as 'Lost/Missing'.
                    fieldsMap["9520"] = ("lost", "Hỏng / mất sách");
                    fieldsMap["9524"] = ("true", "Hỏng / mất sách");
                    fieldsMap["IsInterLibrary"] = (isInterLibraryStr, isInterLibraryText);
                    // Stock is not zeroed here. When a warehouse is given, the stock location
                    // record is moved to it below instead.
                    targetVariantStatus = 1;
                    
                    // Update warehouse of record so the inventory reflects the book's physical location
                    shouldUpdateWarehouse = whGuid.HasValue;
                    processedDamaged++;
                }
                else if (processedAction == "SET_LIQUIDATED")
                {
                    // Liquidation keeps a lost marker when the item was already lost, and
                    // otherwise marks it out of circulation.
                    bool wasLost = string.Equals(existing9520, "lost", StringComparison.OrdinalIgnoreCase);
                    string liqStatusVal = wasLost ? "lost" : "false";
                    string liqStatusText = wasLost ? "Sách mất" : "Ngừng lưu thông";

                    fieldsMap["9520"] = (liqStatusVal, liqStatusText);
                    fieldsMap["IsInterLibrary"] = ("0", "Nội bộ");
                    // The interlibrary flag is forced to internal and no warehouse is written;
                    // only the stock is zeroed.
                    targetVariantStatus = 2; // Liquidated / Disposed (ngừng lưu thông)
                    shouldZeroStock = true; // Zero out warehouse count in VirtualFolders and StockQuantLocations
                    processedDamaged++;
                }
                else // KEEP_EXISTING
                {
                    // Liquidated books stay liquidated, lost books stay lost,
                    // books with damage details are kept out of circulation,
                    // all others become available for borrowing.
                    bool isLiquidated = currentStatus == 2;
                    // The checks run in priority order: liquidated (status 2), then lost, then
                    // damaged, then clean. For example, a liquidated item that was lost stays
                    // status 2 with the lost marker.
                    bool wasLost = string.Equals(existing9520, "lost", StringComparison.OrdinalIgnoreCase);
                    // Damage is detected from either the value or the text of the existing damage
                    // field, and neither is overwritten in this branch.
                    bool hasDamage = !string.IsNullOrWhiteSpace(existing9524) || !string.IsNullOrWhiteSpace(existing9524Text);

                    if (isLiquidated)
                    {
                        // Keep the liquidated state, marking it lost if it was lost
                        string restStatusVal = wasLost ? "lost" : "false";
                        string restStatusText = wasLost ? "Sách mất" : "Ngừng lưu thông";
                        
                        fieldsMap["9520"] = (restStatusVal, restStatusText);
                        targetVariantStatus = 2; // Remain liquidated/disposed (ngừng lưu thông)
                    }
                    else if (wasLost)
                    {
                        // Book is lost from active inventory: reset status to Lost ('lost')
                        fieldsMap["9520"] = ("lost", "Sách mất");
                        targetVariantStatus = 1; // Variant status is Lost/Missing
                    }
                    else if (hasDamage)
                    {
                        // Book has penalty/damage info: set to 'false' (out of circulation)
                        // but preserve damage/condition information in 9524 & 9524text
                        fieldsMap["9520"] = ("false", "Ngừng lưu thông");
                        fieldsMap["IsInterLibrary"] = (isInterLibraryStr, isInterLibraryText);
                        // A damaged return is out of circulation but not lost, so it shares status
                        // 1 with lost items while its damage details stay.
                        targetVariantStatus = 1;
                    }
                    else
                    {
                        // Normal/Clean return: Set to true / 'Xếp giá/ Sẵn sàng cho mượn'
                        fieldsMap["9520"] = ("true", "Xếp giá/ Sẵn sàng cho mượn");
                        fieldsMap["IsInterLibrary"] = (isInterLibraryStr, isInterLibraryText);
                        // Only a clean, unliquidated and not-lost item becomes available for loan.
                        targetVariantStatus = 0; // Available to borrow
                    }
                    
                    // Write normal destination warehouse metadata when processing normal finds from return orders
                    shouldUpdateWarehouse = whGuid.HasValue && !isLiquidated && !wasLost;
                    processedDamaged++;
                }

                // If warehouse is updated/stocked, update warehouse metadata of the asset record
                if (shouldUpdateWarehouse && whGuid.HasValue)
                {
                    var finalwhName = whName ?? whGuid.Value.ToString();
                    // The same warehouse is written under three metadata keys, with the id as the
                    // value of the first and the name in all the text slots.
                    fieldsMap["952b"] = (whGuid.Value.ToString(), finalwhName);
                    fieldsMap["WarehouseName"] = (finalwhName, finalwhName);
                    fieldsMap["KhoDangKiCaBietName"] = (finalwhName, finalwhName);
                }

                // Execute upserts and updates
                await UpsertVariantMetadataByPkAsync(conn, applicationId, variantGuid, fieldsMap, vInfo.RegularMetaRows);

                // Every action branch above sets a status, so in practice this update always runs
                // for a resolved item.
                if (targetVariantStatus.HasValue)
                {
                    await conn.ExecuteAsync(
                        "UPDATE [dbo].[VirtualFolders] SET Status = @Status, LastModifiedOnDate = @Now WHERE Id = @VariantId",
                        new { Status = targetVariantStatus.Value, Now = recordedAt, VariantId = variantGuid });
                }

                // Zeroing and moving stock are exclusive, and zeroing wins because liquidation
                // never sets the warehouse flag.
                if (shouldZeroStock)
                {
                    await ZeroStockQuantByPkAsync(conn, variantGuid, recordedAt);
                }
                else if (shouldUpdateWarehouse)
                {
                    await UpsertStockQuantLocationByPkAsync(conn, applicationId, variantGuid, variantGuid, actualCode, whGuid, whName, recordedAt);
                }

                affectedVariantIds.Add(variantGuid);
            }
        }

        // 4. Process still lost / not found codes (MissingNotFoundItemIds)
        if (request.MissingNotFoundItemIds != null && request.MissingNotFoundItemIds.Any())
        {
            // One field map is shared by every missing code and always marks the item lost and
            // internal. No warehouse is written for these items.
            var lostFields = new Dictionary<string, (string val, string txt)>(StringComparer.OrdinalIgnoreCase)
            {
                { "9520", ("lost", "Sách mất") },
                { "IsInterLibrary", ("0", "Nội bộ") }
            };

            foreach (var code in request.MissingNotFoundItemIds)
            {
                var cleanCode = code?.Trim() ?? string.Empty;
                if (string.IsNullOrEmpty(cleanCode))
                {
                    continue;
                }

                var vInfo = await ResolveVariantWithOperationalMetaAsync(conn, applicationId, cleanCode);
                if (vInfo == null)
                {
                    continue;
                }

                await UpsertVariantMetadataByPkAsync(conn, applicationId, vInfo.Id, lostFields, vInfo.RegularMetaRows);

                // Mark VirtualFolder status = 1 (Lost/Missing) and seal StockQuantLocation stock at 0
                await conn.ExecuteAsync(
                    "UPDATE [dbo].[VirtualFolders] SET Status = @Status, LastModifiedOnDate = @Now WHERE Id = @VariantId",
                    new { Status = 1, Now = recordedAt, VariantId = vInfo.Id });

                // A still-missing item is left with lost status 1 and zero stock, whatever its
                // earlier state.
                await ZeroStockQuantByPkAsync(conn, vInfo.Id, recordedAt);

                affectedVariantIds.Add(vInfo.Id);

                // Log missing item action as SET_LOST so it displays in the rejected summary correctly
                processedActionByCode[cleanCode] = "SET_LOST";
                if (!string.IsNullOrWhiteSpace(vInfo.Code))
                {
                    // The resolved code is keyed as well as the request code, so the
                    // rejected-items log matches either form.
                    processedActionByCode[vInfo.Code] = "SET_LOST";
                }
            }
        }

        // 5. Sync caches for updated variants
        if (affectedVariantIds.Count > 0)
        {
            // The sync runs once with the whole set after steps 3 and 4 and is skipped when
            // nothing changed. Re-dispatched items are not in the set.
            await SyncVariantsToNodeCacheAndSearchAsync(applicationId, affectedVariantIds);
        }

        // 6. Handle Re-Dispatch Missing Items (if any)
        Guid? reDispatchOrderId = null;
        string? reDispatchOrderNumber = null;
        int reDispatchCount = 0;

        if (request.ReDispatchMissingItemIds != null && request.ReDispatchMissingItemIds.Any())
        {
            // This reads the request list again rather than the hash set, so the codes keep their
            // order and the count covers every trimmed non-blank entry sent.
            var cleanCodes = request.ReDispatchMissingItemIds
                .Where(c => !string.IsNullOrWhiteSpace(c))
                .Select(c => c.Trim())
                .ToList();

            if (cleanCodes.Any())
            {
                // Use the user-selected re-dispatch warehouse from the modal.
                var dispatchRequest = new DispatchTransferRequestModel
                {
                    SourceLibraryId = origSrcLibId,
                    SourceLibraryName = origSrcLibName ?? string.Empty,
                    SourceWarehouseId = request.ReDispatchWarehouseId ?? string.Empty,
                    SourceWarehouseName = request.ReDispatchWarehouseName ?? string.Empty,
                    TargetLibraryId = origTargetLibId,
                    TargetLibraryName = origTargetLibName ?? string.Empty,
                    ItemIds = cleanCodes,
                    Note = $"Luân chuyển bổ sung sau khi tìm thấy sách từ phiếu hoàn trả {returnPicking.Name}"
                };

                var dispatchRes = await DispatchTransferAsync(applicationId, dispatchRequest, actor);
                // If the dispatch returns null, the id stays null and the result message takes the
                // plain completion text.
                if (dispatchRes != null)
                {
                    reDispatchOrderId = dispatchRes.OrderId;
                    reDispatchOrderNumber = dispatchRes.OrderNumber;
                    reDispatchCount = cleanCodes.Count;
                }
            }
        }

        // 7. Update JSON Metadata of the return order to persist processed statuses in RejectedItemsJson
        var updatedMetaJson = returnMetaStr;
        if (!string.IsNullOrWhiteSpace(returnMetaStr))
        {
            try
            {
                // The original stored JSON is parsed again here, not the flattened dictionary, so
                // every metadata field is kept when it is written back.
                var metaList = JsonConvert.DeserializeObject<List<MetadataValue>>(returnMetaStr) ?? new List<MetadataValue>();
                var rejField = metaList.FirstOrDefault(m => m.FieldName == "RejectedItemsJson");
                if (rejField != null && !string.IsNullOrWhiteSpace(rejField.FieldValues))
                {
                    var detailsList = JsonConvert.DeserializeObject<List<InterLibraryReturnItemDetailModel>>(rejField.FieldValues);
                    if (detailsList != null)
                    {
                        foreach (var det in detailsList)
                        {
                            // Every logged item is marked processed. An action is attached only
                            // when its trimmed id is in the map; codes that never resolved get no
                            // action.
                            det.IsProcessed = true;
                            if (!string.IsNullOrWhiteSpace(det.ItemId))
                            {
                                var cleanItemId = det.ItemId.Trim();
                                if (processedActionByCode.TryGetValue(cleanItemId, out var processedAction))
                                {
                                    det.ProcessedAction = processedAction;
                                }
                            }
                        }
                        var updatedJsonStr = JsonConvert.SerializeObject(detailsList);
                        rejField.FieldValues = updatedJsonStr;
                        // The value and the text receive the same serialized list.
                        rejField.FieldValueTexts = updatedJsonStr;
                    }
                }

                if (!string.IsNullOrWhiteSpace(reDispatchOrderNumber))
                {
                    var orderIdsField = metaList.FirstOrDefault(m => m.FieldName == "ReDispatchOrderIds");
                    if (orderIdsField == null)
                    {
                        metaList.Add(new MetadataValue
                        {
                            FieldName = "ReDispatchOrderIds",
                            FieldValues = reDispatchOrderNumber,
                            FieldValueTexts = reDispatchOrderNumber
                        });
                    }
                    else
                    {
                        // The order numbers are kept as a comma list with no duplicates. For
                        // example, "RD-1, RD-2" plus "RD-3" gives "RD-1,RD-2,RD-3", while adding
                        // "rd-2" leaves the list as "RD-1,RD-2".
                        var keys = (orderIdsField.FieldValues ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                        if (!keys.Contains(reDispatchOrderNumber, StringComparer.OrdinalIgnoreCase))
                        {
                            keys.Add(reDispatchOrderNumber);
                        }
                        var unifiedKeys = string.Join(",", keys);
                        orderIdsField.FieldValues = unifiedKeys;
                        orderIdsField.FieldValueTexts = unifiedKeys;
                    }
                }

                // If parsing fails, updatedMetaJson stays the original string. When the order had
                // no metadata it stays null, and the final update's COALESCE then keeps the stored
                // column as it is.
                updatedMetaJson = JsonConvert.SerializeObject(metaList);
            }
            catch { }
        }

        // 8. Complete return stock move and picking
        await conn.ExecuteAsync(@"
                UPDATE [dbo].[StockPickings]
                SET State = 'completed',
                    DateDone = @Now,
                    MetadataContent = COALESCE(@MetaContent, MetadataContent),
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
                    LastModifiedOnDate = @Now,
                    LastModifiedByUserId = @ActorId
                WHERE PickingId = @OrderId AND ApplicationId = @ApplicationId;
            ", new
        {
            OrderId = request.ReturnOrderId,
            ApplicationId = applicationId,
            MetaContent = updatedMetaJson,
            Now = recordedAt,
            ActorId = actor.UserId
        });

        // The picking, its stock moves and its move lines have been set to completed in one
        // batched statement with the shared timestamp. The message names the new transfer and its
        // item count only when one was created.
        return new ReceiveReturnOrderResultModel
        {
            Success = true,
            Message = reDispatchOrderId.HasValue
                ? $"Đã tiếp nhận hoàn trả thành công và sinh phiếu luân chuyển bổ sung {reDispatchOrderNumber} ({reDispatchCount} cuốn)"
                : $"Đã tiếp nhận hoàn tất phiếu hoàn trả",
            ReDispatchOrderId = reDispatchOrderId,
            ReDispatchOrderNumber = reDispatchOrderNumber,
            ReDispatchItemCount = reDispatchCount,
            ProcessedDamagedCount = processedDamaged
        };
    }
}
