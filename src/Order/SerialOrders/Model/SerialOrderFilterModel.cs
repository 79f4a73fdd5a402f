/*
 * Filter for listing serial orders, adding keyword, supplier and subscription date bounds to the
 * inherited paging fields.
 */
using System;
using GALREVAN.Framework.Common;

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Model;

public class SerialOrderFilterModel : PaginationRequest
{
    public string? Keyword { get; set; }

    public string? SupplierId { get; set; }

    public DateTime? SubscriptionStartDate { get; set; }

    public DateTime? SubscriptionEndDate { get; set; }
}
