/*
 * Handles querying, creating and deleting variant nodes in the node store, and rewrites each
 * parent's 852j and 852b metadata from its current children after every change. Filtering asks the
 * library search service for ids first, then loads the nodes by id in search order. If search
 * returns null or throws, it falls back to a node-store query unless the caller disabled that.
 * Batch creation validates numbering and warehouse, generates codes, builds variants from the
 * parent, saves them, enqueues search indexing and then calls ReUpdateNode. The serial-issue path
 * validates right away but defers creation and re-parenting to a Hangfire job. Deletion skips
 * variants referenced by order line items but updates parents before reporting that.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.OrderService.Business;
using GALREVAN.SearchService.Business;
using GALREVAN.SLibrary.Business.Node.FilenetRecord;
using GALREVAN.SLibrary.Business.Node.Variant.Interceptors;
using GALREVAN.SLibrary.Business.Node.Variant.Models;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SLibrary.Common.LibraryHelper;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using GALREVAN.SLibrary.Models;
using GALREVAN.SWarehouse.Business.Stock.StockLocation;
using System.Linq.Expressions;
using System.Diagnostics;
using System.Text.Json;
using LinqKit;
using Hangfire;
using Microsoft.Extensions.Logging;
using VariantRequestModel = GALREVAN.SLibrary.Business.Node.Variant.Models.VariantRequestModel;
using LegacyVariantRequestModel = GALREVAN.SLibrary.Models.VariantRequestModel;
using CompareModel = GALREVAN.Metadata.Models.Query.CompareModel;

namespace GALREVAN.SLibrary.Business.Node.Variant;

public class VariantService : IVariantService
{
    /// <summary>
    /// Node type value used as the search ObjectType, as the node-store Type filter, and in
    /// EnsureVariant and DeleteLegacyAsync to reject nodes of any other type.
    /// </summary>
    public const string VARIANT = "variant";

    private readonly INodeService _nodeService;
    private readonly IStockLocationRepository _stockLocationRepository;
    private readonly ILoggingService _loggingService;
    private readonly IOrderLineItemService _orderLineItemService;
    private readonly ILibrarySearchService _librarySearchService;
    /// <summary>
    /// Optional: when it is null, ReUpdateNode saves the rewritten parent through
    /// _nodeService.SaveAsync instead.
    /// </summary>
    private readonly IFilenetRecordService? _filenetRecordService;
    private readonly ILogger<VariantService> _logger;

    /// <summary>
    /// Delegates with a null record service, so parents rewritten by this instance are saved
    /// through the node service.
    /// </summary>
    public VariantService(
        INodeService nodeService,
        IStockLocationRepository stockLocationRepository,
        ILoggingService loggingService,
        IOrderLineItemService orderLineItemService,
        ILibrarySearchService librarySearchService,
        ILogger<VariantService> logger)
        : this(nodeService, stockLocationRepository, loggingService, orderLineItemService, librarySearchService, filenetRecordService: null, logger)
    {
    }

    public VariantService(
        INodeService nodeService,
        IStockLocationRepository stockLocationRepository,
        ILoggingService loggingService,
        IOrderLineItemService orderLineItemService,
        ILibrarySearchService librarySearchService,
        IFilenetRecordService? filenetRecordService,
        ILogger<VariantService> logger)
    {
        _nodeService = nodeService;
        _stockLocationRepository = stockLocationRepository;
        _loggingService = loggingService;
        _orderLineItemService = orderLineItemService;
        _librarySearchService = librarySearchService;
        _filenetRecordService = filenetRecordService;
        _logger = logger;
    }

    /// <summary>
    /// Default entry point: a failed or null search result falls back to the node store.
    /// </summary>
    public Task<Pagination<VariantResponseModel>> FilterAsync(Guid applicationId, VariantQueryModel queryModel)
        => FilterAsync(applicationId, queryModel, allowNodeStoreFallback: true);

    public async Task<Pagination<VariantResponseModel>> FilterAsync(
        Guid applicationId,
        VariantQueryModel queryModel,
        bool allowNodeStoreFallback)
    {
        try
        {
            // BuildSearchDocumentQuery clamps page and page size to at least 1. Search returns
            // documents whose string Id is parsed below.
            var searchQuery = BuildSearchDocumentQuery(applicationId, queryModel);
            var searchResult = await _librarySearchService.FilterAsync(searchQuery);

            if (searchResult != null)
            {
                // Ids that don't parse become Guid.Empty and are dropped. Distinct keeps the first
                // occurrence, so the list stays in search ranking order: ["g1", "bad", "g1"] gives
                // [g1].
                var ids = searchResult.Content
                    .Select(document => Guid.TryParse(document.Id, out var id) ? id : Guid.Empty)
                    .Where(id => id != Guid.Empty)
                    .Distinct()
                    .ToList();

                // With no usable id, an empty page is returned but the paging counts still come
                // from search, so TotalRecords can be non-zero here.
                if (ids.Count == 0)
                {
                    return new Pagination<VariantResponseModel>
                    {
                        Content = new List<VariantResponseModel>(),
                        CurrentPage = searchResult.CurrentPage,
                        PageSize = searchResult.PageSize,
                        TotalPages = searchResult.TotalPages,
                        NumberOfRecords = searchResult.NumberOfRecords,
                        TotalRecords = searchResult.TotalRecords
                    };
                }

                // All nodes are fetched in one call and keyed by Id. ToDictionary throws if the
                // same Id comes back twice.
                var variantNodes = (await _nodeService.ListByIdsAsync(applicationId, ids)).ToDictionary(x => x.Id);
                // Walks the ids rather than the nodes so the search order is kept. Ids the node
                // store did not return are dropped, so Content can be shorter than
                // NumberOfRecords.
                var content = ids
                    .Select(id => variantNodes.TryGetValue(id, out var variant) ? variant : null)
                    .Where(variant => variant != null)
                    .Select(variant => MapToResponse(variant!))
                    .ToList();

                return new Pagination<VariantResponseModel>
                {
                    Content = content,
                    CurrentPage = searchResult.CurrentPage,
                    PageSize = searchResult.PageSize,
                    TotalPages = searchResult.TotalPages,
                    NumberOfRecords = searchResult.NumberOfRecords,
                    TotalRecords = searchResult.TotalRecords
                };
            }
        }
        catch (Exception searchEx)
        {
            // Khi caller yêu cầu không fallback, bubble
            // exception để handler trả lỗi thay vì trả kết quả từ Node store.
            if (!allowNodeStoreFallback)
            {
                // With fallback disabled the search error is wrapped and rethrown. With fallback
                // allowed the exception is swallowed and control falls through to the node-store
                // query below.
                throw new InvalidOperationException("VariantSearchUnavailable", searchEx);
            }
        }

        // Reached with fallback disabled only when search returned null, so this exception has no
        // inner exception.
        if (!allowNodeStoreFallback)
        {
            throw new InvalidOperationException("VariantSearchUnavailable");
        }

        // Fallback sang .NET Node store khi Search Service không khả dụng.
        var fallbackSw = Stopwatch.StartNew();
        // The single Code becomes a one-element Codes list, and page values are clamped as in the
        // search query. Unlike the search query, this one carries no CreatedOnDate range and no
        // Filters.
        var fetchedData = await _nodeService.GetAllAsync(applicationId, new NodeQueryModel
        {
            ApplicationId = applicationId,
            Type = VARIANT,
            CurrentPage = Math.Max(1, queryModel.CurrentPage),
            PageSize = Math.Max(1, queryModel.PageSize),
            Sort = queryModel.Sort,
            Codes = string.IsNullOrWhiteSpace(queryModel.Code) ? null : new[] { queryModel.Code },
            ListTextSearch = queryModel.ListTextSearch,
            ParentId = queryModel.ParentId,
            MetaDataQueries = queryModel.MetaDataQueries
        });
        fallbackSw.Stop();
        var fallbackNodeQueryMs = fallbackSw.ElapsedMilliseconds;

        fallbackSw.Restart();
        var fallbackContent = fetchedData.Content.Select(MapToResponse).ToList();
        fallbackSw.Stop();
        var fallbackMapMs = fallbackSw.ElapsedMilliseconds;

        return new Pagination<VariantResponseModel>
        {
            Content = fallbackContent,
            CurrentPage = fetchedData.CurrentPage,
            PageSize = fetchedData.PageSize,
            TotalPages = fetchedData.TotalPages,
            NumberOfRecords = fetchedData.NumberOfRecords,
            TotalRecords = fetchedData.TotalRecords
        };
    }

    /// <summary>
    /// EnsureVariant throws NodeNotFound for a missing or non-variant node, and MapToResponse
    /// always builds an object, so this never returns null despite the nullable type.
    /// </summary>
    public async Task<VariantResponseModel?> GetByIdAsync(Guid applicationId, Guid id)
    {
        var node = await _nodeService.FindAsync(applicationId, id);
        EnsureVariant(node);
        return MapToResponse(node!);
    }

    public async Task<VariantResponseModel?> FindByCodeAsync(Guid applicationId, string code)
    {
        // The code is trimmed before lookup; a null code throws before the node service is called.
        var node = await _nodeService.FindByCodeAsync(applicationId, code.Trim());
        EnsureVariant(node);
        return MapToResponse(node!);
    }

    /// <summary>
    /// Runs the synchronous batch SaveAsync, so the response holds every created variant. The
    /// serial-issue fields copied by ToLegacyModel are not used on this path.
    /// </summary>
    public async Task<IEnumerable<VariantResponseModel>> CreateAsync(Guid applicationId, VariantRequestModel model, RequestUser actor)
        => (await SaveAsync(applicationId, ToLegacyModel(model), actor)).Select(MapToResponse).ToList();

    /// <summary>
    /// Goes through the overload that only queues a Hangfire job and returns an empty list, so this
    /// response is always empty.
    /// </summary>
    public async Task<IEnumerable<VariantResponseModel>> CreateForSerialIssuesAsync(Guid applicationId, VariantRequestModel model, RequestUser actor)
        => (await SaveAsync(applicationId, ToLegacyModel(model), model.SerialIssueIds ?? [], actor)).Select(MapToResponse).ToList();

    public async Task<IEnumerable<VariantResponseModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor)
        => (await DeleteLegacyAsync(applicationId, ids, actor)).Select(MapToResponse).ToList();

    #region Legacy methods

    /// <summary>
    /// Gắn serial issue vào ĐKCB (PatchUpdateInfo serial-issue.parentid = variantId).
    /// </summary>
    public async Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(
        Guid applicationId,
        Guid variantId,
        SerialIssueRequestModel model,
        RequestUser actor)
    {
        // The target must exist and be a variant before any serial issue is touched.
        var variant = await _nodeService.FindAsync(applicationId, variantId);
        EnsureVariant(variant);

        if (model.SerialIssueIds == null || !model.SerialIssueIds.Any())
        {
            return new List<NodeFullResponseModel>();
        }

        // Ids are non-empty here, so GetSerialIssues cannot throw for missing input. It returns
        // only published serial-issue nodes, so other ids are skipped without error.
        var serialIssues = await GetSerialIssues(applicationId, model.SerialIssueIds);
        if (!serialIssues.Any())
        {
            return new List<NodeFullResponseModel>();
        }

        // The edits are made on the result of Clone: each issue is pointed at the variant and
        // reset to Draft before the patch call.
        var updatedNodes = serialIssues.Clone();
        updatedNodes.ForEach(node =>
        {
            node.ParentId = variantId;
            node.StatusObj = StatusEnum.Draft;
        });

        return await _nodeService.PatchUpdateInfoAsync(applicationId, updatedNodes, false, actor);
    }

    /// <summary>
    /// Tạo 1 ĐKCB cho các serial issue: kiểm tra đầu vào rồi đưa việc tạo vào hàng đợi nền (Hangfire).
    /// </summary>
    public async Task<IEnumerable<NodeFullResponseModel>> SaveAsync(
        Guid applicationId,
        LegacyVariantRequestModel model,
        IEnumerable<Guid> serialIssueIds,
        RequestUser actor)
    {
        // Only one variant may be created per serial-issue request. This is checked before
        // PrepareRegistrationAsync, so its 1..50 range check always sees 1 here.
        if (model.RecordNumber != 1)
        {
            throw new ArgumentException("SerialIssueVariantQuantityMustBeOne");
        }

        // The result is discarded. The call runs the numbering, warehouse and code-uniqueness
        // checks so a bad request fails now rather than inside the job. The job runs them again,
        // so a code taken in between fails there.
        await PrepareRegistrationAsync(applicationId, model);

        // The deduplicated list is what the job receives.
        var issueIds = (serialIssueIds ?? Array.Empty<Guid>()).Distinct().ToList();
        // GetRecordId requires all matched serial issues to share one TypeNewspaper value that
        // parses as a Guid. That node must exist now, and the job later uses it as the variant's
        // parent.
        var recordId = GetRecordId(await GetSerialIssues(applicationId, issueIds, model));
        if (await _nodeService.FindAsync(applicationId, recordId) == null)
        {
            throw new ArgumentException("ParentNodeNotFound");
        }

        // Hangfire serializes the call's arguments and later invokes this public method on an
        // instance created by its job activator. model, issueIds and actor therefore must survive
        // serialization.
        BackgroundJob.Enqueue(() => ProcessSaveInBackground(applicationId, model, issueIds, actor));
        // Returns at once; success here only means the job was queued.
        return Enumerable.Empty<NodeFullResponseModel>();
    }

    public async Task ProcessSaveInBackground(
        Guid applicationId,
        LegacyVariantRequestModel model,
        IEnumerable<Guid> serialIssueIds,
        RequestUser actor)
    {
        // The job repeats the quantity check on the arguments it was given.
        if (model.RecordNumber != 1)
        {
            throw new ArgumentException("SerialIssueVariantQuantityMustBeOne");
        }

        // Serial issues are read again at run time, so the parent reflects their state when the
        // job runs, not when it was queued.
        var serialIssues = await GetSerialIssues(applicationId, serialIssueIds, model);
        // The parent is always taken from the serial issues' TypeNewspaper, overwriting any
        // ParentId sent in the request.
        model.ParentId = GetRecordId(serialIssues);

        var created = (await SaveAsync(applicationId, model, actor)).ToList();
        // If nothing was created, no serial issue is re-parented.
        if (!created.Any())
        {
            return;
        }

        // Patch entities carry only Id, ParentId, Type and Status. Every issue points at
        // created[0], which is the only variant because RecordNumber is 1.
        var updatedIssues = serialIssues
            .Select(node => new NodeEntity
            {
                Id = node.Id,
                ParentId = created[0].Id,
                Type = "serial-issue",
                StatusObj = StatusEnum.Draft
            })
            .ToList();

        await _nodeService.PatchUpdateInfoAsync(applicationId, updatedIssues, false, actor);
    }

    /// <summary>
    /// Tạo batch ĐKCB (1..50 ĐKCB mỗi request).
    /// Business rules:
    /// - ĐKCB sinh theo Prefix/Suffix/số bắt đầu/bước nhảy/padding; mã không được trùng.
    /// - ĐKCB được dựng từ cha (LibraryHelper.BuildNodeVariant).
    /// - Sau insert: cập nhật lại cha với 852j/852b.
    /// </summary>
    public async Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, LegacyVariantRequestModel model, RequestUser actor)
    {
        // Checked before any numbering or warehouse rule, so a missing parent reports
        // ParentIdNotNull first.
        if (model.ParentId == Guid.Empty)
        {
            throw new ArgumentException("ParentIdNotNull");
        }

        // Codes come back in generation order, together with the name of the warehouse referenced
        // by field 952b.
        var (codes, stockLocationName) = await PrepareRegistrationAsync(applicationId, model);

        var parent = await _nodeService.FindAsync(applicationId, model.ParentId)
            ?? throw new ArgumentException("ParentNodeNotFound");
        // The parent is mapped to an entity because BuildNodeVariant is called on it. The title is
        // built from the parent's content metadata.
        var parentNode = parent.AutoMap<NodeFullResponseModel, NodeEntity>();
        var title = BuildParentTitle(parent.MetadataContentObj);

        // One variant per generated code, in code order. Each variant receives its own Clone() of
        // the request metadata rather than one shared object.
        var variants = codes
            .Select(code => parentNode.BuildNodeVariant(model.MetadataObj.Clone(), code, stockLocationName, title))
            .ToList();

        // All variants are saved in one call. The returned nodes supply the ids to index, the
        // codes to log, and the return value.
        var created = await _nodeService.SaveAsync(applicationId, variants, false, actor);

        // Enqueue index các ĐKCB vừa tạo qua Hangfire: nếu enqueue lỗi thì log,
        // không bỏ dở quy trình tạo.
        EnqueueSearchIndex(applicationId, created.Select(node => node.Id));

        // Cập nhật lại cha sau khi thêm
        await ReUpdateNode(applicationId, parent.Id, actor);
        
        // Lists the created codes separated by single spaces.
        var messageLog =
            "Thêm mới ĐKCB thành công [ĐKCB]: " + string.Join(' ', created.Select(n => n.Code));
        await _loggingService.TrackEventAsync(applicationId, actor, "", ActionEvent.RecordReceipt, "", "", messageLog, DateTime.Now);
        return created;
    }

    /// <summary>
    /// Enqueue index của một batch node qua Hangfire.
    /// Tách khỏi pipeline create: lỗi enqueue chỉ log, KHÔNG fail tạo node.
    /// </summary>
    private void EnqueueSearchIndex(Guid applicationId, IEnumerable<Guid> variantIds)
    {
        // Empty and duplicate ids are removed, and no job is queued when none remain.
        var ids = variantIds.Where(id => id != Guid.Empty).Distinct().ToList();
        if (ids.Count == 0)
        {
            return;
        }

        try
        {
            // The id list is serialized into the job, and VariantSearchIndexJob is instantiated by
            // Hangfire when the job runs.
            BackgroundJob.Enqueue<VariantSearchIndexJob>(job => job.IndexManyAsync(applicationId, ids));
        }
        catch (Exception ex)
        {
            // The error is logged and swallowed so the surrounding create still completes.
            _logger.LogError(ex, "Không thể enqueue index {Count} ĐKCB", ids.Count);
        }
    }

    /// <summary>
    /// Checks run in a fixed order, so the first failing rule decides which error message the
    /// caller sees.
    /// </summary>
    private async Task<(List<string> Codes, string StockLocationName)> PrepareRegistrationAsync(
        Guid applicationId,
        LegacyVariantRequestModel model)
    {
        if (model.RecordNumber > 50)
        {
            throw new ArgumentException("QuantityLessThan50");
        }

        if (model.RecordNumber < 1)
        {
            throw new ArgumentException("QuantityMustBePositive");
        }

        if (string.IsNullOrWhiteSpace(model.Prefix))
        {
            throw new ArgumentException("VariantPrefixRequired");
        }
        if (model.Padding < 0 || model.Padding > 1000)
        {
            throw new ArgumentException("VariantPaddingInvalid");
        }
        if (model.NumberIncrement < 1)
        {
            throw new ArgumentException("VariantNumberIncrementInvalid");
        }
        // The last number is computed in long so it cannot wrap before the comparison. For
        // example, NumberNext 2147483600 with 50 records and step 1 gives a last number of
        // 2147483649, which exceeds int.MaxValue and is rejected.
        if (model.NumberNext < 0 || model.NumberNext + (long)(model.RecordNumber - 1) * model.NumberIncrement > int.MaxValue)
        {
            throw new ArgumentException("VariantNumberRangeInvalid");
        }

        // Field 952b must hold a Guid. A missing metadata list, a missing field or an unparseable
        // value all become Guid.Empty and produce the same VariantWarehouseRequired error.
        var warehouseId = Guid.TryParse(model.MetadataObj?.GetMetaFieldValue("952b"), out var parsedWarehouseId)
            ? parsedWarehouseId
            : Guid.Empty;
        if (warehouseId == Guid.Empty)
        {
            throw new ArgumentException("VariantWarehouseRequired");
        }

        var stockLocation = await _stockLocationRepository.FindAsync(applicationId, warehouseId);
        if (stockLocation == null)
        {
            throw new ArgumentException("VariantWarehouseNotFound");
        }

        // Only the numbering settings go into the lot model. The count is passed separately to
        // GenerateCodes.
        var generationModel = new LotModel
        {
            Prefix = model.Prefix,
            Suffix = model.Suffix,
            NumberNext = model.NumberNext,
            NumberIncrement = model.NumberIncrement,
            Padding = model.Padding
        };
        var codes = LibraryHelper.GenerateCodes(generationModel, model.RecordNumber).ToList();
        // The code query has no Type filter, so a code used by a node of any type counts as a
        // clash. One clash rejects the whole batch.
        var existingVariants = await _nodeService.ListAllAsync(applicationId, new NodeQueryModel
        {
            Codes = codes,
            CurrentPage = 1,
            PageSize = 9999
        });
        if (existingVariants.Any())
        {
            throw new ArgumentException("CodeExists");
        }

        return (codes, stockLocation.Name);
    }

    /// <summary>
    /// Xóa batch ĐKCB — chỉ cho phép xóa node chưa nằm trong item đơn hàng nào.
    /// </summary>
    public async Task<IEnumerable<NodeFullResponseModel>> DeleteLegacyAsync(Guid applicationId, IEnumerable<Guid> variantIds, RequestUser actor)
    {
        // Duplicates are removed before the limit is checked. For example, 25 ids containing 5
        // repeats count as 20 and pass.
        var ids = variantIds.Distinct().ToList();
        if (ids.Count == 0)
        {
            return new List<NodeFullResponseModel>();
        }

        if (ids.Count > 20)
        {
            throw new Exception("DkcbLessThan20");
        }

        // Ids that are not found, or whose node is not a variant, are dropped without error.
        var variants = (await _nodeService.ListAllAsync(applicationId, new NodeQueryModel
        {
            ListId = ids
        })).Where(node => node.Type == VARIANT).ToList();

        // Line items are matched by variant Code, not Id, because ItemId is compared against Code
        // below.
        var lineItems = await _orderLineItemService.GetAllAsync(applicationId, new OrderLineItemQueryModel
        {
            CurrentPage = 1,
            PageSize = 9999,
            ListItemId = variants.Select(node => node.Code).ToList()
        });

        var borrowedCodes = lineItems.Content
            .DistinctBy(item => item.ItemId)
            .Select(item => item.ItemId)
            .ToHashSet();

        // For example, with 5 variants of which 2 appear in line items, 3 are deleted and the
        // exception at the end is still thrown.
        var deletable = variants.Where(node => !borrowedCodes.Contains(node.Code)).ToList();
        var deleted = new List<NodeEntity>();
        foreach (var item in deletable)
        {
            // Deletes run one at a time. The entity each call returns supplies the ParentId and
            // Code used next.
            deleted.Add(await _nodeService.DeleteAsync(applicationId, VARIANT, item.Id, actor));
        }

        // One ReUpdateNode call per distinct parent, passing the deleted codes so they leave 852j
        // even if the child query still returns those nodes.
        foreach (var parentGroup in deleted.Where(node => node.ParentId.HasValue).GroupBy(node => node.ParentId!.Value))
        {
            await ReUpdateNode(applicationId, parentGroup.Key, actor, parentGroup.Select(node => node.Code));
        }

        var results = deleted.AutoMap<NodeEntity, NodeFullResponseModel>();
        if (results.Any())
        {
            var message =
                "Xóa thành công ĐKCB [ĐKCB]: "
                + string.Join(' ', results.Select(x => x.Code));
            await _loggingService.TrackEventAsync(applicationId, actor, "", ActionEvent.RecordReceipt, "", "", message, DateTime.Now);
        }

        // By the time this is thrown, the deletions, parent updates and log entry above have
        // already happened, and results is not returned to the caller.
        if (variants.Count != deletable.Count)
        {
            throw new Exception("OrderContainDkcb");
        }

        return results;
    }

    /// <summary>
    /// Update cha sau khi thêm/xóa ĐKCB.
    /// 852j = ký hiệu còn lại + mã ĐKCB hiện có, nhóm theo kho.
    /// 852b = danh sách kho.
    /// </summary>
    private async Task ReUpdateNode(
        Guid applicationId,
        Guid parentNodeId,
        RequestUser actor,
        IEnumerable<string>? deletedCodes = null)
    {
        // A missing parent leaves nothing to rewrite.
        var parent = await _nodeService.FindAsync(applicationId, parentNodeId);
        if (parent == null)
        {
            // Parent không tồn tại — bỏ qua.
            return;
        }
        // Current children of the parent. OrderBy below is stable, so children with equal
        // LastModifiedOnDate keep the order this query returns.
        var upvalues = await _nodeService.ListAllAsync(applicationId, new NodeQueryModel
        {
            ParentId = parent.Id,
            Type = VARIANT,
            Sort = "-Code"
        });

        var parentNode = parent.AutoMap<NodeFullResponseModel, NodeEntity>();
        // When the content metadata is null, sourceMetadata is the MetadataObj list itself, so
        // both SetOrAddMetaField pairs below edit the same list. If both are null, two separate
        // new lists are used.
        var sourceMetadata = parentNode.MetadataContentObj ?? parentNode.MetadataObj ?? new List<MetaField>();
        parentNode.MetadataObj ??= new List<MetaField>();
        // Deleted codes are trimmed and compared case-insensitively.
        var deletedSet = (deletedCodes ?? [])
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The first non-null 852j found wins, searched in this order: mapped content, mapped
        // metadata, then the parent's own content and metadata.
        var symbol = sourceMetadata.FirstOrDefault(x => string.Equals(x.FieldName, "852j", StringComparison.OrdinalIgnoreCase))?.FieldValues
            ?? parentNode.MetadataObj?.FirstOrDefault(x => string.Equals(x.FieldName, "852j", StringComparison.OrdinalIgnoreCase))?.FieldValues
            ?? parent.MetadataContentObj?.FirstOrDefault(x => string.Equals(x.FieldName, "852j", StringComparison.OrdinalIgnoreCase))?.FieldValues
            ?? parent.MetadataObj?.FirstOrDefault(x => string.Equals(x.FieldName, "852j", StringComparison.OrdinalIgnoreCase))?.FieldValues
            ?? string.Empty;
        var holdings = sourceMetadata.FirstOrDefault(x => string.Equals(x.FieldName, "852b", StringComparison.OrdinalIgnoreCase))?.FieldValues
            ?? parentNode.MetadataObj?.FirstOrDefault(x => string.Equals(x.FieldName, "852b", StringComparison.OrdinalIgnoreCase))?.FieldValues
            ?? parent.MetadataContentObj?.FirstOrDefault(x => string.Equals(x.FieldName, "852b", StringComparison.OrdinalIgnoreCase))?.FieldValues
            ?? parent.MetadataObj?.FirstOrDefault(x => string.Equals(x.FieldName, "852b", StringComparison.OrdinalIgnoreCase))?.FieldValues;
        // The old 852j is split on ';' and ','. For example, " A1,A2; B1;" gives A1, A2 and B1,
        // minus any deleted codes.
        var upvaluesList = symbol.Split([';', ','], StringSplitOptions.RemoveEmptyEntries)
            .Select(code => code.Trim())
            .Where(code => !string.IsNullOrWhiteSpace(code) && !deletedSet.Contains(code))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var variantsKeepingParent = (upvalues ?? Enumerable.Empty<NodeEntity>())
            .Where(node => !deletedSet.Contains(node.Code?.Trim() ?? string.Empty))
            .ToList();
        var variantCodesSet = variantsKeepingParent
            .Select(node => node.Code?.Trim())
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Old 852j entries with no matching current child are kept and placed ahead of the
        // children's codes.
        var extraUpvalues = upvaluesList
            .Where(code => !variantCodesSet.Contains(code))
            .ToList();

        // Children are grouped by their own 852b value, content metadata first. Null is a valid
        // key, and groups keep the order of first appearance.
        var variantsNode = variantsKeepingParent
            .OrderBy(node => node.LastModifiedOnDate)
            .GroupBy(node => node.MetadataContentObj?.FirstOrDefault(field => string.Equals(field.FieldName, "852b", StringComparison.OrdinalIgnoreCase))?.FieldValues
                ?? node.MetadataObj?.FirstOrDefault(field => string.Equals(field.FieldName, "852b", StringComparison.OrdinalIgnoreCase))?.FieldValues);

        // Each group becomes " c1,c2;". For example, extras [X] plus groups [A1,A2] and [B1] give
        // " X; A1,A2; B1;", which Trim turns into "X; A1,A2; B1;" before the leading space is
        // added back below.
        var codeUpvalues = string.Join(
            string.Empty,
            variantsNode.Select(group => $" {string.Join(',', group.Select(node => node.Code.Trim()))};"));
        var upvaluesString = ((extraUpvalues.Any()
            ? $" {string.Join(',', extraUpvalues)};"
            : string.Empty) + codeUpvalues).Trim();
        // A non-empty value is normalized to start with a space and end with ';'. An empty value
        // stays empty.
        if (!string.IsNullOrEmpty(upvaluesString))
        {
            if (!upvaluesString.StartsWith(" "))
            {
                upvaluesString = " " + upvaluesString;
            }

            if (!upvaluesString.EndsWith(";"))
            {
                upvaluesString += ";";
            }
        }

        // Existing holdings are only ever added to here. A warehouse stays listed even when no
        // child in it remains.
        var holdingsList = (holdings ?? string.Empty)
            .Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(word => word.Trim())
            .Where(word => !string.IsNullOrWhiteSpace(word))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        var parentCodes = variantsNode
            .Select(g => g.Key?.Trim())
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .ToList();

        // For example, existing " W1;" plus a child in W2 gives " W1; W2;".
        var mergedHoldings = holdingsList.Concat(parentCodes)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var holdingsStr = mergedHoldings.Any()
            ? string.Join(string.Empty, mergedHoldings.Select(word => $" {word};"))
            : string.Empty;

        SetOrAddMetaField(sourceMetadata, "852j", upvaluesString);
        SetOrAddMetaField(sourceMetadata, "852b", holdingsStr);
        // Both lists receive the same values. When they are the same list, this second pair simply
        // rewrites what the first pair set.
        SetOrAddMetaField(parentNode.MetadataObj, "852j", upvaluesString);
        SetOrAddMetaField(parentNode.MetadataObj, "852b", holdingsStr);
        
        LibraryHelper.NormalizeDateMetaFields(parentNode.MetadataObj);
        LibraryHelper.NormalizeDateMetaFields(sourceMetadata);
        // The updated content list replaces the mapped parent's content metadata before it is
        // saved.
        parentNode.MetadataContentObj = sourceMetadata;

        // The optional record service takes precedence over the plain node save.
        if (_filenetRecordService != null)
        {
            await _filenetRecordService.SaveAsync(applicationId, parentNode, actor);
        }
        else
        {
            await _nodeService.SaveAsync(applicationId, [parentNode], false, actor);
        }
    }
    
    /// <summary>
    /// A null list is ignored. Only the first case-insensitive name match is updated; otherwise a
    /// Text field with empty FieldValueTexts is appended.
    /// </summary>
    private static void SetOrAddMetaField(List<MetaField>? metadataList, string fieldName, string fieldValue)
    {
        if (metadataList == null) return;
        var existing = metadataList.FirstOrDefault(x => string.Equals(x.FieldName, fieldName, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            existing.FieldValues = fieldValue;
        }
        else
        {
            metadataList.Add(new MetaField
            {
                FieldName = fieldName,
                FieldValues = fieldValue,
                FieldValueTexts = string.Empty,
                FieldType = MetafieldTypeEnum.Text
            });
        }
    }

    /// <summary>
    /// Returns published serial-issue nodes. Explicit ids take priority; without ids, the variant's
    /// TypeNewPaper and created-date range select the issues instead.
    /// </summary>
    private async Task<IEnumerable<NodeEntity>> GetSerialIssues(
        Guid applicationId,
        IEnumerable<Guid> serialIssueIds,
        LegacyVariantRequestModel? variant = null)
    {
        serialIssueIds = (serialIssueIds ?? [])?.Distinct().ToList() ?? new List<Guid>();

        // At least one source is required: either ids, or a non-empty TypeNewPaper.
        if (!serialIssueIds.Any() && (variant?.TypeNewPaper == null || variant.TypeNewPaper == Guid.Empty))
        {
            throw new ArgumentException("FileNetRecordIdIsNotNull");
        }

        var nodeQueryModel = new NodeQueryModel
        {
            PageSize = 999,
            ListId = serialIssueIds,
            Type = "serial-issue",
            Status = StatusEnum.Publish
        };

        // Reached only with no ids, and the check above guarantees TypeNewPaper is then a
        // non-empty Guid.
        if (variant is not null && variant.TypeNewPaper != null && !serialIssueIds.Any())
        {
            nodeQueryModel.MetaDataQueries = new List<MetadataFilterQuery>
            {
                new()
                {
                    CombineOperators = "AND",
                    LinkCombineOperators = "AND",
                    Filters = new List<MetadataFilterObject>
                    {
                        new()
                        {
                            LinkCombineOperators = "OR",
                            FieldName = "TypeNewspaper",
                            Compare = new List<CompareModel>
                            {
                                new() { FieldValues = variant.TypeNewPaper.ToString(), FieldOperator = "EQ", DataType = "TEXT" }
                            }
                        }
                    }
                }
            };
            nodeQueryModel.CreatedOnDateFrom = variant.CreatedOnDateFrom;
            nodeQueryModel.CreatedOnDateTo = variant.CreatedOnDateTo;
        }

        return await _nodeService.ListAllAsync(applicationId, nodeQueryModel);
    }

    /// <summary>
    /// Non-blank text terms are joined with spaces. A null or empty list gives null, but a list of
    /// only blank terms gives an empty string.
    /// </summary>
    private static LibrarySearchDocumentQueryModel BuildSearchDocumentQuery(Guid applicationId, VariantQueryModel queryModel) => new()
    {
        ApplicationId = applicationId,
        ObjectType = VARIANT,
        CurrentPage = Math.Max(1, queryModel.CurrentPage),
        PageSize = Math.Max(1, queryModel.PageSize),
        Sort = queryModel.Sort,
        FullTextSearch = queryModel.ListTextSearch?.Any() == true ? string.Join(' ', queryModel.ListTextSearch.Where(value => !string.IsNullOrWhiteSpace(value))) : null,
        Code = queryModel.Code,
        ParentId = queryModel.ParentId,
        CreatedOnDateFrom = queryModel.CreatedOnDateFrom,
        CreatedOnDateTo = queryModel.CreatedOnDateTo,
        MetaDataQueries = queryModel.MetaDataQueries,
        Filters = queryModel.Filters,
    };

    /// <summary>
    /// Writes only when the value's string form is non-blank, and overwrites any existing key.
    /// </summary>
    private static void AddProperty(IDictionary<string, string> properties, string name, object? value)
    {
        if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
        {
            properties[name] = value.ToString()!;
        }
    }

    /// <summary>
    /// Null Prefix or Suffix becomes empty, so a missing prefix later fails with
    /// VariantPrefixRequired. A null ParentId becomes Guid.Empty, which the batch SaveAsync
    /// rejects.
    /// </summary>
    private static LegacyVariantRequestModel ToLegacyModel(VariantRequestModel model) => new()
    {
        ParentId = model.ParentId ?? Guid.Empty,
        Prefix = model.Prefix ?? string.Empty,
        Suffix = model.Suffix ?? string.Empty,
        NumberNext = model.NumberNext,
        NumberIncrement = model.NumberIncrement,
        Padding = model.Padding,
        RecordNumber = model.RecordNumber,
        TypeNewPaper = model.TypeNewPaper,
        CreatedOnDateFrom = model.CreatedOnDateFrom,
        CreatedOnDateTo = model.CreatedOnDateTo,
        SerialIssueIds = model.SerialIssueIds ?? [],
        MetadataObj = model.Fields.Select(field => new MetaField(field.Key, SerializeMetadataValue(field.Value))).ToList()
    };

    /// <summary>
    /// JSON strings are unwrapped and JSON null becomes null. Any other kind keeps its raw text, so
    /// 5 becomes "5" and true becomes "true".
    /// </summary>
    private static string? SerializeMetadataValue(JsonElement value) => value.ValueKind == JsonValueKind.String
        ? value.GetString()
        : value.ValueKind == JsonValueKind.Null
            ? null
            : value.GetRawText();

    /// <summary>
    /// Values are compared as exact strings, nulls included. Empty input yields no value and fails
    /// the parse with FileNetRecordIdIsNotNull; two different values fail with
    /// FileNetRecordIdDifferent.
    /// </summary>
    private static Guid GetRecordId(IEnumerable<NodeEntity> serialIssueNodes)
    {
        var recordIds = serialIssueNodes.Select(node => node.MetadataObj.GetMetaFieldValue("TypeNewspaper")).Distinct().ToList();
        if (recordIds.Count > 1)
        {
            throw new ArgumentException("FileNetRecordIdDifferent");
        }

        return Guid.TryParse(recordIds.FirstOrDefault(), out var recordId)
            ? recordId
            : throw new ArgumentException("FileNetRecordIdIsNotNull");
    }

    /// <summary>
    /// Fields are read in this fixed order, matched by exact name, first occurrence only. A prefix
    /// is used only after an earlier value, so 245a "Title" and 245b "Sub" with prefix ":" give
    /// "Title : Sub".
    /// </summary>
    private static string BuildParentTitle(IEnumerable<MetaField>? metadata)
    {
        var values = new List<string>();

        foreach (var fieldName in new[] { "245a", "245b", "246a", "245n", "245p" })
        {
            var field = metadata?.FirstOrDefault(item => item.FieldName == fieldName);
            if (string.IsNullOrWhiteSpace(field?.FieldValues))
            {
                continue;
            }

            var fieldValue = values.Any() && !string.IsNullOrWhiteSpace(field.PrefixValue)
                ? $"{field.PrefixValue.Trim()} {field.FieldValues.Trim()}"
                : field.FieldValues.Trim();
            values.Add(string.IsNullOrWhiteSpace(field.SuffixValue) ? fieldValue : $"{fieldValue}{field.SuffixValue}");
        }

        return string.Join(" ", values).Trim();
    }

    #endregion

    /// <summary>
    /// Status comes from the casted StatusObj, and Fields are built from the content metadata only.
    /// </summary>
    private static VariantResponseModel MapToResponse(NodeFullResponseModel node) => new()
    {
        Id = node.Id,
        ParentId = node.ParentId,
        Code = node.Code,
        Name = node.Name,
        Description = node.Description,
        ImageUrl = node.ImageUrl,
        ObjectType = node.ObjectType,
        MetaContentType = node.MetaContentType,
        IsPublish = node.IsPublish,
        IsSearchable = node.IsSearchable,
        CreatedOnDate = node.CreatedOnDate,
        LastModifiedOnDate = node.LastModifiedOnDate,
        MetadataContentObj = node.MetadataContentObj,
        MetadataObj = node.MetadataObj,
        Fields = MapFields(node.MetadataContentObj),
        Status = (int?)node.StatusObj
    };

    /// <summary>
    /// Public overload for stored entities, which copies Status directly instead of casting
    /// StatusObj.
    /// </summary>
    public static VariantResponseModel MapToResponse(NodeEntity node) => new()
    {
        Id = node.Id,
        ParentId = node.ParentId,
        Code = node.Code,
        Name = node.Name,
        Description = node.Description,
        ImageUrl = node.ImageUrl,
        ObjectType = node.ObjectType,
        MetaContentType = node.MetaContentType,
        IsPublish = node.IsPublish,
        IsSearchable = node.IsSearchable,
        CreatedOnDate = node.CreatedOnDate,
        LastModifiedOnDate = node.LastModifiedOnDate,
        MetadataContentObj = node.MetadataContentObj,
        MetadataObj = node.MetadataObj,
        Fields = MapFields(node.MetadataContentObj),
        Status = node.Status
    };

    /// <summary>
    /// Keys are case-insensitive, so a later field with the same name overwrites an earlier one.
    /// Blank names are skipped, and null metadata gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, JsonElement> MapFields(IEnumerable<MetaField>? metadata)
    {
        if (metadata == null)
        {
            return new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        }

        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var field in metadata)
        {
            if (!string.IsNullOrWhiteSpace(field.FieldName))
            {
                result[field.FieldName] = ToJsonElement(field.FieldValues);
            }
        }

        return result;
    }

    /// <summary>
    /// Blank input becomes JSON null. Text wrapped in {} or [] is parsed, and Clone is required
    /// because the document is disposed on return. "{bad}" fails to parse and falls back to a JSON
    /// string of the untrimmed value.
    /// </summary>
    private static JsonElement ToJsonElement(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return JsonSerializer.SerializeToElement<string?>(null);
        }

        var trimmed = value.Trim();
        if ((trimmed.StartsWith('{') && trimmed.EndsWith('}'))
            || (trimmed.StartsWith('[') && trimmed.EndsWith(']')))
        {
            try
            {
                using var document = JsonDocument.Parse(trimmed);
                return document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return JsonSerializer.SerializeToElement(value);
            }
        }

        return JsonSerializer.SerializeToElement(value);
    }

    /// <summary>
    /// A missing node and a node of another type both produce the same NodeNotFound error.
    /// </summary>
    private static void EnsureVariant(NodeFullResponseModel? node)
    {
        if (node == null || node.Type != VARIANT)
        {
            throw new InvalidOperationException("NodeNotFound");
        }
    }
}
