// Stand-in for the GALREVAN SWarehouse platform module (not the real one): repositories and services of locations, quants, pickings, moves and move lines.
using GALREVAN.SWarehouse.Business.Models.StockMove;
using GALREVAN.SWarehouse.Business.Models.StockMoveLine;
using GALREVAN.SWarehouse.Business.Stock.StockMoveLine;
using GALREVAN.SWarehouse.Business.Stock.StockPicking.Models;
using GALREVAN.SWarehouse.DB;
using GALREVAN.SWarehouse.Entities.Enums;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace GALREVAN.SWarehouse.Business.Stock
{
    internal static class StockStates
    {
        /// <summary>The State column's text of a state: its lower-case name ("assigned", "done").</summary>
        public static string ToText(StockStateEnum state) => state.ToString().ToLowerInvariant();
    }
}

namespace GALREVAN.SWarehouse.Business.Stock.StockLocation
{
    public interface IStockLocationRepository
    {
        Task<IEnumerable<Entities.StockLocation>> ListAllAsync(Guid applicationId);
        Task<Entities.StockLocation?> FindAsync(Guid applicationId, Guid id);
    }

    public class StockLocationRepository : IStockLocationRepository
    {
        private readonly SWarehouseDbContext _db;

        public StockLocationRepository(SWarehouseDbContext db) => _db = db;

        public async Task<IEnumerable<Entities.StockLocation>> ListAllAsync(Guid applicationId) =>
            await _db.StockLocations.AsNoTracking().Where(x => x.ApplicationId == applicationId).OrderBy(x => x.Name).ToListAsync();

        public Task<Entities.StockLocation?> FindAsync(Guid applicationId, Guid id) =>
            _db.StockLocations.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
    }
}

namespace GALREVAN.SWarehouse.Business.Stock.StockQuant
{
    using GALREVAN.SWarehouse.Business.Stock.StockLocation;

    public interface IStockQuantRepository
    {
        /// <summary>The application's quant of that lot, or null.</summary>
        Task<Entities.StockQuant?> FindAsyncByLotId(Guid applicationId, Guid lotId);

        Task DeleteManyByPackageAsync(Guid applicationId, Guid packageId);

        /// <summary>Inserts or updates each quant (by Id) and gives back what was stored.</summary>
        Task<List<Entities.StockQuant>> SaveAsync(Guid applicationId, IEnumerable<Entities.StockQuant> stockQuants, Guid actorId);
    }

    public interface IStockQuantService
    {
        /// <summary>Stores the quants of a package (their PackageId set to it unless it is empty).</summary>
        Task<IEnumerable<Entities.StockQuant>> SaveAsync(Guid applicationId, Guid stockQuantPackageId, IEnumerable<Entities.StockQuant> stockQuants, Guid actorId);
    }

    /// <summary>
    /// Quants of an application: rows whose ApplicationId is it, or (rows the product's SQL
    /// inserts without one) whose CompanyId is it.
    /// </summary>
    public class StockQuantRepository : IStockQuantRepository
    {
        private readonly SWarehouseDbContext _db;

        public StockQuantRepository(SWarehouseDbContext db) => _db = db;

        private IQueryable<Entities.StockQuant> Of(Guid applicationId) =>
            _db.StockQuants.Where(x => x.ApplicationId == applicationId || (x.ApplicationId == null && x.CompanyId == applicationId));

        public Task<Entities.StockQuant?> FindAsyncByLotId(Guid applicationId, Guid lotId) =>
            Of(applicationId).AsNoTracking().Where(x => x.LotId == lotId).OrderByDescending(x => x.LastModifiedOnDate).FirstOrDefaultAsync();

        public Task DeleteManyByPackageAsync(Guid applicationId, Guid packageId) =>
            Of(applicationId).Where(x => x.PackageId == packageId).ExecuteDeleteAsync();

        public async Task<List<Entities.StockQuant>> SaveAsync(Guid applicationId, IEnumerable<Entities.StockQuant> stockQuants, Guid actorId)
        {
            var saved = new List<Entities.StockQuant>();
            foreach (var quant in stockQuants)
            {
                if (quant.Id == Guid.Empty) quant.Id = Guid.NewGuid();
                quant.ApplicationId = applicationId;
                var stored = await _db.StockQuants.FindAsync(quant.Id);
                if (stored == null)
                {
                    quant.Track(actorId, true);
                    _db.StockQuants.Add(quant);
                    saved.Add(quant);
                }
                else
                {
                    quant.CreatedByUserId = stored.CreatedByUserId;
                    quant.CreatedOnDate = stored.CreatedOnDate;
                    quant.Track(actorId, false);
                    _db.Entry(stored).CurrentValues.SetValues(quant);
                    saved.Add(stored);
                }
            }
            await _db.SaveChangesAsync();
            foreach (var quant in saved) _db.Entry(quant).State = EntityState.Detached;
            return saved;
        }
    }

