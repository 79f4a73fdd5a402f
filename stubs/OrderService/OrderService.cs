// Stand-in for the GALREVAN OrderService platform module (not the real one): the order service and its interceptors.
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business.Models;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Interfaces;
using Microsoft.Extensions.Logging;

namespace GALREVAN.OrderService.Business
{
    /// <summary>Runs, in ascending Order, before an order group's row is saved.</summary>
    public interface IOrderGroupBeforeSaveInterceptor
    {
        int Order { get; }
        Task Intercept(BaseOrderEntity order, RequestUser actor);
    }

    /// <summary>Runs, in ascending Order, after an order group was saved.</summary>
    public interface IOrderGroupAfterSavedInterceptor
    {
        int Order { get; }
        Task Intercept(BaseOrderEntity order, RequestUser actor);
    }

    /// <summary>Runs, in ascending Order, after an order group was deleted.</summary>
    public interface IOrderGroupAfterDeletedInterceptor
    {
        int Order { get; }
        Task Intercept(BaseOrderEntity order, RequestUser actor);
    }

    public interface IOrderService
    {
        /// <summary>Saves the group (with its forms, lines, payments and addresses when isSaveAllDetails) and gives it back with its ids.</summary>
        Task<IOrderGroup> SaveAsync(Guid applicationId, OrderGroup orderGroup, bool isSaveAllDetails, RequestUser actor);

        /// <summary>The group with its forms, lines, payments and addresses (cached until it changes), or null.</summary>
        Task<IOrderGroup?> FindAsync(Guid applicationId, OrderId orderId, bool isGetDetail = true);

        Task<OrderGroup?> FindOrderGroupDetailAsync(Guid applicationId, Guid orderId);
        Task<Pagination<IOrderGroup>> GetAllAsync(Guid applicationId, BaseOrderQueryModel queryModel);

        /// <summary>Deletes the group and everything under it, then runs the after-deleted interceptors.</summary>
        Task DeleteAsync(Guid applicationId, Guid orderId, RequestUser actor);

        /// <summary>Changes the values the model gives of one group.</summary>
        Task<IOrderGroup?> PatchUpdateAsync(Guid applicationId, OrderPatchRequestModel model, RequestUser actor);

        Task<ILineItem?> FindOrderLineItemAsync(Guid applicationId, OrderId orderId, OrderFormId orderFormId, OrderLineItemId lineItemId);

        /// <summary>Saves these lines of one form (others of the form are kept).</summary>
        Task<IEnumerable<ILineItem>> SaveOrderLineItemAsync(Guid applicationId, OrderId orderId, OrderFormId orderFormId, List<ILineItem> lineItems, RequestUser actor);
    }

    /// <summary>
    /// Saves order groups through the repositories: before-save interceptors, the group row, its
    /// forms with their lines and payments, its addresses, then after-saved interceptors, each
    /// set in ascending Order. Reads are cached per group and dropped whenever the group changes.
    /// </summary>
    public class OrderService : IOrderService
    {
        protected readonly IOrderGroupFactory _orderGroupFactory;
        protected readonly IOrderFormFactory _orderFormFactory;
        protected readonly IOrderAddressFactory _orderAddressFactory;
        protected readonly IOrderLineItemFactory _orderLineItemFactory;
        protected readonly IOrderPaymentFactory _orderPaymentFactory;
        protected readonly IOrderGroupRepository _orderRepository;
        protected readonly IOrderFormRepository _orderFormRepository;
        protected readonly IOrderAddressRepository _orderAddressRepository;
        protected readonly IOrderLineItemRepository _orderLineItemRepository;
        protected readonly IEnumerable<IOrderGroupBeforeSaveInterceptor> _baseOrderBeforeSaveInterceptors;
        protected readonly IEnumerable<IOrderGroupAfterSavedInterceptor> _baseOrderAfterSavedInterceptors;
        protected readonly IEnumerable<IOrderGroupAfterDeletedInterceptor> _baseOrderAfterDeletedInterceptors;
        protected readonly IOrderPaymentRepository _orderPaymentRepository;
        protected readonly ICacheService _cacheService;
        protected readonly ISequenceService _sequenceService;
        protected readonly ILogger<OrderService> _logger;

