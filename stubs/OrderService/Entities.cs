// Stand-in for the GALREVAN OrderService platform module (not the real one): the stored order group, form, line, address and payment rows.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;

namespace GALREVAN.OrderService.Entities
{
    /// <summary>
    /// A stored JSON text of metadata fields together with its parsed list. The list is parsed
    /// from the text when first read, and once read (or set) it is what the text is made from,
    /// so a change made through either one is what gets saved. Text that does not parse as a
    /// list of fields reads as a null list and is kept as it is (setting a null list keeps the
    /// text too). A JSON reader replaces a list rather than adding to the one parsed from the
    /// text, so an entity read or bound with both gets each field once.
    /// </summary>
    public sealed class MetadataText
    {
        private string? _text;
        private List<MetadataValue>? _values;

        public string? Text
        {
            get => _values == null || (_values.Count == 0 && string.IsNullOrWhiteSpace(_text))
                ? _text
                : JsonConvert.SerializeObject(_values);
            set
            {
                _text = value;
                _values = null;
            }
        }

        public List<MetadataValue>? Values
        {
            get
            {
                if (_values != null) return _values;
                if (string.IsNullOrWhiteSpace(_text)) return _values = new List<MetadataValue>();
                try
                {
                    return _values = JsonConvert.DeserializeObject<List<MetadataValue>>(_text) ?? new List<MetadataValue>();
                }
                catch (JsonException)
                {
                    return null;
                }
            }
            set => _values = value;
        }
    }

    /// <summary>The audit columns every order row carries.</summary>
    public abstract class OrderAuditEntity
    {
        public Guid? CreatedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }

        public void CreateTracking(Guid userId)
        {
            CreatedByUserId = userId;
            CreatedOnDate = DateTime.UtcNow;
            UpdateTracking(userId);
        }

