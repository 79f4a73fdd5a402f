// Stand-in for the GALREVAN OrderService platform module (not the real one): what an order group, form, line and payment offer.
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Entities.Interfaces
{
    public interface ILineItem
    {
        Guid LineItemId { get; set; }
        Guid OrderId { get; set; }
        Guid OrderFormId { get; set; }
        Guid ApplicationId { get; set; }
        string? ItemId { get; set; }
        string? ItemName { get; set; }
        double Quantity { get; set; }
        double PlacedPrice { get; set; }
        double ListPrice { get; set; }
        double LineItemDiscountAmount { get; set; }
        double OrderLevelDiscountAmount { get; set; }
        double ExtendPrice { get; set; }
        double SaleTax { get; set; }
        string? MetaContentType { get; set; }
        List<MetadataValue>? MetadataContentObjs { get; set; }
        OrderStatusEnum OrderStatusObj { get; set; }
    }

    public interface IOrderPayment
    {
        PaymentStatusEnum StatusEnumObj { get; set; }
        DateTime SubmittedTime { get; set; }
    }

    public interface IOrderForm
    {
        Guid OrderFormId { get; set; }
        string? Name { get; set; }
        string? Type { get; set; }
        decimal SubTotal { get; set; }
        decimal DiscountAmount { get; set; }
        decimal ShippingTotal { get; set; }
        decimal HandlingTotal { get; set; }
        decimal TaxTotal { get; set; }
        decimal Total { get; set; }
        IEnumerable<ILineItem> LineItems { get; }
        IEnumerable<IOrderPayment> Payments { get; }
    }

    public interface IOrderGroup
    {
        Guid Id { get; set; }
        string? Type { get; set; }
        string? Name { get; set; }
        string? OrderNumber { get; set; }
        string? Description { get; set; }
        string? CustomerId { get; set; }
        string? CustomerName { get; set; }
        string? WorkflowState { get; set; }
        DateTime? OrderDate { get; set; }
        DateTime? CustomTermEndDate { get; set; }
        decimal OrderFormsTotal { get; set; }
        OrderStatusEnum StatusEnumObj { get; set; }
        List<MetadataValue>? MetadataObjs { get; set; }
        IEnumerable<IOrderForm> OrderForms { get; }

        /// <summary>The first form of that type (compared case-insensitively), or null.</summary>
        IOrderForm? GetFirstForm(string formType);

        /// <summary>The first form of that type, added (named after the type) when there is none.</summary>
        IOrderForm GetOrCreateFirstForm(string formType);
    }
}
