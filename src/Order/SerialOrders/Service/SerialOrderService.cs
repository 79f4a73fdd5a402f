/*
 * Creates, reads, lists and confirms issues of serial subscriptions, all stored through
 * IOrderService as order groups of type "serial-subscription". Each subscription is one OrderGroup
 * holding one "serial-subscription-term" OrderForm, whose line items of content type
 * "serial-issue" are the individual issues. The subscription settings and a JSON copy of the
 * predictions are kept as string metadata and read back with invariant-culture parsers. Reads map
 * the group back to a SerialOrderModel, then rebuild the issue schedule from the frequency
 * definition and numbering pattern, overlaying stored issues by ordinal. Confirming an issue saves
 * that line item, appends the next expected issue, reloads the subscription and records a
 * "serial-issue" node.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities.Enums;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Service;
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;
using GALREVAN.SLibrary.Business.NumberingPatterns.Service;
using GALREVAN.SLibrary.Business.Helper;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Enum;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Helper;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Model;
using GALREVAN.SLibrary.Business.Subscriptions.Model;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Service;

/// <summary>
/// Holds no mutable state beyond the four injected services; every helper below is static and works
/// only on its arguments.
/// </summary>
public sealed class SerialOrderService : ISerialOrderService
{
    private readonly IOrderService _orderService;
    private readonly INodeService _nodeService;
    private readonly IFrequencyDefinitionService _frequencyDefinitionService;
    private readonly INumberingPatternService _numberingPatternService;

    /// <summary>
    /// Each dependency is null-checked here, so a missing registration fails when the service is
    /// constructed rather than partway through a save.
    /// </summary>
    public SerialOrderService(
        IOrderService orderService,
        IFrequencyDefinitionService frequencyDefinitionService,
        INumberingPatternService numberingPatternService,
        INodeService nodeService)
    {
        _orderService = orderService ?? throw new ArgumentNullException(nameof(orderService));
        _frequencyDefinitionService = frequencyDefinitionService ?? throw new ArgumentNullException(nameof(frequencyDefinitionService));
        _numberingPatternService = numberingPatternService ?? throw new ArgumentNullException(nameof(numberingPatternService));
        _nodeService = nodeService ?? throw new ArgumentNullException(nameof(nodeService));
    }

    /// <summary>
    /// Validates the request, loads the frequency definition and numbering pattern, builds the term
    /// and subscription in memory, saves them in one SaveAsync call and maps the stored result
    /// back. The frequency definition is used here only to fill in a missing description.
    /// </summary>
    public async Task<SerialOrderModel> CreateSerialModel(
        Guid applicationId,
        SerialOrderModel requestModel,
        RequestUser actor)
    {
        ValidateContext(applicationId, requestModel, actor);

        var frequency = await _frequencyDefinitionService
            .GetByIdAsync(applicationId, requestModel.FrequencyDefinitionId);

        var numberingPattern = await _numberingPatternService
            .GetByIdAsync(applicationId, requestModel.NumberingPatternId);

        // The ??= operators keep any caller-supplied value and fill in only nulls; an empty string
        // from the caller is kept as it is.
        requestModel.FrequencyDescription ??= frequency.Description;
        requestModel.NumberingPatternName ??= numberingPattern.Label;

        // ResolveInitialPredictions yields either the caller's validated predictions sorted by
        // ordinal or a single rendered first issue; the helper then picks from that set the issues
        // that are persisted as line items.
        var predictions = SerialIssueProgressionHelper.SelectInitialProgression(
            ResolveInitialPredictions(requestModel, numberingPattern));
        // A caller-supplied Id is reused so it is known before saving; the same id is stamped on
        // the group, the term and every issue line item.
        var serialId = requestModel.Id == Guid.Empty
            ? Guid.NewGuid()
            : requestModel.Id;
        // The term always gets a fresh id; later reads find it again by its form type, not by this
        // value.
        var orderFormId = Guid.NewGuid();
        // The term must be built before the subscription: BuildSerialIssue writes IssueCode,
        // Status and IsTracked onto each prediction, and BuildSubscription then serializes those
        // updated predictions into the "Predictions" metadata.
        var subscriptionTerm = BuildSubscriptionTerm(
            applicationId,
            serialId,
            orderFormId,
            requestModel,
            predictions);
        var subscription = BuildSubscription(
            applicationId,
            serialId,
            requestModel,
            subscriptionTerm,
            predictions);
        // The response is mapped from what SaveAsync returns, not from the request model.
        var saved = await _orderService.SaveAsync(applicationId, subscription, true, actor);

        return MapToSerialOrderModel(saved);
    }

    /// <summary>
    /// Loads one subscription, rebuilds its full schedule through CalculatePredictions and returns
    /// only the issues SelectVisibleIssues keeps for the subscription's start and end dates.
    /// </summary>
    public async Task<SerialOrderModel> GetSerialOrderById(
        Guid applicationId,
        Guid id,
        RequestUser actor)
    {
        ValidateApplicationAndActor(applicationId, actor);

        // An empty id is rejected before the store is queried.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Serial subscription ID is required.", nameof(id));
        }

        var orderGroup = await _orderService.FindAsync(
            applicationId,
            (OrderId)id,
            true);

        // A null group yields a null Type, so a missing record and a record of another type both
        // end in KeyNotFoundException.
        if (!string.Equals(orderGroup?.Type, "serial-subscription", StringComparison.OrdinalIgnoreCase))
        {
            throw new KeyNotFoundException("Serial subscription was not found.");
        }

        var serialOrder = MapToSerialOrderModel(orderGroup);
        var frequency = await _frequencyDefinitionService
            .GetByIdAsync(applicationId, serialOrder.FrequencyDefinitionId);
        var numberingPattern = await _numberingPatternService
            .GetByIdAsync(applicationId, serialOrder.NumberingPatternId);
        // The schedule is regenerated on every read; stored issues override the generated ones
        // with the same ordinal, and stored issues past the generated range are kept as well.
        var generatedPredictions = CalculatePredictions(serialOrder, frequency, numberingPattern);

        // The returned Predictions replace the stored list, so callers see the filtered,
        // regenerated schedule rather than the raw line items.
        serialOrder.Predictions = SerialIssueProgressionHelper.SelectVisibleIssues(
            generatedPredictions,
            serialOrder.SubscriptionStartDate,
            serialOrder.SubscriptionEndDate);
        return serialOrder;
    }

    /// <summary>
    /// Pages through subscriptions via IOrderService.GetAllAsync. Unlike the other public methods,
    /// this one only null-checks actor and does not require a non-empty UserId.
    /// </summary>
    public async Task<Pagination<SerialOrderModel>> GetSerialOrders(
        Guid applicationId,
        SerialOrderFilterModel filterModel,
        RequestUser actor)
    {
        if (applicationId == Guid.Empty)
        {
            throw new ArgumentException("Application ID is required.", nameof(applicationId));
        }

        ArgumentNullException.ThrowIfNull(filterModel);
        ArgumentNullException.ThrowIfNull(actor);

        // SupplierId maps to CustomerId, and the start and end filters apply to OrderDate, which
        // BuildSubscription sets from SubscriptionStartDate or, when that is missing,
        // FirstIssueDate.
        var query = new BaseOrderQueryModel
        {
            ApplicationId = applicationId,
            Type = "serial-subscription",
            CustomerId = string.IsNullOrWhiteSpace(filterModel.SupplierId) ? null : filterModel.SupplierId.Trim(),
            FullTextSearch = BuildFullTextSearch(filterModel.Keyword),
            OrderDateFrom = filterModel.SubscriptionStartDate,
            OrderDateTo = filterModel.SubscriptionEndDate,
            CurrentPage = filterModel.CurrentPage,
            PageSize = filterModel.PageSize
        };

        // Each listed item is mapped without regenerating its schedule, so its Predictions are
        // only what MapToSerialOrderModel reads from line items or the JSON metadata.
        var result = await _orderService.GetAllAsync(applicationId, query);

        var items = result.Content
            .Select(MapToSerialOrderModel)
            .ToList();

        return new Pagination<SerialOrderModel>
        {
            CurrentPage = result.CurrentPage,
            PageSize = result.PageSize,
            TotalRecords = result.TotalRecords,
            TotalPages = result.TotalPages,
            Content = items
        };
    }

    /// <summary>
    /// Confirms one issue: it checks the subscription is active, validates the target issue,
    /// updates its line item, appends the next expected issue, saves both, reloads the subscription
    /// and records a node for the confirmed issue.
    /// </summary>
    public async Task<SerialOrderModel> PublishSerialIssue(
        Guid applicationId,
        SerialIssueConfirmRequest requestModel,
        RequestUser actor)
    {
        ValidatePublishRequest(applicationId, requestModel, actor);

        var orderGroup = await _orderService.FindAsync(
            applicationId,
            (OrderId)requestModel.OrderId,
            true);

        if (!string.Equals(orderGroup?.Type, "serial-subscription", StringComparison.OrdinalIgnoreCase))
        {
            throw new KeyNotFoundException("Serial subscription was not found.");
        }

        var serialOrder = MapToSerialOrderModel(orderGroup);

        // IsActive treats a blank status as active, and MapToSerialOrderModel already turns a
        // blank WorkflowState into "active", so only an explicit non-"active" state blocks
        // confirmation.
        if (!IsActive(serialOrder.Status))
        {
            throw new InvalidOperationException("Đơn đăng ký ấn phẩm định kỳ đã ngừng hoạt động.");
        }

        // The stored issues come from the term's line items, or from the JSON metadata when there
        // are none; they are sorted by ordinal before the progression helper inspects them.
        var persistedIssues = serialOrder.Predictions
            .OrderBy(issue => issue.IssueOrdinal)
            .ToArray();
        // The ids of the issue returned by ValidateCurrentIssue, not those in the request, are
        // used to look up the stored line item.
        var currentIssue = SerialIssueProgressionHelper.ValidateCurrentIssue(persistedIssues, requestModel);
        var orderLineItem = await _orderService.FindOrderLineItemAsync(
            applicationId,
            (OrderId)currentIssue.OrderId,
            (OrderFormId)currentIssue.OrderFormId,
            (OrderLineItemId)currentIssue.Id);

        // A matching issue without a stored line item stops the call here, before anything is
        // saved.
        if (orderLineItem == null)
        {
            throw new KeyNotFoundException("Không tìm thấy dữ liệu kỳ phát hành.");
        }

        // These fields are set before ResolveNextIssue runs so the progression sees the confirmed
        // status; a NotIssued status also marks the issue as skipped.
        currentIssue.Status = requestModel.Status;
        currentIssue.IsSkipped = requestModel.Status == SerialIssueStatus.NotIssued;
        currentIssue.ActualDate = requestModel.ActualDate;
        currentIssue.IssuePublishQuantity = requestModel.IssuePublishQuantity;
        currentIssue.Notes = requestModel.Notes?.Trim();

        var frequency = await _frequencyDefinitionService
            .GetByIdAsync(applicationId, serialOrder.FrequencyDefinitionId);
        var numberingPattern = await _numberingPatternService
            .GetByIdAsync(applicationId, serialOrder.NumberingPatternId);
        // The schedule is rebuilt from the stored counters and the stored issues so that
        // ResolveNextIssue can pick a candidate beyond the issues already tracked.
        var effectivePredictions = CalculatePredictions(serialOrder, frequency, numberingPattern);
        var nextIssue = SerialIssueProgressionHelper.ResolveNextIssue(
            effectivePredictions,
            persistedIssues,
            currentIssue,
            serialOrder.QuantityValue,
            serialOrder.SubscriptionEndDate);

        // ApplyConfirmation writes the request onto the stored line item; only this item and at
        // most one new item are sent to SaveOrderLineItemAsync.
        SerialIssuePersistenceHelper.ApplyConfirmation(orderLineItem, requestModel);
        var issues = new List<ILineItem> { orderLineItem };

        // When ResolveNextIssue returns null, only the confirmed issue is saved.
        if (nextIssue != null)
        {
            // BuildSerialIssue reassigns Status from IsSkipped, so a next issue that is already
            // flagged as skipped is saved as NotIssued despite this assignment. Its existing Id is
            // reused, or a new one is generated if it has none.
            nextIssue.Status = SerialIssueStatus.Expected;
            issues.Add(BuildSerialIssue(
                applicationId,
                serialOrder.Id,
                serialOrder.OrderFormId,
                serialOrder,
                nextIssue));
        }

        await _orderService.SaveOrderLineItemAsync(
            applicationId,
            (OrderId)serialOrder.Id,
            (OrderFormId)serialOrder.OrderFormId,
            issues,
            actor);

        // The subscription is reloaded so the response carries the regenerated, filtered schedule
        // that includes the newly saved items; this also repeats the id and actor checks.
        var serialResponse = await GetSerialOrderById(
            applicationId,
            serialOrder.Id,
            actor);

        // Guid.Parse throws FormatException when CatalogId is empty or not a GUID, and by this
        // point the line items have already been saved.
        var issueNode = new NodeEntity
        {
            Name = orderLineItem.ItemName,
            MetadataContentObj = new List<MetaField>(),
            Type = "serial-issue",
            ApplicationId = applicationId,
            Status = 1,
            ObjectId = Guid.Parse(serialResponse.CatalogId)
        };

        // Both TypeNewspaper and OrderName take CatalogName, which holds the group's Name and so
        // can be the code or catalog id when no catalog name was set.
        MetadataFieldHelper.UpdateOrInsertMetadata(issueNode.MetadataContentObj, "TypeNewspaper", serialResponse.CatalogName, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(issueNode.MetadataContentObj, "TypeNewspaperId", serialResponse.CatalogId, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(issueNode.MetadataContentObj, "LineItemId", orderLineItem.LineItemId.ToString(), MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(issueNode.MetadataContentObj, "OrderId", serialResponse.Id.ToString(), MetafieldTypeEnum.Text);
        // ReceiveQuantity is the line item's Quantity after ApplyConfirmation; MapPredictions
        // reads the same Quantity back as IssuePublishQuantity.
        MetadataFieldHelper.UpdateOrInsertMetadata(issueNode.MetadataContentObj, "ReceiveQuantity", orderLineItem.Quantity.ToString(), MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(issueNode.MetadataContentObj, "OrderName", serialResponse.CatalogName, MetafieldTypeEnum.Text);

        // The node is saved last, so a failure here leaves the confirmed issue and the next issue
        // already stored.
        await _nodeService.SaveAsync(applicationId, issueNode, false, false, actor);

        return serialResponse;
    }

    /// <summary>
    /// Builds the unsaved OrderGroup around one term form. The name falls back from CatalogName to
    /// Code to CatalogId. Name is capped at 255 characters and DisplayName at 100, so a
    /// 120-character name is stored whole in Name and cut to 100 in DisplayName.
    /// </summary>
    private static OrderGroup BuildSubscription(
        Guid applicationId,
        Guid orderId,
        SerialOrderModel model,
        OrderForm orderForm,
        IReadOnlyCollection<SerialPredictionItemModel> predictions)
    {
        var subscriptionName = FirstNonEmpty(model.CatalogName, model.Code, model.CatalogId);
        var metadata = new List<MetadataValue>();
        // Subscription settings and the prediction JSON go into metadata, because the OrderGroup
        // has no dedicated fields for them.
        MapSubscriptionMetadata(metadata, model, predictions);

        // A status other than blank or "active" produces OrderStatusEnum.Canceled and the
        // WorkflowState "inactive". OrderDate falls back to FirstIssueDate when no start date is
        // given.
        return new OrderGroup
        {
            ApplicationId = applicationId,
            Id = orderId,
            Type = "serial-subscription",
            OrderNumber = model.Code?.Trim() ?? string.Empty,
            Name = Truncate(subscriptionName, 255),
            DisplayName = Truncate(subscriptionName, 100),
            CustomerId = model.SupplierId?.Trim() ?? string.Empty,
            CustomerName = model.SupplierName?.Trim() ?? string.Empty,
            Description = model.Note?.Trim() ?? string.Empty,
            CustomTermEndDate = model.SubscriptionEndDate,
            OrderDate = model.SubscriptionStartDate ?? model.FirstIssueDate,
            StatusEnumObj = IsActive(model.Status)
                ? OrderStatusEnum.InProgress
                : OrderStatusEnum.Canceled,
            WorkflowState = NormalizeStatus(model.Status),
            OrderFormEntities = new List<OrderForm> { orderForm },
            MetadataObjs = metadata,
        };
    }

    /// <summary>
    /// Builds the term form with one line item per prediction in ordinal order. The ToList call
    /// runs BuildSerialIssue, and with it the changes to each prediction, before this method
    /// returns.
    /// </summary>
    private static OrderForm BuildSubscriptionTerm(
        Guid applicationId,
        Guid orderId,
        Guid orderFormId,
        SerialOrderModel model,
        IReadOnlyCollection<SerialPredictionItemModel> predictions)
    {
        var subscriptionName = FirstNonEmpty(model.CatalogName, model.Code, model.CatalogId);
        return new OrderForm
        {
            OrderId = orderId,
            OrderFormId = orderFormId,
            Type = "serial-subscription-term",
            Name = Truncate(subscriptionName, 255),
            LineItemEntities = predictions
                .OrderBy(item => item.IssueOrdinal)
                .Select(item => BuildSerialIssue(applicationId, orderId, orderFormId, model, item))
                .ToList()
        };
    }

    /// <summary>
    /// Turns one prediction into an issue line item and also changes the prediction itself. Its
    /// IssueCode is always regenerated from the label, its Status is derived from IsSkipped, and
    /// IsTracked is set. With CatalogName "Daily News" and label "No. 5", the item name is "Daily
    /// News - No. 5" and the code is "NO_5".
    /// </summary>
    private static OrderLineItem BuildSerialIssue(
        Guid applicationId,
        Guid orderId,
        Guid orderFormId,
        SerialOrderModel model,
        SerialPredictionItemModel prediction)
    {
        // Any IssueCode supplied by the caller is overwritten here.
        prediction.IssueCode = GenerateIssueCode(prediction.IssueLabel, prediction.IssueOrdinal);
        var status = prediction.IsSkipped
            ? SerialIssueStatus.NotIssued
            : SerialIssueStatus.Expected;
        prediction.Status = status;
        prediction.IsTracked = true;
        // When the catalog name or the label is blank, the item name falls back to the label, then
        // the code, then the catalog id.
        var itemName = FirstNonEmpty(
            JoinIssueName(model.CatalogName, prediction.IssueLabel),
            prediction.IssueLabel,
            model.Code,
            model.CatalogId);
        var metadata = new List<MetadataValue>();

        // These keys are the ones MapPredictions reads back. PlannedDate uses the "O" format,
        // which for a DateOnly is yyyy-MM-dd and which ReadDateOnly parses directly.
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "IssueOrdinal", ToMetadataValue(prediction.IssueOrdinal), MetafieldTypeEnum.Number);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "IssueLabel", prediction.IssueLabel, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "CatalogId", model.CatalogId.ToString(), MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "IssueCode", prediction.IssueCode, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "PlannedDate", prediction.PublicationDate.ToString("O", CultureInfo.InvariantCulture), MetafieldTypeEnum.DateTime);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "IssueStatus", status.ToString(), MetafieldTypeEnum.Text);
        // The status is stored both as its name and as its numeric code, and both are handed to
        // ParseStatus when the item is read back.
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "IssueStatusCode", ToMetadataValue((int)status), MetafieldTypeEnum.Number);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "IsSkipped", ToMetadataValue(prediction.IsSkipped), MetafieldTypeEnum.Boolean);

        // New issues start with Quantity 1; a confirmation may later change it, and MapPredictions
        // reads it back as IssuePublishQuantity.
        return new OrderLineItem
        {
            ApplicationId = applicationId,
            LineItemId = prediction.Id == Guid.Empty ? Guid.NewGuid() : prediction.Id,
            OrderId = orderId,
            OrderFormId = orderFormId,
            ItemName = Truncate(itemName, 255),
            ItemDescription = itemName,
            Quantity = 1,
            Unit = "issue",
            MetaContentType = "serial-issue",
            OrderStatusObj = SerialIssueProgressionHelper.ToOrderStatus(status),
            MetadataContentObjs = metadata,
        };
    }

    /// <summary>
    /// Caller-supplied predictions, already checked by ValidatePredictions, are used as given;
    /// otherwise only the first issue is rendered, from the starting counters, dated on
    /// FirstIssueDate. No frequency is applied here.
    /// </summary>
    private static IReadOnlyCollection<SerialPredictionItemModel> ResolveInitialPredictions(
        SerialOrderModel model,
        NumberingPattern numberingPattern)
    {
        if (model.Predictions is { Count: > 0 })
        {
            return model.Predictions
                .OrderBy(item => item.IssueOrdinal)
                .ToArray();
        }

        // The counter states are built from the Start and Managed values in the same way as in
        // CalculatePredictions, so the first label matches the one a later read regenerates for
        // ordinal 1.
        var state = new SubscriptionState
        {
            FirstIssueDate = DateOnly.FromDateTime(model.FirstIssueDate),
            X = new CounterState(model.StartX, model.ManagedX),
            Y = new CounterState(model.StartY, model.ManagedY),
            Z = new CounterState(model.StartZ, model.ManagedZ)
        };
        var result = NumberingCalculator.RenderCurrent(state, numberingPattern);

        return new[]
        {
            new SerialPredictionItemModel
            {
                IssueOrdinal = 1,
                IssueLabel = result.Sequence,
                PublicationDate = state.FirstIssueDate,
                IsSkipped = false
            }
        };
    }

    /// <summary>
    /// Walks ordinals 1 to QuantityValue. For each one it renders a label from the current counter
    /// state and dates it from the running publication date, then moves both forward with
    /// FrequencyCalculator and NumberingCalculator. A QuantityValue of zero generates nothing and
    /// returns only the stored issues.
    /// </summary>
    private static IReadOnlyCollection<SerialPredictionItemModel> CalculatePredictions(
        SerialOrderModel model,
        FrequencyDefinition frequency,
        NumberingPattern numberingPattern)
    {
        // When stored issues share an ordinal, the first one in list order wins.
        var persisted = model.Predictions
            .GroupBy(item => item.IssueOrdinal)
            .ToDictionary(group => group.Key, group => group.First());
        var state = new SubscriptionState
        {
            FirstIssueDate = DateOnly.FromDateTime(model.FirstIssueDate),
            X = new CounterState(model.StartX, model.ManagedX),
            Y = new CounterState(model.StartY, model.ManagedY),
            Z = new CounterState(model.StartZ, model.ManagedZ)
        };
        // This running date is advanced only from computed dates. A stored issue's PublicationDate
        // replaces the generated one in the output but does not shift the dates of the issues
        // after it.
        var publicationDate = state.FirstIssueDate;
        var predictions = new List<SerialPredictionItemModel>();

        for (var ordinal = 1; ordinal <= model.QuantityValue; ordinal++)
        {
            var current = NumberingCalculator.RenderCurrent(state, numberingPattern);
            var generated = new SerialPredictionItemModel
            {
                OrderId = model.Id,
                OrderFormId = model.OrderFormId,
                IssueOrdinal = ordinal,
                IssueLabel = current.Sequence,
                IssueCode = GenerateIssueCode(current.Sequence, ordinal),
                PublicationDate = publicationDate
            };

            // A stored issue keeps its own ids, label, code, date, status and confirmation data;
            // only the ordinal slot comes from the generated schedule. A label stored under the
            // ordinal does not change the counters used for later labels.
            if (persisted.TryGetValue(ordinal, out var persistedIssue))
            {
                generated.Id = persistedIssue.Id;
                generated.OrderId = persistedIssue.OrderId;
                generated.OrderFormId = persistedIssue.OrderFormId;
                generated.IssueLabel = persistedIssue.IssueLabel;
                generated.IssueCode = string.IsNullOrWhiteSpace(persistedIssue.IssueCode)
                    ? GenerateIssueCode(persistedIssue.IssueLabel, ordinal)
                    : persistedIssue.IssueCode;
                generated.PublicationDate = persistedIssue.PublicationDate;
                generated.IsSkipped = persistedIssue.IsSkipped;
                generated.Status = persistedIssue.Status;
                generated.ActualDate = persistedIssue.ActualDate;
                generated.IssuePublishQuantity = persistedIssue.IssuePublishQuantity;
                generated.Notes = persistedIssue.Notes;
                generated.IsTracked = true;
            }

            predictions.Add(generated);

            // The loop stops at the last ordinal before computing a next date, so GetNextDate is
            // called at most QuantityValue minus one times.
            if (ordinal == model.QuantityValue)
            {
                break;
            }

            var next = FrequencyCalculator.GetNextDate(state, publicationDate, frequency);

            // A null from GetNextDate ends the schedule early, so fewer than QuantityValue issues
            // may be generated.
            if (next == null)
            {
                break;
            }

            // A skipped issue does not advance the numbering unless IrregularSkipSequence is set,
            // so the issue after it is rendered from the state GetNextDate returned, without
            // NumberingCalculator.Advance. Any other issue advances the counters by one step.
            state = generated.IsSkipped && !model.IrregularSkipSequence
                ? next.State
                : NumberingCalculator.Advance(next.State, numberingPattern, 1).State;

            publicationDate = next.Date;
        }

        // Keep persisted issues that no longer fit the current prediction quantity.
        predictions.AddRange(
            persisted.Values.Where(persisted =>
                predictions.All(prediction => prediction.IssueOrdinal != persisted.IssueOrdinal)));

        // The final sort merges the stored issues appended above, including those cut off when
        // GetNextDate returned null early, into ordinal order.
        return predictions
            .OrderBy(item => item.IssueOrdinal)
            .ToArray();
    }

    /// <summary>
    /// Rebuilds a SerialOrderModel from the group's fields and its case-insensitive metadata.
    /// Missing numbers read as 0, missing GUIDs as Guid.Empty and missing flags as false.
    /// CatalogName comes from the group's Name, which may hold the code or catalog id used as a
    /// fallback when the group was built.
    /// </summary>
    private static SerialOrderModel MapToSerialOrderModel(IOrderGroup orderGroup)
    {
        ArgumentNullException.ThrowIfNull(orderGroup);

        var metadata = orderGroup.MetadataObjs?.ToList() ?? [];
        var predictions = MapPredictions(orderGroup);

        // The JSON copy in metadata is used only when no valid issue line items were found, for
        // example when the group was loaded without its forms.
        if (predictions.Count == 0)
        {
            predictions = ReadPredictions(metadata).ToList();
        }

        // OrderFormId is taken from the first form of type "serial-subscription-term", or
        // Guid.Empty when there is none.
        return new SerialOrderModel
        {
            Id = orderGroup.Id,
            OrderFormId = (orderGroup.OrderForms ?? Enumerable.Empty<IOrderForm>())
                .FirstOrDefault(form => string.Equals(
                    form.Type,
                    "serial-subscription-term",
                    StringComparison.OrdinalIgnoreCase))
                ?.OrderFormId
                ?? Guid.Empty,
            Code = orderGroup.OrderNumber ?? string.Empty,
            CatalogName = EmptyToNull(orderGroup.Name),
            SupplierId = EmptyToNull(orderGroup.CustomerId),
            SupplierName = EmptyToNull(orderGroup.CustomerName),
            Note = EmptyToNull(orderGroup.Description),
            SubscriptionStartDate = orderGroup.OrderDate,
            SubscriptionEndDate = orderGroup.CustomTermEndDate,
            Status = string.IsNullOrWhiteSpace(orderGroup.WorkflowState)
                ? "active"
                : orderGroup.WorkflowState,
            CatalogId = ReadString(metadata, "CatalogId") ?? string.Empty,
            ClassificationCode = ReadString(metadata, "ClassificationCode"),
            LibraryId = ReadString(metadata, "LibraryId"),
            WarehouseId = ReadString(metadata, "WarehouseId"),
            CreateDkcb = ReadBoolean(metadata, "CreateDkcb"),
            IrregularSkipSequence = ReadBoolean(metadata, "IrregularSkipSequence"),
            ManualHistoryUpdate = ReadBoolean(metadata, "ManualHistoryUpdate"),
            InternalNote = ReadString(metadata, "InternalNote"),
            NotificationTemplateId = ReadString(metadata, "NotificationTemplateId"),
            FirstIssueDate = ReadDateTime(metadata, "FirstIssueDate") ?? orderGroup.OrderDate ?? default,
            FrequencyDefinitionId = ReadGuid(metadata, "FrequencyDefinitionId"),
            FrequencyDescription = ReadString(metadata, "FrequencyDescription"),
            QuantityValue = ReadInt32(metadata, "QuantityValue"),
            NumberingPatternId = ReadGuid(metadata, "NumberingPatternId"),
            NumberingPatternName = ReadString(metadata, "NumberingPatternName"),
            StartX = ReadInt32(metadata, "StartX"),
            StartY = ReadInt32(metadata, "StartY"),
            StartZ = ReadInt32(metadata, "StartZ"),
            ManagedX = ReadInt32(metadata, "ManagedX"),
            ManagedY = ReadInt32(metadata, "ManagedY"),
            ManagedZ = ReadInt32(metadata, "ManagedZ"),
            Predictions = predictions
        };
    }

    /// <summary>
    /// Reads issues from the line items of every term form. Items with a missing ordinal or an
    /// unparseable planned date are dropped. The rest are sorted by ordinal, and both stored skip
    /// flags and a NotIssued status count as skipped.
    /// </summary>
    private static List<SerialPredictionItemModel> MapPredictions(IOrderGroup orderGroup)
    {
        return (orderGroup.OrderForms ?? Enumerable.Empty<IOrderForm>())
            .Where(form => string.Equals(
                form.Type,
                "serial-subscription-term",
                StringComparison.OrdinalIgnoreCase))
            .SelectMany(
                form => form.LineItems ?? Enumerable.Empty<ILineItem>())
            .Where(line => string.Equals(
                line.MetaContentType,
                "serial-issue",
                StringComparison.OrdinalIgnoreCase))
            .Select(line =>
            {
                // Line item metadata is looked up with the same case-insensitive readers as the
                // subscription metadata.
                var metadata = line.MetadataContentObjs?.ToList() ?? [];
                var ordinal = ReadInt32(metadata, "IssueOrdinal");
                var publicationDate = ReadDateOnly(metadata, "PlannedDate");
                var isSkipped = ReadBoolean(metadata, "IsSkipped");

                // ReadInt32 returns 0 for a missing or invalid ordinal and ReadDateOnly returns
                // the default date for an unparseable one, so both cases are caught by this check.
                if (ordinal <= 0 || publicationDate == default)
                {
                    return null;
                }

                var status = SerialIssueProgressionHelper.ParseStatus(
                    ReadString(metadata, "IssueStatusCode"),
                    ReadString(metadata, "IssueStatus"),
                    isSkipped);
                // When IssueLabel is missing, the label falls back to ItemName, which usually has
                // the "catalog - label" form rather than the bare label.
                var issueLabel = ReadString(metadata, "IssueLabel") ?? line.ItemName ?? string.Empty;

                return new SerialPredictionItemModel
                {
                    Id = line.LineItemId,
                    OrderId = line.OrderId,
                    OrderFormId = line.OrderFormId,
                    IssueOrdinal = ordinal,
                    IssueLabel = issueLabel,
                    IssueCode = ReadString(metadata, "IssueCode")
                        ?? GenerateIssueCode(issueLabel, ordinal),
                    PublicationDate = publicationDate,
                    ActualDate = ReadDateTime(metadata, "ActualPublishDate"),
                    IssuePublishQuantity = line.Quantity > 0 && line.Quantity <= int.MaxValue
                        ? (int)line.Quantity
                        : 0,
                    Notes = ReadString(metadata, "Notes"),
                    Status = status,
                    IsSkipped = isSkipped || status == SerialIssueStatus.NotIssued,
                    IsTracked = true
                };
            })
            .Where(item => item != null)
            .Cast<SerialPredictionItemModel>()
            .OrderBy(item => item.IssueOrdinal)
            .ToList();
    }

    /// <summary>
    /// Writes every subscription setting under the keys that MapToSerialOrderModel reads back.
    /// Numbers and flags are stored as invariant-culture strings, GUIDs are typed MediaItemId, and
    /// the prediction list is stored as JSON.
    /// </summary>
    private static void MapSubscriptionMetadata(
        List<MetadataValue> metadata,
        SerialOrderModel model,
        IReadOnlyCollection<SerialPredictionItemModel> predictions)
    {
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "CatalogId", model.CatalogId, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "ClassificationCode", model.ClassificationCode, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "LibraryId", model.LibraryId, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "WarehouseId", model.WarehouseId, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "CreateDkcb", ToMetadataValue(model.CreateDkcb), MetafieldTypeEnum.Boolean);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "IrregularSkipSequence", ToMetadataValue(model.IrregularSkipSequence), MetafieldTypeEnum.Boolean);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "ManualHistoryUpdate", ToMetadataValue(model.ManualHistoryUpdate), MetafieldTypeEnum.Boolean);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "InternalNote", model.InternalNote, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "NotificationTemplateId", model.NotificationTemplateId, MetafieldTypeEnum.Text);
        // The "O" round-trip format keeps the DateTimeKind, and ReadDateTime restores it with
        // DateTimeStyles.RoundtripKind.
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "FirstIssueDate", model.FirstIssueDate.ToString("O", CultureInfo.InvariantCulture), MetafieldTypeEnum.DateTime);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "FrequencyDefinitionId", model.FrequencyDefinitionId.ToString(), MetafieldTypeEnum.MediaItemId);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "FrequencyDescription", model.FrequencyDescription, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "QuantityValue", ToMetadataValue(model.QuantityValue), MetafieldTypeEnum.Number);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "NumberingPatternId", model.NumberingPatternId.ToString(), MetafieldTypeEnum.MediaItemId);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "NumberingPatternName", model.NumberingPatternName, MetafieldTypeEnum.Text);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "StartX", ToMetadataValue(model.StartX), MetafieldTypeEnum.Number);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "StartY", ToMetadataValue(model.StartY), MetafieldTypeEnum.Number);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "StartZ", ToMetadataValue(model.StartZ), MetafieldTypeEnum.Number);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "ManagedX", ToMetadataValue(model.ManagedX), MetafieldTypeEnum.Number);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "ManagedY", ToMetadataValue(model.ManagedY), MetafieldTypeEnum.Number);
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "ManagedZ", ToMetadataValue(model.ManagedZ), MetafieldTypeEnum.Number);
        // The serialized predictions include the IssueCode and Status that BuildSerialIssue has
        // already written onto them, because the term is built before this runs.
        MetadataFieldHelper.UpdateOrInsertMetadata(metadata, "Predictions", JsonSerializer.Serialize(predictions), MetafieldTypeEnum.ExtendedMetafield);
    }

    /// <summary>
    /// Runs the application and actor checks before the model checks, so a null actor is reported
    /// ahead of any model error.
    /// </summary>
    private static void ValidateContext(Guid applicationId, SerialOrderModel model, RequestUser actor)
    {
        ValidateApplicationAndActor(applicationId, actor);
        ValidateRequestModel(model);
    }

    /// <summary>
    /// Checks every field that PublishSerialIssue relies on; the last check, delegated to
    /// ValidateFinalStatus, limits which statuses a confirmation may set.
    /// </summary>
    private static void ValidatePublishRequest(
        Guid applicationId,
        SerialIssueConfirmRequest request,
        RequestUser actor)
    {
        ValidateApplicationAndActor(applicationId, actor);
        ArgumentNullException.ThrowIfNull(request);

        if (request.OrderId == Guid.Empty)
        {
            throw new ArgumentException("Serial subscription ID is required.", nameof(request));
        }

        // OrderFormId must be present, although the line item is looked up with the form id of the
        // validated issue and saved under the subscription's term id.
        if (request.OrderFormId == Guid.Empty)
        {
            throw new ArgumentException("Subscription term ID is required.", nameof(request));
        }

        if (request.IssueId == Guid.Empty)
        {
            throw new ArgumentException("Serial issue ID is required.", nameof(request));
        }

        if (string.IsNullOrWhiteSpace(request.IssueCode))
        {
            throw new ArgumentException("Serial issue code is required.", nameof(request));
        }

        if (request.IssuePublishQuantity <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Issue publish quantity must be greater than zero.");
        }

        if (!request.ActualDate.HasValue)
        {
            throw new ArgumentException("Actual publish date is required.", nameof(request));
        }

        // The length is checked before PublishSerialIssue trims the notes, so surrounding
        // whitespace counts toward the 500-character limit.
        if (request.Notes?.Length > 500)
        {
            throw new ArgumentException("Notes cannot exceed 500 characters.", nameof(request));
        }

        SerialIssueProgressionHelper.ValidateFinalStatus(request.Status);
    }

    /// <summary>
    /// Shared by every public method except GetSerialOrders, which checks the application id and a
    /// null actor on its own.
    /// </summary>
    private static void ValidateApplicationAndActor(Guid applicationId, RequestUser actor)
    {
        if (applicationId == Guid.Empty)
        {
            throw new ArgumentException("Application ID is required.", nameof(applicationId));
        }

        ArgumentNullException.ThrowIfNull(actor);

        if (actor.UserId == Guid.Empty)
        {
            throw new ArgumentException("Actor user ID is required.", nameof(actor));
        }
    }

    /// <summary>
    /// Checks the fields that creation needs to build the schedule and resolve the frequency and
    /// numbering pattern, then checks any supplied predictions against QuantityValue.
    /// </summary>
    private static void ValidateRequestModel(SerialOrderModel model)
    {
        ArgumentNullException.ThrowIfNull(model);

        if (string.IsNullOrWhiteSpace(model.CatalogId))
        {
            throw new ArgumentException("Catalog ID is required.", nameof(model));
        }

        if (model.FrequencyDefinitionId == Guid.Empty)
        {
            throw new ArgumentException("Frequency definition ID is required.", nameof(model));
        }

        if (model.NumberingPatternId == Guid.Empty)
        {
            throw new ArgumentException("Numbering pattern ID is required.", nameof(model));
        }

        // A FirstIssueDate left at its default value is rejected, because the first prediction's
        // date is taken from it.
        if (model.FirstIssueDate == default)
        {
            throw new ArgumentException("First issue date is required.", nameof(model));
        }

        if (model.QuantityValue <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(model), "Quantity value must be greater than zero.");
        }

        // Only the date parts are compared, so an end time earlier than the start time on the same
        // day still passes.
        if (model.SubscriptionStartDate.HasValue &&
            model.SubscriptionEndDate.HasValue &&
            model.SubscriptionEndDate.Value.Date < model.SubscriptionStartDate.Value.Date)
        {
            throw new ArgumentException("Subscription end date must be on or after the subscription start date.", nameof(model));
        }

        ValidateNonNegative(model.StartX, nameof(model.StartX));
        ValidateNonNegative(model.StartY, nameof(model.StartY));
        ValidateNonNegative(model.StartZ, nameof(model.StartZ));
        ValidateNonNegative(model.ManagedX, nameof(model.ManagedX));
        ValidateNonNegative(model.ManagedY, nameof(model.ManagedY));
        ValidateNonNegative(model.ManagedZ, nameof(model.ManagedZ));

        // Blank, "active" and "inactive" are accepted, trimmed and case-insensitive;
        // NormalizeStatus later stores only "active" or "inactive".
        if (!string.IsNullOrWhiteSpace(model.Status)
            && !IsActive(model.Status)
            && !string.Equals(model.Status.Trim(), "inactive", StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Serial order status is invalid.", nameof(model));
        }

        ValidatePredictions(model.Predictions, model.QuantityValue);
    }

    /// <summary>
    /// Null or empty input means the caller wants the default first issue. The null-item check runs
    /// first, so the later checks never read members of a null item. With QuantityValue 3, ordinals
    /// {1, 3} pass, {2, 3} fail the first-issue check and {1, 1} fail the uniqueness check.
    /// </summary>
    private static void ValidatePredictions(
        IReadOnlyCollection<SerialPredictionItemModel>? predictions,
        int quantityValue)
    {
        if (predictions == null || predictions.Count == 0)
        {
            return;
        }

        if (predictions.Any(item => item == null))
        {
            throw new ArgumentException("Predictions cannot contain null items.", nameof(predictions));
        }

        if (predictions.Any(item => item.IssueOrdinal <= 0 || item.IssueOrdinal > quantityValue))
        {
            throw new ArgumentException("Prediction ordinal must be between 1 and quantity value.", nameof(predictions));
        }

        if (predictions.All(item => item.IssueOrdinal != 1))
        {
            throw new ArgumentException("Predictions must contain the first issue.", nameof(predictions));
        }

        if (predictions.Any(item => string.IsNullOrWhiteSpace(item.IssueLabel)))
        {
            throw new ArgumentException("Prediction issue label is required.", nameof(predictions));
        }

        if (predictions.Any(item => item.PublicationDate == default))
        {
            throw new ArgumentException("Prediction publication date is required.", nameof(predictions));
        }

        if (predictions.GroupBy(item => item.IssueOrdinal).Any(group => group.Count() > 1))
        {
            throw new ArgumentException("Prediction ordinals must be unique.", nameof(predictions));
        }
    }

    /// <summary>
    /// Blank, malformed or literal "null" JSON all yield an empty list. Each issue read from JSON
    /// gets a generated code if it has none and is marked as tracked.
    /// </summary>
    private static IReadOnlyCollection<SerialPredictionItemModel> ReadPredictions(
        IEnumerable<MetadataValue> metadata)
    {
        var rawValue = ReadString(metadata, "Predictions");

        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return Array.Empty<SerialPredictionItemModel>();
        }

        try
        {
            var predictions = JsonSerializer.Deserialize<List<SerialPredictionItemModel>>(rawValue);
            predictions?.ForEach(prediction =>
            {
                if (string.IsNullOrWhiteSpace(prediction.IssueCode))
                {
                    prediction.IssueCode = GenerateIssueCode(prediction.IssueLabel, prediction.IssueOrdinal);
                }

                prediction.IsTracked = true;
            });
            return predictions ?? [];
        }
        catch (JsonException)
        {
            return Array.Empty<SerialPredictionItemModel>();
        }
    }

    /// <summary>
    /// Returns the first field whose name matches case-insensitively, trimmed, or null when the
    /// field is missing or blank.
    /// </summary>
    private static string? ReadString(IEnumerable<MetadataValue> metadata, string fieldName)
    {
        return EmptyToNull(metadata
            .FirstOrDefault(item => string.Equals(item.FieldName, fieldName, StringComparison.OrdinalIgnoreCase))
            ?.FieldValues);
    }

    /// <summary>
    /// Accepts "True" or "False" in any case, or an integer where any non-zero value is true.
    /// Missing or other text, such as "yes", reads as false.
    /// </summary>
    private static bool ReadBoolean(IEnumerable<MetadataValue> metadata, string fieldName)
    {
        var value = ReadString(metadata, fieldName);
        return bool.TryParse(value, out var boolValue)
            ? boolValue
            : int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var intValue) && intValue != 0;
    }

    /// <summary>
    /// A missing or non-integer value reads as 0, which MapPredictions treats as an invalid
    /// ordinal.
    /// </summary>
    private static int ReadInt32(IEnumerable<MetadataValue> metadata, string fieldName)
    {
        return int.TryParse(
            ReadString(metadata, fieldName),
            NumberStyles.Integer,
            CultureInfo.InvariantCulture,
            out var value)
            ? value
            : 0;
    }

    private static Guid ReadGuid(IEnumerable<MetadataValue> metadata, string fieldName)
    {
        return Guid.TryParse(ReadString(metadata, fieldName), out var value)
            ? value
            : Guid.Empty;
    }

    /// <summary>
    /// Returns null instead of a default date when the value is missing or unparseable, so callers
    /// can choose their own fallback.
    /// </summary>
    private static DateTime? ReadDateTime(IEnumerable<MetadataValue> metadata, string fieldName)
    {
        return DateTime.TryParse(
            ReadString(metadata, fieldName),
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var value)
            ? value
            : null;
    }

    /// <summary>
    /// Tries a plain date first, then a full timestamp reduced to its date part. It returns
    /// default(DateOnly) when neither parses, which MapPredictions treats as a missing date.
    /// </summary>
    private static DateOnly ReadDateOnly(IEnumerable<MetadataValue> metadata, string fieldName)
    {
        var rawValue = ReadString(metadata, fieldName);

        if (DateOnly.TryParse(rawValue, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value))
        {
            return value;
        }

        return DateTime.TryParse(
            rawValue,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out var dateTime)
            ? DateOnly.FromDateTime(dateTime)
            : default;
    }

    /// <summary>
    /// Invariant formatting writes true as "True" and numbers without group separators, which
    /// ReadBoolean and ReadInt32 parse back.
    /// </summary>
    private static string ToMetadataValue<T>(T value) where T : IConvertible
    {
        return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    }

    private static void ValidateNonNegative(int value, string propertyName)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(propertyName, $"{propertyName} cannot be negative.");
        }
    }

    /// <summary>
    /// A null or whitespace status counts as active; any other text except a trimmed,
    /// case-insensitive "active" counts as inactive.
    /// </summary>
    private static bool IsActive(string? status)
    {
        return string.IsNullOrWhiteSpace(status)
            || string.Equals(status.Trim(), "active", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeStatus(string? status)
    {
        return IsActive(status) ? "active" : "inactive";
    }

    /// <summary>
    /// Returns the first non-blank value trimmed, or an empty string, so callers never get null.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }

    private static string? EmptyToNull(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Returns null unless both parts are non-blank, which lets FirstNonEmpty fall through to the
    /// next candidate.
    /// </summary>
    private static string? JoinIssueName(string? catalogName, string? issueLabel)
    {
        return string.IsNullOrWhiteSpace(catalogName) || string.IsNullOrWhiteSpace(issueLabel)
            ? null
            : $"{catalogName.Trim()} - {issueLabel.Trim()}";
    }

    /// <summary>
    /// Cuts by UTF-16 code units, so the value must not be null.
    /// </summary>
    private static string Truncate(string value, int maxLength)
    {
        return value.Length <= maxLength ? value : value[..maxLength];
    }

    /// <summary>
    /// Builds an upper-case code from the label. Diacritics are removed through FormD
    /// decomposition, and each run of other characters becomes one underscore, with leading and
    /// trailing runs dropped. For example, "Số 5 (đặc biệt)" becomes "SO_5_DAC_BIET".
    /// </summary>
    private static string GenerateIssueCode(string? issueLabel, int issueOrdinal)
    {
        var normalized = (issueLabel ?? string.Empty).Normalize(NormalizationForm.FormD);
        var result = new StringBuilder(normalized.Length);
        var previousWasSeparator = false;

        foreach (var character in normalized)
        {
            var category = CharUnicodeInfo.GetUnicodeCategory(character);

            if (category == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }

            // The letters đ and Đ have no FormD decomposition, so they are mapped to 'D' by hand.
            var mappedCharacter = character is 'đ' or 'Đ'
                ? 'D'
                : character;

            if (char.IsLetterOrDigit(mappedCharacter))
            {
                if (previousWasSeparator && result.Length > 0)
                {
                    result.Append('_');
                }

                result.Append(char.ToUpperInvariant(mappedCharacter));
                previousWasSeparator = false;
                continue;
            }

            // The flag is set only after something has been written, so separators at the start of
            // the label never produce an underscore, and a trailing run sets the flag but writes
            // nothing.
            previousWasSeparator = result.Length > 0;
        }

        // A label with no letters or digits, such as "***" at ordinal 4, yields "ISSUE_4".
        return result.Length == 0
            ? $"ISSUE_{issueOrdinal.ToString(CultureInfo.InvariantCulture)}"
            : result.ToString();
    }

    /// <summary>
    /// Returns null for a blank keyword. Otherwise it trims the keyword, removes a single leading
    /// "?" or "*", and adds a trailing "*" when no wildcard is left. For example, "*abc" becomes
    /// "abc*", "ab?c" is unchanged and a lone "*" stays "*".
    /// </summary>
    private static string? BuildFullTextSearch(string? keyword)
    {
        if (string.IsNullOrWhiteSpace(keyword))
        {
            return null;
        }

        var normalized = keyword.Trim();

        if (normalized.StartsWith('?') || normalized.StartsWith('*'))
        {
            normalized = normalized[1..];
        }

        return normalized.Contains('*') || normalized.Contains('?')
            ? normalized
            : $"{normalized}*";
    }
}
