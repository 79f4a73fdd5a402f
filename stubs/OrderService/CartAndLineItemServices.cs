// Stand-in for the GALREVAN OrderService platform module (not the real one): carts and order lines.
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business.Models;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.OrderService.Business
{
    public interface ICartService
    {
        /// <summary>
        /// Adds the lines to the first form of orderFormType of the actor's group of cartType,
        /// creating the group and the form when missing; a line whose item is there already adds
        /// its quantity to it.
        /// </summary>
        Task<CartModel> AddItemToCartAsync(Guid applicationId, string cartType, string orderFormType,
            IEnumerable<OrderLineItem> newLineItems, RequestUser actor);
    }

    public class CartService : ICartService
    {
        private readonly IOrderGroupFactory _orderGroupFactory;
        private readonly IOrderGroupRepository _orderRepository;
        private readonly IOrderService _orderService;

        /// <summary>The line, sequence and form repositories are taken for the product's derived cart; the cart is saved through IOrderService.</summary>
        public CartService(IOrderGroupFactory orderGroupFactory, IOrderGroupRepository orderRepository,
            IOrderLineItemRepository orderLineItemRepository, IOrderService orderService, ISequenceService sequenceService,
            IOrderFormRepository orderFormRepository)
        {
            _orderGroupFactory = orderGroupFactory;
            _orderRepository = orderRepository;
            _orderService = orderService;
        }

        public virtual async Task<CartModel> AddItemToCartAsync(Guid applicationId, string cartType, string orderFormType,
            IEnumerable<OrderLineItem> newLineItems, RequestUser actor)
        {
            var customerId = actor.UserId.ToString();
            var cartId = await _orderRepository.FindCartIdByUserAsync(applicationId, cartType, customerId);
            var stored = cartId.HasValue ? await _orderRepository.FindAsync(applicationId, cartId.Value) : null;
            var cart = stored != null
                ? await _orderGroupFactory.MapperOrder(stored)
                : new OrderGroup
                {
                    ApplicationId = applicationId,
                    Type = cartType,
                    Name = cartType,
                    CustomerId = customerId,
                    CustomerName = actor.FullName ?? actor.UserName,
                    StatusEnumObj = OrderStatusEnum.Ongoing,
                };
            var form = (OrderForm)cart.GetOrCreateFirstForm(orderFormType);
            foreach (var line in newLineItems)
            {
                var existing = form.LineItemEntities.FirstOrDefault(x => string.Equals(x.ItemId, line.ItemId, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    existing.Quantity += line.Quantity;
                    continue;
                }
                line.LineItemId = line.LineItemId == Guid.Empty ? Guid.NewGuid() : line.LineItemId;
                form.LineItemEntities.Add(line);
            }
            var saved = await _orderService.SaveAsync(applicationId, cart, true, actor);
            return new CartModel { CartId = saved.Id, Cart = saved };
        }
    }

    public interface IOrderLineItemService
    {
        Task<Pagination<ILineItem>> GetAllAsync(Guid applicationId, OrderLineItemQueryModel queryModel);

        /// <summary>Changes the values the model gives of one line, or gives null when the order has no such line.</summary>
        Task<ILineItem?> PatchUpdateAsync(Guid applicationId, OrderLineItemPatchUpdateModel model, Guid actorId);
    }

    /// <summary>Order lines; a changed line drops the cached copy of its order group.</summary>
    public class OrderLineItemService : IOrderLineItemService
    {
        private readonly IOrderLineItemRepository _orderLineItemRepository;
        private readonly IOrderLineItemFactory _orderLineItemFactory;
        private readonly ICacheService _cacheService;

        public OrderLineItemService(IOrderLineItemRepository orderLineItemRepository, IOrderLineItemFactory orderLineItemFactory,
            ICacheService cacheService)
        {
            _orderLineItemRepository = orderLineItemRepository;
            _orderLineItemFactory = orderLineItemFactory;
            _cacheService = cacheService;
        }

        public virtual async Task<Pagination<ILineItem>> GetAllAsync(Guid applicationId, OrderLineItemQueryModel queryModel)
        {
            var page = await _orderLineItemRepository.GetAllAsync(applicationId, queryModel);
            var lines = await _orderLineItemFactory.MapperOrderLineItem(page.Content);
            return new Pagination<ILineItem>(lines, page.TotalRecords, page.CurrentPage, page.PageSize);
        }

        public virtual async Task<ILineItem?> PatchUpdateAsync(Guid applicationId, OrderLineItemPatchUpdateModel model, Guid actorId)
        {
            var line = (await _orderLineItemRepository.GetByOrderAsync(applicationId, model.OrderId))
                .FirstOrDefault(x => x.LineItemId == model.LineItemId);
            if (line == null) return null;
            if (model.StatusObj.HasValue) line.OrderStatusObj = model.StatusObj.Value;
            if (model.CustomerName != null) line.CustomerName = model.CustomerName;
            var saved = (await _orderLineItemRepository.SaveAsync(applicationId, new[] { line }, actorId)).FirstOrDefault() ?? line;
            await _cacheService.Remove(OrderCacheHelper.BuildCacheKey(applicationId, line.OrderId));
            return (await _orderLineItemFactory.MapperOrderLineItem(new[] { saved })).First();
        }
    }
}
