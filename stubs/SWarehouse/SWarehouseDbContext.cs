// Stand-in for the GALREVAN SWarehouse platform module (not the real one): its EF Core context on the shared database.
using GALREVAN.SWarehouse.Entities;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SWarehouse.DB
{
    /// <summary>
    /// Stock locations, quants, pickings, moves and move lines, in the tables the product's SQL
    /// names (StockLocation, StockQuant, StockPickings, StockMoves, StockMoveLines). Registered
    /// without a provider: the host chooses it.
    /// </summary>
    public class SWarehouseDbContext : DbContext
    {
        public SWarehouseDbContext(DbContextOptions<SWarehouseDbContext> options) : base(options)
        {
        }

        public DbSet<StockLocation> StockLocations => Set<StockLocation>();
        public DbSet<StockQuant> StockQuants => Set<StockQuant>();
        public DbSet<StockPicking> StockPickings => Set<StockPicking>();
        public DbSet<StockMove> StockMoves => Set<StockMove>();
        public DbSet<StockMoveLine> StockMoveLines => Set<StockMoveLine>();
    }
}
