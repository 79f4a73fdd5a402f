// Stand-in for the GALREVAN OrderService platform module (not the real one): order groups with their forms, lines, payments and addresses, ids and query models.
using System.ComponentModel;
using System.Globalization;
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using Newtonsoft.Json;

namespace GALREVAN.OrderService.Business
{
    /// <summary>The id of an order group; converts to and from a Guid.</summary>
    [TypeConverter(typeof(GuidIdConverter))]
    public readonly record struct OrderId(Guid Value)
    {
        public static implicit operator Guid(OrderId id) => id.Value;
        public static implicit operator OrderId(Guid id) => new(id);
        public override string ToString() => Value.ToString();
    }

    /// <summary>The id of an order form; converts to and from a Guid.</summary>
    [TypeConverter(typeof(GuidIdConverter))]
    public readonly record struct OrderFormId(Guid Value)
    {
        public static implicit operator Guid(OrderFormId id) => id.Value;
        public static implicit operator OrderFormId(Guid id) => new(id);
        public override string ToString() => Value.ToString();
    }

    /// <summary>The id of an order line; converts to and from a Guid.</summary>
    [TypeConverter(typeof(GuidIdConverter))]
    public readonly record struct OrderLineItemId(Guid Value)
    {
        public static implicit operator Guid(OrderLineItemId id) => id.Value;
        public static implicit operator OrderLineItemId(Guid id) => new(id);
        public override string ToString() => Value.ToString();
    }

    /// <summary>Reads an order, form or line id from the text of its Guid, as a request carries it.</summary>
    public sealed class GuidIdConverter : TypeConverter
    {
        private readonly Type _type;

