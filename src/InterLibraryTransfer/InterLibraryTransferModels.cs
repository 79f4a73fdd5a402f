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

// ========== DTO cho danh sách bản sách đủ điều kiện ==========

public class EligibleVariantQueryModel
{
    public int CurrentPage { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    /// <summary>Thư viện đang thao tác (bắt buộc)</summary>
    public Guid? CurrentLibraryId { get; set; }
    public string? CurrentLibraryName { get; set; }
    /// <summary>Kho của thư viện hiện tại; rỗng thì dùng CurrentWarehouseId</summary>
    public List<string>? CurrentLibraryWarehouseIds { get; set; }
    public string? CurrentWarehouseId { get; set; }
    public Guid? ManagingLibraryId { get; set; }
    public string? Keyword { get; set; }
}

public class InterLibraryEligibleVariantModel
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string CatalogTitle { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Author { get; set; } = string.Empty;
    public string? ManagingLibraryId { get; set; }
    public string ManagingLibraryName { get; set; } = string.Empty;
    public string? CurrentWarehouseId { get; set; }
    public string CurrentWarehouseName { get; set; } = string.Empty;
    public string CurrentLibraryId { get; set; } = string.Empty;
    public string CurrentLibraryName { get; set; } = string.Empty;
    public string? CirculationStatusCode { get; set; }
    public string CirculationStatusText { get; set; } = string.Empty;
    public DateTime? CreatedOnDate { get; set; }
    public Guid? ParentId { get; set; }
}

// ========== DTO cho danh sách phiếu luân chuyển / hoàn trả ==========

public class TransferOrderQueryModel
{
    public int CurrentPage { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string? Status { get; set; }
    public string? Keyword { get; set; }
    public Guid? LibraryId { get; set; }
    /// <summary>"outbound" (thư viện gửi) hoặc "inbound" (thư viện nhận)</summary>
    public string? Direction { get; set; }
}

public class ReturnOrderQueryModel : TransferOrderQueryModel
{
}

public class InterLibraryTransferItemDetailModel
{
    public Guid LineItemId { get; set; }
    public string ItemId { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string? ManagingLibraryName { get; set; }
    public string? SourceWarehouseName { get; set; }
    public string? DestinationWarehouseName { get; set; }
    public string Status { get; set; } = string.Empty;
}

// ========== DTO cho tiếp nhận ==========

public class ReceiveTransferItemModel
{
    public string ItemId { get; set; } = string.Empty;
    public string? WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
}

public class ReceiveTransferItemV2Model : ReceiveTransferItemModel
{
    /// <summary>ACCEPT (mặc định khi trống) hoặc một lý do từ chối như REJECT_MISSING</summary>
    public string? Decision { get; set; }
    public string? RejectReasonDetail { get; set; }
    public string? RejectNote { get; set; }
}

public class ReceiveTransferV2ResultModel
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public int AcceptedCount { get; set; }
    public int RejectedCount { get; set; }
    public Guid? ReturnOrderId { get; set; }
    public string? ReturnOrderNumber { get; set; }
    public bool IsOrderCompleted { get; set; }
}

public class ProcessDamagedLostItemModel
{
    public string ItemId { get; set; } = string.Empty;
    public string? WarehouseId { get; set; }
    public string? WarehouseName { get; set; }
    /// <summary>SET_DAMAGED_LOST, SET_DAMAGED_PARTIAL, SET_DAMAGED_TOTAL, SET_LOST, SET_LIQUIDATED hoặc KEEP_EXISTING</summary>
    public string? Action { get; set; }
}

public class ReceiveReturnOrderResultModel
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    public Guid? ReDispatchOrderId { get; set; }
    public string? ReDispatchOrderNumber { get; set; }
    public int ReDispatchItemCount { get; set; }
    public int ProcessedDamagedCount { get; set; }
}
