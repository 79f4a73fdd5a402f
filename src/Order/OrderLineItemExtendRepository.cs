/*
 * Saves order line items with hand-written SQL run through Dapper on the EF Core context's own
 * database connection, replacing the base repository's save. Each item is checked for an order and
 * order form id. When the item carries a line item id, the base class's
 * GetByOrderAndOrderFormAsync looks up an existing row. The method then builds either an UPDATE or
 * an INSERT with named parameters. Items whose statement affects exactly one row are collected and
 * returned. The connection is opened once before the loop and shared by every statement.
 */
using Dapper;
using Microsoft.EntityFrameworkCore;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.Order
{
    /// <summary>
    /// Line item repository whose save writes rows directly with SQL while inheriting lookups from
    /// DapperOrderLineItemRepository.
    /// </summary>
    public class OrderLineItemExtendRepository : DapperOrderLineItemRepository, IOrderLineItemRepository
    {
        private const string CachePrefix = "BaseOrderLineItem-";

        /// <summary>
        /// Kept so SaveAsync can take the underlying DbConnection for Dapper calls; the same
        /// context is also passed to the base constructor.
        /// </summary>
        private readonly OrderServiceDbContext _dataContext;
        private readonly ICacheService _cacheService;

        public OrderLineItemExtendRepository(OrderServiceDbContext dataContext, ICacheService cacheService) : base(dataContext, cacheService)
        {
            _dataContext = dataContext;
            _cacheService = cacheService;
        }

        /// <summary>
        /// Returns only the entities whose statement reported one affected row. Items are written
        /// one by one with no transaction in this method. If a later item has an empty OrderId or
        /// OrderFormId, the ArgumentException leaves the earlier items already written.
        /// </summary>
        public override async Task<IEnumerable<BaseOrderLineItemEntity>> SaveAsync(Guid applicationId, IEnumerable<BaseOrderLineItemEntity> lineItems, Guid actorId)
        {
            List<BaseOrderLineItemEntity> updated = new List<BaseOrderLineItemEntity>();

            DbConnection connection = _dataContext.Database.GetDbConnection();
            // Opens the connection only when it is not already open, so the loop's ExecuteAsync
            // calls all run on the same open connection.
            connection.OpenConnectionIfNeeded();

            string sql = string.Empty;
            Dictionary<string, object> dict = new Dictionary<string, object>();

            foreach (BaseOrderLineItemEntity lineItem in lineItems)
            {
                // Both ids are checked before anything is written for this item, so an item that
                // fails here sends no statement.
                if (lineItem.OrderId == Guid.Empty)
                {
                    throw new ArgumentException("OrderIdMissing");
                }

                if (lineItem.OrderFormId == Guid.Empty)
                {
                    throw new ArgumentException("OrderFormIdMissing");
                }

                BaseOrderLineItemEntity exist = null;
                // The lookup runs only for items that arrive with an id. An item with an id for
                // which no row is found leaves exist null, so it is inserted under that same
                // supplied id.
                if (lineItem.LineItemId != Guid.Empty)
                {
                    exist = await GetByOrderAndOrderFormAsync(applicationId, lineItem.OrderId, lineItem.OrderFormId, lineItem.LineItemId);
                }

                // The id is generated after the lookup, so a new item never triggers a database
                // read.
                if (lineItem.LineItemId == Guid.Empty)
                {
                    lineItem.LineItemId = Guid.NewGuid();
                }

                // Stamps the caller's application id onto the incoming item, whichever branch
                // runs.
                lineItem.ApplicationId = applicationId;

                // A new dictionary for each item keeps the insert-only keys (@createdOnDate,
                // @createdByUserId) from carrying over into a later item's update.
                dict = new Dictionary<string, object>();
                dict["@applicationId"] = applicationId;
                dict["@orderId"] = lineItem.OrderId;
                dict["@orderFormId"] = lineItem.OrderFormId;
                dict["@customerId"] = lineItem.CustomerId;
                dict["@customerName"] = lineItem.CustomerName;
                dict["@description"] = lineItem.Description;
                dict["@itemId"] = lineItem.ItemId;
                dict["@itemName"] = lineItem.ItemName;
                dict["@itemDescription"] = lineItem.ItemDescription;
                dict["@quantity"] = lineItem.Quantity;
                dict["@unit"] = lineItem.Unit;
                dict["@placedPrice"] = lineItem.PlacedPrice;
                dict["@listPrice"] = lineItem.ListPrice;
                dict["@lineItemDiscountAmount"] = lineItem.LineItemDiscountAmount;
                dict["@orderLevelDiscountAmount"] = lineItem.OrderLevelDiscountAmount;
                dict["@extendPrice"] = lineItem.ExtendPrice;
                dict["@returnReason"] = lineItem.ReturnReason;
                dict["@origLineItemId"] = lineItem.OrigLineItemId;
                dict["@returnQuantity"] = lineItem.ReturnQuantity;
                dict["@saleTax"] = lineItem.SaleTax;
                dict["@taxCategoryId"] = lineItem.TaxCategoryId;
                dict["@status"] = lineItem.Status;
                dict["@metaContentType"] = lineItem.MetaContentType;
                dict["@metadataContent"] = lineItem.MetadataContent;
                dict["@isSync"] = lineItem.IsSync;
                dict["@lastModifiedOnDate"] = DateTime.UtcNow;
                dict["@lastModifiedByUserId"] = actorId;

                if (exist != null)
                {
                    // The row is targeted by LineItemId alone, taken from the fetched entity.
                    dict["@lineItemId"] = exist.LineItemId;

                    // OrderId, CreatedOnDate and CreatedByUserId are not in the SET list, so an
                    // update keeps their stored values even though @orderId is supplied.
                    sql = " UPDATE BaseOrderLineItems SET ";
                    sql += "ApplicationId=@applicationId,";
                    sql += "OrderFormId=@orderFormId,";
                    sql += "CustomerId=@customerId,";
                    sql += "CustomerName=@customerName,";
                    sql += "Description=@description,";
                    sql += "ItemId=@itemId,";
                    sql += "ItemName=@itemName,";
                    sql += "ItemDescription=@itemDescription,";
                    sql += "Quantity=@quantity,";
                    sql += "Unit=@unit,";
                    sql += "PlacedPrice=@placedPrice,";
                    sql += "ListPrice=@listPrice,";
                    sql += "LineItemDiscountAmount=@lineItemDiscountAmount,";
                    sql += "OrderLevelDiscountAmount=@orderLevelDiscountAmount,";
                    sql += "ExtendPrice=@extendPrice,";
                    sql += "ReturnReason=@returnReason,";
                    sql += "OrigLineItemId=@origLineItemId,";
                    sql += "ReturnQuantity=@returnQuantity,";
                    sql += "SaleTax=@saleTax,";
                    sql += "TaxCategoryId=@taxCategoryId,";
                    sql += "Status=@status,";
                    sql += "MetaContentType=@metaContentType,";
                    sql += "MetadataContent=@metadataContent,";
                    sql += "IsSync=@isSync,";
                    sql += "LastModifiedOnDate=@lastModifiedOnDate,";
                    sql += "LastModifiedByUserId=@lastModifiedByUserId";
                    sql += " WHERE LineItemId=@lineItemId ";

                    // Copies the incoming values onto the fetched entity, so the returned object
                    // reflects what was written rather than the stale row.
                    exist.OrderId = lineItem.OrderId;
                    exist.OrderFormId = lineItem.OrderFormId;
                    exist.CustomerId = lineItem.CustomerId;
                    exist.CustomerName = lineItem.CustomerName;
                    exist.Description = lineItem.Description;
                    exist.ItemId = lineItem.ItemId;
                    exist.ItemName = lineItem.ItemName;
                    exist.ItemDescription = lineItem.ItemDescription;
                    exist.Quantity = lineItem.Quantity;
                    exist.Unit = lineItem.Unit;
                    exist.PlacedPrice = lineItem.PlacedPrice;
                    exist.ListPrice = lineItem.ListPrice;
                    exist.LineItemDiscountAmount = lineItem.LineItemDiscountAmount;
                    exist.OrderLevelDiscountAmount = lineItem.OrderLevelDiscountAmount;
                    exist.ExtendPrice = lineItem.ExtendPrice;
                    exist.ReturnReason = lineItem.ReturnReason;
                    exist.OrigLineItemId = lineItem.OrigLineItemId;
                    exist.ReturnQuantity = lineItem.ReturnQuantity;
                    exist.SaleTax = lineItem.SaleTax;
                    exist.TaxCategoryId = lineItem.TaxCategoryId;
                    exist.OrderStatusObj = lineItem.OrderStatusObj;
                    exist.MetaContentType = lineItem.MetaContentType;
                    exist.MetadataContentObjs = lineItem.MetadataContentObjs;
                    exist.IsSync = lineItem.IsSync;
                    // Called only on the update path; the insert path below calls both
                    // CreateTracking and UpdateTracking.
                    exist.UpdateTracking(actorId);
                }
                else
                {
                    // Creation time is taken separately from @lastModifiedOnDate, so the two
                    // stored timestamps can differ by a few ticks.
                    dict["@createdOnDate"] = DateTime.UtcNow;
                    dict["@createdByUserId"] = actorId;
                    dict["@lineItemId"] = lineItem.LineItemId;
                    // For inserts, the caller's own instance is returned, carrying its generated
                    // or supplied LineItemId.
                    exist = lineItem;
                    exist.ApplicationId = applicationId;
                    exist.CreateTracking(actorId);
                    exist.UpdateTracking(actorId);

                    // The INSERT names every column explicitly, including LineItemId, so the
                    // database does not generate the key.
                    sql = " INSERT INTO BaseOrderLineItems (ApplicationId, LineItemId, OrderId, OrderFormId, CustomerId, CustomerName, Description, ItemId, ItemName, ItemDescription, Quantity, Unit, PlacedPrice, "
                        + " ListPrice, LineItemDiscountAmount, OrderLevelDiscountAmount, ExtendPrice, ReturnReason, OrigLineItemId, ReturnQuantity, SaleTax, TaxCategoryId, Status, MetaContentType, MetadataContent, "
                        + " IsSync, LastModifiedOnDate, LastModifiedByUserId, CreatedOnDate, CreatedByUserId) "
                        + "VALUES(@applicationId, @lineItemId, @orderId, @orderFormId, @customerId, @customerName, @description, @itemId, @itemName, @itemDescription, @quantity, @unit, @placedPrice, "
                        + " @listPrice, @lineItemDiscountAmount, @orderLevelDiscountAmount, @extendPrice, @returnReason, @origLineItemId, @returnQuantity, @saleTax, @taxCategoryId, @status, @metaContentType, @metadataContent, "
                        + " @isSync, @lastModifiedOnDate, @lastModifiedByUserId, @createdOnDate, @createdByUserId)";
                }

                // ExecuteAsync returns the affected row count. For example, an update whose row
                // was deleted after the lookup affects 0 rows and is left out of the result
                // without an error.
                if (await connection.ExecuteAsync(sql, dict) == 1)
                {
                    updated.Add(exist);
                }
                exist = null;
            }

            // The result can be shorter than the input, and it is empty when lineItems is empty.
            return updated;
        }
    }
}
