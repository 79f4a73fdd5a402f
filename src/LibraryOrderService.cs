/*
 * Adds a duplicate-item check in front of the inherited order save. It loads line items of orders
 * in NewOrder, Approved or Lending status, then rejects any borrow or buy order whose form
 * contains an item already held by another such order. The rejection throws ArgumentException with
 * message "LineItemIsBusy", so when any order in the batch conflicts, nothing reaches the base
 * save. Orders of other types and null entries pass through unchecked.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Cache;
using GALREVAN.OrderService.Business;
using GALREVAN.BaseService.Business.Sequence;

namespace GALREVAN.SLibrary.Business;

using GALREVAN.OrderService.Entities;
using GALREVAN.Framework.ApiUtils;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;


/// <summary>
/// OrderService
/// </summary>
// dùng để lưu trữ và lấy thông tin đơn hàng từ DBContext
public class LibraryOrderService : OrderService.Business.OrderService, IOrderService
{
    public LibraryOrderService(IOrderGroupFactory orderGroupFactory, IOrderFormFactory orderFormFactory, IOrderAddressFactory orderAddressFactory,
        IOrderLineItemFactory orderLineItemFactory, IOrderPaymentFactory orderPaymentFactory, IOrderGroupRepository orderRepository,
        IOrderFormRepository orderFormRepository, IOrderAddressRepository orderAddressRepository,
        IOrderLineItemRepository orderLineItemRepository,
        IEnumerable<IOrderGroupBeforeSaveInterceptor> baseOrderBeforeSaveInterceptors,
        IEnumerable<IOrderGroupAfterSavedInterceptor> baseOrderAfterSavedInterceptors,
        IEnumerable<IOrderGroupAfterDeletedInterceptor> baseOrderAfterDeletedInterceptors, IOrderPaymentRepository orderPaymentRepository,
        ICacheService cacheService, ISequenceService sequenceService, ILogger<OrderService.Business.OrderService> logger) : base(orderGroupFactory, orderFormFactory, orderAddressFactory, orderLineItemFactory,
        orderPaymentFactory, orderRepository, orderFormRepository, orderAddressRepository, orderLineItemRepository, baseOrderBeforeSaveInterceptors, baseOrderAfterSavedInterceptors,
        baseOrderAfterDeletedInterceptors, orderPaymentRepository, cacheService, sequenceService, logger)
    {

    }

    /// <summary>
    /// Lưu thông tin đơn hàng
    /// </summary>
    /// <param name="applicationId">applicationId</param>
    /// <param name="orders">Thông tin đơn hàng cần lưu</param>
    /// <param name="isSaveAllDetails">Có chi tiết</param>
    /// <param name="actor"> actor</param>
    /// <returns></returns>
    protected override async Task<IEnumerable<IOrderGroup>> SaveOrderAsync(Guid applicationId, IEnumerable<IOrderGroup> orders, bool isSaveAllDetails, RequestUser actor)
    {
        
        var statusIsInProcess = new List<OrderStatusEnum>()
        {
            OrderStatusEnum.NewOrder,
            OrderStatusEnum.Approved,
            OrderStatusEnum.Lending
        };
        // This loads a single page of up to 9999 line items across all orders in these statuses.
        // When it returns nothing, the whole check is skipped.
        var lineItems = await _orderLineItemRepository.GetAllAsync(applicationId, new OrderLineItemQueryModel()
        {
            CurrentPage = 1,
            PageSize = 9999,
            ListOrderStatusObj = statusIsInProcess
        });
        // Kiểm tra trùng tài liệu mượn/mua
        if (lineItems != null && lineItems.Content != null && lineItems.Content.Any())
        {
            foreach (var order in orders)
            {
                if (order == null)
                {
                    continue;
                }

                var tempOId = order.Id;
                if (order.Type == "borrow" ||
                    order.Type == "buy")
                {
                    // Line items belonging to the order being saved are excluded by OrderId, so
                    // re-saving an existing order does not conflict with its own items.
                    var lineItemsItemIds =
                        lineItems.Content.Where(x => x.OrderId != tempOId).Select(x => x.ItemId);
                    if (lineItemsItemIds != null && lineItemsItemIds.Any())
                    {
                        // Only the first form of the order's own type is checked.
                        var formOrder = order.GetFirstForm(order.Type);

                        if (formOrder != null)
                        {
                            var lineItemOrders = formOrder.LineItems;
                            // For example, if another Approved order holds ItemId "B1" and this
                            // borrow order's form lists "B1", the save throws.
                            if (lineItemOrders != null && lineItemOrders.Any(x =>
                                    lineItemsItemIds.Contains(x.ItemId)))
                                throw new ArgumentException("LineItemIsBusy");
                        }
                    }
                }
            }
        }
        // This is reached only when no order in the batch conflicts.
        return await base.SaveOrderAsync(applicationId, orders, isSaveAllDetails, actor);
    }
    
    
}
