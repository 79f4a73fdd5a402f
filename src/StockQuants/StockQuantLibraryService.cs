/*
 * Extends the warehouse stock quant service with library-specific lot lookup and save rules. The
 * lookup runs raw SQL through Dapper on the order service context's connection, opening that
 * connection when needed. Saving against a package first checks that no listed lot is held by
 * another package. It then deletes the package's existing quants and hands the list to the base
 * save.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.SWarehouse.Business.Stock.StockLocation;
using GALREVAN.SWarehouse.Business.Stock.StockQuant;
using GALREVAN.Framework.Common;
using GALREVAN.SWarehouse.Entities;

namespace GALREVAN.SLibrary.Business.StockQuants;

public class StockQuantLibraryService : StockQuantService, IStockQuantLibraryService
{
    private readonly IStockQuantRepository _stockQuantRepository;
    /// <summary>
    /// The order service context is used only for its underlying database connection, not for EF
    /// queries.
    /// </summary>
    private readonly OrderServiceDbContext _db;

    public StockQuantLibraryService(
        IStockQuantRepository stockQuantRepository,
        IStockLocationRepository stockLocationRepository,
        OrderServiceDbContext db)
        : base(stockQuantRepository, stockLocationRepository)
    {
        _stockQuantRepository = stockQuantRepository;
        _db = db;
    }

    public async Task<IEnumerable<StockQuant>> GetByLotIdAsync(Guid applicationId, string lotId)
    {
        // Blank or whitespace input returns an empty result without touching the database.
        if (string.IsNullOrWhiteSpace(lotId))
        {
            return Enumerable.Empty<StockQuant>();
        }

        var conn = _db.Database.GetDbConnection();
        // The context may not have opened the connection yet, and Dapper needs it open. The
        // connection is left open afterwards for the context to manage.
        if (conn.State != ConnectionState.Open)
        {
            await conn.OpenAsync();
        }

        // When lotId is not a GUID, lotGuid stays Guid.Empty. The SQL guard then disables the Id
        // and LotId match, leaving only the Name comparison.
        Guid.TryParse(lotId.Trim(), out Guid lotGuid);

        // Up to 10000 rows are read with NOLOCK, so results can include uncommitted changes. A row
        // matches if its LotId or its own Id equals the parsed GUID, or if its Name equals the
        // trimmed text.
        var sql = @"
                SELECT TOP (10000) 
                     [Id]
                    ,[Name]
                    ,[UnitId]
                    ,[CompanyId]
                    ,[LocationId]
                    ,[LotId]
                    ,[PackageId]
                    ,[OwnerId]
                    ,[Quantity]
                    ,[ReservedQuantity]
                    ,[InDate]
                    ,[IsActive]
                    ,[Order]
                    ,[MetadataContent]
                    ,[LabelsJson]
                    ,[CreatedByUserId]
                    ,[LastModifiedByUserId]
                    ,[LastModifiedOnDate]
                    ,[CreatedOnDate]
                    ,[ApplicationId]
                    ,[LocationName]
                    ,[LotName]
                    ,[ObjectId]
                    ,[ObjectName]
                    ,[ObjectType]
                    ,[Owner]
                    ,[PackageName]
                    ,[Unit]
                    ,[ObjectCode]
                FROM [dbo].[StockQuant] WITH (NOLOCK)
                WHERE ApplicationId = @ApplicationId
                  AND ((@LotGuid <> '00000000-0000-0000-0000-000000000000' AND (LotId = @LotGuid OR Id = @LotGuid))
                   OR Name = @LotIdParam);";

        var rtn = await conn.QueryAsync<StockQuant>(sql, new { ApplicationId = applicationId, LotGuid = lotGuid, LotIdParam = lotId.Trim() });
        
        // The null check turns a null Dapper result into an empty sequence for callers.
        return rtn ?? Enumerable.Empty<StockQuant>();
    }

    /// <summary>
    /// The package check runs before deletion, so a conflict leaves the package's current quants
    /// untouched. An empty package id skips both the check and the delete and goes straight to the
    /// base save.
    /// </summary>
    public override async Task<IEnumerable<StockQuant>> SaveAsync(Guid applicationId, Guid stockQuantPackageId, IEnumerable<StockQuant> stockQuants, Guid actorId)
    {
        if (stockQuantPackageId != Guid.Empty)
        {
            foreach (var quant in stockQuants)
            {
                if (quant.LotId.HasValue)
                {
                    // Each lot is looked up separately. A lot already stored under the same
                    // package passes, because that package's quants are about to be replaced.
                    var existing = await _stockQuantRepository.FindAsyncByLotId(applicationId, quant.LotId.Value);
                    if (existing != null && existing.PackageId != stockQuantPackageId)
                    {
                        // The message is a fixed key rather than readable text.
                        throw new ArgumentException("StockQuantUsed");
                    }
                }
            }

            // The package's existing quants are removed before the base save writes the new list,
            // so the package ends up holding only the quants passed in.
            await _stockQuantRepository.DeleteManyByPackageAsync(applicationId, stockQuantPackageId);
        }

        return await base.SaveAsync(applicationId, stockQuantPackageId, stockQuants, actorId);
    }
}
