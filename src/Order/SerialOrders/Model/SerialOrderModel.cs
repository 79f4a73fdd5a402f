/*
 * Serial order models in three shapes that share one base of settings. The details base holds
 * supplier, catalog, schedule and subscription settings, and several numeric fields default to 1.
 * The request form adds the caller's per-issue skip choices. The full model adds identifiers,
 * display names, a status string defaulting to "active" and the issue predictions. Collections
 * default to empty arrays, so they are non-null unless a caller assigns null.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Entities;

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Model;

/// <summary>
/// The subscription dates here are nullable, matching the open bounds that SelectVisibleIssues and
/// ResolveNextIssue accept.
/// </summary>
public class SerialOrderDetailsModel : BaseEntity
{
    public string? SupplierId { get; set; }

    public string? ClassificationCode { get; set; }

    public string? LibraryId { get; set; }

    public string? WarehouseId { get; set; }

    public bool CreateDkcb { get; set; }

    public bool IrregularSkipSequence { get; set; }

    public bool ManualHistoryUpdate { get; set; }

    public string? Note { get; set; }

    public string? InternalNote { get; set; }

    public string? NotificationTemplateId { get; set; }

    public string CatalogId { get; set; } = string.Empty;

    public int QuantityValue { get; set; } = 1;

    public DateTime FirstIssueDate { get; set; }

    public Guid FrequencyDefinitionId { get; set; }

    public int StartX { get; set; } = 1;

    public int StartY { get; set; } = 1;

    public int StartZ { get; set; } = 1;

    public int ManagedX { get; set; } = 1;

    public int ManagedY { get; set; } = 1;

    public int ManagedZ { get; set; } = 1;

    public DateTime? SubscriptionStartDate { get; set; }

    public DateTime? SubscriptionEndDate { get; set; }

    public Guid NumberingPatternId { get; set; }
}

/// <summary>
/// Each selection carries only an ordinal and a skip flag.
/// </summary>
public sealed class SerialOrderRequestModel : SerialOrderDetailsModel
{
    public IReadOnlyCollection<SerialPredictionSelectionModel> Predictions { get; set; }
        = Array.Empty<SerialPredictionSelectionModel>();
}

/// <summary>
/// The full prediction items carry status, dates and tracking flags for each issue.
/// </summary>
public class SerialOrderModel : SerialOrderDetailsModel
{
    public Guid Id { get; set; }

    public Guid OrderFormId { get; set; }

    public string Code { get; set; } = string.Empty;

    public string? CatalogName { get; set; }

    public string? SupplierName { get; set; }

    public string? FrequencyDescription { get; set; }

    public string? NumberingPatternName { get; set; }

    public string? CreatedByUserName { get; set; }

    public string Status { get; set; } = "active";

    public IReadOnlyCollection<SerialPredictionItemModel> Predictions { get; set; }
        = Array.Empty<SerialPredictionItemModel>();
}
