/*
 * Builds one page of inter-library return orders for an application. It reads every matching
 * return stock picking in one query, then works through each in order. For each it unpacks the
 * metadata JSON, fills in a missing parent order number or library names from the Description or
 * the parent picking, and applies the direction, library and status filters in memory. It then
 * enriches the rejected items with titles and damage or loss state from one batch query per order.
 * Paging is applied only after all rows have been filtered, so the total count reflects the
 * filters. All queries share the EF Core connection that is opened at the start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer
{
    public partial class InterLibraryTransferService : IInterLibraryTransferService
    {
        public async Task<Pagination<InterLibraryReturnOrderModel>> GetReturnOrdersAsync(Guid applicationId, ReturnOrderQueryModel query, RequestUser actor)
        {
            // Non-positive paging input falls back to page 1 and size 20; for example, page 3 with
            // size 20 gives offset 40, which the final Skip uses.
            int currentPage = query.CurrentPage <= 0 ? 1 : query.CurrentPage;
            int pageSize = query.PageSize <= 0 ? 20 : query.PageSize;
            int offset = (currentPage - 1) * pageSize;

            // 0. Load all return stock pickings in a single query
            var connection = _db.Database.GetDbConnection();
            // Dapper runs directly on the EF Core connection, so the connection is opened here if
            // EF has not already opened it; every later query in the loop reuses it.
            if (connection.State != System.Data.ConnectionState.Open)
            {
                await connection.OpenAsync();
            }

            // Status is lower-cased and stripped of underscores, so "In_Progress" becomes
            // "inprogress". A null status becomes "all", and any value other than "inprogress" or
            // "completed" filters nothing.
            string normStatus = (query.Status?.ToLower() ?? "all").Replace("_", "");
            // The keyword is trimmed and wrapped in % wildcards for LIKE, so "abc" matches any
            // Name, Description or accounting object name containing it.
            string bookKeyword = !string.IsNullOrWhiteSpace(query.Keyword) ? $"%{query.Keyword.Trim()}%" : null;
            string dbSql = @"
                SELECT sp.Id, sp.Name, sp.Origin, sp.VoucherType, sp.Description, sp.State,
                       sp.LocationSrcId, sp.LocationSrcName, sp.LocationDestId, sp.LocationDestName,
                       sp.AccountingObjectId, sp.AccoungtingObjectName, sp.TotalPicking,
                       sp.MetadataContent, sp.CreatedOnDate, sp.LastModifiedOnDate
                FROM [dbo].[StockPickings] sp WITH (NOLOCK)
                WHERE sp.ApplicationId = @ApplicationId
                  AND (sp.Origin = 'INTER_LIBRARY_TRANSFER_RETURN' OR sp.VoucherType = 'STOCK_TRANSFER_RETURN')
            ";
            // The keyword clause is appended only when a keyword exists; KeywordPattern is still
            // passed as a null parameter otherwise, but the SQL never references it.
            if (!string.IsNullOrWhiteSpace(bookKeyword))
            {
                dbSql += " AND (sp.Name LIKE @KeywordPattern OR sp.Description LIKE @KeywordPattern OR sp.AccoungtingObjectName LIKE @KeywordPattern)";
            }
            // This SQL ordering is redone in memory before paging, so it mainly fixes the order in
            // which rows are processed.
            dbSql += " ORDER BY sp.CreatedOnDate DESC";

            // Every matching picking for the application is loaded with no SQL paging, because the
            // direction, library and status filters are evaluated in C# below.
            var stockPickings = (await Dapper.SqlMapper.QueryAsync(connection, dbSql, new { ApplicationId = applicationId, KeywordPattern = bookKeyword })).ToList();

            var result = new List<InterLibraryReturnOrderModel>();

            foreach (dynamic sp in stockPickings)
            {
                Guid pId = (Guid)sp.Id;

                // ----------------------------------------------------------------------------------
                // 1. Extract Metadata from dynamic SP properties
                // ----------------------------------------------------------------------------------
                Dictionary<string, string> metaProps = new();
                // Metadata is a JSON list of field entries flattened into a name-to-value map. If
                // the JSON does not parse, the exception is swallowed and the map stays empty.
                if (!string.IsNullOrWhiteSpace((string)sp.MetadataContent))
                {
                    try
                    {
                        var mCont = JsonConvert.DeserializeObject<List<MetadataValue>>((string)sp.MetadataContent);
                        if (mCont != null)
                        {
                            foreach (var m in mCont)
                            {
                                if (!string.IsNullOrEmpty(m.FieldName))
                                    metaProps[m.FieldName] = m.FieldValues ?? m.FieldValueTexts ?? string.Empty;
                            }
                        }
                    }
                    catch { }
                }

                metaProps.TryGetValue("ParentTransferOrderId", out string parentOrderIdStr);
                metaProps.TryGetValue("ParentTransferOrderNumber", out string parentOrderNum);
                // OriginTransferOrderNumber is read only when ParentTransferOrderNumber is absent
                // or blank.
                if (string.IsNullOrWhiteSpace(parentOrderNum)) metaProps.TryGetValue("OriginTransferOrderNumber", out parentOrderNum);
                metaProps.TryGetValue("SourceLibraryId", out string sLibIdStr);
                metaProps.TryGetValue("SourceLibraryName", out string sLibName);
                metaProps.TryGetValue("TargetLibraryId", out string tLibIdStr);
                metaProps.TryGetValue("TargetLibraryName", out string tLibName);

                // Parse parent order number from Description if it is missing
                if (string.IsNullOrWhiteSpace(parentOrderNum))
                {
                    // Takes the token after the word "phiếu" or "order", ignoring case; for
                    // example, a Description "Return for order TR-0012" yields "TR-0012". The
                    // token allows letters, digits, underscore and hyphen.
                    var pOrderMatch = System.Text.RegularExpressions.Regex.Match((string)sp.Description ?? string.Empty, @"(?:phiếu|order)\s+([A-Za-z0-9_-]+)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                    if (pOrderMatch.Success)
                    {
                        parentOrderNum = pOrderMatch.Groups[1].Value;
                    }
                    else if (Guid.TryParse(parentOrderIdStr, out var pGuid))
                    {
                        // Only when the regex fails and ParentTransferOrderId is a valid Guid is
                        // the parent's Name read by Id. This stays null if no row exists.
                        parentOrderNum = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<string>(connection,
                            "SELECT Name FROM [dbo].[StockPickings] WITH (NOLOCK) WHERE Id = @PId", new { PId = pGuid });
                    }
                }

                // Fallback lookup if missing library metadata
                if (string.IsNullOrWhiteSpace(sLibName) && !string.IsNullOrWhiteSpace(parentOrderNum))
                {
                    // The parent is looked up by Name, and QueryFirstOrDefault takes whichever row
                    // comes first if several share that name. The lookup is limited to this
                    // ApplicationId.
                    var pSp = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<dynamic>(connection,
                        "SELECT MetadataContent, AccoungtingObjectName FROM [dbo].[StockPickings] WITH (NOLOCK) WHERE Name = @PNum AND ApplicationId = @ApplicationId", new { PNum = parentOrderNum, ApplicationId = applicationId });
                    // The directions are mirrored: the return's source library is taken from the
                    // parent's TargetLibraryName, falling back to the parent's accounting object
                    // name.
                    if (pSp != null)
                    {
                        string pMeta = (string)pSp.MetadataContent ?? string.Empty;
                        if (!string.IsNullOrWhiteSpace(pMeta))
                        {
                            try
                            {
                                var pcons = JsonConvert.DeserializeObject<List<MetadataValue>>(pMeta);
                                // Only FieldValueTexts is read here, unlike the main metadata map,
                                // which prefers FieldValues.
                                sLibName = pcons?.FirstOrDefault(m => m.FieldName == "TargetLibraryName")?.FieldValueTexts;
                            }
                            catch { }
                        }
                        if (string.IsNullOrWhiteSpace(sLibName))
                        {
                            sLibName = (string)pSp.AccoungtingObjectName;
                        }
                    }
                }

                // The target name comes first from this picking's own accounting object name. The
                // parent lookup runs only if that is blank and a parent number is known.
                if (string.IsNullOrWhiteSpace(tLibName))
                {
                    tLibName = (string)sp.AccoungtingObjectName;
                    if (string.IsNullOrWhiteSpace(tLibName) && !string.IsNullOrWhiteSpace(parentOrderNum))
                    {
                        var pSp = await Dapper.SqlMapper.QueryFirstOrDefaultAsync<dynamic>(connection,
                            "SELECT MetadataContent FROM [dbo].[StockPickings] WITH (NOLOCK) WHERE Name = @PNum AND ApplicationId = @ApplicationId", new { PNum = parentOrderNum, ApplicationId = applicationId });
                        if (pSp != null)
                        {
                            string pMeta = (string)pSp.MetadataContent ?? string.Empty;
                            if (!string.IsNullOrWhiteSpace(pMeta))
                            {
                                try
                                {
                                    var pcons = JsonConvert.DeserializeObject<List<MetadataValue>>(pMeta);
                                    // The parent's SourceLibraryName becomes the return's target,
                                    // mirroring the source lookup above. This can leave tLibName
                                    // null, which the model assembly then covers.
                                    tLibName = pcons?.FirstOrDefault(m => m.FieldName == "SourceLibraryName")?.FieldValueTexts;
                                }
                                catch { }
                            }
                        }
                    }
                }

                string itemDetailsJson = null;
                metaProps.TryGetValue("RejectedItemsJson", out itemDetailsJson);
                metaProps.TryGetValue("DamagedLostCount", out string dCountStr);
                metaProps.TryGetValue("MissingCount", out string mCountStr);
                metaProps.TryGetValue("ReDispatchOrderIds", out string reDispatchIdsStr);
                metaProps.TryGetValue("Note", out string note);

                // A missing or unparsable library id becomes Guid.Empty, so such orders never
                // match a LibraryId filter on that side. The target falls back to the picking's
                // AccountingObjectId.
                Guid sLibId = Guid.TryParse(sLibIdStr, out var sLibGuid) ? sLibGuid : Guid.Empty;
                Guid tLibId = Guid.TryParse(tLibIdStr, out var tLibGuid) ? tLibGuid : (Guid)(sp.AccountingObjectId == null ? Guid.Empty : sp.AccountingObjectId);

                // Apply direction and libraryId filters
                if (query.LibraryId.HasValue)
                {
                    // Only "outbound" and "inbound" filter, and the comparison is case-sensitive.
                    // Any other Direction lets every order through even when LibraryId is set.
                    if (query.Direction == "outbound" && sLibId != query.LibraryId.Value) continue;
                    if (query.Direction == "inbound" && tLibId != query.LibraryId.Value) continue;
                }

                // ----------------------------------------------------------------------------------
                // 2. Parse Item Details & Bulk Query Current Damaged Status for Precision Badges
                // ----------------------------------------------------------------------------------
                string actualState = (string)sp.State ?? string.Empty;
                // A picking counts as completed when its State is "completed" or "done" in any
                // letter case; every other state, including empty, counts as in progress.
                bool isCompleted = actualState.Equals("completed", StringComparison.OrdinalIgnoreCase) || 
                                   actualState.Equals("done", StringComparison.OrdinalIgnoreCase);

                // Orders are skipped before their items are parsed or queried, so filtered-out
                // orders cost no item query.
                if (normStatus == "inprogress" && isCompleted) continue;
                if (normStatus == "completed" && !isCompleted) continue;

                List<InterLibraryReturnItemDetailModel> items = new();
                if (!string.IsNullOrWhiteSpace(itemDetailsJson))
                {
                    try
                    {
                        // Malformed RejectedItemsJson is swallowed and leaves the item list empty,
                        // and a JSON null is replaced with an empty list.
                        items = JsonConvert.DeserializeObject<List<InterLibraryReturnItemDetailModel>>(itemDetailsJson) ?? new();
                    }
                    catch { }
                }

                // Enrichment runs one batch query per return order that has items, so the number
                // of item queries grows with the number of such orders.
                if (items.Any())
                {
                    // Distinct item codes
                    var distinctCodes = items.Where(i => !string.IsNullOrWhiteSpace(i.ItemId)).Select(i => i.ItemId.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Distinct item Guids
                    var distinctGuids = items.Where(i => Guid.TryParse(i.ItemId, out _)).Select(i => Guid.Parse(i.ItemId)).Distinct().ToList();

                    // Combine Title lookup, Code lookup, and Metadata values (Damaged/Circulate) in ONE static batch query
                    var itemQuery = @"
                        DECLARE @Matched TABLE (Id UNIQUEIDENTIFIER PRIMARY KEY, Code NVARCHAR(256), Name NVARCHAR(512), ParentId UNIQUEIDENTIFIER, Status INT);
                        INSERT INTO @Matched (Id, Code, Name, ParentId, Status)
                        SELECT DISTINCT u.Id, u.Code, u.Name, u.ParentId, u.Status
                        FROM (
                            SELECT v1.Id, v1.Code, v1.Name, v1.ParentId, v1.Status
                            FROM [dbo].[VirtualFolders] v1 WITH (NOLOCK)
                            WHERE v1.ApplicationId = @ApplicationId AND v1.Type = 'variant' AND v1.IsDeleted = 0 AND v1.Code IN @Codes
                            UNION ALL
                            SELECT v2.Id, v2.Code, v2.Name, v2.ParentId, v2.Status
                            FROM [dbo].[VirtualFolders] v2 WITH (NOLOCK)
                            WHERE v2.ApplicationId = @ApplicationId AND v2.Type = 'variant' AND v2.IsDeleted = 0 AND v2.Id IN @Guids
                        ) u;

                        SELECT m.Id, m.Code, m.Name, m.Status,
                               COALESCE(NULLIF(m245v.StringValue, ''), m245p.StringValue, p.Name, m.Name) AS BookTitle,
                               m9524.StringValue AS Damaged9524Code,
                               m9524.FieldValueTexts AS Damaged9524Text,
                               m9520.StringValue AS Circulate9520Code,
                               m9520.FieldValueTexts AS Circulate9520Text
                        FROM @Matched m
                        LEFT JOIN [dbo].[VirtualFolders] p WITH (NOLOCK) ON m.ParentId = p.Id
                        OUTER APPLY (
                            SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                            FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                            WHERE NodeId = m.Id AND MetaFieldName IN ('245a', 'NhanDe', 'Title')
                              AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                        ) m245v
                        OUTER APPLY (
                            SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                            FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                            WHERE m.ParentId IS NOT NULL AND NodeId = m.ParentId AND MetaFieldName IN ('245a', 'NhanDe', 'Title')
                              AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                        ) m245p
                        OUTER APPLY (
                            SELECT TOP 1 StringValue, FieldValueTexts
                            FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                            WHERE NodeId = m.Id AND MetaFieldName = '9524'
                              AND (IsMetadataContent = 0 OR IsMetadataContent IS NULL)
                        ) m9524
                        OUTER APPLY (
                            SELECT TOP 1 StringValue, FieldValueTexts
                            FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                            WHERE NodeId = m.Id AND MetaFieldName = '9520'
                              AND (IsMetadataContent = 0 OR IsMetadataContent IS NULL)
                        ) m9520";

                    // Each list falls back to a single empty string or Guid.Empty, so the IN
                    // clauses always receive at least one value. The SQL gathers matched variants
                    // into a table variable, then resolves each title from the variant's own title
                    // metadata, then the parent's, then the parent's Name, then the variant's
                    // Name.
                    var combinedRows = (await Dapper.SqlMapper.QueryAsync(connection, itemQuery, new
                    {
                        ApplicationId = applicationId,
                        Codes = distinctCodes.Any() ? distinctCodes : new List<string>{ string.Empty },
                        Guids = distinctGuids.Any() ? distinctGuids : new List<Guid> { Guid.Empty }
                    })).ToList();

                    // When several rows share a code or id, the first one returned wins. Both maps
                    // ignore case, so an upper-case Guid string still matches the Guid's ToString
                    // form.
                    var codeToRow = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                    var idToRow = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);
                    foreach (dynamic row in combinedRows)
                    {
                        string c = (string)row.Code;
                        if (!string.IsNullOrWhiteSpace(c) && !codeToRow.ContainsKey(c))
                            codeToRow[c] = row;
                        if (row.Id != null)
                        {
                            string guidStr = row.Id.ToString();
                            if (!idToRow.ContainsKey(guidStr)) idToRow[guidStr] = row;
                        }
                    }

                    foreach (var item in items)
                    {
                        dynamic row = null;
                        if (!string.IsNullOrWhiteSpace(item.ItemId))
                        {
                            // Lookup by code is tried before lookup by id. On a match, ItemId is
                            // rewritten to the row's code, so ItemIds in the output hold codes
                            // even for items that came in as Guids.
                            if (!codeToRow.TryGetValue(item.ItemId, out row)) idToRow.TryGetValue(item.ItemId, out row);
                        }

                        if (row != null)
                        {
                            string foundTitle = row.BookTitle;
                            if (!string.IsNullOrWhiteSpace(foundTitle)) item.ItemName = foundTitle;
                            string foundCode = row.Code;
                            if (!string.IsNullOrWhiteSpace(foundCode)) item.ItemId = foundCode;

                            // Extract damaged & circulation statuses dynamically from combined batch matching row
                            int? nodeStatus = row.Status;
                            string d9524Code = ((string)row.Damaged9524Code)?.Trim();
                            string d9524Text = ((string)row.Damaged9524Text)?.Trim();
                            string c9520Code = ((string)row.Circulate9520Code)?.Trim();
                            string c9520Text = ((string)row.Circulate9520Text)?.Trim();

                            // Map to human readable State text dynamically using actual metadata code bindings
                            string? boundStateText = null;
                            if (!string.IsNullOrWhiteSpace(d9524Code) || !string.IsNullOrWhiteSpace(d9524Text))
                            {
                                // A code of "true" is checked before the text, so it wins even if
                                // the text says otherwise. When the code is neither "true" nor
                                // "false" and the text is blank, no state text is produced.
                                if (string.Equals(d9524Code, "true", StringComparison.OrdinalIgnoreCase) || (d9524Text != null && d9524Text.Contains("một phần", StringComparison.OrdinalIgnoreCase)))
                                {
                                    boundStateText = "Hư hỏng một phần";
                                }
                                else if (string.Equals(d9524Code, "false", StringComparison.OrdinalIgnoreCase) || 
                                         (d9524Text != null && (d9524Text.Contains("toàn bộ", StringComparison.OrdinalIgnoreCase) || d9524Text.Contains("hoàn toàn", StringComparison.OrdinalIgnoreCase))))
                                {
                                    boundStateText = "Hư hỏng toàn bộ";
                                }
                                else if (!string.IsNullOrWhiteSpace(d9524Text))
                                {
                                    // Text that contains neither recognised phrase is passed
                                    // through unchanged as the state text.
                                    boundStateText = d9524Text;
                                }
                            }

                            // A node Status of 2 sets isLiquidated. Loss is recognised from the
                            // 9520 code "lost" or from text containing "mất".
                            bool isLiquidated = nodeStatus == 2;
                            bool isLost = string.Equals(c9520Code, "lost", StringComparison.OrdinalIgnoreCase) || (c9520Text != null && c9520Text.Contains("mất", StringComparison.OrdinalIgnoreCase));

                            bool isDamagedOnly = !string.IsNullOrWhiteSpace(boundStateText);

                            if (isLiquidated || isLost || isDamagedOnly)
                            {
                                item.HasDamagedStatus = true;
                                if (isLiquidated)
                                {
                                    // Loss takes precedence over the damage text. For example, a
                                    // liquidated and lost item gets the liquidated-lost label, and
                                    // a liquidated item that is only damaged gets the liquidated
                                    // label with the damage text in parentheses.
                                    item.CurrentDamagedStatusText = isLost ? "Đã thanh lý (Sách mất)" : 
                                                                   (isDamagedOnly ? $"Đã thanh lý ({boundStateText})" : "Đã thanh lý");
                                }
                                else
                                {
                                    item.CurrentDamagedStatusText = isLost ? "Sách mất" : boundStateText;
                                }
                            }
                        }

                        // Items with no resolved title get a fixed default name. Items with no
                        // reject text get a label chosen from RejectType, where any value other
                        // than "MISSING", including null, maps to the damaged/lost label.
                        if (string.IsNullOrWhiteSpace(item.ItemName)) item.ItemName = "Tài liệu";
                        if (string.IsNullOrWhiteSpace(item.RejectTypeText))
                        {
                            item.RejectTypeText = item.RejectType == "MISSING" ? "Thiếu sách" : "Mất/Hỏng";
                        }
                    }
                }

                // Parse redispatches
                var reDispatches = !string.IsNullOrWhiteSpace(reDispatchIdsStr)
                    ? reDispatchIdsStr.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList()
                    : new List<string>();

                // ----------------------------------------------------------------------------------
                // 3. Assemble Final Model Output
                // ----------------------------------------------------------------------------------
                result.Add(new InterLibraryReturnOrderModel
                {
                    OrderId = pId,
                    OrderNumber = sp.Name,
                    ParentTransferOrderId = Guid.TryParse(parentOrderIdStr, out var pGuid2) ? pGuid2 : null,
                    ParentTransferOrderNumber = parentOrderNum,
                    SourceLibraryId = sLibId,
                    SourceLibraryName = sLibName ?? string.Empty,
                    TargetLibraryId = tLibId,
                    TargetLibraryName = tLibName ?? (string)sp.AccoungtingObjectName ?? string.Empty,
                    CreatedOnDate = sp.CreatedOnDate ?? DateTime.UtcNow,
                    LastModifiedOnDate = sp.LastModifiedOnDate,
                    Status = isCompleted ? "Completed" : "InProgress",
                    StatusText = isCompleted ? "Đã xử lý hoàn tất" : "Chờ thư viện gửi xử lý",
                    Note = note ?? sp.Description,
                    TotalItems = items.Count,
                    DamagedLostCount = int.TryParse(dCountStr, out int dc) ? dc : items.Count(i => i.RejectType == "DAMAGED_LOST"),
                    MissingCount = int.TryParse(mCountStr, out int mc) ? mc : items.Count(i => i.RejectType == "MISSING"),
                    ItemIds = items.Select(i => i.ItemId).ToList(),
                    Items = items,
                    ReDispatchOrderIds = reDispatches
                });
            }

            // The total is counted after every in-memory filter, so it matches the filtered set
            // that is paged. A page past the end returns an empty list with the same total.
            int totalCount = result.Count;
            var pagedData = result.OrderByDescending(x => x.CreatedOnDate).Skip(offset).Take(pageSize).ToList();

            return new Pagination<InterLibraryReturnOrderModel>(pagedData, totalCount, currentPage, pageSize);
        }
    }
}
