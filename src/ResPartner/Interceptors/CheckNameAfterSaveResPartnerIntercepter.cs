/*
 * After partners are saved, this schedules a Hangfire background job that copies the first
 * partner's Name onto every order line item whose "SoThe" field equals that partner's Code, and
 * then onto each parent order of those items. Intercept only enqueues the job and returns, so the
 * save does not wait for the order updates. Hangfire serializes the method arguments and later
 * calls CheckNameInterceptorJob on an instance it resolves itself. Only the first partner in the
 * collection is used.
 */
using Hangfire;
using Microsoft.Extensions.Logging;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.BaseContact.Business.ResPartners.Interceptors;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Models;
using GALREVAN.OrderService.Entities.Interfaces;


namespace GALREVAN.SLibrary.Business.ResPartner.Interceptors;

public class CheckNameAfterSaveResPartnerIntercepter : IRespartnerAfterSavedInterceptor
{
    private readonly IOrderService _orderService;
    private readonly IOrderLineItemService _orderLineItemService;
    protected readonly ILogger<ResPartnerService> Logger;
    /// <summary>
    /// ctor
    /// </summary>
    public CheckNameAfterSaveResPartnerIntercepter(
        IOrderService orderService,
        IOrderLineItemService orderLineItemService)
    {
        _orderService = orderService;
        _orderLineItemService = orderLineItemService;
    }

    /// <summary>
    /// A constant 100, where the sequence and logging interceptors expose a settable Order instead.
    /// </summary>
    public int Order => 100;

    public async Task Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor)
    {
        // Nothing is awaited here: the method finishes as soon as the job is queued, and any
        // failure in the job surfaces in Hangfire rather than in the caller.
        EnqueueJob(applicationId, resPartners, actor);
    }

    /// <summary>
    /// Hangfire stores the call expression with its arguments and runs it later, which requires
    /// CheckNameInterceptorJob to be public.
    /// </summary>
    private void EnqueueJob(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor) =>
        BackgroundJob.Enqueue(() => CheckNameInterceptorJob(applicationId, resPartners, actor));

    public async Task CheckNameInterceptorJob(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor)
    {
        // PageSize 9999 makes one page cover the matches, so at most 9999 line items are fetched
        // and renamed per run.
        var orderLineItems = await _orderLineItemService.GetAllAsync(applicationId, new OrderLineItemQueryModel()
        {
            PageSize = 9999,
            MetaDataQueries = new List<MetadataFilterQuery>()
                                            {
                                                new MetadataFilterQuery()
                                                    {
                                                        // There is a single filter with a single comparison,
                                                        // so the query is just SoThe equal to the first
                                                        // partner's Code, compared as text.
                                                        CombineOperators = "OR",
                                                        LinkCombineOperators = "AND",
                                                        Filters = new List<MetadataFilterObject>()
                                                         {
                                                             new MetadataFilterObject()
                                                             {
                                                                 LinkCombineOperators = "AND",
                                                                 FieldName = "SoThe",
                                                                 Compare = new List<CompareModel>()
                                                                 {
                                                                     new CompareModel()
                                                                     {
                                                                         // FirstOrDefault returns null on an empty
                                                                         // collection, and reading Code from it then throws
                                                                         // inside the job.
                                                                         FieldValues = resPartners.FirstOrDefault().Code,
                                                                         FieldOperator = "EQ",
                                                                         DataType = "TEXT"
                                                                     }
                                                                 }
                                                             },
                                                         }
                                                    },
                                            }
        });

        // Each line item is patched separately and in sequence, keyed by OrderId and LineItemId
        // and attributed to actor.UserId.
        foreach (var lineItem in orderLineItems.Content)
        {
            await _orderLineItemService.PatchUpdateAsync(applicationId, new OrderLineItemPatchUpdateModel()
            {
                OrderId = lineItem.OrderId,
                LineItemId = lineItem.LineItemId,
                CustomerName = resPartners.FirstOrDefault().Name
            },
            actor.UserId);
        }

        //Lấy các orderId có phiếu queue
        var orderIds = orderLineItems.Content.Select(x => x.OrderId).Distinct();
        //Update tên tên kh mới theo thẻ
        foreach (var id in orderIds)
        {
            // Each distinct order is patched once, passing the whole actor. For example, three
            // matching line items spread over two orders give three line-item patches and then two
            // order patches.
            await _orderService.PatchUpdateAsync(applicationId, new OrderPatchRequestModel()
            {
                Id = id,
                CustomerName = resPartners.FirstOrDefault().Name
            },
            actor);
        }
    }
}
