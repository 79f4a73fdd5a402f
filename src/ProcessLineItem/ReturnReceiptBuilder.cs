/*
 * Builds the records for returning a borrowed item, entirely in memory with nothing saved.
 * CreateForm makes a new "return" form under the same order, numbered after the existing
 * non-borrow forms, and adds receiving library and warehouse details. ReturnLine then marks the
 * loan line as returned or late, stamps the return date and receiving details on it, and produces
 * a return line bound to that form that points back to the loan. The form from CreateForm is
 * passed to ReturnLine as the receipt, and its ReceivingLibraryId and ReceivingLibraryName serve
 * as fallbacks there.
 */
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.OrderService.Entities;

namespace GALREVAN.SLibrary.Business.ProcessLineItem;

public static class ReturnReceiptBuilder
{
    public static BaseOrderFormEntity CreateForm(
        BaseOrderFormEntity borrowForm,
        IEnumerable<BaseOrderFormEntity> existingForms,
        DateTime recordedAt,
        Guid actorId,
        CommandLineItemModel? returnRequest = null)
    {
        // Every form not typed "borrow" counts toward the sequence, and a name that is not an
        // integer counts as 0. For example, names "1", "3" and "x" give 4, and no such forms give
        // 1.
        var nextSequence = existingForms
            .Where(x => x.Type != "borrow")
            .Select(x => int.TryParse(x.Name, out var value) ? value : 0)
            .DefaultIfEmpty(0)
            .Max() + 1;

        var returnForm = new BaseOrderFormEntity
        {
            ApplicationId = borrowForm.ApplicationId,
            OrderId = borrowForm.OrderId,
            OrderFormId = Guid.NewGuid(),
            Name = nextSequence.ToString(),
            OrderNumber = borrowForm.OrderNumber,
            Type = "return",
            BillingAddressId = borrowForm.BillingAddressId,
            MetaContentType = borrowForm.MetaContentType,
            Metadata = borrowForm.Metadata,
            MetadataContent = borrowForm.MetadataContent,
            CreatedOnDate = recordedAt,
            LastModifiedOnDate = recordedAt,
            CreatedByUserId = actorId,
            LastModifiedByUserId = actorId
        };

        if (returnRequest != null)
        {
            returnForm.MetadataContentObjs ??= new List<MetadataValue>();

            // The request's library id wins only when it is present and not Guid.Empty. Otherwise
            // the borrow form's LendingLibraryId is used, then its LibraryId. The name follows the
            // same pattern: the trimmed request name, otherwise LendingLibraryName, then
            // LibraryName.
            var receivingLibraryId = returnRequest.ReceivingLibraryId.HasValue && returnRequest.ReceivingLibraryId.Value != Guid.Empty
                ? returnRequest.ReceivingLibraryId.Value.ToString()
                : (borrowForm.MetadataContentObjs?.GetMetadataValue("LendingLibraryId")
                    ?? borrowForm.MetadataContentObjs?.GetMetadataValue("LibraryId"));
            var receivingLibraryName = string.IsNullOrWhiteSpace(returnRequest.ReceivingLibraryName)
                ? (borrowForm.MetadataContentObjs?.GetMetadataValue("LendingLibraryName")
                    ?? borrowForm.MetadataContentObjs?.GetMetadataValue("LibraryName"))
                : returnRequest.ReceivingLibraryName.Trim();

            // Each receiving value is written only when it is non-blank. A missing value leaves
            // its key untouched by this call rather than storing an empty string.
            if (!string.IsNullOrWhiteSpace(receivingLibraryId))
            {
                returnForm.MetadataContentObjs.SetMetadataValue("ReceivingLibraryId", receivingLibraryId);
            }

            if (!string.IsNullOrWhiteSpace(receivingLibraryName))
            {
                returnForm.MetadataContentObjs.SetMetadataValue("ReceivingLibraryName", receivingLibraryName);
            }

            if (!string.IsNullOrWhiteSpace(returnRequest.ReceivingWarehouseId))
            {
                returnForm.MetadataContentObjs.SetMetadataValue("ReceivingWarehouseId", returnRequest.ReceivingWarehouseId.Trim());
            }

            if (!string.IsNullOrWhiteSpace(returnRequest.ReceivingWarehouseCode))
            {
                returnForm.MetadataContentObjs.SetMetadataValue("ReceivingWarehouseCode", returnRequest.ReceivingWarehouseCode.Trim());
            }

            if (!string.IsNullOrWhiteSpace(returnRequest.ReceivingWarehouseName))
            {
                returnForm.MetadataContentObjs.SetMetadataValue("ReceivingWarehouseName", returnRequest.ReceivingWarehouseName.Trim());
            }

            if (!string.IsNullOrWhiteSpace(returnRequest.ConditionStatus))
            {
                returnForm.MetadataContentObjs.SetMetadataValue("ConditionStatus", returnRequest.ConditionStatus.Trim());
            }

            if (!string.IsNullOrWhiteSpace(returnRequest.Note))
            {
                returnForm.MetadataContentObjs.SetMetadataValue("Note", returnRequest.Note.Trim());
            }
        }

        return returnForm;
    }

