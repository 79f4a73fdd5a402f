/*
 * Writes an operator's confirmation of a serial issue onto its order line item. It sets quantity
 * and order status directly and records the rest as typed metadata entries.
 */
using System;
using System.Globalization;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.SLibrary.Business.Helper;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Enum;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Model;

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Helper;

internal static class SerialIssuePersistenceHelper
{
    public static void ApplyConfirmation(ILineItem lineItem, SerialIssueConfirmRequest request)
    {
        ArgumentNullException.ThrowIfNull(lineItem);
        ArgumentNullException.ThrowIfNull(request);

        // Quantity is overwritten, not added to.
        lineItem.Quantity = request.IssuePublishQuantity;
        lineItem.OrderStatusObj = SerialIssueProgressionHelper.ToOrderStatus(request.Status);
        // Creates the metadata collection only when it is absent, so existing entries are updated
        // in place.
        lineItem.MetadataContentObjs ??= new();

        MetadataFieldHelper.UpdateOrInsertMetadata(
            lineItem.MetadataContentObjs,
            "IssueCode",
            request.IssueCode,
            MetafieldTypeEnum.String);
        // The round-trip "O" format with invariant culture keeps the date and time readable back
        // regardless of locale; a missing ActualDate passes null.
        MetadataFieldHelper.UpdateOrInsertMetadata(
            lineItem.MetadataContentObjs,
            "ActualPublishDate",
            request.ActualDate?.ToString("O", CultureInfo.InvariantCulture),
            MetafieldTypeEnum.Date);
        // Status is stored both by name and by numeric code; ParseStatus reads the code first,
        // then the name, then IsSkipped.
        MetadataFieldHelper.UpdateOrInsertMetadata(
            lineItem.MetadataContentObjs,
            "IssueStatus",
            request.Status.ToString(),
            MetafieldTypeEnum.String);
        MetadataFieldHelper.UpdateOrInsertMetadata(
            lineItem.MetadataContentObjs,
            "IssueStatusCode",
            ((int)request.Status).ToString(CultureInfo.InvariantCulture),
            MetafieldTypeEnum.Integer);
        MetadataFieldHelper.UpdateOrInsertMetadata(
            lineItem.MetadataContentObjs,
            "IsSkipped",
            (request.Status == SerialIssueStatus.NotIssued).ToString(CultureInfo.InvariantCulture),
            MetafieldTypeEnum.Boolean);
        MetadataFieldHelper.UpdateOrInsertMetadata(
            lineItem.MetadataContentObjs,
            "Notes",
            request.Notes?.Trim(),
            MetafieldTypeEnum.String);
    }
}
