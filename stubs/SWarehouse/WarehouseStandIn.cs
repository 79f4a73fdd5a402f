// Stand-in for the GALREVAN SWarehouse platform module (not the real one): its registration.
using GALREVAN.SWarehouse.Business.Stock.StockInventory;
using GALREVAN.SWarehouse.Business.Stock.StockLocation;
using GALREVAN.SWarehouse.Business.Stock.StockMove;
using GALREVAN.SWarehouse.Business.Stock.StockMoveLine;
using GALREVAN.SWarehouse.Business.Stock.StockPicking;
using GALREVAN.SWarehouse.Business.Stock.StockQuant;
using GALREVAN.SWarehouse.DB;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.SWarehouse
{
    public static class WarehouseStandInExtensions
    {
        /// <summary>SWarehouseDbContext (no provider: the host gives it one) and the warehouse repositories and services.</summary>
        public static IServiceCollection AddWarehouseStandIn(this IServiceCollection services)
        {
            services.AddDbContext<SWarehouseDbContext>();
            services.AddScoped<IStockLocationRepository, StockLocationRepository>();
            services.AddScoped<IStockQuantRepository, StockQuantRepository>();
            services.AddScoped<IStockQuantService, StockQuantService>();
            services.AddScoped<IStockPickingService, StockPickingService>();
            services.AddScoped<IStockPickingRepository, StockPickingRepository>();
            services.AddScoped<IStockMoveService, StockMoveService>();
            services.AddScoped<IStockMoveLineService, StockMoveLineService>();
            services.AddScoped<IStockInventoryServiceV2, StockInventoryServiceV2>();
            return services;
        }
    }
}