        public OrderService(
            IOrderGroupFactory orderGroupFactory,
            IOrderFormFactory orderFormFactory,
            IOrderAddressFactory orderAddressFactory,
            IOrderLineItemFactory orderLineItemFactory,
            IOrderPaymentFactory orderPaymentFactory,
            IOrderGroupRepository orderRepository,
            IOrderFormRepository orderFormRepository,
            IOrderAddressRepository orderAddressRepository,
            IOrderLineItemRepository orderLineItemRepository,
            IEnumerable<IOrderGroupBeforeSaveInterceptor> baseOrderBeforeSaveInterceptors,
            IEnumerable<IOrderGroupAfterSavedInterceptor> baseOrderAfterSavedInterceptors,
            IEnumerable<IOrderGroupAfterDeletedInterceptor> baseOrderAfterDeletedInterceptors,
            IOrderPaymentRepository orderPaymentRepository,
            ICacheService cacheService,
            ISequenceService sequenceService,
            ILogger<OrderService> logger)
        {
            _orderGroupFactory = orderGroupFactory;
            _orderFormFactory = orderFormFactory;
            _orderAddressFactory = orderAddressFactory;
            _orderLineItemFactory = orderLineItemFactory;
            _orderPaymentFactory = orderPaymentFactory;
            _orderRepository = orderRepository;
            _orderFormRepository = orderFormRepository;
            _orderAddressRepository = orderAddressRepository;
            _orderLineItemRepository = orderLineItemRepository;
            _baseOrderBeforeSaveInterceptors = baseOrderBeforeSaveInterceptors;
            _baseOrderAfterSavedInterceptors = baseOrderAfterSavedInterceptors;
            _baseOrderAfterDeletedInterceptors = baseOrderAfterDeletedInterceptors;
            _orderPaymentRepository = orderPaymentRepository;
            _cacheService = cacheService;
            _sequenceService = sequenceService;
            _logger = logger;
        }

        public virtual async Task<IOrderGroup> SaveAsync(Guid applicationId, OrderGroup orderGroup, bool isSaveAllDetails, RequestUser actor) =>
            (await SaveOrderAsync(applicationId, new[] { orderGroup }, isSaveAllDetails, actor)).First();

        protected virtual async Task<IEnumerable<IOrderGroup>> SaveOrderAsync(Guid applicationId, IEnumerable<IOrderGroup> orders,
            bool isSaveAllDetails, RequestUser actor)
        {
            var saved = new List<IOrderGroup>();
            foreach (var orderGroup in orders.OfType<OrderGroup>())
            {
                OrderGroupHelper.FillMissingEntityInfo(applicationId, orderGroup);
                var orderEntity = await _orderGroupFactory.ConvertToOrderEntity(orderGroup);
                foreach (var hook in _baseOrderBeforeSaveInterceptors.OrderBy(x => x.Order))
                    await hook.Intercept(orderEntity, actor);
                if (string.IsNullOrWhiteSpace(orderEntity.OrderNumber))
                {
                    orderEntity.OrderNumber = await GetOrCreateOrderNumber(applicationId, orderGroup);
                    foreach (var form in orderGroup.OrderFormEntities.Where(x => string.IsNullOrWhiteSpace(x.OrderNumber)))
                        form.OrderNumber = orderEntity.OrderNumber;
                }
                orderEntity = await _orderRepository.SaveAsync(applicationId, orderEntity, actor.UserId);
                orderGroup.Id = orderEntity.Id;
                orderGroup.OrderNumber = orderEntity.OrderNumber;
                if (isSaveAllDetails)
                {
                    await SaveOrderForms(applicationId, orderEntity.Id, orderGroup.OrderFormEntities, true, actor);
                    await SaveOrderAddresses(applicationId, orderEntity.Id, orderGroup.AddressEntities, true, actor);
                }
                InvalidCache(applicationId, orderEntity.Id);
                foreach (var hook in _baseOrderAfterSavedInterceptors.OrderBy(x => x.Order))
                    await hook.Intercept(orderEntity, actor);
                saved.Add(orderGroup);
            }
            return saved;
        }

        /// <summary>Saves the forms, then each form's lines and payments (deleting stored ones left out when deleteExistForms).</summary>
        protected virtual async Task<IEnumerable<IOrderForm>?> SaveOrderForms(Guid applicationId, OrderId orderId,
            IEnumerable<OrderForm> orderForms, bool deleteExistForms, RequestUser actor)
        {
            if (orderForms == null) return null;
            var forms = orderForms.ToList();
            foreach (var form in forms.Where(x => x.OrderFormId == Guid.Empty)) form.OrderFormId = Guid.NewGuid();
            var rows = await _orderFormFactory.ConvertOrderFormToEntity(forms);
            foreach (var row in rows) row.OrderId = orderId;
            var saved = await _orderFormRepository.SaveAsync(applicationId, rows, actor.UserId);
            foreach (var form in forms)
            {
                await SaveOrderLineItems(applicationId, orderId, form.OrderFormId, form.LineItemEntities, deleteExistForms, actor);
                await SaveOrderPayments(applicationId, orderId, form.OrderFormId, form.PaymentEntities, deleteExistForms, actor);
            }
            InvalidCache(applicationId, orderId);
            return await _orderFormFactory.ConvertEntityToOrderForm(saved);
        }

