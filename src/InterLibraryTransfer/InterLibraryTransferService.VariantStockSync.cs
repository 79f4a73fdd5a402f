/*
 * Finds a library variant by Guid id or by code within one application and gathers its metadata
 * rows. It can then rewrite named metadata fields by primary key, put its StockQuant row at a
 * warehouse or zero it, and refresh its node cache and search index.
 * ResolveVariantWithOperationalMetaAsync returns the regular metadata rows, which can be passed to
 * UpsertVariantMetadataByPkAsync to skip a second SELECT. The SQL methods run on the caller's open
 * connection and take part in no transaction of their own. Cache invalidation and search indexing
 * use the service's shared _nodeRepository and _logger.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using GALREVAN.SLibrary.Business.Node.Variant.Interceptors;
using System.Linq;
using System.Data;
using Hangfire;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer
{
    public partial class InterLibraryTransferService : IInterLibraryTransferService
    {
        /// <summary>
        /// ĐKCB tìm theo Id/Code + ApplicationId, kèm metadata vận hành.
        /// </summary>
        private sealed class ResolvedVariantMetaInfo
        {
            public Guid Id { get; set; }
            public string Code { get; set; }
            public int? Status { get; set; }
            public string Code9520 { get; set; }
            public string Code9524 { get; set; }
            public string Text9524 { get; set; }
            /// <summary>
            /// Parsed from the first non-blank DepartmentGroup value, or else from 852b. Null when
            /// the chosen text is not a Guid, or is Guid.Empty.
            /// </summary>
            public Guid? ManagingLibId { get; set; }
            /// <summary>
            /// Các dòng MetadataEntities thường (IsMetadataContent khác true):
            /// (Id dòng, MetaFieldName trim).
            /// </summary>
            public List<(Guid Id, string FieldName)> RegularMetaRows { get; set; } = new List<(Guid, string)>();
        }

        /// <summary>
        /// Returns null when the input is blank or no live variant row matches in the application.
        /// Otherwise it returns the row's id, code and status, the 9520 and 9524 values, the
        /// managing library and every regular metadata row.
        /// </summary>
        private async Task<ResolvedVariantMetaInfo> ResolveVariantWithOperationalMetaAsync(IDbConnection conn, Guid applicationId, string codeOrId)
        {
            // A null input is treated as empty, so null and whitespace both return null here.
            var clean = codeOrId?.Trim() ?? string.Empty;
            if (string.IsNullOrEmpty(clean)) return null;

            (Guid Id, string Code, int? Status) vfRow = default;
            bool found = false;
            // The id lookup runs first. A string that parses as a Guid but matches no variant is
            // still tried as a code below.
            if (Guid.TryParse(clean, out var gid) && gid != Guid.Empty)
            {
                var byId = await conn.QueryFirstOrDefaultAsync<(Guid Id, string Code, int? Status)>(@"
                    SELECT TOP 1 Id, Code, Status
                    FROM [dbo].[VirtualFolders] WITH (NOLOCK)
                    WHERE Id = @Id
                      AND ApplicationId = @ApplicationId
                      AND Type = 'variant'
                      AND IsDeleted = 0", new { Id = gid, ApplicationId = applicationId });
                // With no match, QueryFirstOrDefaultAsync gives a default tuple whose Id is
                // Guid.Empty, so this check is the not-found test.
                if (byId.Id != Guid.Empty)
                {
                    vfRow = byId;
                    found = true;
                }
            }

            if (!found)
            {
                var byCode = await conn.QueryFirstOrDefaultAsync<(Guid Id, string Code, int? Status)>(@"
                    SELECT TOP 1 Id, Code, Status
                    FROM [dbo].[VirtualFolders] WITH (NOLOCK)
                    WHERE ApplicationId = @ApplicationId
                      AND Code = @Code
                      AND Type = 'variant'
                      AND IsDeleted = 0", new { ApplicationId = applicationId, Code = clean });
                if (byCode.Id != Guid.Empty)
                {
                    vfRow = byCode;
                    found = true;
                }
            }

            if (!found) return null;

            // Reads content rows too. The DepartmentGroup and 852b checks below look at every row,
            // while the 9520 and 9524 capture and the regular-row list use only rows where
            // IsMetadataContent is not true.
            var metas = (await conn.QueryAsync<(Guid Id, string MetaFieldName, bool? IsMetadataContent, string StringValue, string FieldValueTexts)>(@"
                SELECT Id, MetaFieldName, IsMetadataContent, StringValue, FieldValueTexts
                FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                WHERE NodeId = @VariantId", new { VariantId = vfRow.Id })).ToList();

            var regularRows = new List<(Guid Id, string FieldName)>(metas.Count);
            string v9520 = null;
            string t9524 = null;
            string t9524Text = null;
            string deptGroupFallback = null;
            string codeUserLibFallback = null;

            foreach (var m in metas)
            {
                var key = m.MetaFieldName?.Trim();
                if (string.IsNullOrEmpty(key)) continue;

                // A null IsMetadataContent counts as regular.
                if (m.IsMetadataContent != true)
                {
                    regularRows.Add((m.Id, key));

                    // Each field keeps the first non-null StringValue. If the first 9520 row holds
                    // null, v9520 stays null and a later 9520 row can still fill it.
                    if (v9520 == null && string.Equals(key, "9520", StringComparison.OrdinalIgnoreCase))
                        v9520 = m.StringValue;
                    else if (t9524 == null && string.Equals(key, "9524", StringComparison.OrdinalIgnoreCase))
                    {
                        t9524 = m.StringValue;
                        t9524Text = m.FieldValueTexts;
                    }
                }

                // ManagingLibId lấy từ DepartmentGroup; chỉ lấy giá trị đầu tiên.
                if (deptGroupFallback == null && string.Equals(key, "DepartmentGroup", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(m.StringValue))
                    deptGroupFallback = m.StringValue.Trim();
                // Dự phòng: 852b.
                else if (codeUserLibFallback == null && string.Equals(key, "852b", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(m.StringValue))
                    codeUserLibFallback = m.StringValue.Trim();
            }

            // DepartmentGroup wins over 852b. For example, DepartmentGroup "abc" and 852b holding
            // a Guid give parseSrc "abc", which fails to parse, so ManagingLibId is null and 852b
            // is not tried.
            var parseSrc = !string.IsNullOrWhiteSpace(deptGroupFallback) ? deptGroupFallback : codeUserLibFallback;
            Guid? managingFromMeta = null;
            // Guid.TryParse returns false for null, so no source at all leaves managingFromMeta
            // null.
            if (Guid.TryParse(parseSrc, out var mg) && mg != Guid.Empty)
                managingFromMeta = mg;

            return new ResolvedVariantMetaInfo
            {
                Id = vfRow.Id,
                Code = vfRow.Code,
                Status = vfRow.Status,
                Code9520 = v9520,
                Code9524 = t9524,
                Text9524 = t9524Text,
                ManagingLibId = managingFromMeta,
                RegularMetaRows = regularRows
            };
        }

        /// <summary>
        /// Metadata nội bộ trên bản ghi (MetadataEntities) — chỉ cập nhật theo <c>MetadataEntities.Id</c> (PK).
        /// Trùng tên trường: giữ dòng gặp đầu tiên, xóa các PK còn lại trước INSERT/UPDATE.
        /// <paramref name="preloadedRegularMeta"/> (Id dòng, MetaFieldName trim): truyền từ <see cref="ResolvedVariantMetaInfo"/> để tránh SELECT lại trong cùng một request.
        /// </summary>
        private async Task UpsertVariantMetadataByPkAsync(
            IDbConnection conn,
            Guid applicationId,
            Guid variantId,
            IReadOnlyDictionary<string, (string value, string text)> fieldsToUpsert,
            List<(Guid Id, string FieldName)> preloadedRegularMeta = null)
        {
            // An empty variant id or an empty field map writes nothing and deletes nothing.
            if (variantId == Guid.Empty) return;
            if (fieldsToUpsert == null || fieldsToUpsert.Count == 0) return;

            List<(Guid Id, string FieldName)> regularRows;
            // A preloaded list is used as given. It must hold only regular rows of this same
            // variant, or the duplicate pass below works on the wrong ids.
            if (preloadedRegularMeta != null)
            {
                regularRows = preloadedRegularMeta;
            }
            else
            {
                regularRows = (await conn.QueryAsync<(Guid Id, string MetaFieldName, bool? IsMetadataContent)>(@"
                    SELECT Id, MetaFieldName, IsMetadataContent
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = @VariantId", new { VariantId = variantId }))
                    .ToList()
                    .Where(r => r.IsMetadataContent != true && !string.IsNullOrWhiteSpace(r.MetaFieldName))
                    .Select(r => (r.Id, r.MetaFieldName.Trim()))
                    .ToList();
            }

            // Field names are matched without regard to case, so "warehousename" and
            // "WarehouseName" count as one field.
            var primaryIdByField = new Dictionary<string, Guid>(StringComparer.OrdinalIgnoreCase);
            var idsToDelete = new List<Guid>();
            foreach (var row in regularRows)
            {
                var key = row.FieldName?.Trim();
                if (string.IsNullOrEmpty(key)) continue;
                // The first row seen for a name becomes the row that is updated. Later rows with
                // the same name are duplicates.
                if (!primaryIdByField.ContainsKey(key))
                {
                    primaryIdByField[key] = row.Id;
                    continue;
                }

                // A duplicate is deleted only if its field is being written now or is in
                // OperationalVariantMetaFields. Other duplicated fields keep all their rows.
                if (OperationalVariantMetaFields.Contains(key) || fieldsToUpsert.ContainsKey(key))
                    idsToDelete.Add(row.Id);
            }

            // Dapper expands the Ids list into an IN list. The delete runs before the update and
            // insert, so each written field is left with one row.
            if (idsToDelete.Count > 0)
                await conn.ExecuteAsync(
                    "DELETE FROM [dbo].[MetadataEntities] WHERE Id IN @Ids",
                    new { Ids = idsToDelete });

            var updateRows = new List<object>();
            var toInsert = new List<object>();
            foreach (var kv in fieldsToUpsert)
            {
                var fieldName = kv.Key;
                var fieldValue = kv.Value.value ?? string.Empty;
                // A null text falls back to the value, which is itself never null here.
                var fieldText = kv.Value.text ?? fieldValue;

                // The lookup is case-insensitive, so a key that differs only in case from an
                // existing row updates that row and does not insert a new one.
                if (primaryIdByField.TryGetValue(fieldName, out var metaId))
                {
                    // StringValue gets the value part and FieldValueTexts gets the text part,
                    // which falls back to the value. For example, ("Kho A", null) stores "Kho A" in
                    // both columns.
                    updateRows.Add(new { Id = metaId, FieldValue = fieldValue, FieldText = fieldText });
                }
                else
                {
                    // A new row gets a fresh Guid, FieldType 1 and zero for every flag, so
                    // IsMetadataContent is 0 and the row counts as regular on the next read.
                    toInsert.Add(new
                    {
                        Id = Guid.NewGuid(),
                        VariantId = variantId,
                        FieldName = fieldName,
                        FieldValue = fieldValue,
                        FieldText = fieldText,
                        ApplicationId = applicationId
                    });
                }
            }

            // Dapper runs the statement once for each object in the list.
            if (updateRows.Count > 0)
            {
                await conn.ExecuteAsync(@"
                    UPDATE [dbo].[MetadataEntities]
                    SET StringValue = @FieldValue,
                        FieldValueTexts = @FieldText
                    WHERE Id = @Id", updateRows);
            }

            if (toInsert.Count > 0)
            {
                await conn.ExecuteAsync(@"
                    INSERT INTO [dbo].[MetadataEntities]
                        (Id, NodeId, MetaFieldName, StringValue, FieldValueTexts, ApplicationId, FieldType, IsCultureSpecific, IsMetadataContent, AllowNulls, AllowSearch, AllowToModify, AllowToView, IsMultipleLanguage, Sort)
                    VALUES
                        (@Id, @VariantId, @FieldName, @FieldValue, @FieldText, @ApplicationId, 1, 0, 0, 0, 0, 0, 0, 0, 0)",
                    toInsert);
            }
        }

        /// <summary>
        /// Duplicate rows of these fields are deleted on every upsert, even when the call does not
        /// write them.
        /// </summary>
        private static readonly HashSet<string> OperationalVariantMetaFields =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "9520",
                "9524",
                "952b",
                "WarehouseName",
                "KhoDangKiCaBietName",
                "IsInterLibrary"
            };

        /// <summary>
        /// Cập nhật vị trí kho của ĐKCB trong bảng StockQuant theo Id (PK); chưa có dòng thì thêm mới.
        /// </summary>
        private static async Task UpsertStockQuantLocationByPkAsync(
            IDbConnection conn, Guid applicationId, Guid variantId, Guid? objectId, string code,
            Guid? whId, string whName, DateTime now)
        {
            // Without a variant id or a non-empty warehouse id, nothing is written.
            if (variantId == Guid.Empty) return;
            if (!whId.HasValue || whId.Value == Guid.Empty) return;

            // The StockQuant row uses the variant id as its Id and its LotId. An existing row
            // keeps a positive quantity, while a null or non-positive one becomes 1, so 0 turns
            // into 1 and 3 stays 3. When no row matched, a new row is inserted with quantity 1.
            await conn.ExecuteAsync(@"
                UPDATE [dbo].[StockQuant]
                SET LocationId = @WhId,
                    LocationName = @WhName,
                    Quantity = CASE WHEN Quantity IS NULL OR Quantity <= 0 THEN 1 ELSE Quantity END,
                    LastModifiedOnDate = @Now
                WHERE Id = @VariantId;

                IF @@ROWCOUNT = 0
                BEGIN
                    INSERT INTO [dbo].[StockQuant] (Id, LotId, ObjectId, Name, LocationId, LocationName, Quantity, CompanyId, CreatedOnDate, LastModifiedOnDate)
                    VALUES (@VariantId, @VariantId, @ObjectId, @Code, @WhId, @WhName, 1, @ApplicationId, @Now, @Now);
                END", new
            {
                VariantId = variantId,
                ObjectId = objectId ?? variantId,
                Code = code ?? string.Empty,
                WhId = whId.Value,
                WhName = whName ?? whId.Value.ToString(),
                ApplicationId = applicationId,
                Now = now
            });
        }
        /// <summary>
        /// Clears Quantity and ReservedQuantity for the variant's StockQuant row. When no row
        /// exists, nothing is inserted.
        /// </summary>
        private static async Task ZeroStockQuantByPkAsync(IDbConnection conn, Guid variantId, DateTime now)
        {
            if (variantId == Guid.Empty) return;
            await conn.ExecuteAsync(@"
                UPDATE [dbo].[StockQuant]
                SET Quantity = 0,
                    ReservedQuantity = 0,
                    LastModifiedOnDate = @Now
                WHERE Id = @VariantId", new { VariantId = variantId, Now = now });
        }

        /// <summary>
        /// Invalidate cache node của từng ĐKCB sau khi metadata thay đổi, rồi đưa vào hàng đợi index tìm kiếm.
        /// </summary>
        private async Task SyncVariantsToNodeCacheAndSearchAsync(Guid applicationId, IEnumerable<Guid> variantIds)
        {
            // Empty ids and duplicates are dropped, and a null sequence leads to an early return.
            var ids = variantIds?.Where(id => id != Guid.Empty).Distinct().ToList() ?? new List<Guid>();
            if (ids.Count == 0) return;

            // One try covers the whole loop. The first failure stops invalidation of the remaining
            // ids, is logged with the total count, and indexing is still queued.
            try
            {
                foreach (var variantId in ids)
                {
                    await _nodeRepository.InvalidCache(applicationId, variantId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Không thể invalidate cache INodeRepository cho {Count} ĐKCB", ids.Count);
            }

            EnqueueVariantSearchIndex(applicationId, ids);
        }

        /// <summary>
        /// Filters the ids again because it can be called apart from the cache sync.
        /// </summary>
        private void EnqueueVariantSearchIndex(Guid applicationId, IEnumerable<Guid> variantIds)
        {
            var ids = variantIds?.Where(id => id != Guid.Empty).Distinct().ToList() ?? new List<Guid>();
            if (ids.Count == 0) return;

            // Do not await: avoid blocking the request.
            _ = Task.Run(() =>
            {
                // The job is queued on a thread-pool task. An error while queuing is only logged
                // and never reaches the caller, and the caller does not wait for the queuing to
                // finish.
                try
                {
                    // Hangfire stores the applicationId and ids values in the queued job, and the
                    // VariantSearchIndexJob instance is built when the job runs.
                    BackgroundJob.Enqueue<VariantSearchIndexJob>(job => job.IndexManyAsync(applicationId, ids));
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Không thể enqueue VariantSearchIndexJob cho {Count} ĐKCB", ids.Count);
                }
            });
        }

        /// <summary>
        /// Flat shape holding a variant's id, code and name, its parent's id and name, and the
        /// Title245 and Author100 texts.
        /// </summary>
        private sealed class VariantInfoRaw
        {
            public Guid Id { get; set; }
            public string Code { get; set; }
            public string Name { get; set; }
            public Guid? ParentId { get; set; }
            public string ParentName { get; set; }
            public string Title245 { get; set; }
            public string Author100 { get; set; }
        }
    }
}
