/*
 * Carries the operator's confirmation of one issue: the id, order, form and code identify the
 * pending issue, and the remaining fields are written onto its line item.
 */
using System;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Enum;

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Model;

public sealed class SerialIssueConfirmRequest
{
    public Guid IssueId { get; set; }

    public Guid OrderId { get; set; }

    public Guid OrderFormId { get; set; }

    public string IssueCode { get; set; } = string.Empty;

    public SerialIssueStatus Status { get; set; }

    public DateTime? ActualDate { get; set; }

    public int IssuePublishQuantity { get; set; }

    public string? Notes { get; set; }
}
