// Stand-in for the GALREVAN SearchService platform module (not the real one): search documents of order groups and order line items.
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.DB;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.SearchService.Entities.Extensions;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Entities.Enums;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SearchService.Repositories.MappingObjects
{
    /// <summary>
    /// An order group's document, in the index of "order-{Type}": title the order's name (or number), code its
    /// number; additionProperties hold the order's fields and its metadata fields by name.
    /// </summary>
    public class OrderGroupSearchDocumentConverter : ISearchDocumentConverter<OrderGroup>
    {
        public Task<SearchDocumentResponseModel> ConvertFromObject(OrderGroup order)
        {
            var properties = new Dictionary<string, object>();
            properties.SetIfNotNull("Type", "order-" + (order.Type ?? "order"));
            properties.SetIfNotNull("OrderType", order.Type);
            properties.SetIfNotNull("OrderNumber", order.OrderNumber);
            properties.SetIfNotNull("Name", order.Name);
            properties.SetIfNotNull("CustomerId", order.CustomerId);
            properties.SetIfNotNull("CustomerName", order.CustomerName);
            properties["Status"] = order.Status;
            properties.SetIfNotNull("WorkflowState", order.WorkflowState);
            properties.SetIfNotNull("OrderDate", order.OrderDate);
            properties.SetIfNotNull("CustomTermEndDate", order.CustomTermEndDate);
            properties.SetIfNotNull("CreatedOnDate", order.CreatedOnDate);
            properties.SetIfNotNull("LastModifiedOnDate", order.LastModifiedOnDate);
            properties["OrderFormsTotal"] = (double)order.OrderFormsTotal;
            properties["LineItemIds"] = order.OrderFormEntities.SelectMany(f => f.LineItemEntities).Select(l => l.LineItemId.ToString()).ToList();
            var metadataFields = (order.MetadataObjs ?? []).Concat(order.MetadataContentObjs ?? []).ToList();
            foreach (var (name, value) in metadataFields.ToSearchFields()) properties.TryAdd(name, value);
            var metadata = metadataFields.ToSearchFields();
            if (order.MetadataContentObjs != null) metadata["MetadataContentObj"] = order.MetadataContentObjs;
            return Task.FromResult(new SearchDocumentResponseModel
            {
                Id = order.Id.ToString(),
                ApplicationId = order.ApplicationId.ToString(),
                Title = order.Name ?? order.OrderNumber,
                Code = order.OrderNumber,
                Description = order.Description,
                ObjectType = "order-" + (order.Type ?? "order"),
                OriginalType = nameof(OrderGroup),
                ObjectGetterService = typeof(OrderGroup).FullName,
                SearchKeyword = string.Join(' ', new[] { order.OrderNumber, order.Name, order.CustomerName, order.Description }.Where(v => !string.IsNullOrWhiteSpace(v))),
                OwnerId = order.CustomerId,
                AdditionProperties = properties,
                Metadata = metadata
            });
        }

        public Task<OrderGroup> ConvertToObject(SearchDocumentResponseModel document) => Task.FromResult(new OrderGroup
        {
            Id = Guid.TryParse(document.Id, out var id) ? id : Guid.Empty,
            ApplicationId = Guid.TryParse(document.ApplicationId, out var app) ? app : Guid.Empty,
            Type = document.AdditionProperties.As<string>("OrderType"),
            OrderNumber = document.Code,
            Name = document.AdditionProperties.As<string>("Name"),
            Description = document.Description,
            CustomerId = document.AdditionProperties.As<string>("CustomerId"),
            CustomerName = document.AdditionProperties.As<string>("CustomerName"),
            Status = document.AdditionProperties.As<int>("Status"),
            WorkflowState = document.AdditionProperties.As<string>("WorkflowState"),
            OrderDate = document.AdditionProperties.As<DateTime?>("OrderDate"),
            CustomTermEndDate = document.AdditionProperties.As<DateTime?>("CustomTermEndDate"),
            CreatedOnDate = document.AdditionProperties.As<DateTime?>("CreatedOnDate"),
            LastModifiedOnDate = document.AdditionProperties.As<DateTime?>("LastModifiedOnDate"),
            MetadataContentObjs = document.Metadata.As<List<MetadataValue>>("MetadataContentObj")
        });
    }

    /// <summary>
    /// A line item's document, in the index of "lineitem-{order type}" (the type read from its order group in
    /// the order store): title the item's name, code the item id; additionProperties hold the line's fields
    /// (OrderId, LineItemId, CustomerId, ItemId, Quantity, prices, OrderStatusObj …) and its metadata fields by
    /// name; metadata holds them by name and the MetadataContentObj list.
    /// </summary>
    public class OrderLineItemSearchDocumentConverter : ISearchDocumentConverter<OrderLineItem>
    {
        private readonly OrderServiceDbContext _orders;

        public OrderLineItemSearchDocumentConverter(OrderServiceDbContext orders) => _orders = orders;

        public async Task<SearchDocumentResponseModel> ConvertFromObject(OrderLineItem line)
        {
            var orderType = await _orders.BaseOrders.AsNoTracking().Where(o => o.Id == line.OrderId).Select(o => o.Type).FirstOrDefaultAsync();
            var type = "lineitem-" + (orderType ?? "order");
            var properties = new Dictionary<string, object>
            {
                ["Type"] = type,
                ["ApplicationId"] = line.ApplicationId.ToString(),
                ["OrderId"] = line.OrderId.ToString(),
                ["OrderFormId"] = line.OrderFormId.ToString(),
                ["LineItemId"] = line.LineItemId.ToString(),
                ["Quantity"] = line.Quantity,
                ["PlacedPrice"] = line.PlacedPrice,
                ["ListPrice"] = line.ListPrice,
                ["LineItemDiscountAmount"] = line.LineItemDiscountAmount,
                ["OrderLevelDiscountAmount"] = line.OrderLevelDiscountAmount,
                ["ExtendPrice"] = line.ExtendPrice,
                ["SaleTax"] = line.SaleTax,
                ["Status"] = line.Status,
                ["OrderStatusObj"] = (int)line.OrderStatusObj
            };
            properties.SetIfNotNull("OrderType", orderType);
            properties.SetIfNotNull("CustomerId", line.CustomerId);
            properties.SetIfNotNull("CustomerName", line.CustomerName);
            properties.SetIfNotNull("ItemId", line.ItemId);
            properties.SetIfNotNull("ItemName", line.ItemName);
            properties.SetIfNotNull("ItemDescription", line.ItemDescription);
            properties.SetIfNotNull("Unit", line.Unit);
            properties.SetIfNotNull("CreatedOnDate", line.CreatedOnDate);
            properties.SetIfNotNull("LastModifiedOnDate", line.LastModifiedOnDate);
            var metadataFields = (line.MetadataObjs ?? []).Concat(line.MetadataContentObjs ?? []).ToList();
            foreach (var (name, value) in metadataFields.ToSearchFields()) properties.TryAdd(name, value);
            var metadata = metadataFields.ToSearchFields();
            if (line.MetadataContentObjs != null) metadata["MetadataContentObj"] = line.MetadataContentObjs;
            return new SearchDocumentResponseModel
            {
                Id = line.LineItemId.ToString(),
                ApplicationId = line.ApplicationId.ToString(),
                Title = line.ItemName,
                Code = line.ItemId,
                Description = line.Description,
                ObjectType = type,
                OriginalType = nameof(OrderLineItem),
                ObjectGetterService = typeof(OrderLineItem).FullName,
                SearchKeyword = string.Join(' ', new[] { line.ItemId, line.ItemName, line.CustomerName, line.Description }.Where(v => !string.IsNullOrWhiteSpace(v))),
                OwnerId = line.CustomerId,
                ParentIds = [line.OrderId.ToString()],
                AdditionProperties = properties,
                Metadata = metadata
            };
        }

        public Task<OrderLineItem> ConvertToObject(SearchDocumentResponseModel document)
        {
            var p = document.AdditionProperties;
            return Task.FromResult(new OrderLineItem
            {
                LineItemId = p.As<Guid>("LineItemId"),
                OrderId = p.As<Guid>("OrderId"),
                OrderFormId = p.As<Guid>("OrderFormId"),
                ApplicationId = p.As<Guid>("ApplicationId"),
                CustomerId = p.As<string>("CustomerId"),
                CustomerName = p.As<string>("CustomerName"),
                Description = document.Description,
                ItemId = p.As<string>("ItemId"),
                ItemName = p.As<string>("ItemName"),
                ItemDescription = p.As<string>("ItemDescription"),
                Unit = p.As<string>("Unit"),
                Quantity = p.As<double>("Quantity"),
                PlacedPrice = p.As<double>("PlacedPrice"),
                ListPrice = p.As<double>("ListPrice"),
                LineItemDiscountAmount = p.As<double>("LineItemDiscountAmount"),
                OrderLevelDiscountAmount = p.As<double>("OrderLevelDiscountAmount"),
                ExtendPrice = p.As<double>("ExtendPrice"),
                SaleTax = p.As<double>("SaleTax"),
                OrderStatusObj = (OrderStatusEnum)p.As<int>("OrderStatusObj"),
                MetadataContentObjs = document.Metadata.As<List<MetadataValue>>("MetadataContentObj")
            });
        }
    }
}
