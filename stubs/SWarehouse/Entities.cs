// Stand-in for the GALREVAN SWarehouse platform module (not the real one): stock locations, quants, pickings, moves and move lines.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities.Metadata;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SWarehouse.Entities.Enums
{
    /// <summary>The state of a picking, move or line; stored in their State column as the lower-case name ("assigned", "done").</summary>
    public enum StockStateEnum
    {
        Draft = 0,
        Assigned = 1,
        Done = 2,
    }
}

namespace GALREVAN.SWarehouse.Entities
{
    /// <summary>The audit columns of the stock rows (nullable: the given SQL inserts rows without some of them).</summary>
    public abstract class StockAuditEntity
    {
        public Guid? CreatedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }

        internal void Track(Guid userId, bool isNew)
        {
            if (isNew)
            {
                CreatedByUserId = userId;
                CreatedOnDate = DateTime.UtcNow;
            }
            LastModifiedByUserId = userId;
            LastModifiedOnDate = DateTime.UtcNow;
        }
    }

    /// <summary>A warehouse (or a place in one) of a library (PartnerId): table StockLocation.</summary>
    [Table("StockLocation")]
    public class StockLocation : StockAuditEntity
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Name { get; set; }
        public string? CompleteName { get; set; }
        public Guid? PartnerId { get; set; }
    }

    /// <summary>What of an object (a lot: one copy) lies in a location: table StockQuant.</summary>
    [Table("StockQuant")]
    public class StockQuant : StockAuditEntity
    {
        [Key]
        public Guid Id { get; set; }
        public Guid? ApplicationId { get; set; }
        public Guid? CompanyId { get; set; }
        public string? Name { get; set; }
        public string? ObjectId { get; set; }
        public string? ObjectCode { get; set; }
        public string? ObjectName { get; set; }
        public string? ObjectType { get; set; }
        public Guid? LotId { get; set; }
        public string? LotName { get; set; }
        public Guid? PackageId { get; set; }
        public string? PackageName { get; set; }
        public Guid? LocationId { get; set; }
        public string? LocationName { get; set; }
        public Guid? OwnerId { get; set; }
        public string? Owner { get; set; }
        public Guid? UnitId { get; set; }
        public string? Unit { get; set; }
        [Precision(18, 4)]
        public decimal? Quantity { get; set; }
        [Precision(18, 4)]
        public decimal? ReservedQuantity { get; set; }
        public DateTime? InDate { get; set; }
        public bool? IsActive { get; set; }
        public int? Order { get; set; }
        public string? MetadataContent { get; set; }
        public string? LabelsJson { get; set; }
    }

    /// <summary>A transfer voucher: table StockPickings.</summary>
    [Table("StockPickings")]
    public class StockPicking : StockAuditEntity
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Name { get; set; }
        public string? Origin { get; set; }
        public string? VoucherType { get; set; }
        public string? Description { get; set; }
        public string? MoveType { get; set; }
        public string? State { get; set; }
        public Guid? LocationSrcId { get; set; }
        public string? LocationSrcName { get; set; }
        public Guid? LocationDestId { get; set; }
        public string? LocationDestName { get; set; }
        public Guid? AccountingObjectId { get; set; }
        public string? AccoungtingObjectName { get; set; }
        public DateTime? EffectiveDate { get; set; }
        public DateTime? DateDone { get; set; }
        [Precision(18, 4)]
        public decimal? TotalPicking { get; set; }
        public bool? IsLocked { get; set; }
        public bool? ImmediateTransfer { get; set; }
        public bool? Printed { get; set; }
        public string? Reference { get; set; }
        public string? Metadata { get; set; }
        public string? MetadataContent { get; set; }
    }

    /// <summary>The move of one object (a title) in a picking: table StockMoves.</summary>
    [Table("StockMoves")]
    public class StockMove : StockAuditEntity
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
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
        [Precision(18, 4)]
        public decimal? ProductQty { get; set; }
        public string? Unit { get; set; }
        public string? State { get; set; }
        public DateTime? Date { get; set; }
        public DateTime? DateExpected { get; set; }
        public string? MetadataContent { get; set; }
    }

    /// <summary>The move of one lot (a copy) in a move: table StockMoveLines.</summary>
    [Table("StockMoveLines")]
    public class StockMoveLine : StockAuditEntity
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid? PickingId { get; set; }
        public Guid MoveId { get; set; }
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
        [Precision(18, 4)]
        public decimal? ProductQty { get; set; }
        [Precision(18, 4)]
        public decimal? QtyDone { get; set; }
        public string? Unit { get; set; }
        public string? State { get; set; }
        public bool IsDone { get; set; }
    }

    /// <summary>A line of a stock count for one object.</summary>
    public class StockInventoryLine
    {
        public Guid ApplicationId { get; set; }
        public string? Description { get; set; }
        public string? ObjectId { get; set; }
        public string? ObjectCode { get; set; }
        public string? ObjectName { get; set; }
        public string? ObjectType { get; set; }
        public string? Unit { get; set; }
        public List<MetadataValue>? MetadataContentObjs { get; set; }
    }
}
