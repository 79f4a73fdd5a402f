/*
 * Extends IStockQuantService with a lookup of stock quants by string lot id, per application.
 */
using GALREVAN.SWarehouse.Business.Stock.StockQuant;
using GALREVAN.SWarehouse.Entities;

namespace GALREVAN.SLibrary.Business.StockQuants;

public interface IStockQuantLibraryService : IStockQuantService
{
    Task<IEnumerable<StockQuant>> GetByLotIdAsync(Guid applicationId, string lotId);
}
