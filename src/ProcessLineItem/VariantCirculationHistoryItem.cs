/*
 * Carries one borrow and return record for an item, with lending and return locations side by side
 * and dates as nullable DateTime values. It holds no behaviour; other code fills it in and reads
 * it.
 */
namespace GALREVAN.SLibrary.Business.ProcessLineItem;

public class VariantCirculationHistoryItem
{
    public Guid OrderId { get; set; }
    public Guid? OrderFormId { get; set; }
    public Guid LineItemId { get; set; }
    public Guid OrigLineItemId { get; set; }
    /// <summary>
    /// These strings default to empty, so a new instance has non-null values. ReceiptNumber and
    /// ReaderCardNumber have no default and start as null.
    /// </summary>
    public string BorrowNumber { get; set; } = string.Empty;
    public string ReceiptNumber { get; set; }
    public string ReaderCardNumber { get; set; }
    public string ItemId { get; set; } = string.Empty;
    public string? Barcode { get; set; }
    public Guid? BorrowerId { get; set; }
    public string BorrowerName { get; set; } = string.Empty;
    public string ItemName { get; set; } = string.Empty;
    public string CustomerId { get; set; } = string.Empty;
    public string CustomerName { get; set; } = string.Empty;
    public DateTime? BorrowedOn { get; set; }
    public DateTime? DueOn { get; set; }
    public DateTime? ReturnedOn { get; set; }
    public int Status { get; set; }
    public string StatusText { get; set; } = string.Empty;
    /// <summary>
    /// This is a separate flag that callers set. Nothing here derives it from ReturnedOn or Status.
    /// </summary>
    public bool IsCurrentlyBorrowing { get; set; }
    public string? LendingWarehouseId { get; set; }
    public string? LendingWarehouseName { get; set; }
    public string? LendingLibraryId { get; set; }
    public string? LendingLibraryName { get; set; }
    public string? ReturnWarehouseId { get; set; }
    public string? ReturnWarehouseName { get; set; }
    public string? ReturnLibraryId { get; set; }
    public string? ReturnLibraryName { get; set; }
    public bool IsLegacy { get; set; }
    public string? Note { get; set; }
}