        /// <summary>Saves the lines of one form; with deleteExistLineItems the form's stored lines left out are deleted.</summary>
        protected virtual async Task<IEnumerable<ILineItem>> SaveOrderLineItems(Guid applicationId, OrderId orderId, OrderFormId orderFormId,
            IEnumerable<OrderLineItem> orderLineItems, bool deleteExistLineItems, RequestUser actor)
        {
            if (orderLineItems == null) return Enumerable.Empty<ILineItem>();
            var lines = orderLineItems.ToList();
            foreach (var line in lines.Where(x => x.LineItemId == Guid.Empty)) line.LineItemId = Guid.NewGuid();
            var rows = await _orderLineItemFactory.ConvertToLineItemEntity(orderId, orderFormId, lines);
            if (deleteExistLineItems)
            {
                var keep = rows.Select(x => x.LineItemId).ToHashSet();
                var removed = (await _orderLineItemRepository.GetByOrderFormAsync(applicationId, orderFormId))
                    .Where(x => !keep.Contains(x.LineItemId)).Select(x => x.LineItemId).ToList();
                if (removed.Count > 0) await _orderLineItemRepository.DeleteAsync(applicationId, removed, actor.UserId);
            }
            var saved = await _orderLineItemRepository.SaveAsync(applicationId, rows, actor.UserId);
            InvalidCache(applicationId, orderId);
            return await _orderLineItemFactory.MapperOrderLineItem(saved);
        }

        /// <summary>Saves the payments of one form; with deleteExistPayments the form's stored payments left out are deleted.</summary>
        protected virtual async Task SaveOrderPayments(Guid applicationId, OrderId orderId, OrderFormId orderFormId,
            IEnumerable<OrderPayment> orderPayments, bool deleteExistPayments, RequestUser actor)
        {
            if (orderPayments == null) return;
            var rows = await _orderPaymentFactory.ConvertToPaymentEntity(orderPayments);
            foreach (var row in rows)
            {
                row.OrderId = orderId;
                row.OrderFormId = orderFormId;
                if (row.PaymentId == Guid.Empty) row.PaymentId = Guid.NewGuid();
            }
            if (deleteExistPayments)
            {
                var keep = rows.Select(x => x.PaymentId).ToHashSet();
                var removed = (await _orderPaymentRepository.GetByOrderFormAsync(applicationId, orderFormId))
                    .Where(x => !keep.Contains(x.PaymentId)).Select(x => x.PaymentId).ToList();
                if (removed.Count > 0) await _orderPaymentRepository.DeleteAsync(applicationId, removed, actor.UserId);
            }
            await _orderPaymentRepository.SaveAsync(applicationId, rows, actor.UserId);
        }

        /// <summary>Saves the group's addresses; with deleteExistAddresses its stored addresses left out are deleted.</summary>
        protected virtual async Task SaveOrderAddresses(Guid applicationId, OrderId orderId, IEnumerable<OrderAddress> orderAddresses,
            bool deleteExistAddresses, RequestUser actor)
        {
            if (orderAddresses == null) return;
            var rows = await _orderAddressFactory.ConvertToAddressEntity(orderAddresses);
            foreach (var row in rows)
            {
                row.OrderId = orderId;
                if (row.OrderAddressId == Guid.Empty) row.OrderAddressId = Guid.NewGuid();
            }
            if (deleteExistAddresses)
            {
                var keep = rows.Select(x => x.OrderAddressId).ToHashSet();
                var removed = (await _orderAddressRepository.GetByOrderAsync(applicationId, orderId))
                    .Where(x => !keep.Contains(x.OrderAddressId)).Select(x => x.OrderAddressId).ToList();
                if (removed.Count > 0) await _orderAddressRepository.DeleteAsync(applicationId, removed, actor.UserId);
            }
            await _orderAddressRepository.SaveAsync(applicationId, rows, actor.UserId);
        }

        /// <summary>
        /// The next number of the application's sequence named after the group's type; the
        /// sequence is created (6 digits, no prefix) the first time it is missing.
        /// </summary>
        protected virtual async Task<string> GetOrCreateOrderNumber(Guid applicationId, OrderGroup orderGroup)
        {
            var code = string.IsNullOrWhiteSpace(orderGroup.Type) ? "Order" : orderGroup.Type;
            var next = await _sequenceService.GetNextSequenceByCode(applicationId, code, true);
            if (!string.IsNullOrWhiteSpace(next?.Value)) return next.Value!;
            var created = await _sequenceService.SaveAsync(applicationId, new Sequence
            {
                Code = code,
                Name = code,
                Prefix = string.Empty,
                Padding = 6,
                Implementation = "standard",
                IsActive = true,
                NumberIncrement = 1,
            }, true);
            return created?.Value ?? string.Empty;
        }

