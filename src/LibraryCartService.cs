/*
 * Extends the base cart's add-to-cart step: before delegating, each incoming line item is stamped
 * with the application id and recalculated by the injected line item calculator, so the base
 * service stores items that already carry those values.
 */
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.SLibrary.Business;

public class LibraryCartService : CartService
{
    private readonly IOrderFormRepository _orderFormRepository;
    private readonly ILineItemCalculator _lineItemCalculator;

    public LibraryCartService(IOrderGroupFactory orderGroupFactory, IOrderGroupRepository orderRepository,
        IOrderLineItemRepository orderLineItemRepository, IOrderService orderService,
        GALREVAN.BaseService.Business.Sequence.ISequenceService sequenceService, IOrderFormRepository orderFormRepository, ILineItemCalculator lineItemCalculator)
        : base(orderGroupFactory, orderRepository, orderLineItemRepository, orderService, sequenceService,
            orderFormRepository)
    {
        _orderFormRepository = orderFormRepository;
        _lineItemCalculator = lineItemCalculator;
    }

    public override async Task<CartModel> AddItemToCartAsync(Guid applicationId, string cartType, string orderFormType,
        IEnumerable<OrderLineItem> newLineItems, RequestUser actor)
    {
        // The items are changed in place, and the same sequence is passed on to the base call, so
        // the base sees these changes only if enumerating it again yields the same objects, as a
        // list or array does.
        foreach (var lineItem in newLineItems)
        {
            lineItem.ApplicationId = applicationId;
            await _lineItemCalculator.RecalculateLineItem(lineItem);
        }

        return await base.AddItemToCartAsync(applicationId, cartType, orderFormType, newLineItems, actor);
    }
}
