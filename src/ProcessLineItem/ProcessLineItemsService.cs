/*
 * Applies a library loan command (return, cancel-return or borrow-extend) to the original line
 * items of the requested items. It saves those lines, recomputes each affected order's status and
 * adds a numbered order form that copies the processed lines. ProcessLineItems loads and updates
 * the lines, then hands both the full loaded list and the changed subset to
 * ProcessLineItemsSaveOrder. That method saves the lines, recalculates and saves each order
 * between the interceptor passes and evicts its cache entry, then calls ProcessLineItemPostStep to
 * write the new forms. The steps must run in this order because each one queries data the step
 * before it saved.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Cache;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.SLibrary.Business.Order;

namespace GALREVAN.SLibrary.Business.ProcessLineItem;

public class ProcessLineItemsService : IProcessLineItemsService
{
    private readonly IOrderLineItemRepository _orderLineItemRepository;
    private readonly IOrderGroupRepository _orderRepository;
    private readonly ICacheService _cacheService;
    private readonly IOrderFormRepository _orderFormRepository;
    /// <summary>
    /// Both interceptor sets run once per saved order, sorted by ascending Order, around the order
    /// save.
    /// </summary>
    private readonly IEnumerable<IOrderGroupBeforeSaveInterceptor> _baseOrderBeforeSaveInterceptors;
    private readonly IEnumerable<IOrderGroupAfterSavedInterceptor> _baseOrderAfterSavedInterceptors;

    public ProcessLineItemsService(IOrderLineItemRepository orderLineItemRepository,
        IOrderGroupRepository orderRepository, ICacheService cacheService, IEnumerable<IOrderGroupBeforeSaveInterceptor> baseOrderBeforeSaveInterceptors
        , IEnumerable<IOrderGroupAfterSavedInterceptor> baseOrderAfterSavedInterceptors, IOrderFormRepository orderFormRepository)
    {
        _orderLineItemRepository = orderLineItemRepository;
        _orderRepository = orderRepository;
        _cacheService = cacheService;
        _baseOrderBeforeSaveInterceptors = baseOrderBeforeSaveInterceptors;
        _baseOrderAfterSavedInterceptors = baseOrderAfterSavedInterceptors;
        _orderFormRepository = orderFormRepository;
    }

    /// <summary>
    /// Returns only the lines the command changed. Lines skipped as already being in the target
    /// state are left out of the result but are still saved with the others. Because the save chain
    /// is awaited, the result comes back only after saving and the post step have finished, and any
    /// exception from them reaches the caller.
    /// </summary>
    public async Task<IEnumerable<ILineItem>> ProcessLineItems(CommandLineItemModel requestModel, Guid appId, RequestUser actor)
    {
        var lineItemResult = new List<ILineItem>();
        // Borrow-extend needs an ExtendDate, and this check happens before anything is read or
        // written.
        if (requestModel is not null && requestModel.Command == "borrow-extend")
        {
            if (!requestModel.ExtendDate.HasValue)
            {
                throw new ArgumentException("MissingRenewalDate");
            }
        }

        // Guid.Empty as OrigLineItemId selects original lines only, because the copies written by
        // ProcessLineItemPostStep carry the id of their source line. Only the first page of up to
        // 999 rows is read.
        var queryOrder = new OrderLineItemQueryModel()
        {
            PageSize = 999,
            CurrentPage = 1,
            ListItemId = requestModel.ItemIds,
            OrigLineItemId = Guid.Empty,
            ListOrderStatusObj = new List<OrderStatusEnum>
            {
                LibraryLineItemStatusEnum.Completed.ToOrderStatusEnum(),
                LibraryLineItemStatusEnum.InProgress.ToOrderStatusEnum(),
                LibraryLineItemStatusEnum.InProgressOutOfDate.ToOrderStatusEnum(),
                LibraryLineItemStatusEnum.OutOfDate.ToOrderStatusEnum()
            }
        };
        var rels = await _orderLineItemRepository.GetAllAsync(appId, queryOrder);
        // When none of the requested items is an original line in one of these states, the
        // request fails before any change is made.
        if (rels.Content is null || !rels.Content.Any())
        {
            throw new Exception("NotFoundLineItems");
        }

        var lineItems = rels.Content.ToList();
        // Every loaded line passes through both switches. A command outside the three known ones
        // matches neither switch, so its lines are added to the result unchanged.
        foreach (var lineItem in lineItems)
        {
            // Lines already in the state the command would produce are skipped. Return and
            // borrow-extend both skip Completed and OutOfDate lines, so an item that is already
            // returned cannot be extended. Cancel-return skips InProgress lines.
            switch (requestModel.Command)
            {
                case "return":
                    if (lineItem.OrderStatusObj == LibraryLineItemStatusEnum.Completed.ToOrderStatusEnum()
                        || lineItem.OrderStatusObj == LibraryLineItemStatusEnum.OutOfDate.ToOrderStatusEnum())
                    {
                        continue;
                    }
                    break;
                case "cancel-return":
                    if (lineItem.OrderStatusObj == LibraryLineItemStatusEnum.InProgress.ToOrderStatusEnum())
                    {
                        continue;
                    }
                    break;
                case "borrow-extend":
                    if (lineItem.OrderStatusObj == LibraryLineItemStatusEnum.Completed.ToOrderStatusEnum()
                        || lineItem.OrderStatusObj == LibraryLineItemStatusEnum.OutOfDate.ToOrderStatusEnum())
                    {
                        continue;
                    }
                    break;
            }

            switch (requestModel.Command)
            {
                case "return":
                    {
                        // The metadata list is created when it is missing so that SetMetadataValue
                        // has a list to write into.
                        lineItem.MetadataContentObjs ??= new List<Framework.Entities.Metadata.MetadataValue>();
                        // The return date is stored as today's local date in yyyy-MM-dd form.
                        lineItem.MetadataContentObjs.SetMetadataValue("NgayTra", DateTime.Now.ToString("yyyy-MM-dd"));
                        var customTermEndDateValue = lineItem.MetadataContentObjs.GetMetadataValue("customTermEndDate");
                        // The item is marked OutOfDate only when a parseable customTermEndDate
                        // lies before today. A missing or unparseable date falls
                        // through to Completed. For example, a term ending 2 days ago gives
                        // Compare < 0, so the item becomes OutOfDate. A term ending today gives
                        // Completed.
                        if (!string.IsNullOrWhiteSpace(customTermEndDateValue) && DateTime.TryParse(customTermEndDateValue, out var term))
                        {
                            var termValidEndDate = DateTime.Compare(term, DateTime.Today);
                            if (termValidEndDate < 0)
                            {
                                lineItem.OrderStatusObj = LibraryLineItemStatusEnum.OutOfDate.ToOrderStatusEnum();
                                // This break leaves the switch, so the Completed assignment below
                                // is skipped and the line stays OutOfDate.
                                break;
                            }
                        }
                        lineItem.OrderStatusObj = LibraryLineItemStatusEnum.Completed.ToOrderStatusEnum();
                    }
                    break;
                case "cancel-return":
                    {
                        lineItem.MetadataContentObjs ??= new List<Framework.Entities.Metadata.MetadataValue>();
                        // Cancel-return clears the return date and puts the line back on loan as
                        // InProgress.
                        lineItem.MetadataContentObjs.SetMetadataValue("NgayTra", null);
                        lineItem.OrderStatusObj = LibraryLineItemStatusEnum.InProgress.ToOrderStatusEnum();
                    }
                    break;
                case "borrow-extend":
                    {
                        lineItem.MetadataContentObjs ??= new List<Framework.Entities.Metadata.MetadataValue>();
                        // The new term end comes from GetTargetExtendDate. If that yields null,
                        // null is stored. The line becomes InProgress even when it was
                        // InProgressOutOfDate.
                        lineItem.MetadataContentObjs.SetMetadataValue("customTermEndDate", requestModel.GetTargetExtendDate()?.ToString("yyyy-MM-dd"));
                        lineItem.OrderStatusObj = LibraryLineItemStatusEnum.InProgress.ToOrderStatusEnum();
                    }
                    break;
            }

            lineItemResult.Add(lineItem);
        }
        // The Cast requires every returned line to be a BaseOrderLineItemEntity, otherwise it
        // throws InvalidCastException before anything is saved.
        await Task.Run(async () => { await ProcessLineItemsSaveOrder(lineItems, lineItemResult.Cast<BaseOrderLineItemEntity>().ToList(), requestModel, appId, actor); });
        return lineItemResult;
    }

    /// <summary>
    /// lineItems holds every loaded line, including skipped ones, while processedLineItems holds
    /// only the changed ones that the post step copies.
    /// </summary>
    private async Task ProcessLineItemsSaveOrder(List<BaseOrderLineItemEntity> lineItems, List<BaseOrderLineItemEntity> processedLineItems, CommandLineItemModel requestModel, Guid appId, RequestUser actor)
    {

        // The lines are saved first so that the per-order query below sees their new states.
        await _orderLineItemRepository.SaveAsync(appId, lineItems, actor.UserId);


        var statusCheckDuplicateLineItemBorrowBuy = new List<OrderStatusEnum>
        {
            LibraryLineItemStatusEnum.InProgress.ToOrderStatusEnum(),
            LibraryLineItemStatusEnum.InProgressOutOfDate.ToOrderStatusEnum()
        };

        // One id is taken per line, so an order with several requested lines appears more than
        // once in this list.
        var orderEntityIds = lineItems.Select(x => x.OrderId);

        var queryOrder = new BaseOrderQueryModel()
        {
            PageSize = 999,
            CurrentPage = 1,
            ListId = orderEntityIds,
        };
        var rels = await _orderRepository.GetAllAsync(appId, queryOrder);
        // This exception comes after the line items are already saved, and those line saves stay
        // in place.
        if (rels.Content is null || !rels.Content.Any())
        {
            throw new Exception("OrdersNotFound");
        }

        var orders = rels.Content.Select(x => x).ToList();

        foreach (var order in orders)
        {
            var queryOrderLineItem = new OrderLineItemQueryModel()
            {
                PageSize = 999,
                CurrentPage = 1,
                OrderId = order.Id,
                OrigLineItemId = Guid.Empty,
                ListOrderStatusObj = statusCheckDuplicateLineItemBorrowBuy
            };
            // This query reads the lines saved above, so a line just returned no longer counts as
            // on loan. For example, returning the last of two borrowed lines leaves no match, and
            // the order becomes Completed.
            var lineItemRels = await _orderLineItemRepository.GetAllAsync(appId, queryOrderLineItem);
            // An order stays PartiallyShipped while any original line is still on loan
            // (InProgress or InProgressOutOfDate). The order becomes Completed only when none of
            // its lines is in those states.
            order.StatusEnumObj = lineItemRels.Content.Any() ? LibraryOrderStatusEnum.PartiallyShipped.ToOrderStatusEnum() : LibraryOrderStatusEnum.Completed.ToOrderStatusEnum();

            // The before-save interceptors may change the order before it is written.
            foreach (var beforeSaveInterceptor in _baseOrderBeforeSaveInterceptors.OrderBy(x => x.Order))
            {
                await beforeSaveInterceptor.Intercept(order, actor);
            }
            await _orderRepository.SaveAsync(appId, order, actor.UserId);

            // The cached order is removed after the save, so the next read loads the saved status
            // instead of the old cached copy.
            var orderCacheKey = OrderCacheHelper.BuildCacheKey(appId, order.Id);
            await _cacheService.Remove(orderCacheKey);

            foreach (var afterSavedInterceptor in _baseOrderAfterSavedInterceptors.OrderBy(x => x.Order))
            {
                await afterSavedInterceptor.Intercept(order, actor);
            }
        }
        // The post step gets the orders with the statuses set above, together with only the
        // processed lines.
        await Task.Run(async () => { await ProcessLineItemPostStep(orders, processedLineItems, requestModel, appId, actor); });
    }

    /// <summary>
    /// Builds one new form per qualifying order, plus copies of that order's processed lines.
    /// Everything is collected in memory and saved in two batches at the end.
    /// </summary>
    private async Task ProcessLineItemPostStep(List<BaseOrderEntity> orders, List<BaseOrderLineItemEntity> lineItems, CommandLineItemModel requestModel, Guid appId, RequestUser actor)
    {
        var listData = new List<BaseOrderLineItemEntity>();
        var listOrderForm = new List<BaseOrderFormEntity>();
        foreach (var order in orders)
        {
            // On return, an order whose status equals the PartiallyCompleted value gets no new
            // form.
            if (requestModel.Command == LibraryLineItemCommandEnum.Return.ToEnumMemberString() && order.StatusEnumObj == LibraryLineItemStatusEnum.PartiallyCompleted.ToOrderStatusEnum())
            {
                continue;
            }
            var rels = await _orderFormRepository.GetByOrderAsync(appId, order.Id);
            // The forms are filtered to this order again, so only this order's forms are used in
            // the steps below.
            var orderForms = rels.Where(x => x.OrderId == order.Id).ToList();
            if (orderForms.Any())
            {
                // Only orders that have a borrow form get a new form, and that borrow form serves
                // as the template.
                var orderFormBorrow = orderForms.FirstOrDefault(x => x.Type == "borrow");
                if (orderFormBorrow is not null)
                {
                    // The form name is a running number across the non-borrow forms, starting at
                    // 1. For example, existing forms named 1 and 2 give a new form named 3. A
                    // non-numeric name makes int.Parse throw a FormatException.
                    var name = 1.ToString();
                    var type = requestModel.Command;
                    var orderForm = orderForms.Where(x => x.Type != "borrow")
                                .MaxBy(x => int.Parse(x.Name));
                    if (orderForm is not null)
                    {
                        name = (int.Parse(orderForm.Name) + 1).ToString();
                    }
                    // The new form takes its totals, addresses, status and metadata from the
                    // borrow form, gets a fresh OrderFormId, and uses the command string as its
                    // Type.
                    var itemForm = new BaseOrderFormEntity
                    {
                        Name = name,
                        Type = type,
                        OrderNumber = orderFormBorrow.OrderNumber,
                        OrderFormId = Guid.NewGuid(),
                        ApplicationId = orderFormBorrow.ApplicationId,
                        MetadataContentObjs = orderFormBorrow.MetadataContentObjs,
                        Total = orderFormBorrow.Total,
                        DiscountAmount = orderFormBorrow.DiscountAmount,
                        HandlingTotal = orderFormBorrow.HandlingTotal,
                        IsSync = orderFormBorrow.IsSync,
                        MetadataObjs = orderFormBorrow.MetadataObjs,
                        OrderId = orderFormBorrow.OrderId,
                        ShippingTotal = orderFormBorrow.ShippingTotal,
                        Status = orderFormBorrow.Status,
                        SubTotal = orderFormBorrow.SubTotal,
                        TaxTotal = orderFormBorrow.TaxTotal,

                        AuthorizedPaymentTotal = orderFormBorrow.AuthorizedPaymentTotal,
                        BillingAddressId = orderFormBorrow.BillingAddressId,
                        CapturedPaymentTotal = orderFormBorrow.CapturedPaymentTotal,
                        MetaContentType = orderFormBorrow.MetaContentType
                    };
                    // Each line the command processed is copied into the form.
                    foreach (var item in lineItems.Where(x => x.OrderId == order.Id))
                    {
                        // Each copy points back to its source line through OrigLineItemId and
                        // belongs to the new form. Because of that, the Guid.Empty filters in the
                        // queries above never pick it up.
                        var itemLineItem = new BaseOrderLineItemEntity
                        {
                            OrigLineItemId = item.LineItemId,
                            OrderFormId = itemForm.OrderFormId,
                            OrderStatusObj = item.OrderStatusObj,
                            LineItemId = Guid.NewGuid(),
                            OrderId = item.OrderId,
                            CustomerId = item.CustomerId,
                            CustomerName = item.CustomerName,
                            ItemId = item.ItemId,
                            ItemName = item.ItemName,
                            ItemDescription = item.ItemDescription,
                            Unit = item.Unit,
                            Quantity = item.Quantity,
                            PlacedPrice = item.PlacedPrice,
                            ListPrice = item.ListPrice,
                            LineItemDiscountAmount = item.LineItemDiscountAmount,
                            OrderLevelDiscountAmount = item.OrderLevelDiscountAmount,
                            ExtendPrice = item.ExtendPrice,
                            SaleTax = item.SaleTax,
                            MetaContentType = item.MetaContentType,
                            MetadataContentObjs = item.MetadataContentObjs,
                            IsSync = item.IsSync
                        };
                        listData.Add(itemLineItem);
                    }
                    listOrderForm.Add(itemForm);
                }
            }
        }
        // The forms are saved before the lines that reference them. Both saves run even when the
        // lists are empty.
        await _orderFormRepository.SaveAsync(appId, listOrderForm, actor.UserId);
        await _orderLineItemRepository.SaveAsync(appId, listData, actor.UserId);
    }
}
