/*
 * Shapes for a subscribed serial title and its issue lines: each item carries catalog, publisher,
 * quantity and pricing data plus a list of lines with expected publish and actual receive dates.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Model
{
    public class SerialSubscriptionItemModel
    {
        public Guid? Id { get; set; }
        public Guid? OrderFormId { get; set; }
        public string? Mfn { get; set; }
        public string? CatalogId { get; set; }
        public string? CatalogName { get; set; }
        public string? Publisher { get; set; }
        public int? Quantity { get; set; }
        public decimal? UnitPrice { get; set; }
        /// <summary>
        /// TotalPrice is a separate stored value and is not computed here from Quantity and
        /// UnitPrice.
        /// </summary>
        public decimal? TotalPrice { get; set; } 
        public string? Note { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can add lines without a null check.
        /// </summary>
        public List<SerialSubscriptionLineItem> LineItems { get; set; } = new List<SerialSubscriptionLineItem>();
    }

    public class SerialSubscriptionLineItem
    {
        public Guid OrderId { get; set; }
        public Guid OrderFormId { get; set; }
        public Guid OrderLineItemId { get; set; }
        public Guid CatalogId { get; set; }
        public string? CatalogName { get; set; }
        public string? LineItemName { get; set; }
        public Guid LineItemId { get; set; }
        public DateOnly? PredictionPublishDate { get; set; }
        public DateOnly? ActualReceiveDate { get; set; }
    }

}
