using System;
using System.Collections.Generic;

namespace GALREVAN.SLibrary.Business.InterLibraryTransfer;

// ========== DTO cho Dispatch Transfer ==========

public class DispatchTransferRequestModel
{
    /// <summary>Thư viện gửi (hiện tại = thư viện đang thao tác)</summary>
    public Guid SourceLibraryId { get; set; }
    /// <summary>
    /// Names are carried next to Ids so the transfer can be displayed without looking the names up
    /// again.
    /// </summary>
    public string SourceLibraryName { get; set; } = string.Empty;

    /// <summary>Kho vật lý xuất từ</summary>
    public string SourceWarehouseId { get; set; } = string.Empty;
    public string SourceWarehouseName { get; set; } = string.Empty;

    /// <summary>Thư viện đích</summary>
    public Guid TargetLibraryId { get; set; }
    public string TargetLibraryName { get; set; } = string.Empty;

    /// <summary>Kho vật lý nhận tại đích</summary>
    public string TargetWarehouseId { get; set; } = string.Empty;
    public string TargetWarehouseName { get; set; } = string.Empty;

    /// <summary>Danh sách mã cá biệt (ItemId) chuyển</summary>
    public List<string> ItemIds { get; set; } = new();

    /// <summary>
    /// Danh sách VariantId tương ứng với ItemIds.
    /// </summary>
    public List<string>? VariantIds { get; set; }

    /// <summary>Ghi chú</summary>
    public string? Note { get; set; }
}

// ========== DTO cho Receive Transfer ==========

public class ReceiveTransferRequestModel
{
    /// <summary>ID đơn chuyển</summary>
    public Guid OrderId { get; set; }

    /// <summary>Thư viện nhận (hiện tại)</summary>
    public Guid TargetLibraryId { get; set; }
    public string TargetLibraryName { get; set; } = string.Empty;

    /// <summary>Kho vật lý nhận</summary>
    public string DestinationWarehouseId { get; set; } = string.Empty;
    public string DestinationWarehouseName { get; set; } = string.Empty;

    /// <summary>Ghi chú xuất/nhập</summary>
    public string? Note { get; set; }

    /// <summary>Chi tiết kiểm đếm sách theo từng mã cá biệt</summary>
    public List<ReceiveTransferItemModel>? Items { get; set; }
}

// ========== ViewModels ==========

public class InterLibraryTransferOrderModel
{
    /// <summary>
    /// OrderId identifies the order. OrderNumber is the readable number shown to users.
    /// </summary>
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;

    public Guid SourceLibraryId { get; set; }
    public string SourceLibraryName { get; set; } = string.Empty;

    public string SourceWarehouseId { get; set; } = string.Empty;
    public string SourceWarehouseName { get; set; } = string.Empty;

    public Guid TargetLibraryId { get; set; }
    public string TargetLibraryName { get; set; } = string.Empty;

    public string TargetWarehouseId { get; set; } = string.Empty;
    public string TargetWarehouseName { get; set; } = string.Empty;

    /// <summary>Trạng thái đơn chuyển</summary>
    public string Status { get; set; } = "InProgress";

    /// <summary>Nhãn hiển thị trạng thái</summary>
    public string StatusText { get; set; } = "Đang vận chuyển";

    public DateTime CreatedOnDate { get; set; }
    public DateTime? LastModifiedOnDate { get; set; }

    public List<string> ItemIds { get; set; } = new();
    /// <summary>
    /// Items holds per-item details that go with the plain ItemIds list.
    /// </summary>
    public List<InterLibraryTransferItemDetailModel> Items { get; set; } = new();
    public string? Note { get; set; }
    /// <summary>
    /// TotalItems is set separately and is not derived from ItemIds or Items.
    /// </summary>
    public int TotalItems { get; set; }
}

// ========== DTO cho Receive Transfer V2 ==========

public class ReceiveTransferV2RequestModel
{
    public Guid OrderId { get; set; }
    public Guid TargetLibraryId { get; set; }
    public string TargetLibraryName { get; set; } = string.Empty;
    public string DestinationWarehouseId { get; set; } = string.Empty;
    public string DestinationWarehouseName { get; set; } = string.Empty;
    public string? Note { get; set; }
    public List<ReceiveTransferItemV2Model>? Items { get; set; }
}

// ========== Inter-Library Return Orders ==========

