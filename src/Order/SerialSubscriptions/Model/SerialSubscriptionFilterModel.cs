/*
 * Query parameters for listing serial subscriptions, adding optional keyword, date-range and
 * status filters to the inherited pagination request fields.
 */
using GALREVAN.Framework.Common;
using System;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Model
{
    public class SerialSubscriptionFilterModel : PaginationRequest
    {
        public string? Keyword { get; set; }
        public DateTime? SubscriptionStartDate { get; set; }
        public DateTime? SubscriptionEndDate { get; set; }
        public string? Status { get; set; }
    }
}
