/*
 * Manages serial subscription profiles, stored as order groups through IOrderService, and the
 * serial issues published against them, stored as nodes through INodeService. A profile is one
 * order of type serial-subscription-profile holding one serial-subscription-order-form, whose line
 * items are the subscribed catalog records; order metadata carries library, warehouse and creator.
 * Issues point back to their profile through OrderId, OrderFormId and OrderLineItemId metadata,
 * and the read, publish and delete paths query these fields to attach or count issues. Excel
 * import reads rows with NPOI, resolves each MFN to a catalog node and returns the rows as unsaved
 * items. The injected interceptors are awaited after profiles are saved or deleted.
 */
using System.Globalization;
using System.Text;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.Entities;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.SLibrary.Business.Helper;
using GALREVAN.SLibrary.Business.Interceptors.SerialOrderInterceptor;
using GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Model;
using Microsoft.AspNetCore.Http;
using NPOI.SS.UserModel;

namespace GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Service;

public class SerialSubscriptionService : ISerialSubscriptionService
{
    /// <summary>
    /// Width of the import layout. Column 0 holds the row number and is ignored, so ReadImportItems
    /// scans columns 1 to ImportColumnCount - 1 (six cells) to decide whether a row is blank.
    /// </summary>
    private const int ImportColumnCount = 7;

    private readonly IOrderService _orderService;
    private readonly INodeService _nodeService;
    private readonly ISequenceService _sequenceService;
    /// <summary>
    /// Both interceptors are required by the constructor and are awaited after the order service
    /// has saved or deleted the profile.
    /// </summary>
    private readonly ISerialSubscriptionAfterSavedInterceptor _serialSubscriptionAfterSavedInterceptor;
    private readonly ISerialSubscriptionAfterDeleteInterceptor _serialSubscriptionAfterDeleteInterceptor;

    /// <summary>
    /// Every dependency is required; a null one throws ArgumentNullException at construction.
    /// </summary>
    public SerialSubscriptionService(
        IOrderService orderService,
        INodeService nodeService,
        ISequenceService sequenceService,
        ISerialSubscriptionAfterSavedInterceptor serialSubscriptionAfterSavedInterceptor,
        ISerialSubscriptionAfterDeleteInterceptor serialSubscriptionAfterDeleteInterceptor)
    {
        _orderService = orderService ?? throw new ArgumentNullException(nameof(orderService));
        _nodeService = nodeService ?? throw new ArgumentNullException(nameof(nodeService));
        _sequenceService = sequenceService ?? throw new ArgumentNullException(nameof(sequenceService));
        _serialSubscriptionAfterSavedInterceptor = serialSubscriptionAfterSavedInterceptor ??
                                                   throw new ArgumentNullException(
                                                       nameof(serialSubscriptionAfterSavedInterceptor));
        _serialSubscriptionAfterDeleteInterceptor = serialSubscriptionAfterDeleteInterceptor ??
                                                    throw new ArgumentNullException(
                                                        nameof(serialSubscriptionAfterDeleteInterceptor));
    }