        public GuidIdConverter(Type type) => _type = type;

        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) =>
            sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);

        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) =>
            value is string text ? Activator.CreateInstance(_type, Guid.Parse(text)) : base.ConvertFrom(context, culture, value);
    }

    /// <summary>An order group with its forms (and their lines and payments) and addresses.</summary>
    public class OrderGroup : BaseOrderEntity, IOrderGroup
    {
        public List<OrderForm> OrderFormEntities { get; set; } = new();
        public List<OrderAddress> AddressEntities { get; set; } = new();

        [JsonIgnore]
        public IEnumerable<IOrderForm> OrderForms => OrderFormEntities;

        [JsonIgnore]
        public IEnumerable<OrderAddress> Addresses => AddressEntities;

        public IOrderForm? GetFirstForm(string formType) =>
            OrderFormEntities.FirstOrDefault(x => string.Equals(x.Type, formType, StringComparison.OrdinalIgnoreCase));

        public IOrderForm GetOrCreateFirstForm(string formType)
        {
            var form = GetFirstForm(formType);
            if (form != null) return form;
            var created = new OrderForm
            {
                OrderFormId = Guid.NewGuid(),
                OrderId = Id,
                ApplicationId = ApplicationId,
                Type = formType,
                Name = formType,
            };
            OrderFormEntities.Add(created);
            return created;
        }
    }

    public class OrderForm : BaseOrderFormEntity, IOrderForm
    {
        public List<OrderLineItem> LineItemEntities { get; set; } = new();
        public List<OrderPayment> PaymentEntities { get; set; } = new();

        [JsonIgnore]
        public IEnumerable<ILineItem> LineItems => LineItemEntities;

        [JsonIgnore]
        public IEnumerable<IOrderPayment> Payments => PaymentEntities;
    }

    public class OrderLineItem : BaseOrderLineItemEntity
    {
    }

    public class OrderPayment : BaseOrderPaymentEntity, IOrderPayment
    {
    }

    public class OrderAddress : BaseOrderAddressEntity
    {
    }

    /// <summary>An order group row with all its stored details, as the repository reads them.</summary>
    public class OrderGroupDetailEntity
    {
        public BaseOrderEntity? OrderGroup { get; set; }
        public List<BaseOrderFormEntity> OrderForms { get; set; } = new();
        public List<BaseOrderAddressEntity> Addresses { get; set; } = new();
        public List<BaseOrderLineItemEntity> LineItems { get; set; } = new();
        public List<BaseOrderPaymentEntity> Payments { get; set; } = new();
    }

    /// <summary>Filters for order groups; all given filters must hold, texts compare case-insensitively.</summary>
    public class BaseOrderQueryModel : PaginationRequest
    {
        public Guid? ApplicationId { get; set; }
        public string? Type { get; set; }
        public string? CustomerId { get; set; }
        public IEnumerable<Guid>? ListId { get; set; }
        /// <summary>Each text must be found in the number, name, customer or description.</summary>
        public List<string>? ListTextSearch { get; set; }
        public List<string>? WorkflowStates { get; set; }
        public DateTime? OrderDateFrom { get; set; }
        public DateTime? OrderDateTo { get; set; }
        public DateTime? CustomTermEndDateFrom { get; set; }
        public DateTime? CustomTermEndDateTo { get; set; }
        public DateTime? CreateOnDateFrom { get; set; }
        public DateTime? CreateOnDateTo { get; set; }
        /// <summary>Evaluated against the group's MetadataContent and Metadata fields.</summary>
        public List<MetadataFilterQuery>? MetaDataQueries { get; set; }
    }

    /// <summary>Filters for order lines; all given filters must hold.</summary>
    public class OrderLineItemQueryModel : PaginationRequest
    {
        public Guid? OrderId { get; set; }
        public Guid? OrderFormId { get; set; }
        public Guid? OrigLineItemId { get; set; }
        /// <summary>Item ids (copy codes), compared case-insensitively.</summary>
        public List<string>? ListItemId { get; set; }
        public List<OrderStatusEnum>? ListOrderStatusObj { get; set; }
        /// <summary>Evaluated against the line's MetadataContent fields.</summary>
        public List<MetadataFilterQuery>? MetaDataQueries { get; set; }
    }

    /// <summary>A cart after items were added to it.</summary>
    public class CartModel
    {
        public Guid CartId { get; set; }
        public IOrderGroup? Cart { get; set; }
    }

    public static class OrderCacheHelper
    {
        /// <summary>The cache key of one order group of an application.</summary>
        public static string BuildCacheKey(Guid applicationId, OrderId orderId) => $"BaseOrder-{applicationId}-{orderId.Value}";
    }

    public static class OrderGroupHelper
    {
        /// <summary>
        /// Gives new ids to the group, its forms, lines, payments and addresses where they have
        /// none, and copies the application, group, form and customer onto the children; a form
        /// without a type becomes "Default".
        /// </summary>
        public static OrderGroup FillMissingEntityInfo(Guid applicationId, OrderGroup orderGroup)
        {
            if (orderGroup.Id == Guid.Empty) orderGroup.Id = Guid.NewGuid();
            orderGroup.ApplicationId = applicationId;
            foreach (var address in orderGroup.AddressEntities)
            {
                address.ApplicationId = applicationId;
                address.OrderId = orderGroup.Id;
                if (address.OrderAddressId == Guid.Empty) address.OrderAddressId = Guid.NewGuid();
            }
            foreach (var form in orderGroup.OrderFormEntities)
            {
                form.ApplicationId = applicationId;
                form.OrderId = orderGroup.Id;
                if (form.OrderFormId == Guid.Empty) form.OrderFormId = Guid.NewGuid();
                if (string.IsNullOrWhiteSpace(form.Type)) form.Type = "Default";
                if (string.IsNullOrEmpty(form.OrderNumber)) form.OrderNumber = orderGroup.OrderNumber;
                foreach (var line in form.LineItemEntities)
                {
                    line.ApplicationId = applicationId;
                    line.OrderId = orderGroup.Id;
                    line.OrderFormId = form.OrderFormId;
                    line.CustomerId ??= orderGroup.CustomerId;
                    line.CustomerName ??= orderGroup.CustomerName;
                    if (line.LineItemId == Guid.Empty) line.LineItemId = Guid.NewGuid();
                }
                foreach (var payment in form.PaymentEntities)
                {
                    payment.ApplicationId = applicationId;
                    payment.OrderId = orderGroup.Id;
                    payment.OrderFormId = form.OrderFormId;
                    payment.CustomerId ??= orderGroup.CustomerId;
                    payment.CustomerName ??= orderGroup.CustomerName;
                    if (payment.PaymentId == Guid.Empty) payment.PaymentId = Guid.NewGuid();
                }
            }
            return orderGroup;
        }
    }
}

namespace GALREVAN.OrderService.Business.Models
{
    /// <summary>Changes one line: only the values given are changed.</summary>
    public class OrderLineItemPatchUpdateModel
    {
        public Guid OrderId { get; set; }
        public Guid LineItemId { get; set; }
        public OrderStatusEnum? StatusObj { get; set; }
        public string? CustomerName { get; set; }
    }

    /// <summary>Changes one order group: only the values given are changed.</summary>
    public class OrderPatchRequestModel
    {
        public Guid Id { get; set; }
        public string? CustomerName { get; set; }
    }
}
