/*
 * Stores the database context, the stock move, move line, picking and location collaborators, the
 * node collaborators and a logger, all received through the constructor. Each is kept in a
 * readonly field, so none can be replaced after construction.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.SLibrary.DB;
using GALREVAN.SWarehouse.Business.Stock.StockMove;
using GALREVAN.SWarehouse.Business.Stock.StockLocation;
using GALREVAN.SWarehouse.Business.Stock.StockMoveLine;
using GALREVAN.SWarehouse.Business.Stock.StockPicking;
using GALREVAN.FileManagementService.Business;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer
{
    public partial class InterLibraryTransferService: IInterLibraryTransferService
    {
        /// <summary>
        /// One context is shared by every member of this instance; its lifetime is set by whoever
        /// creates the service.
        /// </summary>
        private readonly SLibraryDbContext _db;
        private readonly IStockMoveService _stockMoveService;
        private readonly IStockMoveLineService _stockMoveLineService;
        private readonly IStockPickingService _stockPickingService;
        private readonly IStockPickingRepository _stockPickingRepository;
        private readonly IStockLocationRepository _stockLocationRepository;
        private readonly INodeService _nodeService;
        private readonly INodeRepository _nodeRepository;
        /// <summary>
        /// With the generic ILogger, log entries are categorized under this class's full name.
        /// </summary>
        private readonly ILogger<InterLibraryTransferService> _logger;

        /// <summary>
        /// Assigns each argument to its field without a null check, so a null dependency is stored
        /// silently and fails only when first dereferenced.
        /// </summary>
        public InterLibraryTransferService(SLibraryDbContext db, IStockMoveService stockMoveService, IStockMoveLineService stockMoveLineService, IStockPickingService stockPickingService, IStockPickingRepository stockPickingRepository, IStockLocationRepository stockLocationRepository, INodeService nodeService, INodeRepository nodeRepository, ILogger<InterLibraryTransferService> logger)
        {
            _db = db;
            _stockMoveService = stockMoveService;
            _stockMoveLineService = stockMoveLineService;
            _stockPickingService = stockPickingService;
            _stockPickingRepository = stockPickingRepository;
            _stockLocationRepository = stockLocationRepository;
            _nodeService = nodeService;
            _nodeRepository = nodeRepository;
            _logger = logger;
        }
    }
}
