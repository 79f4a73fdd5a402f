// Stand-in for the GALREVAN OrderService platform module (not the real one): conversions between stored order rows and order groups.
using GALREVAN.OrderService.Entities;
using Mapster;

namespace GALREVAN.OrderService.Business
{
    public interface IOrderGroupFactory
    {
        /// <summary>The group with its forms, their lines and payments, and its addresses, read from storage.</summary>
        Task<OrderGroup> MapperOrder(BaseOrderEntity order);

        Task<List<OrderGroup>> MapperOrder(IEnumerable<BaseOrderEntity> orders);

        /// <summary>The group's own row (without forms).</summary>
        Task<BaseOrderEntity> ConvertToOrderEntity(OrderGroup orderGroup);
    }

    public interface IOrderFormFactory
    {
        Task<List<BaseOrderFormEntity>> ConvertOrderFormToEntity(IEnumerable<OrderForm> orderForms);
        Task<List<OrderForm>> ConvertEntityToOrderForm(IEnumerable<BaseOrderFormEntity> orderForms);
    }

    public interface IOrderLineItemFactory
    {
        /// <summary>The lines' rows, bound to the order and form given.</summary>
        Task<List<BaseOrderLineItemEntity>> ConvertToLineItemEntity(Guid orderId, OrderFormId orderFormId, IEnumerable<OrderLineItem> lineItems);
        Task<List<OrderLineItem>> MapperOrderLineItem(IEnumerable<BaseOrderLineItemEntity> lineItems);
    }

    public interface IOrderAddressFactory
    {
        Task<List<BaseOrderAddressEntity>> ConvertToAddressEntity(IEnumerable<OrderAddress> addresses);
        Task<List<OrderAddress>> MapperOrderAddress(IEnumerable<BaseOrderAddressEntity> addresses);
    }

    public interface IOrderPaymentFactory
    {
        Task<List<BaseOrderPaymentEntity>> ConvertToPaymentEntity(IEnumerable<OrderPayment> payments);
        Task<List<OrderPayment>> ConvertEntityToOrderPayment(IEnumerable<BaseOrderPaymentEntity> payments);
    }

    public class OrderGroupFactory : IOrderGroupFactory
    {
        private readonly IOrderGroupRepository _orderRepository;
        private readonly IOrderFormFactory _orderFormFactory;
        private readonly IOrderLineItemFactory _orderLineItemFactory;
        private readonly IOrderAddressFactory _orderAddressFactory;
        private readonly IOrderPaymentFactory _orderPaymentFactory;

        public OrderGroupFactory(IOrderGroupRepository orderRepository, IOrderFormFactory orderFormFactory,
            IOrderLineItemFactory orderLineItemFactory, IOrderAddressFactory orderAddressFactory, IOrderPaymentFactory orderPaymentFactory)
        {
            _orderRepository = orderRepository;
            _orderFormFactory = orderFormFactory;
            _orderLineItemFactory = orderLineItemFactory;
            _orderAddressFactory = orderAddressFactory;
            _orderPaymentFactory = orderPaymentFactory;
        }

        public virtual async Task<OrderGroup> MapperOrder(BaseOrderEntity order)
        {
            var group = order.Adapt<OrderGroup>();
            var detail = await _orderRepository.FindOrderGroupDetailAsync(order.ApplicationId, order.Id);
            var forms = await _orderFormFactory.ConvertEntityToOrderForm(detail.OrderForms);
            var lines = await _orderLineItemFactory.MapperOrderLineItem(detail.LineItems);
            var payments = await _orderPaymentFactory.ConvertEntityToOrderPayment(detail.Payments);
            foreach (var form in forms)
            {
                form.LineItemEntities = lines.Where(x => x.OrderFormId == form.OrderFormId).ToList();
                form.PaymentEntities = payments.Where(x => x.OrderFormId == form.OrderFormId).ToList();
            }
            group.OrderFormEntities = forms;
            group.AddressEntities = await _orderAddressFactory.MapperOrderAddress(detail.Addresses);
            return group;
        }

        public virtual async Task<List<OrderGroup>> MapperOrder(IEnumerable<BaseOrderEntity> orders)
        {
            var groups = new List<OrderGroup>();
            foreach (var order in orders) groups.Add(await MapperOrder(order));
            return groups;
        }

        public virtual Task<BaseOrderEntity> ConvertToOrderEntity(OrderGroup orderGroup) =>
            Task.FromResult(orderGroup.Adapt<BaseOrderEntity>());
    }

    public class OrderFormFactory : IOrderFormFactory
    {
        public virtual Task<List<BaseOrderFormEntity>> ConvertOrderFormToEntity(IEnumerable<OrderForm> orderForms) =>
            Task.FromResult(orderForms.Select(x => x.Adapt<BaseOrderFormEntity>()).ToList());

        public virtual Task<List<OrderForm>> ConvertEntityToOrderForm(IEnumerable<BaseOrderFormEntity> orderForms) =>
            Task.FromResult(orderForms.Select(x => x.Adapt<OrderForm>()).ToList());
    }

    public class OrderLineItemFactory : IOrderLineItemFactory
    {
        public virtual Task<List<BaseOrderLineItemEntity>> ConvertToLineItemEntity(Guid orderId, OrderFormId orderFormId, IEnumerable<OrderLineItem> lineItems) =>
            Task.FromResult(lineItems.Select(x =>
            {
                var row = x.Adapt<BaseOrderLineItemEntity>();
                row.OrderId = orderId;
                row.OrderFormId = orderFormId;
                return row;
            }).ToList());

        public virtual Task<List<OrderLineItem>> MapperOrderLineItem(IEnumerable<BaseOrderLineItemEntity> lineItems) =>
            Task.FromResult(lineItems.Select(x => x.Adapt<OrderLineItem>()).ToList());
    }

    public class OrderAddressFactory : IOrderAddressFactory
    {
        public virtual Task<List<BaseOrderAddressEntity>> ConvertToAddressEntity(IEnumerable<OrderAddress> addresses) =>
            Task.FromResult(addresses.Select(x => x.Adapt<BaseOrderAddressEntity>()).ToList());

        public virtual Task<List<OrderAddress>> MapperOrderAddress(IEnumerable<BaseOrderAddressEntity> addresses) =>
            Task.FromResult(addresses.Select(x => x.Adapt<OrderAddress>()).ToList());
    }

    public class OrderPaymentFactory : IOrderPaymentFactory
    {
        public virtual Task<List<BaseOrderPaymentEntity>> ConvertToPaymentEntity(IEnumerable<OrderPayment> payments) =>
            Task.FromResult(payments.Select(x => x.Adapt<BaseOrderPaymentEntity>()).ToList());

        public virtual Task<List<OrderPayment>> ConvertEntityToOrderPayment(IEnumerable<BaseOrderPaymentEntity> payments) =>
            Task.FromResult(payments.Select(x => x.Adapt<OrderPayment>()).ToList());
    }
}