    /// <summary>Saves quants; a quant in a location without a location name takes the location's.</summary>
    public class StockQuantService : IStockQuantService
    {
        private readonly IStockQuantRepository _stockQuantRepository;
        private readonly IStockLocationRepository _stockLocationRepository;

        public StockQuantService(IStockQuantRepository stockQuantRepository, IStockLocationRepository stockLocationRepository)
        {
            _stockQuantRepository = stockQuantRepository;
            _stockLocationRepository = stockLocationRepository;
        }

        public virtual async Task<IEnumerable<Entities.StockQuant>> SaveAsync(Guid applicationId, Guid stockQuantPackageId,
            IEnumerable<Entities.StockQuant> stockQuants, Guid actorId)
        {
            var quants = stockQuants.ToList();
            foreach (var quant in quants)
            {
                if (stockQuantPackageId != Guid.Empty) quant.PackageId = stockQuantPackageId;
                if (quant.LocationId.HasValue && string.IsNullOrWhiteSpace(quant.LocationName))
                {
                    var location = await _stockLocationRepository.FindAsync(applicationId, quant.LocationId.Value);
                    quant.LocationName = location?.CompleteName ?? location?.Name;
                }
            }
            return await _stockQuantRepository.SaveAsync(applicationId, quants, actorId);
        }
    }
}

namespace GALREVAN.SWarehouse.Business.Stock.StockPicking
{
    public interface IStockPickingService
    {
        /// <summary>Inserts or updates the picking (by Id).</summary>
        Task<Entities.StockPicking> SaveAsync(Guid applicationId, StockPickingRequestModel model, Guid actorId);

        Task<Entities.StockPicking?> FindAsync(Guid applicationId, Guid id);
    }

    public interface IStockPickingRepository
    {
        /// <summary>Sets the state of the pickings (and, for Done, the date they were done).</summary>
        Task UpdateState(Guid applicationId, Guid[] ids, StockStateEnum state, Guid actorId);
    }

    public class StockPickingService : IStockPickingService
    {
        private readonly SWarehouseDbContext _db;

        public StockPickingService(SWarehouseDbContext db) => _db = db;

        public async Task<Entities.StockPicking> SaveAsync(Guid applicationId, StockPickingRequestModel model, Guid actorId)
        {
            if (model.Id == Guid.Empty) model.Id = Guid.NewGuid();
            var picking = await _db.StockPickings.FirstOrDefaultAsync(x => x.Id == model.Id && x.ApplicationId == applicationId);
            var isNew = picking == null;
            picking ??= new Entities.StockPicking { Id = model.Id, ApplicationId = applicationId };
            picking.Name = model.Name;
            picking.Origin = model.Origin;
            picking.VoucherType = model.VoucherType;
            picking.Description = model.Description;
            picking.MoveType = model.MoveType;
            picking.State = model.StateObj.HasValue ? StockStates.ToText(model.StateObj.Value) : model.State;
            picking.LocationSrcId = model.LocationSrcId;
            picking.LocationSrcName = model.LocationSrcName;
            picking.LocationDestId = model.LocationDestId;
            picking.LocationDestName = model.LocationDestName;
            picking.AccountingObjectId = model.AccountingObjectId;
            picking.AccoungtingObjectName = model.AccoungtingObjectName;
            picking.EffectiveDate = model.EffectiveDate;
            picking.TotalPicking = model.TotalPicking;
            picking.IsLocked = model.IsLocked;
            picking.ImmediateTransfer = model.ImmediateTransfer;
            picking.Printed = model.Printed;
            picking.Reference = model.Reference;
            picking.Metadata = model.Metadata;
            picking.MetadataContent = model.MetadataContentObjs == null ? picking.MetadataContent : JsonConvert.SerializeObject(model.MetadataContentObjs);
            picking.Track(actorId, isNew);
            if (isNew) _db.StockPickings.Add(picking);
            await _db.SaveChangesAsync();
            _db.Entry(picking).State = EntityState.Detached;
            return picking;
        }

        public Task<Entities.StockPicking?> FindAsync(Guid applicationId, Guid id) =>
            _db.StockPickings.AsNoTracking().FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
    }

    public class StockPickingRepository : IStockPickingRepository
    {
        private readonly SWarehouseDbContext _db;

        public StockPickingRepository(SWarehouseDbContext db) => _db = db;

        public async Task UpdateState(Guid applicationId, Guid[] ids, StockStateEnum state, Guid actorId)
        {
            var pickings = await _db.StockPickings.Where(x => x.ApplicationId == applicationId && ids.Contains(x.Id)).ToListAsync();
            foreach (var picking in pickings)
            {
                picking.State = StockStates.ToText(state);
                if (state == StockStateEnum.Done) picking.DateDone ??= DateTime.UtcNow;
                picking.Track(actorId, false);
            }
            await _db.SaveChangesAsync();
            foreach (var picking in pickings) _db.Entry(picking).State = EntityState.Detached;
        }
    }
}