public class InterLibraryReturnItemDetailModel
{
    public Guid LineItemId { get; set; }
    public string ItemId { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;

    /// <summary>
    /// Barcode is the same value as ItemId, not a separately stored field, so setting ItemId
    /// changes both.
    /// </summary>
    public string Barcode => ItemId;
    public string Title => ItemName;

    /// <summary>
    /// Every return line starts in the DAMAGED_LOST group unless the caller sets another type.
    /// </summary>
    public string RejectType { get; set; } = "DAMAGED_LOST";
    public string RejectTypeText { get; set; } = string.Empty;

    public string? RejectReasonDetail { get; set; }

    /// <summary>
    /// All damage codes and LOST collapse to one damaged-or-lost label. MISSING gets its own label.
    /// Any other code is shown as the raw code, and null stays null.
    /// </summary>
    public string? RejectReasonDetailText => RejectReasonDetail switch
    {
        "DAMAGED_PARTIAL" or "DAMAGED_TOTAL" or "DAMAGED_LOST" or "LOST" => "Hỏng / mất sách",
        "MISSING" => "Thiếu sách",
        _ => RejectReasonDetail
    };

    public string? RejectNote { get; set; }
    public bool HasDamagedStatus { get; set; }
    public string? CurrentDamagedStatusText { get; set; }
    public bool IsProcessed { get; set; }
    public string? ProcessedAction { get; set; }
}

public class InterLibraryReturnOrderModel
{
    public Guid OrderId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;

    /// <summary>ID của phiếu chuyển gốc</summary>
    public Guid? ParentTransferOrderId { get; set; }
    public string? ParentTransferOrderNumber { get; set; }
    /// <summary>
    /// OriginTransferOrderNumber mirrors ParentTransferOrderNumber, so both names always give the
    /// same number.
    /// </summary>
    public string? OriginTransferOrderNumber => ParentTransferOrderNumber;

    public Guid SourceLibraryId { get; set; }
    public string SourceLibraryName { get; set; } = string.Empty;

    public Guid TargetLibraryId { get; set; }
    public string TargetLibraryName { get; set; } = string.Empty;

    /// <summary>
    /// A new return order defaults to InProgress, with a label saying it is waiting for the sending
    /// library to act.
    /// </summary>
    public string Status { get; set; } = "InProgress";
    public string StatusText { get; set; } = "Chờ thư viện gửi xử lý";

    public DateTime CreatedOnDate { get; set; }
    public DateTime? LastModifiedOnDate { get; set; }

    public List<string> ItemIds { get; set; } = new();
    public List<InterLibraryReturnItemDetailModel> Items { get; set; } = new();
    public string? Note { get; set; }

    /// <summary>
    /// TotalItems, DamagedLostCount and MissingCount are set separately here and are not computed
    /// from Items. Whoever fills this model has to keep them consistent.
    /// </summary>
    public int TotalItems { get; set; }
    public int DamagedLostCount { get; set; }
    public int MissingCount { get; set; }

    // Theo dõi các phiếu chuyển mới sinh ra (ReDispatch) liên quan tới phiếu này
    public List<string> ReDispatchOrderIds { get; set; } = new();
}

/// <summary>
/// Tells the receiving side what to do with each item on a return order. Decisions are grouped:
/// damaged or lost items get per-item decisions, missing items can be redispatched, and missing
/// items that were not found are written off. Each list is nullable, so an empty group can be left
/// out.
/// </summary>
public class ReceiveReturnOrderRequestModel
{
    public Guid ReturnOrderId { get; set; }

    // Nhóm DAMAGED_LOST decisions
    public List<ProcessDamagedLostItemModel>? DamagedLostDecisions { get; set; }

    // Nhóm 1: Redispatch lại phiếu chuyển
    public List<string>? ReDispatchMissingItemIds { get; set; }
    /// <summary>
    /// Warehouse used for the redispatch. It only matters when ReDispatchMissingItemIds has
    /// entries.
    /// </summary>
    public string? ReDispatchWarehouseId { get; set; }
    public string? ReDispatchWarehouseName { get; set; }

    // Nhóm 2: Đánh mất / Xử lý phiếu chuyển nếu là nhóm MissingNotFound
    public List<string>? MissingNotFoundItemIds { get; set; }
    public string? Note { get; set; }
}