        public void UpdateTracking(Guid userId)
        {
            LastModifiedByUserId = userId;
            LastModifiedOnDate = DateTime.UtcNow;
        }
    }

    /// <summary>
    /// An order entity with two stored metadata texts (Metadata, MetadataContent) and their parsed
    /// lists, kept in step: a change through either is what gets saved.
    /// </summary>
    public abstract class OrderMetadataEntity : OrderAuditEntity
    {
        private readonly MetadataText _contentPair = new();
        private readonly MetadataText _metadataPair = new();

        public string? Metadata
        {
            get => _metadataPair.Text;
            set => _metadataPair.Text = value;
        }

        public string? MetadataContent
        {
            get => _contentPair.Text;
            set => _contentPair.Text = value;
        }

        /// <summary>The parsed Metadata.</summary>
        [NotMapped, JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<MetadataValue>? MetadataObjs
        {
            get => _metadataPair.Values;
            set => _metadataPair.Values = value;
        }

        /// <summary>The parsed MetadataContent.</summary>
        [NotMapped, JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<MetadataValue>? MetadataContentObjs
        {
            get => _contentPair.Values;
            set => _contentPair.Values = value;
        }
    }

    /// <summary>An order group (a loan, a cart, a serial subscription …): table BaseOrders.</summary>
    [Table("BaseOrders")]
    public class BaseOrderEntity : OrderMetadataEntity
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Type { get; set; }
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public string? OrderNumber { get; set; }
        public string? Description { get; set; }
        public string? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? CustomerAddressId { get; set; }
        public string? SupplierAddressId { get; set; }
        public string? BillingCurrency { get; set; }
        public int Status { get; set; }
        public string? WorkflowState { get; set; }
        public DateTime? OrderDate { get; set; }
        public DateOnly? OrderAtDateOnly { get; set; }
        public DateTime? CustomTermEndDate { get; set; }
        public DateTime? LastPaymentDate { get; set; }
        [Precision(18, 2)]
        public decimal OrderFormsTotal { get; set; }
        public Guid? PartnersFormId { get; set; }
        public string? PartnersName { get; set; }
        public bool IsSync { get; set; }
        public string? MetaContentType { get; set; }

        /// <summary>Status as the enum.</summary>
        [NotMapped]
        public OrderStatusEnum StatusEnumObj
        {
            get => (OrderStatusEnum)Status;
            set => Status = (int)value;
        }
    }

    /// <summary>A form of an order group (a borrow, a return, a renewal …): table BaseOrderForms.</summary>
    [Table("BaseOrderForms")]
    public class BaseOrderFormEntity : OrderMetadataEntity
    {
        [Key]
        public Guid OrderFormId { get; set; }
        public Guid OrderId { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Name { get; set; }
        public string? Type { get; set; }
        public string? OrderNumber { get; set; }
        public string? BillingAddressId { get; set; }
        public int Status { get; set; }
        [Precision(18, 2)]
        public decimal SubTotal { get; set; }
        [Precision(18, 2)]
        public decimal DiscountAmount { get; set; }
        [Precision(18, 2)]
        public decimal ShippingTotal { get; set; }
        [Precision(18, 2)]
        public decimal HandlingTotal { get; set; }
        [Precision(18, 2)]
        public decimal TaxTotal { get; set; }
        [Precision(18, 2)]
        public decimal Total { get; set; }
        [Precision(18, 2)]
        public decimal AuthorizedPaymentTotal { get; set; }
        [Precision(18, 2)]
        public decimal CapturedPaymentTotal { get; set; }
        public bool IsSync { get; set; }
        public string? MetaContentType { get; set; }

        [NotMapped]
        public OrderStatusEnum StatusEnumObj
        {
            get => (OrderStatusEnum)Status;
            set => Status = (int)value;
        }
    }

    /// <summary>
    /// A line of a form (one copy lent, one issue expected …): table BaseOrderLineItems, with the
    /// columns the product's Dapper upsert names.
    /// </summary>
    [Table("BaseOrderLineItems")]
    public class BaseOrderLineItemEntity : OrderMetadataEntity, ILineItem
    {
        [Key]
        public Guid LineItemId { get; set; }
        public Guid OrderId { get; set; }
        public Guid OrderFormId { get; set; }
        public Guid ApplicationId { get; set; }
        public string? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? Description { get; set; }
        public string? ItemId { get; set; }
        public string? ItemName { get; set; }
        public string? ItemDescription { get; set; }
        public double Quantity { get; set; }
        public string? Unit { get; set; }
        public double PlacedPrice { get; set; }
        public double ListPrice { get; set; }
        public double LineItemDiscountAmount { get; set; }
        public double OrderLevelDiscountAmount { get; set; }
        public double ExtendPrice { get; set; }
        public string? ReturnReason { get; set; }
        public Guid OrigLineItemId { get; set; }
        public double ReturnQuantity { get; set; }
        public double SaleTax { get; set; }
        public string? TaxCategoryId { get; set; }
        public int Status { get; set; }
        public string? MetaContentType { get; set; }
        public bool IsSync { get; set; }
        public Guid? PartnerId { get; set; }
        public string? PartnersName { get; set; }
        public DateTime? RecordedAt { get; set; }
        public DateTime? DueAtDateOnly { get; set; }
        public string? Notes { get; set; }

        /// <summary>Status as the enum.</summary>
        [NotMapped]
        public OrderStatusEnum OrderStatusObj
        {
            get => (OrderStatusEnum)Status;
            set => Status = (int)value;
        }
    }

    /// <summary>An address of an order group: table BaseOrderAddresses.</summary>
    [Table("BaseOrderAddresses")]
    public class BaseOrderAddressEntity : OrderAuditEntity
    {
        private readonly MetadataText _contentPair = new();

        [Key]
        public Guid OrderAddressId { get; set; }
        public Guid OrderId { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Name { get; set; }

        public string? MetadataContent
        {
            get => _contentPair.Text;
            set => _contentPair.Text = value;
        }

        [NotMapped, JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<MetadataValue>? MetadataContentObjs
        {
            get => _contentPair.Values;
            set => _contentPair.Values = value;
        }
    }

    /// <summary>A payment of a form: table BaseOrderPayments.</summary>
    [Table("BaseOrderPayments")]
    public class BaseOrderPaymentEntity : OrderAuditEntity
    {
        [Key]
        public Guid PaymentId { get; set; }
        public Guid OrderId { get; set; }
        public Guid OrderFormId { get; set; }
        public Guid ApplicationId { get; set; }
        public string? CustomerId { get; set; }
        public string? CustomerName { get; set; }
        public string? BillingAddressId { get; set; }
        [Precision(18, 2)]
        public decimal Amount { get; set; }
        public int Status { get; set; }
        public DateTime SubmittedTime { get; set; }

        [NotMapped]
        public PaymentStatusEnum StatusEnumObj
        {
            get => (PaymentStatusEnum)Status;
            set => Status = (int)value;
        }
    }
}