namespace GALREVAN.SWarehouse.Business.Stock.StockMoveLine
{
    public interface IStockMoveLineService
    {
        Task<IEnumerable<Entities.StockMoveLine>> ListAllAsync(Guid applicationId, StockMoveLineQueryModel queryModel);

        /// <summary>
        /// Changes the given values of the lines found by Id. With isUpdateOnly false a line
        /// that is not found (or has no Id) is added instead.
        /// </summary>
        Task<List<Entities.StockMoveLine>> PatchUpdateAsync(Guid applicationId, List<StockMoveLineRequestModel> lines, Guid actorId, bool isUpdateOnly = true);
    }

    public class StockMoveLineService : IStockMoveLineService
    {
        private readonly SWarehouseDbContext _db;

        public StockMoveLineService(SWarehouseDbContext db) => _db = db;

        public async Task<IEnumerable<Entities.StockMoveLine>> ListAllAsync(Guid applicationId, StockMoveLineQueryModel queryModel)
        {
            var query = _db.StockMoveLines.AsNoTracking().Where(x => x.ApplicationId == applicationId);
            var moveIds = queryModel.MoveIds?.Where(x => x.HasValue).Select(x => x!.Value).ToList() ?? new List<Guid>();
            if (queryModel.PickingId.HasValue && moveIds.Count > 0)
                query = query.Where(x => x.PickingId == queryModel.PickingId || moveIds.Contains(x.MoveId));
            else if (queryModel.PickingId.HasValue)
                query = query.Where(x => x.PickingId == queryModel.PickingId);
            else if (moveIds.Count > 0)
                query = query.Where(x => moveIds.Contains(x.MoveId));
            return await query.OrderBy(x => x.CreatedOnDate).ThenBy(x => x.LotName).ToListAsync();
        }

        public async Task<List<Entities.StockMoveLine>> PatchUpdateAsync(Guid applicationId, List<StockMoveLineRequestModel> lines, Guid actorId, bool isUpdateOnly = true)
        {
            var saved = new List<Entities.StockMoveLine>();
            foreach (var model in lines)
            {
                var line = model.Id.HasValue
                    ? await _db.StockMoveLines.FirstOrDefaultAsync(x => x.Id == model.Id.Value && x.ApplicationId == applicationId)
                    : null;
                var isNew = line == null;
                if (isNew)
                {
                    if (isUpdateOnly) continue;
                    line = new Entities.StockMoveLine { Id = model.Id ?? Guid.NewGuid(), ApplicationId = applicationId, IsDone = false, QtyDone = 0 };
                    _db.StockMoveLines.Add(line);
                }
                line!.PickingId = model.PickingId ?? line.PickingId;
                line.MoveId = model.MoveId ?? line.MoveId;
                line.Reference = model.Reference ?? line.Reference;
                line.ReferenceType = model.ReferenceType ?? line.ReferenceType;
                line.LocationSrcId = model.LocationSrcId ?? line.LocationSrcId;
                line.LocationSrcName = model.LocationSrcName ?? line.LocationSrcName;
                line.LocationDestId = model.LocationDestId ?? line.LocationDestId;
                line.LocationDestName = model.LocationDestName ?? line.LocationDestName;
                line.ObjectId = model.ObjectId ?? line.ObjectId;
                line.ObjectCode = model.ObjectCode ?? line.ObjectCode;
                line.ObjectName = model.ObjectName ?? line.ObjectName;
                line.ObjectType = model.ObjectType ?? line.ObjectType;
                line.LotId = model.LotId ?? line.LotId;
                line.LotName = model.LotName ?? line.LotName;
                line.ProductQty = model.ProductQty ?? line.ProductQty;
                line.QtyDone = model.QtyDone ?? line.QtyDone;
                line.Unit = model.Unit ?? line.Unit;
                line.State = model.StateObj.HasValue ? StockStates.ToText(model.StateObj.Value) : line.State ?? StockStates.ToText(StockStateEnum.Draft);
                line.IsDone = model.IsDone ?? line.IsDone;
                line.Track(actorId, isNew);
                saved.Add(line);
            }
            await _db.SaveChangesAsync();
            foreach (var line in saved) _db.Entry(line).State = EntityState.Detached;
            return saved;
        }
    }
}

namespace GALREVAN.SWarehouse.Business.Stock.StockMove
{
    public interface IStockMoveService
    {
        /// <summary>Inserts or updates the moves (by Id); with isSaveMoveLines their Movelines are added under them.</summary>
        Task<List<Entities.StockMove>> SaveAsync(Guid applicationId, List<StockMoveRequestModel> moves, bool isSaveMoveLines, Guid actorId);

