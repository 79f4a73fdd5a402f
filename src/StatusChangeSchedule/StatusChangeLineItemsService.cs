/*
 * Finds library line items whose custom term has ended and are still in progress, then marks each
 * one in-progress-out-of-date through the order line item service. A job run looks only at items
 * whose end date falls between the day before dateTime and dateTime. Any other run pages through
 * every item ending on or before dateTime. Status filtering happens in memory after fetching, and
 * each item is patched one call at a time. The method returns the line items as the patch calls
 * return them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.SLibrary.Business.Order;

namespace GALREVAN.SLibrary.Business.StatusChangeSchedule;

public class StatusChangeLineItemsService : IStatusChangeLineItemsService
{
    private readonly IOrderLineItemService _orderLineItemService;
    public StatusChangeLineItemsService(
        IOrderLineItemService orderLineItemService
    )
    {
        _orderLineItemService = orderLineItemService;
    }

    /// <summary>
    /// The flag picks the query scope; null or false both take the paging branch.
    /// </summary>
    public async Task<List<ILineItem>> PatchUpdateStatusLineItemAsync(Guid applicationId, DateTime dateTime, Guid actorId, bool? isExecuteByJob = true)
    {
        var rtn = new List<ILineItem>();
        
        // Get LineItems whose CustomTermEndDate is due by dateTime
        Pagination<ILineItem> lineItems = new Pagination<ILineItem>();
        var fetched = new List<ILineItem>();
        // With the default of true, only the narrow one-day window is queried.
        if(isExecuteByJob!=null && isExecuteByJob==true)
        {
            // The job query asks for one page only, so it returns at most 9999 items in a single
            // call.
            lineItems = await _orderLineItemService.GetAllAsync(applicationId, new OrderLineItemQueryModel
            {
                PageSize = 9999,
                CurrentPage = 1,
                MetaDataQueries = new List<MetadataFilterQuery>
                {
                    new MetadataFilterQuery
                    {
                        CombineOperators = "OR",
                        LinkCombineOperators = "AND",
                        Filters = new List<MetadataFilterObject>
                        {
                            new MetadataFilterObject
                            {
                                LinkCombineOperators = "AND",
                                FieldName = "CustomTermEndDate",
                                Compare = new List<CompareModel>
                                {
                                    new CompareModel
                                    {
                                        // Two bounds give an inclusive window from dateTime minus
                                        // one day up to dateTime. Formatting as yyyy-MM-dd drops
                                        // the time of day, so every item ending on either calendar
                                        // date matches.
                                        FieldValues = dateTime.AddDays(-1).ToString("yyyy-MM-dd"),
                                        FieldOperator = "GE",
                                        DataType = "DATE"
                                    },
                                    new CompareModel
                                    {
                                        FieldValues = dateTime.ToString("yyyy-MM-dd"),
                                        FieldOperator = "LE",
                                        DataType = "DATE"
                                    }
                                }
                            }
                        }
                    }
                }
            });
            fetched.AddRange(lineItems.Content);
        }else
        {
            // Pages start at 1 and advance until a page comes back short of the page size.
            var currentPage = 1;
            do
            {
                lineItems = await _orderLineItemService.GetAllAsync(applicationId, new OrderLineItemQueryModel
                {
                    PageSize = 9999,
                    CurrentPage = currentPage,
                    MetaDataQueries = new List<MetadataFilterQuery>
                    {
                        new MetadataFilterQuery
                        {
                            CombineOperators = "OR",
                            LinkCombineOperators = "AND",
                            Filters = new List<MetadataFilterObject>
                            {
                                new MetadataFilterObject
                                {
                                    LinkCombineOperators = "AND",
                                    FieldName = "CustomTermEndDate",
                                    Compare = new List<CompareModel>
                                    {
                                        new CompareModel
                                        {
                                            // With no lower bound, this run catches every item
                                            // whose end date is on or before dateTime, however
                                            // old.
                                            FieldValues = dateTime.ToString("yyyy-MM-dd"),
                                            FieldOperator = "LE",
                                            DataType = "DATE"
                                        }
                                    }
                                }
                            }
                        }
                    }
                });
                // All pages are collected before any status checks, so the whole candidate set is
                // held in memory.
                fetched.AddRange(lineItems.Content);
                currentPage++;
            } while (lineItems.Content.Count() >= 9999);
        }

        // Only items still InProgress are changed. Those already moved to InProgressOutOfDate or
        // any other status are skipped, so a rerun does not patch the same items again.
        var overdueItems = fetched
            .Where(x => x.OrderStatusObj == LibraryLineItemStatusEnum.InProgress.ToOrderStatusEnum())
            .ToList();

        foreach (var item in overdueItems)
        {
            // Each patch is awaited in turn. If one fails, the exception stops the loop, and items
            // patched before it stay updated.
            var updatedLineItem = await _orderLineItemService.PatchUpdateAsync(
                applicationId,
                new GALREVAN.OrderService.Business.Models.OrderLineItemPatchUpdateModel
                {
                    OrderId = item.OrderId,
                    LineItemId = item.LineItemId,
                    StatusObj = LibraryLineItemStatusEnum.InProgressOutOfDate.ToOrderStatusEnum()
                },
                actorId);

            // The list holds the service's returned line items, not the fetched ones, so callers
            // see the post-patch state.
            rtn.Add(updatedLineItem); 
        }
        
        return rtn;
    }
}
