/*
 * Header record for a serial subscription, holding library and warehouse references with their
 * names, code, name, creation date, description, status, total amount and its items.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Model
{
    public class SerialSubscriptionModel
    {
        public Guid? Id { get; set; }
        public string? CreateByUser { get; set; }
        public Guid? LibraryId { get; set; }
        public string? LibraryName { get; set; }
        public Guid? WarehouseId { get; set; }
        public string? WarehouseName { get; set; }

        public string? SerialSubscriptionCode { get; set; }
        public string? SerialSubscriptionName { get; set; }
        public DateTime? CreatedSubscriptionDate { get; set; }
        /// <summary>
        /// Unlike LineItems on the item model, Items has no initializer and stays null until set.
        /// </summary>
        public List<SerialSubscriptionItemModel>? Items { get; set; }
        public string? Description { get; set; }
        public decimal? TotalAmount { get; set; }
        public string? Status { get; set; }
    }
}