        /// <summary>Sets the state of the moves the request names; with isUpdateMoveLines their lines' too (Done lines are done).</summary>
        Task UpdateState(Guid applicationId, StockMoveUpdateStateRequestModel request, StockStateEnum state, bool isUpdateMoveLines, Guid actorId);
    }

    public class StockMoveService : IStockMoveService
    {
        private readonly SWarehouseDbContext _db;
        private readonly IStockMoveLineService _stockMoveLineService;

        public StockMoveService(SWarehouseDbContext db, IStockMoveLineService stockMoveLineService)
        {
            _db = db;
            _stockMoveLineService = stockMoveLineService;
        }

        public async Task<List<Entities.StockMove>> SaveAsync(Guid applicationId, List<StockMoveRequestModel> moves, bool isSaveMoveLines, Guid actorId)
        {
            var saved = new List<Entities.StockMove>();
            foreach (var model in moves)
            {
                if (model.Id == Guid.Empty) model.Id = Guid.NewGuid();
                var move = await _db.StockMoves.FirstOrDefaultAsync(x => x.Id == model.Id && x.ApplicationId == applicationId);
                var isNew = move == null;
                move ??= new Entities.StockMove { Id = model.Id, ApplicationId = applicationId };
                move.PickingId = model.PickingId;
                move.Name = model.Name;
                move.Origin = model.Origin;
                move.Reference = model.Reference;
                move.ReferenceType = model.ReferenceType;
                move.LocationSrcId = model.LocationSrcId;
                move.LocationSrcName = model.LocationSrcName;
                move.LocationDestId = model.LocationDestId;
                move.LocationDestName = model.LocationDestName;
                move.ObjectId = model.ObjectId;
                move.ObjectCode = model.ObjectCode;
                move.ObjectName = model.ObjectName;
                move.ObjectType = model.ObjectType;
                move.ProductQty = model.ProductQty;
                move.Unit = model.Unit;
                move.State = StockStates.ToText(model.StateObj ?? StockStateEnum.Draft);
                move.Date = model.Date;
                move.DateExpected = model.DateExpected;
                move.MetadataContent = model.MetadataContentObjs == null ? move.MetadataContent : JsonConvert.SerializeObject(model.MetadataContentObjs);
                move.Track(actorId, isNew);
                if (isNew) _db.StockMoves.Add(move);
                saved.Add(move);
            }
            await _db.SaveChangesAsync();
            foreach (var move in saved) _db.Entry(move).State = EntityState.Detached;

            if (isSaveMoveLines)
            {
                foreach (var model in moves.Where(x => x.Movelines is { Count: > 0 }))
                {
                    foreach (var line in model.Movelines!)
                    {
                        line.MoveId = model.Id;
                        line.PickingId ??= model.PickingId;
                        line.StateObj ??= model.StateObj;
                    }
                    await _stockMoveLineService.PatchUpdateAsync(applicationId, model.Movelines!, actorId, false);
                }
            }
            return saved;
        }

        public async Task UpdateState(Guid applicationId, StockMoveUpdateStateRequestModel request, StockStateEnum state, bool isUpdateMoveLines, Guid actorId)
        {
            var moveIds = request.MoveIds ?? new List<Guid>();
            var moves = await _db.StockMoves
                .Where(x => x.ApplicationId == applicationId && ((request.PickingId.HasValue && x.PickingId == request.PickingId) || moveIds.Contains(x.Id)))
                .ToListAsync();
            foreach (var move in moves)
            {
                move.State = StockStates.ToText(state);
                move.Track(actorId, false);
            }
            await _db.SaveChangesAsync();
            foreach (var move in moves) _db.Entry(move).State = EntityState.Detached;

            if (isUpdateMoveLines && moves.Count > 0)
            {
                var lines = (await _stockMoveLineService.ListAllAsync(applicationId, new StockMoveLineQueryModel
                {
                    MoveIds = moves.Select(x => (Guid?)x.Id).ToList(),
                })).Select(x => new StockMoveLineRequestModel
                {
                    Id = x.Id,
                    StateObj = state,
                    IsDone = state == StockStateEnum.Done ? true : x.IsDone,
                    QtyDone = state == StockStateEnum.Done ? x.ProductQty : x.QtyDone,
                }).ToList();
                await _stockMoveLineService.PatchUpdateAsync(applicationId, lines, actorId);
            }
        }
    }
}

namespace GALREVAN.SWarehouse.Business.Stock.StockInventory
{
    /// <summary>The stock-count service; the product holds it but asks nothing of it.</summary>
    public interface IStockInventoryServiceV2
    {
    }

    public class StockInventoryServiceV2 : IStockInventoryServiceV2
    {
    }
}
