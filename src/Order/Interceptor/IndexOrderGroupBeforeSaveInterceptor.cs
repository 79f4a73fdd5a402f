/*
 * Indexes an order's line items for search in a background job. Intercept only queues a Hangfire
 * job and returns. When the job runs, it loads the order's line items by order id, maps each one
 * to OrderLineItem and sends it to the search indexer one at a time.
 */
using System.Linq.Expressions;
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.SearchService.Business;

namespace GALREVAN.SLibrary.Business.Order.Interceptor;
public class IndexOrderGroupBeforeSaveInterceptor : IOrderGroupBeforeSaveInterceptor
{
    private  readonly  ISearchObjectService<OrderLineItem> _indexerLineItem;
    private readonly IOrderGroupFactory _orderGroupFactory;
    private readonly IOrderLineItemRepository _orderLineItemRepository; 
    public IndexOrderGroupBeforeSaveInterceptor(ISearchObjectService<OrderLineItem> searchObjectLineItem,
        IOrderGroupFactory orderGroupFactory,IOrderLineItemRepository orderLineItemRepository)
    {
        _indexerLineItem = searchObjectLineItem;
        _orderGroupFactory = orderGroupFactory;
        _orderLineItemRepository = orderLineItemRepository;
    }

    public int Order { get; set; }
    public async Task Intercept(BaseOrderEntity order, RequestUser actor)
    {
        EnqueueJob(order.ApplicationId, order, actor);
    }
        private void EnqueueJob(Guid applicationId, BaseOrderEntity order, RequestUser actor)
        {
            // Hangfire serializes the method call and its arguments, including the order and
            // actor, and runs it later, so the job works from that captured copy of the order.
            BackgroundJob.Enqueue(() => IndexOrderInterceptorJob(applicationId, order, actor));
        }
        public async Task IndexOrderInterceptorJob(Guid applicationId, BaseOrderEntity  order, RequestUser actor)
        {
            // Only the first page, holding at most 200 line items for this order, is fetched and
            // indexed.
            var option = new OrderLineItemQueryModel()
            {
                CurrentPage = 1,
                PageSize = 200,
                OrderId = order.Id
            };

            var orderLineitemsRes =
                await _orderLineItemRepository.GetAllAsync(applicationId, option);
            foreach (var itemLineRes in orderLineitemsRes.Content)
            {
                var orderLineItem = itemLineRes.AutoMap<BaseOrderLineItemEntity, OrderLineItem>();

                await _indexerLineItem.IndexAsync(applicationId, orderLineItem);
            }
        }
}
