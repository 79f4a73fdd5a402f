/*
 * Describes one issue of a serial order, either calculated or persisted. IssueOrdinal fixes its
 * position in the sequence. PublicationDate is date-only, so it compares directly with
 * subscription bounds. IsSkipped removes an issue from progression, and IsTracked keeps it visible
 * outside the subscription window.
 */
using System;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Enum;

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Model;

public sealed class SerialPredictionItemModel
{
    public Guid Id { get; set; }

    public Guid OrderId { get; set; }

    public Guid OrderFormId { get; set; }

    public int IssueOrdinal { get; set; }

    public string IssueCode { get; set; } = string.Empty;

    public string IssueLabel { get; set; } = string.Empty;

    public DateOnly PublicationDate { get; set; }

    public DateTime? ActualDate { get; set; }

    public int IssuePublishQuantity { get; set; }

    public string? Notes { get; set; }

    public SerialIssueStatus Status { get; set; }

    public bool IsSkipped { get; set; }

    public bool IsTracked { get; set; }
}
