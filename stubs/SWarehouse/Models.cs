// Stand-in for the GALREVAN SWarehouse platform module (not the real one): request and query models of pickings, moves and move lines.
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SWarehouse.Business.Models.StockMoveLine;
using GALREVAN.SWarehouse.Entities.Enums;

namespace GALREVAN.SWarehouse.Business.Stock.StockPicking.Models
{
    public class StockPickingRequestModel
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string? Origin { get; set; }
        public string? VoucherType { get; set; }
        public string? Description { get; set; }
        public string? MoveType { get; set; }
        /// <summary>The state as text; StateObj, when given, wins.</summary>
        public string? State { get; set; }
        public StockStateEnum? StateObj { get; set; }
        public Guid? LocationSrcId { get; set; }
        public string? LocationSrcName { get; set; }
        public Guid? LocationDestId { get; set; }
        public string? LocationDestName { get; set; }
        public Guid? AccountingObjectId { get; set; }
        public string? AccoungtingObjectName { get; set; }
        public DateTime? EffectiveDate { get; set; }
        public decimal? TotalPicking { get; set; }
        public bool? IsLocked { get; set; }
        public bool? ImmediateTransfer { get; set; }
        public bool? Printed { get; set; }
        public string? Reference { get; set; }
        /// <summary>Stored as it is in the Metadata column.</summary>
        public string? Metadata { get; set; }
        /// <summary>Stored as JSON in the MetadataContent column.</summary>
        public List<MetadataValue>? MetadataContentObjs { get; set; }
    }
}

namespace GALREVAN.SWarehouse.Business.Models.StockMove
{
    public class StockMoveRequestModel
    {
        public Guid Id { get; set; }
        public Guid? PickingId { get; set; }
        public string? Name { get; set; }
        public string? Origin { get; set; }
        public string? Reference { get; set; }
        public string? ReferenceType { get; set; }
        public Guid? LocationSrcId { get; set; }
        public string? LocationSrcName { get; set; }
        public Guid? LocationDestId { get; set; }
        public string? LocationDestName { get; set; }
        public Guid? ObjectId { get; set; }
        public string? ObjectCode { get; set; }
        public string? ObjectName { get; set; }
        public string? ObjectType { get; set; }
        public decimal? ProductQty { get; set; }
        public string? Unit { get; set; }
        public StockStateEnum? StateObj { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? DateExpected { get; set; }
        public List<MetadataValue>? MetadataContentObjs { get; set; }
        /// <summary>The move's lines, saved with it when asked.</summary>
        public List<StockMoveLineRequestModel>? Movelines { get; set; }
    }

    /// <summary>Which moves change state: those of PickingId and/or those listed in MoveIds.</summary>
    public class StockMoveUpdateStateRequestModel
    {
        public Guid? PickingId { get; set; }
        public List<Guid>? MoveIds { get; set; }
    }
}

namespace GALREVAN.SWarehouse.Business.Models.StockMoveLine
{
    /// <summary>A line to add or change; values left null are not changed.</summary>
    public class StockMoveLineRequestModel
    {
        public Guid? Id { get; set; }
        public Guid? PickingId { get; set; }
        public Guid? MoveId { get; set; }
        public string? Reference { get; set; }
        public string? ReferenceType { get; set; }
        public Guid? LocationSrcId { get; set; }
        public string? LocationSrcName { get; set; }
        public Guid? LocationDestId { get; set; }
        public string? LocationDestName { get; set; }
        public string? ObjectId { get; set; }
        public string? ObjectCode { get; set; }
        public string? ObjectName { get; set; }
        public string? ObjectType { get; set; }
        public Guid? LotId { get; set; }
        public string? LotName { get; set; }
        public decimal? ProductQty { get; set; }
        public decimal? QtyDone { get; set; }
        public string? Unit { get; set; }
        public StockStateEnum? StateObj { get; set; }
        public bool? IsDone { get; set; }
    }

    /// <summary>Lines of a picking and/or of the listed moves (both given: lines meeting either).</summary>
    public class StockMoveLineQueryModel
    {
        public Guid? PickingId { get; set; }
        public List<Guid?>? MoveIds { get; set; }
    }
}
