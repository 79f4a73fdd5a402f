/*
 * Holds one row of return history. ReadDates parses the raw MetadataContent JSON into borrow, due
 * and return dates and receiving location names, and stores them as plain strings. MetadataContent
 * has to be set before ReadDates is called, or the derived properties stay unset.
 */
using Newtonsoft.Json;
using GALREVAN.OrderService.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Extensions;

namespace GALREVAN.SLibrary.Business.ProcessLineItem;

public class ReturnHistoryItem
{
    public Guid OrderId { get; set; }

    public Guid? OrderFormId { get; set; }

    public Guid LineItemId { get; set; }

    public Guid OrigLineItemId { get; set; }

    public string BorrowNumber { get; set; }

    public string? ReceiptSequence { get; set; }

    /// <summary>
    /// For example, BorrowNumber "PM01" and ReceiptSequence "2" give "PM01/T2". Legacy rows have no
    /// receipt number and yield null.
    /// </summary>
    public string? ReceiptNumber => IsLegacy ? null : $"{BorrowNumber}/T{ReceiptSequence}";

    public string ItemId { get; set; }

    public string ItemName { get; set; }

    public string CustomerId { get; set; }

    public string CustomerName { get; set; }

    public Guid? PartnerId { get; set; }

    public string? PartnersName { get; set; }

    public string? Notes { get; set; }

    public double Quantity { get; set; }

    public int Status { get; set; }

    public DateTime? RecordedAt { get; set; }

    public Guid? RecordedByUserId { get; set; }

    public bool IsLegacy { get; set; }
    public string BorrowedOn { get; set; }

    public string DueOn { get; set; }

    public string ReturnedOn { get; set; }

    public string ReceivingLibraryName { get; set; }

    public string ReceivingWarehouseName { get; set; }

    /// <summary>
    /// Both Newtonsoft and System.Text.Json skip this property, so the raw JSON is never
    /// serialized. Only the values that ReadDates extracts from it are sent.
    /// </summary>
    [JsonIgnore]
    [System.Text.Json.Serialization.JsonIgnore]
    public string? MetadataContent { get; set; }

    /// <summary>
    /// The JSON is parsed by wrapping it in a BaseOrderLineItemEntity and reading its metadata
    /// list. The keys "customTermEndDate" and "NgayTra" match the values in
    /// LibraryOrderMetaConstants. A Newtonsoft JsonException is swallowed, leaving any property not
    /// yet assigned unchanged.
    /// </summary>
    public void ReadDates()
    {
        try
        {
            var orderLineItem = new BaseOrderLineItemEntity
            {
                MetadataContent = MetadataContent
            };

            BorrowedOn = orderLineItem.MetadataContentObjs?.GetMetadataValue("NgayMuon");
            DueOn = orderLineItem.MetadataContentObjs?.GetMetadataValue("customTermEndDate");
            ReturnedOn = orderLineItem.MetadataContentObjs?.GetMetadataValue("NgayTra");
            ReceivingLibraryName = orderLineItem.MetadataContentObjs?.GetMetadataValue("ReceivingLibraryName");
            ReceivingWarehouseName = orderLineItem.MetadataContentObjs?.GetMetadataValue("ReceivingWarehouseName");
        }
        catch (JsonException)
        {
        }
    }
}