    public static BaseOrderLineItemEntity ReturnLine(
        BaseOrderLineItemEntity loan,
        BaseOrderFormEntity receipt,
        DateTime businessDate,
        DateTime recordedAt,
        Guid actorId,
        CommandLineItemModel? returnRequest = null)
    {
        // Only an original loan line (not itself a return copy) that is still Borrowed or Overdue
        // may be returned; anything else means the loan changed since it was loaded.
        if (loan.OrigLineItemId != Guid.Empty
            || (loan.OrderStatusObj != OrderStatusEnum.Borrowed && loan.OrderStatusObj != OrderStatusEnum.Overdue))
        {
            throw new ArgumentException("LoanChangedPleaseReload");
        }

        // The metadata list is created if missing, so the due-date read and the writes below never
        // hit null.
        loan.MetadataContentObjs ??= new List<MetadataValue>();
        var customTermEndDate = loan.MetadataContentObjs.GetMetadataValue("customTermEndDate");
        // Returned late (OutOfDate) only when the due date parses and falls strictly before the
        // business date, comparing dates alone; a missing or unparsable due date counts as
        // returned on time.
        loan.OrderStatusObj = DateTime.TryParse(customTermEndDate, out var dueDate) && dueDate.Date < businessDate.Date
            ? OrderStatusEnum.OutOfDate
            : OrderStatusEnum.Returned;
        // The return date comes from businessDate, not recordedAt, and is stored as yyyy-MM-dd
        // with no time part. recordedAt is used only for the audit fields.
        loan.MetadataContentObjs.SetMetadataValue("NgayTra", businessDate.ToString("yyyy-MM-dd"));

        // Warehouse details come only from the request and are trimmed. When no request is given,
        // the loan keeps whatever warehouse values it already had.
        if (!string.IsNullOrWhiteSpace(returnRequest?.ReceivingWarehouseId))
        {
            loan.MetadataContentObjs.SetMetadataValue("ReceivingWarehouseId", returnRequest.ReceivingWarehouseId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(returnRequest?.ReceivingWarehouseCode))
        {
            loan.MetadataContentObjs.SetMetadataValue("ReceivingWarehouseCode", returnRequest.ReceivingWarehouseCode.Trim());
        }

        if (!string.IsNullOrWhiteSpace(returnRequest?.ReceivingWarehouseName))
        {
            loan.MetadataContentObjs.SetMetadataValue("ReceivingWarehouseName", returnRequest.ReceivingWarehouseName.Trim());
        }

        // The fallback order is the request id, then the receipt's ReceivingLibraryId, then the
        // loan's LendingLibraryId. Unlike CreateForm, the generic LibraryId key is not consulted.
        // The name follows the same order.
        var receivingLibraryId = returnRequest?.ReceivingLibraryId.HasValue == true && returnRequest.ReceivingLibraryId.Value != Guid.Empty
            ? returnRequest.ReceivingLibraryId.Value.ToString()
            : (receipt.MetadataContentObjs?.GetMetadataValue("ReceivingLibraryId")
                ?? loan.MetadataContentObjs.GetMetadataValue("LendingLibraryId"));
        var receivingLibraryName = string.IsNullOrWhiteSpace(returnRequest?.ReceivingLibraryName)
            ? (receipt.MetadataContentObjs?.GetMetadataValue("ReceivingLibraryName")
                ?? loan.MetadataContentObjs.GetMetadataValue("LendingLibraryName"))
            : returnRequest.ReceivingLibraryName.Trim();

        if (!string.IsNullOrWhiteSpace(receivingLibraryId))
        {
            loan.MetadataContentObjs.SetMetadataValue("ReceivingLibraryId", receivingLibraryId);
        }

        if (!string.IsNullOrWhiteSpace(receivingLibraryName))
        {
            loan.MetadataContentObjs.SetMetadataValue("ReceivingLibraryName", receivingLibraryName);
        }
        loan.LastModifiedOnDate = recordedAt;
        loan.LastModifiedByUserId = actorId;

        // The new line's OrigLineItemId is the loan's id, so the guard above rejects any attempt
        // to return this copy again. ReturnQuantity is the full loan quantity, and the status
        // copies the OutOfDate or Returned value just set.
        return new BaseOrderLineItemEntity
        {
            ApplicationId = loan.ApplicationId,
            OrderId = loan.OrderId,
            OrderFormId = receipt.OrderFormId,
            LineItemId = Guid.NewGuid(),
            OrigLineItemId = loan.LineItemId,
            CustomerId = loan.CustomerId,
            CustomerName = loan.CustomerName,
            ItemId = loan.ItemId,
            ItemName = loan.ItemName,
            ItemDescription = loan.ItemDescription,
            Unit = loan.Unit,
            Quantity = loan.Quantity,
            ReturnQuantity = loan.Quantity,
            OrderStatusObj = loan.OrderStatusObj,
            MetaContentType = loan.MetaContentType,
            MetadataContent = loan.MetadataContent,
            CreatedOnDate = recordedAt,
            LastModifiedOnDate = recordedAt,
            CreatedByUserId = actorId,
            LastModifiedByUserId = actorId
        };
    }
}
