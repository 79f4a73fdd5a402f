/*
 * Indexes a saved order for search in the background: Intercept only queues a Hangfire job, and
 * the interceptor returns as soon as it is queued. Hangfire records the call with its arguments
 * and runs IndexOrderInterceptorJob later on a worker. The job maps the order to an OrderGroup
 * through the factory and indexes that group. It also indexes one line item per ItemId.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Hangfire;
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.SearchService.Business;

namespace GALREVAN.SLibrary.Business.Order.Interceptor;

public class IndexOrderGroupAfterSavedInterceptor : IOrderGroupAfterSavedInterceptor
{
    private readonly ISearchObjectService<OrderGroup> _indexer;
    private readonly ISearchObjectService<OrderLineItem> _indexerLineItem;
    private readonly IOrderGroupFactory _orderGroupFactory;
    private readonly IOrderLineItemService _orderLineItemService;

    public IndexOrderGroupAfterSavedInterceptor(ISearchObjectService<OrderGroup> searchObjectService
        , ISearchObjectService<OrderLineItem> searchObjectLineItem
        , IOrderGroupFactory orderGroupFactory
        , IOrderLineItemService orderLineItemService)
    {
        _indexer = searchObjectService;
        _indexerLineItem = searchObjectLineItem;
        _orderGroupFactory = orderGroupFactory;
        _orderLineItemService = orderLineItemService;
    }

    public int Order { get; set; }

    public async Task Intercept(BaseOrderEntity order, RequestUser actor)
    {
        EnqueueJob(order.ApplicationId, order, actor);
    }

    private void EnqueueJob(Guid applicationId,BaseOrderEntity? order,RequestUser actor)
    {
        BackgroundJob.Enqueue(() => IndexOrderInterceptorJob(applicationId,order,actor));
    }
    
    public async Task IndexOrderInterceptorJob(Guid applicationId,BaseOrderEntity order, RequestUser actor)
    {
        // The group indexed below and the line items indexed with it both come from this mapped
        // group.
        var orderGroup = await _orderGroupFactory.MapperOrder(order);

        var dataTemp = orderGroup.OrderForms?.SelectMany(x => x.LineItems);
            // OrderBy on a bool puts false first, and GroupBy keeps source order, so First prefers
            // an item that is not ExpireAlert; e.g. two items with the same ItemId, one
            // ExpireAlert and one Expected, keep the Expected one.
            var dataWaitingIssue = dataTemp
                .OrderBy(x=>x.OrderStatusObj==OrderStatusEnum.ExpireAlert)
                .GroupBy(y => y.ItemId)
                .Select(g => g.First());

            var res = new List<OrderLineItem>();
            foreach (var item in dataWaitingIssue)
            {
                res.Add(item as OrderLineItem);
            }

        await this._indexer.IndexAsync(applicationId, orderGroup);
        await this._indexerLineItem.IndexAsync(applicationId, res);
    }
}
