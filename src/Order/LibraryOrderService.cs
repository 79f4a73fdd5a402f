/*
 * Saves and loads library order groups by overriding the base order service's save and read paths.
 * SaveOrderAsync recalculates the batch, fills missing ids and defaults on each order group, and
 * runs the before-save interceptors. It then assigns an order number when one is needed and saves
 * the header. After that it cascades to SaveOrderForms, which calls SaveOrderLineItems and the
 * payment save for each form. Each save step invalidates the cache for the order id.
 * FindOrderGroupDetailAsync does the reverse: it fetches one composite record and regroups line
 * items and payments under their forms.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Models;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.SLibrary.Business.Types;

namespace GALREVAN.SLibrary.Business.Order;

public class LibraryOrderService : GALREVAN.OrderService.Business.OrderService, GALREVAN.OrderService.Business.IOrderService
{   
    /// <summary>
    /// Recalculates the whole batch before any order is converted or saved, so every later step
    /// sees the recalculated values.
    /// </summary>
    private readonly IOrderCalculator _orderCalculator;

    private readonly Framework.Logging.ILoggingService _loggingService;
    /// <summary>
    /// Hands all repositories, factories and interceptor lists to the base service, whose protected
    /// members the overrides below use; only the calculator and logging service are kept in this
    /// class.
    /// </summary>
    public LibraryOrderService(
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
        Framework.Cache.ICacheService cacheService,
        GALREVAN.BaseService.Business.Sequence.ISequenceService sequenceService,
        Microsoft.Extensions.Logging.ILogger<GALREVAN.OrderService.Business.OrderService> logger,
        IOrderCalculator orderCalculator,
        Framework.Logging.ILoggingService loggingService)
        : base(
        orderGroupFactory,
        orderFormFactory,
        orderAddressFactory,
        orderLineItemFactory,
        orderPaymentFactory,
        orderRepository,
        orderFormRepository,
        orderAddressRepository,
        orderLineItemRepository,
        baseOrderBeforeSaveInterceptors,
        baseOrderAfterSavedInterceptors,
        baseOrderAfterDeletedInterceptors,
        orderPaymentRepository,
        cacheService,
        sequenceService,
        logger)
    {
        _orderCalculator = orderCalculator;
        _loggingService = loggingService;
    }

    /// <summary>
    /// Fetches one page of order entities and maps only its content; the total, current page and
    /// page size are copied unchanged, so the paging numbers come from the repository query rather
    /// than from the mapped list.
    /// </summary>
    public override async Task<Pagination<IOrderGroup>> GetAllAsync(Guid applicationId, BaseOrderQueryModel queryModel)
    {
        var baseOrder = await _orderRepository.GetAllAsync(applicationId, queryModel);

        return new Pagination<IOrderGroup>(
            await _orderGroupFactory.MapperOrder(baseOrder.Content),
            baseOrder.TotalRecords,
            baseOrder.CurrentPage,
            baseOrder.PageSize
        );
    }

    /// <summary>
    /// Saves each order group in turn and returns the saved groups with Id set to the stored
    /// entity's id. Items that are not of the concrete OrderGroup type are skipped and left out of
    /// the result, so the result can be shorter than the input.
    /// </summary>
    protected override async Task<IEnumerable<IOrderGroup>> SaveOrderAsync(Guid applicationId,
        IEnumerable<IOrderGroup> orders, bool isSaveAllDetails, RequestUser actor)
    {
        // The list is materialized so the calculator works on the same instances the loop below
        // saves; the loop iterates this list, so a lazily built sequence is enumerated only once.
        var orderLists = orders.ToList();
        //set Qty cho item
        await _orderCalculator.RecalculateOrder(orderLists);

        var res = new List<IOrderGroup>();
        foreach (var order in orderLists)
        {
            if (order is OrderGroup orderGroup)
            {
                // Fill missing ids
                FillMissingEntityInfo(applicationId, orderGroup);

                // Convert to entities
                var orderEntity = await _orderGroupFactory.ConvertToOrderEntity(orderGroup);

                // Apply hooks
                foreach (var hook in _baseOrderBeforeSaveInterceptors.OrderBy(x => x.Order))
                {
                    // Interceptors run in ascending Order on the converted entity, before the
                    // order number and payment date are set and before the save, and the entity
                    // they change is the one that gets saved.
                    await hook.Intercept(orderEntity, actor);
                }

                // A number is generated only for groups of type "Order" that arrive without one;
                // other types, and orders that already carry a number, keep what they have. The
                // number goes on the entity, and forms without a number copy it so they match the
                // header.
                if (order.Type == "Order"
                    && string.IsNullOrWhiteSpace(order.OrderNumber))
                {
                    orderEntity.OrderNumber = await GetOrCreateOrderNumber(applicationId, orderGroup);

                    // Fill order number to OrderForms
                    foreach (var orderForm in orderGroup.OrderFormEntities)
                    {
                        if (string.IsNullOrWhiteSpace(orderForm.OrderNumber))
                        {
                            orderForm.OrderNumber = orderEntity.OrderNumber;
                        }
                    }
                }

                // With full details requested, the last payment date comes from the first payment
                // marked Completed on the primary form of the group's own type; a payment whose
                // SubmittedTime is unset gives the current UTC time instead. With no completed
                // payment the field stays as converted.
                if (isSaveAllDetails)
                {
                    var primaryOrderForm = orderGroup.GetFirstForm(orderGroup.Type);
                    if (primaryOrderForm != null)
                    {
                        var payment = primaryOrderForm.Payments.FirstOrDefault(x =>
                            x.StatusEnumObj == PaymentStatusEnum.Completed);
                        if (payment != null)
                        {
                            orderEntity.LastPaymentDate =
                                payment.SubmittedTime == default ? DateTime.UtcNow : payment.SubmittedTime;
                        }
                    }
                }

                // The header is saved before the forms and addresses because those are linked
                // through the saved entity's id.
                orderEntity = await _orderRepository.SaveAsync(applicationId, orderEntity, actor.UserId);

                // Update order id to the order
                order.Id = orderEntity.Id;

                //IS UPDATE ALL
                if (isSaveAllDetails)
                {
                    // Update order forms
                    if (orderGroup.OrderFormEntities != null)
                    {
                        // Passing true makes SaveOrderForms pass true to SaveOrderLineItems, so
                        // stored line items missing from the incoming forms are deleted.
                        await SaveOrderForms(applicationId, (OrderId)orderEntity.Id, orderGroup.OrderFormEntities,
                            true,
                            actor);
                    }

                    // Update order addresses
                    if (orderGroup.AddressEntities != null)
                    {
                        await SaveOrderAddresses(applicationId, (OrderId)orderEntity.Id,
                            orderGroup.AddressEntities,
                            true, actor);
                    }
                }


                // Invalidated after the header and detail writes and before the after-save
                // interceptors run.
                InvalidCache(applicationId, (OrderId)order.Id);

                // Only run interceptors for these order statuses
                if (orderEntity.Status == (int)OrderStatusEnum.Confirmed ||
                    orderEntity.Status == (int)OrderStatusEnum.Completed ||
                    orderEntity.Status == (int)OrderStatusEnum.InProgress ||
                    orderEntity.Status == (int)OrderStatusEnum.OnHold ||
                    orderEntity.Status == (int)OrderStatusEnum.PartiallyShipped ||
                    orderEntity.Status == (int)OrderStatusEnum.Cancelled)
                {
                    // Orders saved in any status other than Confirmed, Completed, InProgress,
                    // OnHold, PartiallyShipped or Cancelled are stored without running the
                    // after-save interceptors.
                    foreach (var hook in _baseOrderAfterSavedInterceptors.OrderBy(x => x.Order))
                    {
                        await hook.Intercept(orderEntity, actor);
                    }
                }

                res.Add(order);
            }
        }

        return res;
    }


    /// <summary>
    /// Returns null when the forms are null. Otherwise it saves the form rows first, then each
    /// form's line items and payments, and returns the saved forms converted back. A blank Type
    /// becomes "Default", and every entity is tied to the given order id before the save.
    /// </summary>
    protected override async Task<IEnumerable<IOrderForm>?> SaveOrderForms(
        Guid applicationId,
        OrderId orderId,
        IEnumerable<OrderForm> orderForms,
        bool deleteExistForms,
        RequestUser actor)
    {
        if (orderForms != null)
        {
            var orderFormsEntities = await _orderFormFactory.ConvertOrderFormToEntity(orderForms);

            //Add missing Order Id to input order forms
            foreach (var orderForm in orderFormsEntities)
            {
                if (string.IsNullOrWhiteSpace(orderForm.Type))
                {
                    orderForm.Type = "Default";
                }

                orderForm.OrderId = orderId;
            }

            var orderFormsRes =
                await _orderFormRepository.SaveAsync(applicationId, orderFormsEntities, actor.UserId);
            // Children are saved from the input forms, not the converted entities, using each
            // input form's OrderFormId as their form key, so that id has to be set on the input
            // form already.
            foreach (var form in orderForms)
            {
                var orderFormId = form.OrderFormId;

                //SAVE ORDERLINE
                if (form.LineItemEntities != null)
                {
                    await SaveOrderLineItems(applicationId, orderId, (OrderFormId)orderFormId,
                        form.LineItemEntities, deleteExistForms, actor);
                }

                //SAVE ORDER PAYMENT
                if (form.PaymentEntities != null)
                {
                    await SaveOrderPayments(applicationId, orderId, (OrderFormId)orderFormId,
                        form.PaymentEntities, deleteExistForms, actor);
                }
            }

            // Cleared again once all children of these forms are written.
            InvalidCache(applicationId, orderId);

            return await _orderFormFactory.ConvertEntityToOrderForm(orderFormsRes);
        }

        return null;
    }


    /// <summary>
    /// Stamps every converted line item with the order and form id and, when asked, removes stored
    /// items that are absent from the input. It then saves and maps the result back. Null input
    /// returns null without touching storage.
    /// </summary>
    protected override
        async Task<IEnumerable<ILineItem>> SaveOrderLineItems(Guid applicationId,
            OrderId orderId,
            OrderFormId orderFormId,
            IEnumerable<OrderLineItem> orderLineItems,
            bool deleteExistLineItems,
            RequestUser actor
        )
    {
        if (orderLineItems != null)
        {
            var orderLineItemsEntity =
                await _orderLineItemFactory.ConvertToLineItemEntity((Guid)orderId, orderFormId, orderLineItems);

            foreach (var orderLineItem in orderLineItemsEntity)
            {
                orderLineItem.OrderId = orderId;
                orderLineItem.OrderFormId = orderFormId;
            }

            if (deleteExistLineItems)
            {
                //1 - LẤY RA DANH SÁCH CÁC lineItem THEO ORDER id CỦA ORDER FORM (NHỮNG CÁI THUỘC orderFormId)
                var lineItemCheckExists = (await _orderLineItemRepository.GetByOrderFormAsync(applicationId,
                        (Guid)orderFormId))
                    .Select(x => new LineItemCheckExist() { LineItemId = x.LineItemId, ItemId = x.ItemId })
                    .ToList();

                // Deletion compares by LineItemId: a stored item is removed when no incoming item
                // has the same id. With stored items A, B, C and incoming A, C, only B is deleted;
                // an empty incoming list deletes every stored item of the form.
                if (lineItemCheckExists != null && lineItemCheckExists.Any())
                {
                    //2 - CHECK RA NHỮNG LINE ITEM ĐÃ TỒN TẠI, TỨC KHÔNG NẰM TRONG list orderLine save vào
                    var lineItemIds = lineItemCheckExists.Where(x =>
                            !orderLineItemsEntity.Select(y => y.LineItemId).Contains(x.LineItemId))
                        .ToList();
                    if (lineItemIds.Any())
                    {
                        //3 - delete nếu có orderLine cần remove
                        await _orderLineItemRepository.DeleteAsync(applicationId,
                            lineItemIds.Select(x => x.LineItemId).ToList(),
                            actor.UserId);
                    }
                }
            }

            // The save runs after the delete, so incoming items are never removed by the cleanup
            // in the same call.
            var orderLineItemRes =
                await _orderLineItemRepository.SaveAsync(applicationId, orderLineItemsEntity, actor.UserId);

            InvalidCache(applicationId, orderId);

            return await _orderLineItemFactory.MapperOrderLineItem(orderLineItemRes);
        }

        return null;
    }

    #region Private functions

    /// <summary>
    /// Fills ids and defaults in place on the group and its children and returns the same instance.
    /// A new Guid is assigned only where an id is Guid.Empty, so existing ids are kept. Each child
    /// gets the group's application id and order id. The currency defaults to "VND" and the address
    /// ids to fixed keys.
    /// </summary>
    private OrderGroup FillMissingEntityInfo(Guid applicationId, OrderGroup orderGroup)
    {
        if (orderGroup.Id == Guid.Empty)
        {
            orderGroup.Id = Guid.NewGuid();
        }

        orderGroup.ApplicationId = applicationId;

        // Read after the id may have been generated, so the children receive the final id.
        var orderId = orderGroup.Id;
        var customerId = orderGroup.CustomerId;
        var customerName = orderGroup.CustomerName;

        if (string.IsNullOrEmpty(orderGroup.BillingCurrency))
        {
            orderGroup.BillingCurrency = "VND";
        }

        // Fill missing SupplierAddressId, CustomerAddressId
        if (string.IsNullOrEmpty(orderGroup.SupplierAddressId))
        {
            orderGroup.SupplierAddressId = "SupplierAddress";
        }

        if (string.IsNullOrEmpty(orderGroup.CustomerAddressId))
        {
            orderGroup.CustomerAddressId = "BillingAddress";
        }

        if (orderGroup.Addresses != null)
        {
            foreach (var address in orderGroup.Addresses)
            {
                address.OrderId = orderId;

                if (address.OrderAddressId == Guid.Empty)
                {
                    address.OrderAddressId = Guid.NewGuid();
                }
            }
        }

        if (orderGroup.OrderForms != null)
        {
            // Only entries of the concrete OrderForm type are updated; other implementations are
            // filtered out and left unchanged. The same filter applies to the line items and
            // payments below.
            var formList = orderGroup.OrderForms.Select(x => x as OrderForm).Where(x => x != null)
                .ToList()!;
            foreach (var form in formList)
            {
                form.ApplicationId = applicationId;
                form.OrderId = orderId;

                if (form.OrderFormId == Guid.Empty)
                {
                    form.OrderFormId = Guid.NewGuid();
                }

                var orderFormId = form.OrderFormId;

                if (string.IsNullOrEmpty(form.Type))
                {
                    form.Type = "Default";
                }

                // Copies the group's order number as it stands now, so a number generated later in
                // SaveOrderAsync is not copied here.
                if (string.IsNullOrEmpty(form.OrderNumber))
                {
                    form.OrderNumber = orderGroup.OrderNumber;
                }

                if (string.IsNullOrEmpty(form.BillingAddressId))
                {
                    form.BillingAddressId = "BillingAddress";
                }

                if (form.LineItems != null)
                {
                    var lineItemList = form.LineItems.Select(x => x as OrderLineItem).Where(x => x != null)
                        .ToList()!;
                    foreach (var lineItem in lineItemList)
                    {
                        lineItem.ApplicationId = applicationId;
                        lineItem.OrderId = orderId;
                        lineItem.OrderFormId = orderFormId;

                        // Line items and payments take the group's customer id and name,
                        // overwriting any values they already had.
                        lineItem.CustomerId = customerId;
                        lineItem.CustomerName = customerName;

                        if (lineItem.LineItemId == Guid.Empty)
                        {
                            lineItem.LineItemId = Guid.NewGuid();
                        }
                    }
                }

                if (form.Payments != null)
                {
                    var paymentsList = form.Payments.Select(x => x as OrderPayment).Where(x => x != null)
                        .ToList()!;
                    foreach (var payment in paymentsList)
                    {
                        payment.ApplicationId = applicationId;
                        payment.OrderId = orderId;
                        payment.OrderFormId = orderFormId;

                        payment.CustomerId = customerId;
                        payment.CustomerName = customerName;

                        if (payment.PaymentId == Guid.Empty)
                        {
                            payment.PaymentId = Guid.NewGuid();
                        }

                        //Add missing BillingAddressId from orderForm or default
                        if (string.IsNullOrEmpty(payment.BillingAddressId))
                        {
                            // A payment with no billing address id takes the form's, which by this
                            // point has already been defaulted above.
                            if (!string.IsNullOrEmpty(form.BillingAddressId))
                            {
                                payment.BillingAddressId = form.BillingAddressId;
                            }
                            else
                            {
                                payment.BillingAddressId = "BillingAddress";
                            }
                        }
                    }
                }
            }
        }

        return orderGroup;
    }

    /// <summary>
    /// Returns null when the repository finds no group. Otherwise it maps the group, forms,
    /// addresses, line items and payments separately and attaches each line item and payment to the
    /// form whose OrderFormId it carries. Items that match no form are not attached to any form.
    /// </summary>
    public override async Task<OrderGroup?> FindOrderGroupDetailAsync(Guid applicationId, Guid orderId)
    {
        var orderGroupEntity = await _orderRepository.FindOrderGroupDetailAsync(applicationId, orderId);

        if (orderGroupEntity.OrderGroup == null)
        {
            return default;
        }

        var baseOrder = await _orderGroupFactory.MapperOrder(orderGroupEntity.OrderGroup);

        var forms = await _orderFormFactory.ConvertEntityToOrderForm(orderGroupEntity.OrderForms);
        var addresses = await _orderAddressFactory.MapperOrderAddress(orderGroupEntity.Addresses);
        var lineItems = await _orderLineItemFactory.MapperOrderLineItem(orderGroupEntity.LineItems);
        var payments = await _orderPaymentFactory.ConvertEntityToOrderPayment(orderGroupEntity.Payments);

        baseOrder.AddressEntities = addresses;
        var orderForms = new List<OrderForm>();
        foreach (var form in forms)
        {
            //add line item
            var orderLineItemList = new List<OrderLineItem>();
            foreach (var lineItem in lineItems.Where(x => x.OrderFormId == form.OrderFormId))
            {
                orderLineItemList.Add(lineItem);
            }

            //sort list theo SortOrder, phần tử không có SortOrder xếp cuối
            var orderLineItems = orderLineItemList.OrderBy(lineItem =>
            {
                // The key is the first metadata entry named "SortOrder", parsed as an int. For
                // values "2", none and "1", the result is 1, then 2, then the unnumbered item.
                // OrderBy is stable, so ties keep the repository order.
                var sortOrderValue = lineItem.MetadataContentObjs
                    .Where(m => m.FieldName == "SortOrder")
                    .Select(m => m.FieldValues)
                    .FirstOrDefault();

                return sortOrderValue != null && int.TryParse(sortOrderValue, out var order)
                    ? order
                    : int.MaxValue;
            });
            form.LineItemEntities = orderLineItems.ToList();

            //add Payment
            var paymentList = new List<OrderPayment>();
            foreach (var payment in payments.Where(x => x.OrderFormId == form.OrderFormId))
            {
                paymentList.Add(payment);
            }

            // Payments keep the order they came in from the repository; only line items are
            // sorted.
            form.PaymentEntities = paymentList;
            orderForms.Add(form);
        }

        baseOrder.OrderFormEntities = orderForms;

        return baseOrder;
    }

    #endregion
}
