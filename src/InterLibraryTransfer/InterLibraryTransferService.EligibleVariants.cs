/*
 * Lists, one page at a time, variant records flagged for inter-library lending that are held in
 * the current library's warehouses, are managed by a different library and have no pending stock
 * move. Paging is normalized first. The warehouse ID list is then resolved: from the query, else
 * from the repository's stock locations owned by the current library, else by a direct SQL lookup.
 * One SQL batch runs through Dapper on the EF Core connection and returns a total count followed
 * by the page rows. The rows are then given display defaults and de-duplicated by ID in C#.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Entities;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer;

/// <summary>
/// Module mượn liên thư viện – Dapper thuần (Database.GetDbConnection), raw SQL string.
/// Không dùng FromSqlRaw / ExecuteSqlRaw.
/// </summary>
public partial class InterLibraryTransferService : IInterLibraryTransferService
{
    /// <summary>
    /// Builds the result from the batch's two result sets, the total count and then the page rows.
    /// Empty input short-circuits to an empty page with a total of 0, and so does the lack of any
    /// warehouse.
    /// </summary>
    public async Task<Pagination<InterLibraryEligibleVariantModel>> GetEligibleVariantsAsync(
        Guid applicationId, EligibleVariantQueryModel query, RequestUser actor)
    {
        // Non-positive values fall back to page 1 and size 20. For example, CurrentPage 0 and
        // PageSize -5 become page 1 of 20 rows, which gives an offset of 0.
        var currentPage = query.CurrentPage <= 0 ? 1 : query.CurrentPage;
        var pageSize = query.PageSize <= 0 ? 20 : query.PageSize;

        // Without a current library there is nothing to compare managing libraries or warehouses
        // against. The method returns an empty page before touching the database, still echoing
        // the normalized paging values.
        if (query.CurrentLibraryId == null || query.CurrentLibraryId == Guid.Empty)
        {
            return new Pagination<InterLibraryEligibleVariantModel>(new List<InterLibraryEligibleVariantModel>(), 0, currentPage, pageSize);
        }

        // Rows skipped before the page starts; for example, page 3 with size 20 skips 40 rows in
        // the OFFSET clause.
        var offset = (currentPage - 1) * pageSize;
        // The connection belongs to the DbContext and is not disposed here. It is opened only when
        // not already open, so an open connection is reused as is.
        var conn = _db.Database.GetDbConnection();
        if (conn.State != ConnectionState.Open)
            await conn.OpenAsync();

        // The library ID is passed as a string because the SQL compares it with NVARCHAR metadata
        // values (DepartmentGroup / 852b), not with a uniqueidentifier column.
        var currentLibStr = query.CurrentLibraryId.Value.ToString();
        // A null name becomes empty. In the SQL, an empty @CurrentLibName disables the name-based
        // half of the "managed by another library" test, leaving only the ID comparison.
        var currentLibName = query.CurrentLibraryName?.Trim() ?? string.Empty;
        // The trimmed keyword is wrapped in % for a contains-style LIKE; for example, " toán "
        // becomes "%toán%". A blank keyword yields null, and then the SQL batch without the
        // keyword filter is chosen.
        var keywordPattern = !string.IsNullOrWhiteSpace(query.Keyword) ? $"%{query.Keyword.Trim()}%" : null;
        // Precedence is the explicit warehouse list if it has any item, else a one-item list from
        // CurrentWarehouseId, else an empty list, which triggers the derivation below.
        var warehouseIds = (query.CurrentLibraryWarehouseIds != null && query.CurrentLibraryWarehouseIds.Any())
            ? query.CurrentLibraryWarehouseIds
            : (string.IsNullOrWhiteSpace(query.CurrentWarehouseId) ? new List<string>() : new List<string> { query.CurrentWarehouseId });

        /* Phương án 2: Nếu không truyền Id kho (Giỏ sách), mặc định tìm tất cả kho thuộc thư viện hiện tại. */
        if (!warehouseIds.Any())
        {
            // A null repository result is treated as no locations. Every location of the
            // application is loaded and then filtered in memory.
            var stockLocations = await _stockLocationRepository.ListAllAsync(applicationId) ?? Enumerable.Empty<GALREVAN.SWarehouse.Entities.StockLocation>();
            // Keeps locations whose PartnerId is the current library and turns their IDs into
            // strings, to match the string LocationId values compared in the SQL IN lists.
            var derivedIds = stockLocations
                .Where(l => l.PartnerId == query.CurrentLibraryId.Value)
                .Select(l => l.Id.ToString())
                .ToList();

            // Repository-derived IDs win; the direct query below runs only when the repository
            // yields none for this library.
            if (derivedIds.Any())
            {
                warehouseIds = derivedIds;
            }
            else
            {
                /* Fallback: gọi thẳng SQL */
                var fallbackIds = (await conn.QueryAsync<string>(
                    "SELECT CAST(Id AS NVARCHAR(36)) FROM [dbo].[StockLocation] WITH (NOLOCK) WHERE PartnerId = @LibId",
                    new { LibId = query.CurrentLibraryId.Value })).ToList();
                // The fallback casts IDs to NVARCHAR(36) so they share the string form used by the
                // repository path. An empty result leaves warehouseIds empty, which is caught just
                // below.
                if (fallbackIds.Any())
                {
                    warehouseIds = fallbackIds;
                }
            }
        }

        // With no warehouse IDs, no variant could pass the warehouse filter, so the main batch is
        // skipped and an empty page is returned.
        if (!warehouseIds.Any())
        {
            return new Pagination<InterLibraryEligibleVariantModel>(new List<InterLibraryEligibleVariantModel>(), 0, currentPage, pageSize);
        }

        // Picks the SQL shape. With a keyword, titles and authors are resolved for every filtered
        // row before matching and paging, since the keyword can match them. Without one, paging
        // happens first and titles and authors are looked up only for the page's rows.
        var hasKeyword = !string.IsNullOrWhiteSpace(keywordPattern);
        // An empty string tells the SQL to skip the managing-library filter (@ManagingLibStr =
        // '').
        var managingLibId = query.ManagingLibraryId?.ToString() ?? string.Empty;

        #region sql
        // Candidates are non-deleted variants of this application with IsInterLibrary = '1' and
        // status null or 0. For the warehouse, the newest StockQuant by LastModifiedOnDate wins;
        // 952b metadata counts only when no quant row exists. The managing library comes from
        // DepartmentGroup, else 852b. A row passes if its managing ID differs from the current
        // library, or its managing name differs from a non-empty current name. For example, same
        // ID and an empty @CurrentLibName means excluded. Status 9520 values 'false'/'lost' and
        // listed texts are excluded. So is any variant with an unfinished StockMoveLine matched by
        // LotId or by LotName = Code.
        var sql = @"
                DECLARE @Candidates TABLE (
                    VariantId UNIQUEIDENTIFIER PRIMARY KEY,
                    Code NVARCHAR(256),
                    Name NVARCHAR(512),
                    ParentId UNIQUEIDENTIFIER,
                    CreatedOnDate DATETIME2
                );

                INSERT INTO @Candidates (VariantId, Code, Name, ParentId, CreatedOnDate)
                SELECT DISTINCT n.Id, n.Code, n.Name, n.ParentId, n.CreatedOnDate
                FROM [dbo].[MetadataEntities] mInter WITH (NOLOCK)
                INNER JOIN [dbo].[VirtualFolders] n WITH (NOLOCK) ON n.Id = mInter.NodeId
                WHERE mInter.MetaFieldName = 'IsInterLibrary'
                  AND mInter.StringValue = '1'
                  AND n.ApplicationId = @ApplicationId
                  AND n.Type = 'variant'
                  AND n.IsDeleted = 0
                  AND (n.Status IS NULL OR n.Status = 0);

                DECLARE @Filtered TABLE (
                    VariantId UNIQUEIDENTIFIER PRIMARY KEY,
                    Code NVARCHAR(256),
                    Name NVARCHAR(512),
                    ParentId UNIQUEIDENTIFIER,
                    CreatedOnDate DATETIME2,
                    ManagingLibraryId NVARCHAR(128),
                    ManagingLibraryName NVARCHAR(512),
                    CurrentWarehouseId NVARCHAR(128),
                    CurrentWarehouseName NVARCHAR(512),
                    CirculationStatusCode NVARCHAR(128),
                    CirculationStatusText NVARCHAR(512)
                );

                INSERT INTO @Filtered (
                    VariantId, Code, Name, ParentId, CreatedOnDate,
                    ManagingLibraryId, ManagingLibraryName,
                    CurrentWarehouseId, CurrentWarehouseName,
                    CirculationStatusCode, CirculationStatusText
                )
                SELECT c.VariantId, c.Code, c.Name, c.ParentId, c.CreatedOnDate,
                       COALESCE(mDept.StringValue, m852b.StringValue) AS ManagingLibraryId,
                       COALESCE(mDept.FieldValueTexts, m852b.FieldValueTexts) AS ManagingLibraryName,
                       COALESCE(sq.LocationId, m952b.StringValue) AS CurrentWarehouseId,
                       COALESCE(sq.LocationName, m952b.FieldValueTexts) AS CurrentWarehouseName,
                       m9520.StringValue AS CirculationStatusCode,
                       m9520.FieldValueTexts AS CirculationStatusText
                FROM @Candidates c
                OUTER APPLY (
                    SELECT TOP 1 u.LocationId, u.LocationName
                    FROM (
                        SELECT CAST(sq1.LocationId AS NVARCHAR(36)) AS LocationId, sq1.LocationName, sq1.LastModifiedOnDate
                        FROM [dbo].[StockQuant] sq1 WITH (NOLOCK)
                        WHERE sq1.LotId = c.VariantId
                        UNION ALL
                        SELECT CAST(sq2.LocationId AS NVARCHAR(36)) AS LocationId, sq2.LocationName, sq2.LastModifiedOnDate
                        FROM [dbo].[StockQuant] sq2 WITH (NOLOCK)
                        WHERE sq2.Id = c.VariantId AND (sq2.LotId IS NULL OR sq2.LotId <> c.VariantId)
                    ) u
                    ORDER BY u.LastModifiedOnDate DESC
                ) sq
                OUTER APPLY (
                    SELECT TOP 1 StringValue, FieldValueTexts
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = c.VariantId AND MetaFieldName = '952b'
                      AND StringValue IS NOT NULL AND StringValue <> ''
                ) m952b
                OUTER APPLY (
                    SELECT TOP 1 StringValue, FieldValueTexts
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = c.VariantId AND MetaFieldName = 'DepartmentGroup'
                      AND StringValue IS NOT NULL AND StringValue <> ''
                ) mDept
                OUTER APPLY (
                    SELECT TOP 1 StringValue, FieldValueTexts
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = c.VariantId AND MetaFieldName = '852b'
                      AND StringValue IS NOT NULL AND StringValue <> ''
                ) m852b
                OUTER APPLY (
                    SELECT TOP 1 StringValue, FieldValueTexts
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = c.VariantId AND MetaFieldName = '9520'
                ) m9520
                WHERE (sq.LocationId IN @WarehouseIds OR (sq.LocationId IS NULL AND m952b.StringValue IN @WarehouseIds))
                  AND (@ManagingLibStr = '' OR COALESCE(mDept.StringValue, m852b.StringValue) = @ManagingLibStr)
                  AND (
                      (COALESCE(mDept.StringValue, m852b.StringValue) IS NOT NULL AND COALESCE(mDept.StringValue, m852b.StringValue) <> @CurrentLibStr)
                      OR (COALESCE(mDept.FieldValueTexts, m852b.FieldValueTexts) IS NOT NULL AND @CurrentLibName <> '' AND COALESCE(mDept.FieldValueTexts, m852b.FieldValueTexts) <> @CurrentLibName)
                  )
                  AND (m9520.StringValue IS NULL OR LOWER(LTRIM(RTRIM(m9520.StringValue))) NOT IN ('false', 'lost'))
                  AND (m9520.FieldValueTexts IS NULL OR (m9520.FieldValueTexts NOT LIKE N'%Ngừng lưu thông%' AND m9520.FieldValueTexts NOT LIKE N'%luân chuyển%' AND m9520.FieldValueTexts NOT LIKE N'%hoàn trả%' AND m9520.FieldValueTexts NOT LIKE N'%Sách mất%'))
                  AND NOT EXISTS (
                      SELECT 1 FROM [dbo].[StockMoveLines] sml1 WITH (NOLOCK)
                      WHERE sml1.LotId = c.VariantId
                        AND sml1.State IN ('assigned', 'waiting', 'confirmed', 'draft')
                        AND (sml1.IsDone = 0 OR sml1.IsDone IS NULL)
                  )
                  AND (c.Code IS NULL OR NOT EXISTS (
                      SELECT 1 FROM [dbo].[StockMoveLines] sml2 WITH (NOLOCK)
                      WHERE sml2.LotName = c.Code
                        AND sml2.State IN ('assigned', 'waiting', 'confirmed', 'draft')
                        AND (sml2.IsDone = 0 OR sml2.IsDone IS NULL)
                  ));

                " + (hasKeyword ? @"
                DECLARE @Final TABLE (
                    VariantId UNIQUEIDENTIFIER PRIMARY KEY,
                    Code NVARCHAR(256),
                    Name NVARCHAR(512),
                    ParentId UNIQUEIDENTIFIER,
                    CreatedOnDate DATETIME2,
                    ManagingLibraryId NVARCHAR(128),
                    ManagingLibraryName NVARCHAR(512),
                    CurrentWarehouseId NVARCHAR(128),
                    CurrentWarehouseName NVARCHAR(512),
                    CirculationStatusCode NVARCHAR(128),
                    CirculationStatusText NVARCHAR(512),
                    CatalogTitle NVARCHAR(MAX),
                    Author NVARCHAR(MAX)
                );

                INSERT INTO @Final
                SELECT f.VariantId, f.Code, f.Name, f.ParentId, f.CreatedOnDate,
                       f.ManagingLibraryId, f.ManagingLibraryName,
                       f.CurrentWarehouseId, f.CurrentWarehouseName,
                       f.CirculationStatusCode, f.CirculationStatusText,
                       COALESCE(
                           NULLIF(mTitleVar.StringValue, ''),
                           NULLIF(mTitleParent.StringValue, ''),
                           NULLIF(f.Name, 'type-variant'),
                           CASE WHEN parent.Type = 'filenet-record' AND parent.Name <> 'type-variant' THEN parent.Name ELSE NULL END,
                           '---'
                       ) AS CatalogTitle,
                       COALESCE(
                           NULLIF(mAuthorVar.StringValue, ''),
                           NULLIF(mAuthorParent.StringValue, ''),
                           '---'
                       ) AS Author
                FROM @Filtered f
                LEFT JOIN [dbo].[VirtualFolders] parent WITH (NOLOCK) ON parent.Id = f.ParentId
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = f.VariantId AND MetaFieldName IN ('245a', 'NhanDe', 'Title')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                ) mTitleVar
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE f.ParentId IS NOT NULL AND NodeId = f.ParentId AND MetaFieldName IN ('245a', 'NhanDe', 'Title')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                ) mTitleParent
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = f.VariantId AND MetaFieldName IN ('100a', 'TacGia', '245c')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                    ORDER BY CASE WHEN MetaFieldName = '100a' THEN 1 WHEN MetaFieldName = 'TacGia' THEN 2 ELSE 3 END
                ) mAuthorVar
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE f.ParentId IS NOT NULL AND NodeId = f.ParentId AND MetaFieldName IN ('100a', 'TacGia', '245c')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                    ORDER BY CASE WHEN MetaFieldName = '100a' THEN 1 WHEN MetaFieldName = 'TacGia' THEN 2 ELSE 3 END
                ) mAuthorParent
                WHERE (
                    f.Code LIKE @KeywordPattern
                    OR f.Name LIKE @KeywordPattern
                    OR mTitleVar.StringValue LIKE @KeywordPattern
                    OR mTitleParent.StringValue LIKE @KeywordPattern
                    OR mAuthorVar.StringValue LIKE @KeywordPattern
                    OR mAuthorParent.StringValue LIKE @KeywordPattern
                );

                SELECT COUNT(1) FROM @Final;

                SELECT VariantId AS Id, Code, Name, ParentId, CreatedOnDate,
                       ManagingLibraryId, ManagingLibraryName,
                       CurrentWarehouseId, CurrentWarehouseName,
                       CirculationStatusCode, CirculationStatusText,
                       CatalogTitle, Author
                FROM @Final
                ORDER BY CreatedOnDate DESC, VariantId
                OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY;
                "
            : @"
                SELECT COUNT(1) FROM @Filtered;

                ;WITH Paged AS (
                    SELECT f.*
                    FROM @Filtered f
                    ORDER BY f.CreatedOnDate DESC, f.VariantId
                    OFFSET @Offset ROWS FETCH NEXT @PageSize ROWS ONLY
                )
                SELECT p.VariantId AS Id, p.Code, p.Name, p.ParentId, p.CreatedOnDate,
                       p.ManagingLibraryId, p.ManagingLibraryName,
                       p.CurrentWarehouseId, p.CurrentWarehouseName,
                       p.CirculationStatusCode, p.CirculationStatusText,
                       COALESCE(
                           NULLIF(mTitleVar.StringValue, ''),
                           NULLIF(mTitleParent.StringValue, ''),
                           NULLIF(p.Name, 'type-variant'),
                           CASE WHEN parent.Type = 'filenet-record' AND parent.Name <> 'type-variant' THEN parent.Name ELSE NULL END,
                           '---'
                       ) AS CatalogTitle,
                       COALESCE(
                           NULLIF(mAuthorVar.StringValue, ''),
                           NULLIF(mAuthorParent.StringValue, ''),
                           '---'
                       ) AS Author
                FROM Paged p
                LEFT JOIN [dbo].[VirtualFolders] parent WITH (NOLOCK) ON parent.Id = p.ParentId
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = p.VariantId AND MetaFieldName IN ('245a', 'NhanDe', 'Title')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                ) mTitleVar
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE p.ParentId IS NOT NULL AND NodeId = p.ParentId AND MetaFieldName IN ('245a', 'NhanDe', 'Title')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                ) mTitleParent
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE NodeId = p.VariantId AND MetaFieldName IN ('100a', 'TacGia', '245c')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                    ORDER BY CASE WHEN MetaFieldName = '100a' THEN 1 WHEN MetaFieldName = 'TacGia' THEN 2 ELSE 3 END
                ) mAuthorVar
                OUTER APPLY (
                    SELECT TOP 1 COALESCE(NULLIF(StringValue, ''), FieldValueTexts) AS StringValue
                    FROM [dbo].[MetadataEntities] WITH (NOLOCK)
                    WHERE p.ParentId IS NOT NULL AND NodeId = p.ParentId AND MetaFieldName IN ('100a', 'TacGia', '245c')
                      AND COALESCE(NULLIF(StringValue, ''), FieldValueTexts) IS NOT NULL
                    ORDER BY CASE WHEN MetaFieldName = '100a' THEN 1 WHEN MetaFieldName = 'TacGia' THEN 2 ELSE 3 END
                ) mAuthorParent
                ORDER BY p.CreatedOnDate DESC, p.VariantId;
                ") + @"
            ";

        #endregion 

        // Dapper expands WarehouseIds into a parameter list at each "IN @WarehouseIds" in the SQL.
        // KeywordPattern is sent even when null, because the non-keyword batch never references
        // it.
        var parameters = new
        {
            ApplicationId = applicationId,
            CurrentLibStr = currentLibStr,
            CurrentLibName = currentLibName,
            ManagingLibStr = managingLibId,
            WarehouseIds = warehouseIds,
            KeywordPattern = keywordPattern,
            Offset = offset,
            PageSize = pageSize
        };

        // Both SQL branches end with exactly two SELECTs, the count and then the rows. The INSERTs
        // into table variables return no result sets, so the two reads below must stay in this
        // order.
        using var multi = await conn.QueryMultipleAsync(sql, parameters);
        // Yields 0 if the count result set is somehow empty; this is the total across all pages,
        // not the page length.
        var totalRecords = await multi.ReadFirstOrDefaultAsync<int>();
        // The non-generic read returns dynamic rows, which is why every column is cast explicitly
        // when mapped below.
        var rawItems = (await multi.ReadAsync()).ToList();

        var items = rawItems.Select(r =>
        {
            // Casts to nullable types because these columns can be NULL; a NULL from a dynamic row
            // comes back as null.
            string? catalogTitle = (string?)r.CatalogTitle;
            string? name = (string?)r.Name;
            // Title order is CatalogTitle, then Name, then "---", skipping blank values and the
            // placeholder "type-variant". The SQL already returns "---" when nothing was found, so
            // that value is kept as is. For example, CatalogTitle "---" with Name "Sách A" still
            // gives "---".
            string title = !string.IsNullOrWhiteSpace(catalogTitle) && catalogTitle != "type-variant"
                ? catalogTitle!
                : (!string.IsNullOrWhiteSpace(name) && name != "type-variant" ? name! : "---");
            // A blank author from the SQL becomes "---"; the SQL's own COALESCE already supplies
            // "---" when no metadata exists.
            string author = string.IsNullOrWhiteSpace((string?)r.Author) ? "---" : (string)r.Author;

            // Title, CatalogTitle and Name all receive the same resolved title. Managing library
            // and warehouse names fall back to their IDs, then to "---". A blank circulation
            // status text shows the default "Sẵn sàng cho mượn". CurrentLibraryId and
            // CurrentLibraryName echo the query, not the database.
            return new InterLibraryEligibleVariantModel
            {
                Id = (Guid)r.Id,
                Code = (string?)r.Code ?? string.Empty,
                Title = title,
                CatalogTitle = title,
                Name = title,
                Author = author,
                ManagingLibraryId = (string?)r.ManagingLibraryId,
                ManagingLibraryName = string.IsNullOrWhiteSpace((string?)r.ManagingLibraryName)
                    ? ((string?)r.ManagingLibraryId ?? "---")
                    : (string)r.ManagingLibraryName,
                CurrentWarehouseId = (string?)r.CurrentWarehouseId,
                CurrentWarehouseName = string.IsNullOrWhiteSpace((string?)r.CurrentWarehouseName)
                    ? ((string?)r.CurrentWarehouseId ?? "---")
                    : (string)r.CurrentWarehouseName,
                CurrentLibraryId = currentLibStr,
                CurrentLibraryName = currentLibName,
                CirculationStatusCode = (string?)r.CirculationStatusCode,
                CirculationStatusText = string.IsNullOrWhiteSpace((string?)r.CirculationStatusText)
                    ? "Sẵn sàng cho mượn"
                    : (string)r.CirculationStatusText,
                CreatedOnDate = (DateTime?)r.CreatedOnDate,
                ParentId = (Guid?)r.ParentId
            };
        })
        .GroupBy(x => x.Id)
        .Select(g => g.First())
        .ToList();

        // Items are de-duplicated by Id, keeping the first row of each group, but totalRecords is
        // the SQL count and is not reduced. A page can therefore hold fewer rows than pageSize
        // while the total stays unchanged.
        return new Pagination<InterLibraryEligibleVariantModel>(items, totalRecords, currentPage, pageSize);
    }
}