        /// <summary>Drops the cached copy of one group.</summary>
        protected void InvalidCache(Guid applicationId, OrderId orderId) =>
            _cacheService.Remove(OrderCacheHelper.BuildCacheKey(applicationId, orderId)).GetAwaiter().GetResult();

        public virtual async Task<IOrderGroup?> FindAsync(Guid applicationId, OrderId orderId, bool isGetDetail = true)
        {
            var cached = await _cacheService.GetOrCreate(OrderCacheHelper.BuildCacheKey(applicationId, orderId),
                () => FindOrderGroupDetailAsync(applicationId, orderId), 10, 5);
            if (cached == null)
            {
                InvalidCache(applicationId, orderId);
                return null;
            }
            var copy = cached.Clone();
            if (!isGetDetail)
            {
                copy.OrderFormEntities = new List<OrderForm>();
                copy.AddressEntities = new List<OrderAddress>();
            }
            return copy;
        }

        public virtual async Task<OrderGroup?> FindOrderGroupDetailAsync(Guid applicationId, Guid orderId)
        {
            var detail = await _orderRepository.FindOrderGroupDetailAsync(applicationId, orderId);
            if (detail.OrderGroup == null) return null;
            var group = await _orderGroupFactory.MapperOrder(detail.OrderGroup);
            foreach (var form in group.OrderFormEntities)
                form.LineItemEntities = form.LineItemEntities.OrderBy(x => x.CreatedOnDate).ToList();
            return group;
        }

        public virtual async Task<Pagination<IOrderGroup>> GetAllAsync(Guid applicationId, BaseOrderQueryModel queryModel)
        {
            var page = await _orderRepository.GetAllAsync(applicationId, queryModel);
            var groups = await _orderGroupFactory.MapperOrder(page.Content);
            return new Pagination<IOrderGroup>(groups, page.TotalRecords, page.CurrentPage, page.PageSize);
        }

        public virtual async Task DeleteAsync(Guid applicationId, Guid orderId, RequestUser actor)
        {
            var order = await _orderRepository.FindAsync(applicationId, orderId);
            if (order == null) return;
            await _orderRepository.DeleteAsync(applicationId, orderId, actor.UserId);
            InvalidCache(applicationId, orderId);
            foreach (var hook in _baseOrderAfterDeletedInterceptors.OrderBy(x => x.Order))
                await hook.Intercept(order, actor);
        }

        public virtual async Task<IOrderGroup?> PatchUpdateAsync(Guid applicationId, OrderPatchRequestModel model, RequestUser actor)
        {
            var order = await _orderRepository.FindAsync(applicationId, model.Id);
            if (order == null) return null;
            if (model.CustomerName != null) order.CustomerName = model.CustomerName;
            foreach (var hook in _baseOrderBeforeSaveInterceptors.OrderBy(x => x.Order))
                await hook.Intercept(order, actor);
            order = await _orderRepository.SaveAsync(applicationId, order, actor.UserId);
            InvalidCache(applicationId, order.Id);
            foreach (var hook in _baseOrderAfterSavedInterceptors.OrderBy(x => x.Order))
                await hook.Intercept(order, actor);
            return await FindAsync(applicationId, order.Id);
        }

        public virtual async Task<ILineItem?> FindOrderLineItemAsync(Guid applicationId, OrderId orderId, OrderFormId orderFormId, OrderLineItemId lineItemId)
        {
            var row = await _orderLineItemRepository.GetByOrderAndOrderFormAsync(applicationId, orderId, orderFormId, lineItemId);
            return row == null ? null : (await _orderLineItemFactory.MapperOrderLineItem(new[] { row })).First();
        }

        public virtual async Task<IEnumerable<ILineItem>> SaveOrderLineItemAsync(Guid applicationId, OrderId orderId, OrderFormId orderFormId,
            List<ILineItem> lineItems, RequestUser actor)
        {
            var lines = lineItems.Select(x => x as OrderLineItem ?? Mapster.TypeAdapter.Adapt<OrderLineItem>(x)).ToList();
            var saved = await SaveOrderLineItems(applicationId, orderId, orderFormId, lines, false, actor);
            InvalidCache(applicationId, orderId);
            return saved;
        }
    }
}