    /// <summary>
    /// Creates a new profile, or overwrites the stored one when requestModel.Id names an existing
    /// order. The whole order, including its single order form and all line items, is rebuilt from
    /// the request and saved in one SaveAsync call.
    /// </summary>
    public async Task<SerialSubscriptionModel> CreateSerialSubscription(Guid applicationId,
        SerialSubscriptionModel requestModel, RequestUser actor)
    {
        ValidateContext(applicationId, requestModel, actor);

        // A null or Guid.Empty Id means create: a fresh id is generated and no lookup is made. A
        // non-empty Id that finds nothing is still saved under that id as a new order, and the
        // interceptor then receives a null original.
        var orderId = requestModel.Id ?? Guid.Empty;
        if (orderId == Guid.Empty)
        {
            orderId = Guid.NewGuid();
        }

        var existingOrder = requestModel.Id.HasValue && requestModel.Id.Value != Guid.Empty
            ? await _orderService.FindAsync(applicationId, orderId, true)
            : null;
        if (existingOrder != null)
        {
            // A found order of another type is rejected rather than overwritten.
            ValidateSubscriptionOrder(existingOrder);
        }

        // Reusing the stored form id keeps the rebuilt form on the same key as the old one. Line
        // items keep their ids only when the request items carry them; see BuildLineItem.
        var existingOrderForm = existingOrder?.OrderForms?.FirstOrDefault(form =>
            string.Equals(form.Type, "serial-subscription-order-form", StringComparison.OrdinalIgnoreCase));
        var orderFormId = existingOrderForm?.OrderFormId ?? Guid.NewGuid();
        // An order number, once assigned, is kept on later saves. A new one is DON-, then the
        // order date as yyyyMMdd in invariant culture, then the sequence value; for example,
        // sequence value 0012 gives DON-<yyyyMMdd>-0012. An empty sequence value leaves a trailing
        // dash.
        var orderNumber = existingOrder?.OrderNumber;
        if (string.IsNullOrWhiteSpace(orderNumber))
        {
            var orderCode = await GenerateCodeAsync(applicationId);
            var orderDate = requestModel.CreatedSubscriptionDate ?? DateTime.UtcNow;
            var orderDateCode = orderDate.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            orderNumber = $"DON-{orderDateCode}-{orderCode}";
        }


        var lineItems = requestModel.Items
            .Select(item => BuildLineItem(applicationId, orderId, orderFormId, item))
            .ToList();

        var metadataObjs = new List<MetadataValue>();
        // Library and warehouse ids are stored as strings and read back with ReadGuid in
        // MapToModel and PrepareSerialIssue.
        MetadataFieldHelper.UpdateOrInsertMetadata(metadataObjs, "LibraryId", requestModel.LibraryId?.ToString(),
            MetafieldTypeEnum.String);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadataObjs, "LibraryName", requestModel.LibraryName,
            MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadataObjs, "WarehouseId", requestModel.WarehouseId?.ToString(),
            MetafieldTypeEnum.String);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadataObjs, "WarehouseName", requestModel.WarehouseName,
            MetafieldTypeEnum.Text);
        // The creator falls back to the acting user's name when the request leaves it blank.
        // Because metadata is rebuilt on every save, an edit that omits CreateByUser records the
        // editor in place of the earlier value.
        MetadataFieldHelper.UpdateOrInsertMetadata(metadataObjs, "CreateByUser",
            string.IsNullOrWhiteSpace(requestModel.CreateByUser) ? actor.UserName : requestModel.CreateByUser,
            MetafieldTypeEnum.Text);

        // An explicit TotalAmount takes precedence over the line sum, so the stored total can
        // differ from the items. Example: two items with ExtendPrice 37500 and 20000 and no
        // TotalAmount give 57500 for SubTotal, Total and OrderFormsTotal.
        var subTotal = requestModel.TotalAmount ?? lineItems.Sum(item => (decimal)(item.ExtendPrice));

        var orderForm = new OrderForm
        {
            ApplicationId = applicationId,
            OrderId = orderId,
            OrderFormId = orderFormId,
            Type = "serial-subscription-order-form",
            Name = requestModel.SerialSubscriptionName?.Trim() ?? string.Empty,
            SubTotal = subTotal,
            Total = subTotal,
            LineItemEntities = lineItems
        };

        // Type serial-subscription-profile is the marker every read path in this class checks.
        // WorkflowState takes the request Status unchanged.
        var order = new OrderGroup
        {
            ApplicationId = applicationId,
            Id = orderId,
            OrderNumber = orderNumber ?? string.Empty,
            Type = "serial-subscription-profile",
            Name = requestModel.SerialSubscriptionName?.Trim() ?? string.Empty,
            Description = requestModel.Description?.Trim() ?? string.Empty,
            OrderDate = requestModel.CreatedSubscriptionDate ?? DateTime.UtcNow,
            OrderFormsTotal = subTotal,
            WorkflowState = requestModel.Status,
            OrderFormEntities = new List<OrderForm> { orderForm },
            MetadataObjs = metadataObjs
        };

        var savedOrder = await _orderService.SaveAsync(applicationId, order, true, actor);
        if (_serialSubscriptionAfterSavedInterceptor != null)
        {
            // The interceptor receives both states: the order before the save (null when there was
            // none) and the result of the save.
            await _serialSubscriptionAfterSavedInterceptor.Intercept(applicationId, existingOrder, savedOrder, actor);
        }

        // The response is mapped from what SaveAsync returned, not from the request.
        return MapToModel(savedOrder);
    }

    /// <summary>
    /// Parses the first worksheet of an uploaded .xls or .xlsx into subscription items and binds
    /// each one to a catalog node by MFN; nothing is saved. An invalid header, an invalid cell or
    /// an unknown MFN aborts the whole import with an ArgumentException.
    /// </summary>
    public async Task<List<SerialSubscriptionItemModel>> ImportFileExcelAsync(Guid applicationId,
        IFormFile file,
        RequestUser actor)
    {
        ValidateApplicationAndActor(applicationId, actor);
        ArgumentNullException.ThrowIfNull(file);
        if (file.Length == 0)
        {
            throw new ArgumentException("File Excel không có dữ liệu.", nameof(file));
        }

        // Only the file name extension is checked here. WorkbookFactory.Create below reads the
        // stream and builds the matching workbook type for either format.
        var extension = Path.GetExtension(file.FileName);
        if (!string.Equals(extension, ".xls", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(extension, ".xlsx", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Chỉ hỗ trợ file Excel .xls hoặc .xlsx.", nameof(file));
        }

        using var stream = file.OpenReadStream();
        using var workbook = WorkbookFactory.Create(stream);
        // A workbook with no sheets is rejected before header validation reads sheet 0.
        if (workbook.NumberOfSheets == 0)
        {
            throw new ArgumentException("File Excel không có worksheet.", nameof(file));
        }

        var worksheet = workbook.GetSheetAt(0);
        // vi-VN formatting is used both for display text and for decimal parsing. The evaluator
        // lets formula cells be read as their computed values.
        var formatter = new DataFormatter(CultureInfo.GetCultureInfo("vi-VN"));
        var evaluator = workbook.GetCreationHelper().CreateFormulaEvaluator();
        ValidateImportHeaders(worksheet, formatter, evaluator);

        var items = ReadImportItems(worksheet, formatter, evaluator);
        // ReadImportItems skips blank rows, so a sheet that has only the header row ends up here.
        if (items.Count == 0)
        {
            throw new ArgumentException("File Excel không có dòng dữ liệu hợp lệ.", nameof(file));
        }

        // MFNs are deduplicated ignoring case so that one node query covers every row. Rows that
        // share an MFN all bind to the same catalog.
        var mfns = items
            .Select(item => item.Mfn)
            .Where(mfn => !string.IsNullOrWhiteSpace(mfn))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var query = new NodeQueryModel
        {
            ApplicationId = applicationId,
            Type = "filenet-record",
            Codes = mfns
        };
        var catalogs = await _nodeService.ListAllAsync(applicationId, query);
        // Nodes are keyed by trimmed code, ignoring case. When several nodes share a code, the
        // first one returned is used.
        var catalogsByMfn = catalogs
            .Where(catalog => !string.IsNullOrWhiteSpace(catalog.Code))
            .GroupBy(catalog => catalog.Code!.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // All unknown MFNs are reported together in one message, rather than failing on the first.
        var missingMfns = mfns.Where(mfn => !catalogsByMfn.ContainsKey(mfn)).ToList();
        if (missingMfns.Count > 0)
        {
            throw new ArgumentException($"Không tìm thấy biểu ghi có MFN: {string.Join(", ", missingMfns)}.",
                nameof(file));
        }

        foreach (var item in items)
        {
            // This lookup cannot miss: item MFNs were trimmed in ReadImportItems, and every
            // distinct one was found above.
            var catalog = catalogsByMfn[item.Mfn.Trim()];
            item.CatalogId = catalog.Id.ToString();
            // Imported rows carry an empty CatalogName, so the name comes from the catalog node.
            if (string.IsNullOrWhiteSpace(item.CatalogName))
            {
                item.CatalogName = catalog.Name?.Trim();
            }
        }

        return items;
    }

    /// <summary>
    /// Loads one profile and attaches the serial issues already published for each of its items.
    /// </summary>
    public async Task<SerialSubscriptionModel> GetSerialSubscriptionById(
        Guid applicationId,
        Guid id,
        RequestUser actor)
    {
        ValidateApplicationAndActor(applicationId, actor);
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Serial subscription ID is required.", nameof(id));
        }

        var order = await _orderService.FindAsync(applicationId, id, true);
        if (order == null ||
            !string.Equals(order.Type, "serial-subscription-profile", StringComparison.OrdinalIgnoreCase))
        {
            throw new KeyNotFoundException("Serial subscription profile was not found.");
        }

        var model = MapToModel(order);
        // Issues are found by metadata filters on the profile id and on every form id and line
        // item id of its items.
        var publishedIssuesQuery = new NodeQueryModel
        {
            ApplicationId = applicationId,
            Type = "serial-issue",
            MetaDataQueries = BuildPublishedIssueMetadataQueries(id, model.Items)
        };
        var publishedIssues = (await _nodeService.ListAllAsync(applicationId, publishedIssuesQuery))
            .Select(MapToPublishedLineItem)
            .ToList();
        // Issues are grouped by OrderLineItemId, or by OrderFormId when an issue has no line item
        // id, to match the two lookups below.
        var publishedIssuesByItemId = publishedIssues
            .GroupBy(item => item.OrderLineItemId != Guid.Empty ? item.OrderLineItemId : item.OrderFormId)
            .ToDictionary(group => group.Key, group => group.ToList());

        foreach (var item in model.Items ?? Enumerable.Empty<SerialSubscriptionItemModel>())
        {
            // An item first takes the issues keyed by its own line item id. Only when there are
            // none does it fall back to issues keyed by its form id. Items with neither are left
            // unchanged.
            if (item.Id.HasValue &&
                publishedIssuesByItemId.TryGetValue(item.Id.Value, out var lineItems))
            {
                item.LineItems = lineItems;
                continue;
            }

            if (item.OrderFormId.HasValue &&
                publishedIssuesByItemId.TryGetValue(item.OrderFormId.Value, out lineItems))
            {
                item.LineItems = lineItems;
            }
        }

        return model;
    }

    /// <summary>
    /// Deletes one profile only when no serial issue refers to it, then runs the delete interceptor
    /// with the order as it was loaded before deletion.
    /// </summary>
    public async Task<SerialSubscriptionModel> DeleteSerialSubscription(Guid applicationId, Guid id,
        RequestUser actor)
    {
        ValidateApplicationAndActor(applicationId, actor);

        if (id == Guid.Empty)
        {
            throw new ArgumentException("Serial subscription ID is required.", nameof(id));
        }

        var order = await _orderService.FindAsync(applicationId, id, true);
        ValidateSubscriptionOrder(order);
        // The model is built before deletion because it is the return value and its item ids feed
        // the published-issue check.
        var model = MapToModel(order);

        // A single matching issue is enough to block the delete with InvalidOperationException.
        if (await HasPublishedSerialIssues(applicationId, id, model.Items))
        {
            throw new InvalidOperationException("Không thể xóa đơn đặt vì đã có ấn phẩm được phát hành.");
        }

        await _orderService.DeleteAsync(applicationId, id, actor);
        if (_serialSubscriptionAfterDeleteInterceptor != null)
        {
            await _serialSubscriptionAfterDeleteInterceptor.Intercept(applicationId, order, actor);
        }

        return model;
    }

    /// <summary>
    /// Duplicate ids are collapsed, and each profile goes through the full single delete in turn.
    /// An exception stops the loop; profiles deleted before it stay deleted.
    /// </summary>
    public async Task DeleteManySerialSubscription(Guid applicationId, List<Guid> ids, RequestUser actor)
    {
        ValidateApplicationAndActor(applicationId, actor);

        if (ids is null || ids.Count == 0)
        {
            throw new ArgumentException("Danh sách đơn đặt không được để trống.", nameof(ids));
        }

        foreach (var id in ids.Distinct())
        {
            await DeleteSerialSubscription(applicationId, id, actor);
        }
    }

    /// <summary>
    /// Lists profiles one page at a time through the order service, filtering by keyword, order
    /// date range and workflow state, and maps each order with MapToModel.
    /// </summary>
    public async Task<Pagination<SerialSubscriptionModel>> GetSerialSubscriptions(
        Guid applicationId,
        SerialSubscriptionFilterModel filterModel,
        RequestUser actor)
    {
        ValidateApplicationAndActor(applicationId, actor);
        ArgumentNullException.ThrowIfNull(filterModel);

        // A null or empty Keyword and a blank Status are sent as null so they do not restrict the
        // query; given values are trimmed. The subscription start and end dates filter on
        // OrderDate.
        var queryModel = new BaseOrderQueryModel
        {
            ApplicationId = applicationId,
            Type = "serial-subscription-profile",
            ListTextSearch = !string.IsNullOrEmpty(filterModel.Keyword) ? new List<string> { filterModel.Keyword.Trim() } : null,
            OrderDateFrom = filterModel.SubscriptionStartDate,
            OrderDateTo = filterModel.SubscriptionEndDate,
            WorkflowStates = !string.IsNullOrWhiteSpace(filterModel.Status) ? [filterModel.Status.Trim()] : null,
            CurrentPage = filterModel.CurrentPage,
            PageSize = filterModel.PageSize,
        };

        var orders = await _orderService.GetAllAsync(applicationId, queryModel);
        // Paging numbers are copied from the order service result, not from the filter.
        return new Pagination<SerialSubscriptionModel>
        {
            CurrentPage = orders.CurrentPage,
            PageSize = orders.PageSize,
            TotalRecords = orders.TotalRecords,
            TotalPages = orders.TotalPages,
            Content = orders.Content.Select(MapToModel).ToList()
        };
    }

    /// <summary>
    /// Publishes a batch of issues for one profile. Every request is validated and resolved to its
    /// subscription line item before anything is saved, so one bad entry rejects the whole batch.
    /// The new issues are then saved in a single SaveAsync call.
    /// </summary>
    public async Task<SerialSubscriptionModel> PublishSerialIssues(
        Guid applicationId,
        List<SerialSubscriptionLineItem> requestModels,
        RequestUser actor)
    {
        ValidateApplicationAndActor(applicationId, actor);
        ArgumentNullException.ThrowIfNull(requestModels);
        if (requestModels.Count == 0)
        {
            throw new ArgumentException("At least one serial issue is required.", nameof(requestModels));
        }

        foreach (var requestModel in requestModels)
        {
            ValidatePublishRequest(applicationId, requestModel, actor);
        }

        // Mixing profiles is rejected. For example, requests with two different OrderIds give a
        // length of 2 and throw.
        var orderIds = requestModels.Select(item => item.OrderId).Distinct().ToArray();
        if (orderIds.Length != 1)
        {
            throw new ArgumentException("All serial issues must belong to the same order.", nameof(requestModels));
        }

        var order = await _orderService.FindAsync(applicationId, orderIds[0], true);
        ValidateSubscriptionOrder(order);
        // ResolveSubscriptionItem throws for an unknown item, or for a catalog that does not
        // belong to the item. This aborts the batch before any issue is prepared.
        var resolvedItems = requestModels
            .Select(request => (Request: request, Item: ResolveSubscriptionItem(order!, request)))
            .ToList();
        var preparedIssues = new List<(SerialSubscriptionLineItem? ExistingIssue, NodeEntity? SerialIssue)>();
        // Issues are prepared one at a time because each step awaits node lookups for the catalog
        // and for any existing issue.
        foreach (var resolvedItem in resolvedItems)
        {
            preparedIssues.Add(await PrepareSerialIssue(applicationId, resolvedItem.Request, resolvedItem.Item, order!));
        }

        var newSerialIssues = preparedIssues
            .Where(item => item.SerialIssue != null)
            .Select(item => item.SerialIssue!)
            .ToList();
        // Codes are compared within this batch, ignoring case. Example: two issues of the same
        // catalog named "Số 5" and "so 5" with the same receive date yield codes containing -So5-
        // and -so5-, which collide.
        var duplicateCode = newSerialIssues
            .GroupBy(item => item.Code, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicateCode != null)
        {
            throw new ArgumentException($"Duplicate serial issue code: {duplicateCode.Key}.", nameof(requestModels));
        }

        var publishedLineItems = preparedIssues
            .Where(item => item.ExistingIssue != null)
            .Select(item => item.ExistingIssue!)
            .ToList();
        if (newSerialIssues.Count > 0)
        {
            // The nodes returned by the node service are mapped, not the prepared ones, so the
            // result reflects what was stored.
            var savedSerialIssues = await _nodeService.SaveAsync(applicationId, newSerialIssues, false, false, actor);
            publishedLineItems.AddRange(savedSerialIssues.Select(MapToPublishedLineItem));
        }

        var model = MapToModel(order!);
        // Only issues that carry an OrderLineItemId are attached, with no fallback to OrderFormId
        // as in GetSerialSubscriptionById. The returned model lists only the issues from this
        // batch.
        var publishedLineItemsByItemId = publishedLineItems
            .Where(item => item.OrderLineItemId != Guid.Empty)
            .GroupBy(item => item.OrderLineItemId)
            .ToDictionary(group => group.Key, group => group.ToList());
        foreach (var item in model.Items ?? Enumerable.Empty<SerialSubscriptionItemModel>())
        {
            if (item.Id.HasValue &&
                publishedLineItemsByItemId.TryGetValue(item.Id.Value, out var lineItems))
            {
                item.LineItems = lineItems;
            }
        }

        return model;
    }

    /// <summary>
    /// Single-issue variant of PublishSerialIssues: it validates the request, loads and checks the
    /// profile, resolves the item and saves through SaveSerialIssue.
    /// </summary>
    public async Task<SerialSubscriptionLineItem> PublishSerialIssue(
        Guid applicationId,
        SerialSubscriptionLineItem requestModel,
        RequestUser actor)
    {
        ValidatePublishRequest(applicationId, requestModel, actor);

        var order = await _orderService.FindAsync(applicationId, requestModel.OrderId, true);
        ValidateSubscriptionOrder(order);

        var subscriptionItem = ResolveSubscriptionItem(order!, requestModel);

        return await SaveSerialIssue(applicationId, requestModel, subscriptionItem, order!, actor);
    }

    /// <summary>
    /// Prepares the issue node and saves it; the result is mapped from the saved node.
    /// </summary>
    private async Task<SerialSubscriptionLineItem> SaveSerialIssue(
        Guid applicationId,
        SerialSubscriptionLineItem requestModel,
        ILineItem subscriptionItem,
        IOrderGroup order,
        RequestUser actor)
    {
        var prepared = await PrepareSerialIssue(applicationId, requestModel, subscriptionItem, order);

        if (prepared.ExistingIssue != null)
        {
            return prepared.ExistingIssue;
        }

        var saved = await _nodeService.SaveAsync(applicationId, prepared.SerialIssue!, false, false, actor);
        return MapToPublishedLineItem(saved);
    }

    /// <summary>
    /// Builds the node for one issue without saving it. This is either a new serial-issue node
    /// under the catalog, or the stored node named by requestModel.LineItemId with its code, name
    /// and metadata overwritten. The catalog must exist and have a name and a code, because the
    /// code feeds the issue code.
    /// </summary>
    private async Task<(SerialSubscriptionLineItem? ExistingIssue, NodeEntity? SerialIssue)> PrepareSerialIssue(
        Guid applicationId,
        SerialSubscriptionLineItem requestModel,
        ILineItem subscriptionItem,
        IOrderGroup order)
    {
        var issueName = requestModel.LineItemName.Trim();
        var catalog = await _nodeService.FindAsync(applicationId, requestModel.CatalogId, false);
        if (catalog == null)
        {
            throw new KeyNotFoundException("Catalog was not found for the serial issue.");
        }

        if (string.IsNullOrWhiteSpace(catalog.Name))
        {
            throw new InvalidOperationException("Catalog name is required for the serial issue.");
        }

        if (string.IsNullOrWhiteSpace(catalog.Code))
        {
            throw new InvalidOperationException("Catalog code is required for the serial issue.");
        }

        var prefixCode = "APDK";
        // The issue code is the fixed prefix, an underscore, then GeneratePublishIssueCode. For
        // example, catalog code AB12, name "Số 5" and no receive date give APDK_AB12-So5-NA.
        var code = $"{prefixCode}_" + GeneratePublishIssueCode(catalog.Code, issueName, requestModel.ActualReceiveDate);

        // A non-null result turns this call into an edit of that issue instead of the creation of
        // a new one.
        var existingIssue = await _nodeService.FindAsync(applicationId, requestModel.LineItemId);
        // Warehouse and library values are copied from the profile's metadata onto the issue. A
        // null order metadata list reads as empty.
        var warehouseId = ReadGuid(order.MetadataObjs ?? new List<MetadataValue>(), "WarehouseId");
        var warehouseName = ReadMetadata(order.MetadataObjs ?? new List<MetadataValue>(), "WarehouseName");
        var libraryId = ReadGuid(order.MetadataObjs ?? new List<MetadataValue>(), "LibraryId");
        var libraryName = ReadMetadata(order.MetadataObjs ?? new List<MetadataValue>(), "LibraryName");

        // New issues start with Status 1 and ObjectId set to the catalog id. Existing ones are
        // converted to NodeEntity, so both cases go through the same field updates and save path.
        var serialIssue = existingIssue == null
            ? new NodeEntity
            {
                MetadataObj = new List<MetaField>(),
                Type = "serial-issue",
                ApplicationId = applicationId,
                Status = 1,
                ObjectId = requestModel.CatalogId
            }
            : existingIssue.AutoMap<NodeFullResponseModel, NodeEntity>();

        // An existing node is accepted only if it is a serial-issue whose OrderId metadata matches
        // the request. This stops an issue from being moved to another profile and stops a node of
        // another type from being overwritten.
        if (existingIssue != null &&
            (!string.Equals(serialIssue.Type, "serial-issue", StringComparison.OrdinalIgnoreCase) ||
             MapToPublishedLineItem(existingIssue).OrderId != requestModel.OrderId))
        {
            throw new ArgumentException("Serial issue does not belong to the selected order.",
                nameof(requestModel));
        }

        serialIssue.Code = code;
        serialIssue.Name = issueName;
        serialIssue.MetadataObj ??= new List<MetaField>();
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "CatalogId", requestModel.CatalogId.ToString(),
            MetafieldTypeEnum.String);
        // A null guid, such as an absent WarehouseId, formats as an empty string through Nullable
        // ToString.
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "WarehouseId", warehouseId.ToString(),
            MetafieldTypeEnum.String);
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "WarehouseName", warehouseName,
            MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "LibraryId", libraryId.ToString(),
            MetafieldTypeEnum.String);
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "LibraryName", libraryName,
            MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "TypeNewspaper",
            requestModel.CatalogId.ToString(),
            MetafieldTypeEnum.String);
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "OrderId", requestModel.OrderId.ToString(),
            MetafieldTypeEnum.String);
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "OrderFormId",
            subscriptionItem.OrderFormId.ToString(), MetafieldTypeEnum.String);
        // OrderLineItemId and SubscriptionLineItemId both hold the resolved line item id. OrderId,
        // OrderFormId and OrderLineItemId are the fields the published-issue queries filter on.
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "OrderLineItemId",
            subscriptionItem.LineItemId.ToString(), MetafieldTypeEnum.String);
        // CatalogName falls back to the catalog node's name when the request leaves it blank.
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "CatalogName",
            string.IsNullOrWhiteSpace(requestModel.CatalogName) ? catalog.Name.Trim() : requestModel.CatalogName.Trim(),
            MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "Mfn",
            string.IsNullOrEmpty(catalog.Code) ? string.Empty : catalog.Code.Trim(),
            MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "SubscriptionLineItemId",
            subscriptionItem.LineItemId.ToString(), MetafieldTypeEnum.String);
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "OrderNumber",
            order.OrderNumber.ToString(), MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(serialIssue.MetadataObj, "SerialSubscriptionName",
            order.Name.ToString(), MetafieldTypeEnum.Text);


        // Dates are written as yyyy-MM-dd, the format ReadDateOnly tries first; a null date adds
        // nothing.
        AddDateMetadata(serialIssue.MetadataObj, "PredictionPublishDate", requestModel.PredictionPublishDate);
        AddDateMetadata(serialIssue.MetadataObj, "ActualReceiveDate", requestModel.ActualReceiveDate);

        return (null, serialIssue);
    }

    /// <summary>
    /// Returns the next value of the serial-subscription-profile sequence. The first time the
    /// sequence yields nothing, it creates the sequence (padding 4, step 1, no prefix) and returns
    /// the value of that creation, or an empty string if the save returns nothing.
    /// </summary>
    private async Task<string> GenerateCodeAsync(Guid applicationId)
    {
        var nextCode = await _sequenceService.GetNextSequenceByCode(
            applicationId,
            "serial-subscription-profile",
            true);

        if (!string.IsNullOrWhiteSpace(nextCode?.Value))
        {
            return nextCode.Value!;
        }

        var sequence = new Sequence
        {
            Code = "serial-subscription-profile",
            Name = "Sequence sinh mã đơn đặt ấn phẩm định kỳ",
            Prefix = "",
            Padding = 4,
            Implementation = "standard",
            IsActive = true,
            NumberIncrement = 1
        };

        var createdSequence = await _sequenceService.SaveAsync(applicationId, sequence, true);
        return createdSequence?.Value ?? string.Empty;
    }

    /// <summary>
    /// Builds the readable part of an issue code: the trimmed catalog code, the item name stripped
    /// of accents, spaces and punctuation, and the receive date as ddMMyyyy, or NA when there is
    /// none. Example: " AB12 ", "Đặc biệt 3" and no date give AB12-Dacbiet3-NA.
    /// </summary>
    public static string GeneratePublishIssueCode(string catalogCode, string itemName, DateOnly? actualDate)
    {
        var normalizedItemName = NormalizeCodePart(itemName);
        var dateCode = actualDate?.ToString("ddMMyyyy") ?? "NA";
        return $"{catalogCode.Trim()}-{normalizedItemName}-{dateCode}";
    }

    /// <summary>
    /// Decomposes the text to Unicode FormD so that accents become separate non-spacing marks,
    /// which are dropped. It maps đ and Đ, which have no decomposition, to d and D, and drops every
    /// character that is not a letter or digit. Blank input gives an empty string.
    /// </summary>
    private static string NormalizeCodePart(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var normalized = value.Normalize(NormalizationForm.FormD);
        var builder = new StringBuilder();
        foreach (var character in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) ==
                UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            var asciiCharacter = character switch
            {
                'đ' => 'd',
                'Đ' => 'D',
                _ => character
            };

            if (char.IsLetterOrDigit(asciiCharacter))
            {
                builder.Append(asciiCharacter);
            }
        }

        return builder.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Compares only the letters and digits of each header, ignoring case, so "Đơn giá(đ)" matches
    /// "Đơn giá (đ)" while diacritics still count. Only the first four columns are checked, and a
    /// missing header row yields empty cells and fails on column 1.
    /// </summary>
    private static void ValidateImportHeaders(
        ISheet worksheet,
        DataFormatter formatter,
        IFormulaEvaluator evaluator)
    {
        // Each column lists its accepted titles; MNF is accepted alongside MFN for column 2.
        string[][] expectedHeaders =
        [
            ["STT"],
            ["MFN", "MNF"],
            ["Số đầu báo dự kiến nhận"],
            ["Đơn giá (đ)", "Đơn giá"]
        ];
        var headerRow = worksheet.GetRow(0);
        for (var index = 0; index < expectedHeaders.Length; index++)
        {
            var actual = ReadExcelCell(headerRow, index, formatter, evaluator);
            if (!expectedHeaders[index].Any(expected =>
                    string.Equals(NormalizeImportHeader(actual), NormalizeImportHeader(expected),
                        StringComparison.OrdinalIgnoreCase)))
            {
                throw new ArgumentException(
                    $"Cột {index + 1} phải có tiêu đề '{string.Join("' hoặc '", expectedHeaders[index])}'.");
            }
        }
    }

    /// <summary>
    /// Reads every row after the header into unsaved items with quantity and prices, leaving the
    /// catalog fields for ImportFileExcelAsync to fill.
    /// </summary>
    private static List<SerialSubscriptionItemModel> ReadImportItems(
        ISheet worksheet,
        DataFormatter formatter,
        IFormulaEvaluator evaluator)
    {
        var items = new List<SerialSubscriptionItemModel>();

        for (var rowIndex = 1; rowIndex <= worksheet.LastRowNum; rowIndex++)
        {
            var row = worksheet.GetRow(rowIndex);
            // Columns 1 to 6 decide whether a row is blank. Column 0 is ignored, so a row holding
            // only a row number is skipped.
            var values = Enumerable.Range(1, ImportColumnCount - 1)
                .Select(columnIndex => ReadExcelCell(row, columnIndex, formatter, evaluator))
                .ToList();
            if (values.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            // rowIndex is zero-based, while the messages use the one-based row number shown in
            // Excel.
            var excelRowNumber = rowIndex + 1;
            var mfn = values[0];
            if (string.IsNullOrWhiteSpace(mfn))
            {
                throw new ArgumentException($"Dòng {excelRowNumber}: MFN không được để trống.");
            }

            // Column 2 is the quantity. It must be a whole number within int range, so 2.5 is
            // rejected; an empty cell defaults to 1.
            var quantityValue = ReadExcelDecimal(
                row,
                2,
                formatter,
                evaluator,
                excelRowNumber,
                "Số báo nhận");
            if (quantityValue.HasValue &&
                (quantityValue.Value != decimal.Truncate(quantityValue.Value) ||
                 quantityValue.Value < int.MinValue ||
                 quantityValue.Value > int.MaxValue))
            {
                throw new ArgumentException($"Dòng {excelRowNumber}: Số báo nhận phải là số nguyên hợp lệ.");
            }

            var quantity = quantityValue.HasValue ? (int)quantityValue.Value : 1;
            // Column 3 is the unit price, and an empty cell means 0. Because vi-VN parsing is
            // tried first, a text cell "12.500" reads as 12500, and with quantity 3 the total
            // becomes 37500.
            var unitPrice = ReadExcelDecimal(
                row,
                3,
                formatter,
                evaluator,
                excelRowNumber,
                "Đơn giá") ?? 0;
            var totalPrice = quantity * unitPrice;

            items.Add(new SerialSubscriptionItemModel
            {
                Mfn = mfn.Trim(),
                CatalogName = string.Empty,
                Publisher = string.Empty,
                Quantity = quantity,
                UnitPrice = unitPrice,
                TotalPrice = totalPrice
            });
        }

        return items;
    }

    private static string ReadImportTitle(
        ISheet worksheet,
        DataFormatter formatter,
        IFormulaEvaluator evaluator,
        string fileName)
    {
        var row = worksheet.GetRow(0);
        for (var columnIndex = 0; columnIndex < ImportColumnCount; columnIndex++)
        {
            var value = ReadExcelCell(row, columnIndex, formatter, evaluator);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return Path.GetFileNameWithoutExtension(fileName);
    }

    /// <summary>
    /// Reads a cell as a decimal. Numeric cells, and formulas that evaluate to numbers, are
    /// converted directly; anything else goes through its formatted text. A missing or blank cell
    /// gives null, and text that parses under neither culture throws with the Excel row number and
    /// field name.
    /// </summary>
    private static decimal? ReadExcelDecimal(
        IRow row,
        int columnIndex,
        DataFormatter formatter,
        IFormulaEvaluator evaluator,
        int excelRowNumber,
        string fieldName)
    {
        var cell = row?.GetCell(columnIndex, MissingCellPolicy.RETURN_BLANK_AS_NULL);
        if (cell == null)
        {
            return null;
        }

        if (cell.CellType == CellType.Numeric)
        {
            return Convert.ToDecimal(cell.NumericCellValue, CultureInfo.InvariantCulture);
        }

        if (cell.CellType == CellType.Formula)
        {
            var evaluated = evaluator.Evaluate(cell);
            if (evaluated?.CellType == CellType.Numeric)
            {
                return Convert.ToDecimal(evaluated.NumberValue, CultureInfo.InvariantCulture);
            }
        }

        var rawValue = formatter.FormatCellValue(cell, evaluator).Trim();
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return null;
        }

        // Thousands separators, signs and currency symbols are allowed so that formatted amounts
        // parse.
        const NumberStyles styles = NumberStyles.AllowLeadingWhite |
                                    NumberStyles.AllowTrailingWhite |
                                    NumberStyles.AllowLeadingSign |
                                    NumberStyles.AllowTrailingSign |
                                    NumberStyles.AllowDecimalPoint |
                                    NumberStyles.AllowThousands |
                                    NumberStyles.AllowCurrencySymbol;
        // vi-VN is tried first; there '.' groups thousands and ',' is the decimal point. Invariant
        // culture is the fallback. So "1.234,5" gives 1234.5, and "1,234.5" fails under vi-VN but
        // reads as 1234.5 invariantly.
        if (decimal.TryParse(rawValue, styles, CultureInfo.GetCultureInfo("vi-VN"), out var value) ||
            decimal.TryParse(rawValue, styles, CultureInfo.InvariantCulture, out value))
        {
            return value;
        }

        throw new ArgumentException($"Dòng {excelRowNumber}: {fieldName} phải là giá trị số hợp lệ.");
    }

    /// <summary>
    /// Returns the trimmed display text of a cell with formulas evaluated, or an empty string for a
    /// missing row or blank cell.
    /// </summary>
    private static string ReadExcelCell(
        IRow? row,
        int columnIndex,
        DataFormatter formatter,
        IFormulaEvaluator evaluator)
    {
        var cell = row?.GetCell(columnIndex, MissingCellPolicy.RETURN_BLANK_AS_NULL);
        return cell == null ? string.Empty : formatter.FormatCellValue(cell, evaluator).Trim();
    }

    /// <summary>
    /// Keeps letters and digits only; null becomes an empty string.
    /// </summary>
    private static string NormalizeImportHeader(string value)
    {
        return new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray());
    }

    /// <summary>
    /// Turns one request item into a line item on the given order and form. CatalogId, CatalogName
    /// and Note are trimmed into ItemId, ItemName and ItemDescription. Mfn, CatalogId, Publisher
    /// and Note also go into metadata, which MapToItemModel reads back.
    /// </summary>
    private static OrderLineItem BuildLineItem(Guid applicationId, Guid orderId, Guid orderFormId,
        SerialSubscriptionItemModel item)
    {
        ArgumentNullException.ThrowIfNull(item);

        var itemMetadata = new List<MetadataValue>();
        MetadataFieldHelper.UpdateOrInsertMetadata(itemMetadata, "Mfn", item.Mfn, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(itemMetadata, "CatalogId", item.CatalogId, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(itemMetadata, "Publisher", item.Publisher, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(itemMetadata, "Note", item.Note, MetafieldTypeEnum.Text);

        // A missing or empty item id gets a fresh one. Items resubmitted without ids therefore
        // become new line items, and issues keyed by their old ids no longer attach to them.
        var lineItemId = item.Id ?? Guid.Empty;
        if (lineItemId == Guid.Empty)
        {
            lineItemId = Guid.NewGuid();
        }

        // A missing quantity means 1 and a missing unit price means 0. An explicit TotalPrice is
        // kept even if it differs from quantity times price; quantity 3 at 12500 with no total
        // gives 37500. Prices are stored as double.
        var quantity = item.Quantity ?? 1;
        var unitPrice = item.UnitPrice ?? 0;
        var totalPrice = item.TotalPrice ?? quantity * unitPrice;

        return new OrderLineItem
        {
            ApplicationId = applicationId,
            OrderId = orderId,
            OrderFormId = orderFormId,
            LineItemId = lineItemId,
            ItemId = item.CatalogId?.Trim() ?? string.Empty,
            ItemName = item.CatalogName?.Trim() ?? string.Empty,
            ItemDescription = item.Note?.Trim() ?? string.Empty,
            Quantity = quantity,
            PlacedPrice = (double)unitPrice,
            ListPrice = (double)unitPrice,
            ExtendPrice = (double)totalPrice,
            MetadataContentObjs = itemMetadata,
            MetaContentType = "serial-subscription-item"
        };
    }

    /// <summary>
    /// Rebuilds the API model from a stored order. Only line items on
    /// serial-subscription-order-form forms count, and among those only items typed
    /// serial-subscription-item or left untyped.
    /// </summary>
    private static SerialSubscriptionModel MapToModel(IOrderGroup order)
    {
        ArgumentNullException.ThrowIfNull(order);
        var orderMetadata = order.MetadataObjs?.ToList() ?? new List<MetadataValue>();
        var items = (order.OrderForms ?? Enumerable.Empty<IOrderForm>())
            .Where(form =>
                string.Equals(form.Type, "serial-subscription-order-form",
                    StringComparison.OrdinalIgnoreCase))
            .SelectMany(form => form.LineItems ?? Enumerable.Empty<ILineItem>())
            .Where(item =>
                string.IsNullOrWhiteSpace(item.MetaContentType) ||
                string.Equals(item.MetaContentType, "serial-subscription-item",
                    StringComparison.OrdinalIgnoreCase))
            .Select(MapToItemModel)
            .ToList();

        // Status prefers WorkflowState and falls back to the name of the order's status enum.
        return new SerialSubscriptionModel
        {
            Id = order.Id,
            CreateByUser = ReadMetadata(orderMetadata, "CreateByUser"),
            LibraryId = ReadGuid(orderMetadata, "LibraryId"),
            LibraryName = ReadMetadata(orderMetadata, "LibraryName"),
            WarehouseId = ReadGuid(orderMetadata, "WarehouseId"),
            WarehouseName = ReadMetadata(orderMetadata, "WarehouseName"),
            SerialSubscriptionCode = order.OrderNumber,
            SerialSubscriptionName = order.Name,
            CreatedSubscriptionDate = order.OrderDate,
            Items = items,
            Description = order.Description,
            TotalAmount = order.OrderFormsTotal,
            Status = string.IsNullOrWhiteSpace(order.WorkflowState)
                ? order.StatusEnumObj.ToString()
                : order.WorkflowState
        };
    }

    /// <summary>
    /// CatalogId metadata takes precedence over ItemId. A quantity outside int range maps to null
    /// instead of overflowing the cast.
    /// </summary>
    private static SerialSubscriptionItemModel MapToItemModel(ILineItem lineItem)
    {
        var metadata = lineItem.MetadataContentObjs?.ToList() ?? new List<MetadataValue>();
        return new SerialSubscriptionItemModel
        {
            Id = lineItem.LineItemId,
            OrderFormId = lineItem.OrderFormId,
            Mfn = ReadMetadata(metadata, "Mfn"),
            CatalogId = ReadMetadata(metadata, "CatalogId") ?? lineItem.ItemId,
            CatalogName = lineItem.ItemName,
            Publisher = ReadMetadata(metadata, "Publisher"),
            Quantity = lineItem.Quantity is >= int.MinValue and <= int.MaxValue
                ? (int)lineItem.Quantity
                : null,
            UnitPrice = (decimal)lineItem.ListPrice,
            TotalPrice = (decimal)lineItem.ExtendPrice,
            Note = ReadMetadata(metadata, "Note")
        };
    }

    /// <summary>
    /// Converts a stored issue node into the published line item shape. Absent or unparseable guid
    /// metadata becomes Guid.Empty, which the grouping in the read and publish paths treats as
    /// absent.
    /// </summary>
    private static SerialSubscriptionLineItem MapToPublishedLineItem(NodeEntity serialIssue)
    {
        var issueMetadata = serialIssue.MetadataObj ?? new List<MetaField>();

        return new SerialSubscriptionLineItem
        {
            LineItemId = serialIssue.Id,
            OrderId = ReadGuid(issueMetadata, "OrderId") ?? Guid.Empty,
            OrderFormId = ReadGuid(issueMetadata, "OrderFormId") ?? Guid.Empty,
            OrderLineItemId = ReadGuid(issueMetadata, "OrderLineItemId") ?? Guid.Empty,
            CatalogId = ReadGuid(issueMetadata, "CatalogId") ?? Guid.Empty,
            LineItemName = serialIssue.Name?.Trim(),
            CatalogName = issueMetadata.GetMetaFieldValue("CatalogName"),
            PredictionPublishDate = ReadDateOnly(issueMetadata, "PredictionPublishDate"),
            ActualReceiveDate = ReadDateOnly(issueMetadata, "ActualReceiveDate"),
        };
    }

    /// <summary>
    /// Same mapping for the full response model returned by node lookups; the two overloads must
    /// stay in step.
    /// </summary>
    private static SerialSubscriptionLineItem MapToPublishedLineItem(NodeFullResponseModel serialIssue)
    {
        var issueMetadata = serialIssue.MetadataObj ?? new List<MetaField>();

        return new SerialSubscriptionLineItem
        {
            LineItemId = serialIssue.Id,
            OrderId = ReadGuid(issueMetadata, "OrderId") ?? Guid.Empty,
            OrderFormId = ReadGuid(issueMetadata, "OrderFormId") ?? Guid.Empty,
            OrderLineItemId = ReadGuid(issueMetadata, "OrderLineItemId") ?? Guid.Empty,
            CatalogId = ReadGuid(issueMetadata, "CatalogId") ?? Guid.Empty,
            LineItemName = serialIssue.Name?.Trim(),
            CatalogName = issueMetadata.GetMetaFieldValue("CatalogName"),
            PredictionPublishDate = ReadDateOnly(issueMetadata, "PredictionPublishDate"),
            ActualReceiveDate = ReadDateOnly(issueMetadata, "ActualReceiveDate"),
        };
    }

    /// <summary>
    /// Finds the profile line item that an issue belongs to. The request's OrderLineItemId is the
    /// key, with OrderFormId as the fallback key. When OrderLineItemId is empty, an item also
    /// matches by being on that form and carrying the requested catalog.
    /// </summary>
    private static ILineItem ResolveSubscriptionItem(IOrderGroup order, SerialSubscriptionLineItem requestModel)
    {
        var requestedOrderLineItemId = requestModel.OrderLineItemId != Guid.Empty
            ? requestModel.OrderLineItemId
            : requestModel.OrderFormId;
        var catalogId = requestModel.CatalogId.ToString();
        var lineItem = (order.OrderForms ?? Enumerable.Empty<IOrderForm>())
            .Where(form => string.Equals(form.Type, "serial-subscription-order-form",
                StringComparison.OrdinalIgnoreCase))
            .SelectMany(form => form.LineItems ?? Enumerable.Empty<ILineItem>())
            .Where(item => string.IsNullOrWhiteSpace(item.MetaContentType) ||
                           string.Equals(item.MetaContentType, "serial-subscription-item",
                               StringComparison.OrdinalIgnoreCase))
            .FirstOrDefault(item => item.LineItemId == requestedOrderLineItemId ||
                                    (requestModel.OrderLineItemId == Guid.Empty &&
                                     item.OrderFormId == requestModel.OrderFormId &&
                                     IsCatalogMatch(item, catalogId)));
        if (lineItem == null)
        {
            throw new KeyNotFoundException("Serial subscription item was not found.");
        }

        // The found item must still carry the requested catalog, so an item matched by id alone
        // but holding another catalog is rejected.
        if (!IsCatalogMatch(lineItem, catalogId))
        {
            throw new ArgumentException("Catalog ID does not belong to the selected serial subscription item.",
                nameof(requestModel));
        }

        return lineItem;
    }

    /// <summary>
    /// Matches on ItemId first, then on CatalogId metadata, ignoring case. Guid.ToString yields
    /// lowercase, so a stored uppercase id still matches.
    /// </summary>
    private static bool IsCatalogMatch(ILineItem lineItem, string catalogId)
    {
        if (string.Equals(lineItem.ItemId, catalogId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var metadata = lineItem.MetadataContentObjs?.ToList() ?? new List<MetadataValue>();
        return string.Equals(ReadMetadata(metadata, "CatalogId"), catalogId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Requests a single issue, since any match is enough to block deletion.
    /// </summary>
    private async Task<bool> HasPublishedSerialIssues(Guid applicationId, Guid orderId,
        IEnumerable<SerialSubscriptionItemModel>? items)
    {
        var metaDataQueries = BuildPublishedIssueMetadataQueries(orderId, items);
        var queryModel = new NodeQueryModel
        {
            ApplicationId = applicationId,
            Type = "serial-issue",
            MetaDataQueries = metaDataQueries,
            PageSize = 1,
            CurrentPage = 1
        };

        var firstPublishedIssue = await _nodeService.GetAllAsync(applicationId, queryModel);
        return firstPublishedIssue?.Content?.Any() == true;
    }

    /// <summary>
    /// Builds one filter for the profile id. Then, for every distinct non-empty form id or line
    /// item id of the items, it adds one filter on OrderFormId and one on OrderLineItemId with that
    /// id, so both kinds of id are tried against both fields. Example: one item with form F and id
    /// L gives five filters: OrderId, OrderFormId F, OrderFormId L, OrderLineItemId F and
    /// OrderLineItemId L.
    /// </summary>
    private static List<MetadataFilterQuery> BuildPublishedIssueMetadataQueries(Guid orderId,
        IEnumerable<SerialSubscriptionItemModel>? items)
    {
        var metaDataQueries = new List<MetadataFilterQuery>();
        AddPublishedIssueMetadataQuery(metaDataQueries, "OrderId", orderId);

        var itemList = items?.ToList() ?? new List<SerialSubscriptionItemModel>();
        var orderFormIds = itemList
            .Where(item => item.OrderFormId.HasValue)
            .Select(item => item.OrderFormId!.Value)
            .Where(value => value != Guid.Empty);
        var orderLineItemIds = itemList
            .Where(item => item.Id.HasValue)
            .Select(item => item.Id!.Value)
            .Where(value => value != Guid.Empty);
        var relatedLineItemIds = orderFormIds.Concat(orderLineItemIds).Distinct().ToList();
        foreach (var orderFormId in relatedLineItemIds)
        {
            AddPublishedIssueMetadataQuery(metaDataQueries, "OrderFormId", orderFormId);
        }

        foreach (var orderLineItemId in relatedLineItemIds)
        {
            AddPublishedIssueMetadataQuery(metaDataQueries, "OrderLineItemId", orderLineItemId);
        }

        return metaDataQueries;
    }

    /// <summary>
    /// Adds an EQ text comparison of the field against the guid string, tagged with OR combine
    /// operators. Guid.Empty adds nothing.
    /// </summary>
    private static void AddPublishedIssueMetadataQuery(
        ICollection<MetadataFilterQuery> queries,
        string fieldName,
        Guid fieldValue)
    {
        if (fieldValue == Guid.Empty)
        {
            return;
        }

        queries.Add(new MetadataFilterQuery
        {
            CombineOperators = "OR",
            LinkCombineOperators = "OR",
            Filters = new List<MetadataFilterObject>
            {
                new()
                {
                    FieldName = fieldName,
                    LinkCombineOperators = "AND",
                    Compare = new List<CompareModel>
                    {
                        new()
                        {
                            FieldValues = fieldValue.ToString(),
                            FieldOperator = "EQ",
                            DataType = "TEXT"
                        }
                    }
                }
            }
        });
    }

    /// <summary>
    /// Throws KeyNotFoundException for a null order, or for one whose type is not
    /// serial-subscription-profile, so callers get not-found instead of acting on another kind of
    /// order.
    /// </summary>
    private static void ValidateSubscriptionOrder(IOrderGroup? order)
    {
        if (order == null ||
            !string.Equals(order.Type, "serial-subscription-profile", StringComparison.OrdinalIgnoreCase))
        {
            throw new KeyNotFoundException("Serial subscription profile was not found.");
        }
    }

    /// <summary>
    /// Text of a metadata value through GetMetadataValue; null when that lookup gives null.
    /// </summary>
    private static string? ReadMetadata(List<MetadataValue> metadata, string fieldName)
    {
        return metadata.GetMetadataValue(fieldName)?.ToString();
    }

    /// <summary>
    /// Parses the value as a guid; absent or invalid text gives null.
    /// </summary>
    private static Guid? ReadGuid(List<MetadataValue> metadata, string fieldName)
    {
        var value = ReadMetadata(metadata, fieldName);
        return Guid.TryParse(value, out var parsedValue) ? parsedValue : null;
    }

    /// <summary>
    /// Same parsing for the MetaField lists used on nodes.
    /// </summary>
    private static Guid? ReadGuid(List<MetaField> metadata, string fieldName)
    {
        var value = metadata.GetMetaFieldValue(fieldName);
        return Guid.TryParse(value, out var parsedValue) ? parsedValue : null;
    }

    /// <summary>
    /// First accepts the exact yyyy-MM-dd form written by AddDateMetadata. It then accepts any
    /// invariant-culture date or date-time text, keeping only the date part; anything else gives
    /// null.
    /// </summary>
    private static DateOnly? ReadDateOnly(List<MetaField> metadata, string fieldName)
    {
        var value = metadata.GetMetaFieldValue(fieldName);
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None,
                out var dateOnlyValue))
        {
            return dateOnlyValue;
        }

        return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dateTimeValue)
            ? DateOnly.FromDateTime(dateTimeValue)
            : null;
    }

    private static string? BuildFullTextSearch(string? keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return null;
        }

        var normalizedKeyword = keyword.Trim();
        if (normalizedKeyword.StartsWith('?') || normalizedKeyword.StartsWith('*'))
        {
            normalizedKeyword = normalizedKeyword[1..];
        }

        return normalizedKeyword.Contains('*') || normalizedKeyword.Contains('?')
            ? normalizedKeyword
            : normalizedKeyword + "*";
    }

    private static void AddDateMetadata(List<MetaField> metadata, string fieldName, DateOnly? value)
    {
        if (value == null)
        {
            return;
        }

        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, fieldName,
            value.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            MetafieldTypeEnum.Date);
    }

    /// <summary>
    /// Checks the fields every publish path needs: an order id, at least one of OrderLineItemId and
    /// OrderFormId, a catalog id and a non-blank issue name.
    /// </summary>
    private static void ValidatePublishRequest(Guid applicationId, SerialSubscriptionLineItem model,
        RequestUser? actor)
    {
        ValidateApplicationAndActor(applicationId, actor);
        ArgumentNullException.ThrowIfNull(model);

        if (model.OrderId == Guid.Empty)
        {
            throw new ArgumentException("Order ID is required.", nameof(model));
        }

        if (model.OrderLineItemId == Guid.Empty && model.OrderFormId == Guid.Empty)
        {
            throw new ArgumentException("Subscription line item ID is required.", nameof(model));
        }

        if (model.CatalogId == Guid.Empty)
        {
            throw new ArgumentException("Catalog ID is required.", nameof(model));
        }

        if (string.IsNullOrWhiteSpace(model.LineItemName))
        {
            throw new ArgumentException("Serial issue name is required.", nameof(model));
        }
    }

    /// <summary>
    /// A profile needs a non-blank name and at least one item; a null Items list also fails the
    /// pattern check.
    /// </summary>
    private static void ValidateContext(Guid applicationId, SerialSubscriptionModel model, RequestUser? actor)
    {
        ValidateApplicationAndActor(applicationId, actor);
        ArgumentNullException.ThrowIfNull(model);

        if (string.IsNullOrWhiteSpace(model.SerialSubscriptionName))
        {
            throw new ArgumentException("Serial subscription name is required.", nameof(model));
        }

        if (model.Items is not { Count: > 0 })
        {
            throw new ArgumentException("At least one serial subscription item is required.", nameof(model));
        }
    }

    /// <summary>
    /// Shared guard requiring a non-empty application id and a non-null actor.
    /// </summary>
    private static void ValidateApplicationAndActor(Guid applicationId, RequestUser? actor)
    {
        if (applicationId == Guid.Empty)
        {
            throw new ArgumentException("Application ID is required.", nameof(applicationId));
        }

        ArgumentNullException.ThrowIfNull(actor);
    }
}
