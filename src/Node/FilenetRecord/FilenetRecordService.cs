/*
 * Stores and reads catalogue records as nodes of type "filenet-record", turning request models
 * into node entities and nodes back into response models. Filtering uses the search engine when
 * configuration enables it and reloads the matching nodes by id in search order. Otherwise it
 * queries nodes directly, optionally limited to the node ids mapped to a record collection. Saves
 * and deletes enqueue Hangfire jobs on FilenetRecordSearchIndexJob after the node write, so the
 * search index catches up in the background. Field values are stored as strings: SetMetadata
 * serializes incoming JSON values to strings, and ToJsonElement parses them back for the
 * CatalogRecord dictionary.
 */
using Hangfire;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SLibrary.Business.CollectionManager.Collections;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Helper;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Interceptors;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using GALREVAN.SLibrary.Entities;
using Microsoft.Extensions.Configuration;
using System.Text.Json;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord
{
    public class FilenetRecordService : IFilenetRecordService
    {
        /// <summary>
        /// Used as the node Type on save and query, as the search ObjectType, and as the type
        /// EnsureFilenetRecord requires before a read or delete.
        /// </summary>
        public const string FILENET_RECORD = "filenet-record";

        /// <summary>
        /// BuildTitle joins these fields in exactly this order, so reordering the array changes
        /// every generated title and node Name.
        /// </summary>
        private static readonly string[] TitleFields = new[] { "245a", "245b", "246a", "245n", "245p" };
        /// <summary>
        /// BuildAuthors returns values in this order, one per field at most.
        /// </summary>
        private static readonly string[] AuthorFields = new[] { "100a", "110a", "110b" };

        private readonly INodeService _nodeService;
        private readonly ISequenceService _sequenceService;
        private readonly ILibrarySearchService _librarySearchService;
        private readonly IConfiguration _configuration;
        private readonly IBaseCategoryService _categoryService;
        private readonly FilenetRecordSearchIndexJob _searchIndexJob;
        /// <summary>
        /// Both repositories are optional. When the map-nodes repository is null, FilterAsync
        /// ignores any record collection filter. When the collections repository is null,
        /// BuildNodeAsync leaves collection extras as the caller sent them.
        /// </summary>
        private readonly IBookCollectionsRepository? _collectionsRepository;
        private readonly IBookCollectionsMapNodesRepository? _mapNodesRepository;

        public FilenetRecordService(
            INodeService nodeService,
            ISequenceService sequenceService,
            ILibrarySearchService librarySearchService,
            IConfiguration configuration,
            IBaseCategoryService categoryService,
            FilenetRecordSearchIndexJob searchIndexJob,
            IBookCollectionsRepository? collectionsRepository = null,
            IBookCollectionsMapNodesRepository? mapNodesRepository = null)
        {
            _nodeService = nodeService;
            _sequenceService = sequenceService;
            _librarySearchService = librarySearchService;
            _configuration = configuration;
            _categoryService = categoryService;
            _searchIndexJob = searchIndexJob;
            _collectionsRepository = collectionsRepository;
            _mapNodesRepository = mapNodesRepository;
        }

        /// <summary>
        /// Tries the search engine first; if search is disabled or returns null, falls through to
        /// the node store query below.
        /// </summary>
        public async Task<Pagination<FilenetRecordResponseModel>> FilterAsync(Guid applicationId, FilenetRecordQueryModel queryModel)
        {
            if (UseSearchEngine())
            {
                // These assignments change the caller's query model, so search always runs scoped
                // to this application and to record documents.
                queryModel.ApplicationId = applicationId;
                queryModel.ObjectType = FILENET_RECORD;

                var searchResult = await _librarySearchService.FilterAsync(queryModel);
                if (searchResult != null)
                {
                    // Ids that fail to parse are dropped, and Distinct keeps the first occurrence,
                    // so the search engine's ranking order is preserved.
                    var ids = searchResult.Content
                        .Select(document => Guid.TryParse(document.Id, out var id) ? id : Guid.Empty)
                        .Where(id => id != Guid.Empty)
                        .Distinct()
                        .ToList();

                    // Indexed ids whose nodes no longer exist are skipped, so Content can hold
                    // fewer items than the search result's counts, which are still returned
                    // unchanged.
                    var foundNodes = await _nodeService.ListByIdsAsync(applicationId, ids);
                    var recordMap = foundNodes.ToDictionary(record => record.Id);
                    var content = ids
                        .Where(id => recordMap.ContainsKey(id))
                        .Select(id => MapToResponse(recordMap[id]))
                        .ToList();

                    // Only has an effect when the query sets IncludeWarehouseSummary.
                    await PopulateWarehouseSummaryAsync(applicationId, queryModel, content);

                    return new Pagination<FilenetRecordResponseModel>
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

            // Node store path. An explicit RecordCollectionId wins; otherwise a collection id may
            // come from Properties.
            var recordCollectionId = queryModel.RecordCollectionId;
            if (recordCollectionId == null || recordCollectionId == Guid.Empty)
            {
                if (queryModel.Properties != null)
                {
                    // Keys are tried in this order and the first present key is used. If that
                    // value is not a Guid, the remaining keys are not tried and no collection
                    // filter is applied.
                    if (queryModel.Properties.TryGetValue("RecordCollectionId", out var str)
                        || queryModel.Properties.TryGetValue("recordCollectionId", out str)
                        || queryModel.Properties.TryGetValue("BookCollectionId", out str)
                        || queryModel.Properties.TryGetValue("bookCollectionId", out str))
                    {
                        if (Guid.TryParse(str, out var gid))
                            recordCollectionId = gid;
                    }
                }
            }

            // Paging defaults to page 1 with 20 items, and both values are raised to at least 1
            // before being narrowed to byte. Code becomes a one-element Codes filter, or no filter
            // when it is blank.
            var nodeQuery = new NodeQueryModel
            {
                ApplicationId = applicationId,
                Type = FILENET_RECORD,
                CurrentPage = (byte)Math.Max(1, queryModel.CurrentPage ?? 1),
                PageSize = (byte)Math.Max(1, queryModel.PageSize ?? 20),
                Sort = queryModel.Sort,
                ListTextSearch = queryModel.ListTextSearch,
                Codes = string.IsNullOrWhiteSpace(queryModel.Code)
                    ? null
                    : new[] { queryModel.Code },
                Name = queryModel.Name,
                ParentId = queryModel.ParentId
            };

            // A collection filter turns into an explicit id list. A collection with no mapped
            // nodes returns an empty page without querying nodes; that page echoes the requested
            // paging values rather than the clamped ones.
            if (recordCollectionId != null && recordCollectionId != Guid.Empty && _mapNodesRepository != null)
            {
                var nodeIds = await _mapNodesRepository.GetNodeIdsAsync(applicationId, recordCollectionId.Value);
                if (nodeIds == null || !nodeIds.Any())
                {
                    return new Pagination<FilenetRecordResponseModel>
                    {
                        Content = Array.Empty<FilenetRecordResponseModel>(),
                        CurrentPage = queryModel.CurrentPage ?? 1,
                        PageSize = queryModel.PageSize ?? 20,
                        TotalPages = 0,
                        NumberOfRecords = 0,
                        TotalRecords = 0
                    };
                }
                nodeQuery.ListId = nodeIds.ToList();
            }

            var nodes = await _nodeService.GetAllAsync(applicationId, nodeQuery);
            var fallbackContent = nodes.Content.Select(record => MapToResponse(record)).ToList();
            // Summaries come from the search service, so this call adds nothing on this path when
            // search is disabled.
            await PopulateWarehouseSummaryAsync(applicationId, queryModel, fallbackContent);

            return new Pagination<FilenetRecordResponseModel>
            {
                Content = fallbackContent,
                CurrentPage = nodes.CurrentPage,
                PageSize = nodes.PageSize,
                TotalPages = nodes.TotalPages,
                NumberOfRecords = nodes.NumberOfRecords,
                TotalRecords = nodes.TotalRecords
            };
        }

        /// <summary>
        /// Either key set to true enables search. A missing or unparsable key reads as false.
        /// </summary>
        private bool UseSearchEngine()
        {
            return _configuration.GetValue<bool>("UseSearchEngine")
                || _configuration.GetValue<bool>("UseSearchEngineTrue");
        }

        private async Task PopulateWarehouseSummaryAsync(
            Guid applicationId,
            FilenetRecordQueryModel query,
            List<FilenetRecordResponseModel> records)
        {
            // Skipped unless the caller asked for summaries, there is at least one record, and
            // search is enabled.
            if (!query.IncludeWarehouseSummary || records.Count == 0 || !UseSearchEngine())
            {
                return;
            }

            // One batched call covers all record ids on the page.
            var summaries = await _librarySearchService.GetCatalogWarehouseSummaryAsync(
                applicationId,
                records.Select(record => record.Id));

            if (summaries == null)
            {
                return;
            }

            foreach (var record in records)
            {
                // Records missing from the result get an empty list, so callers never see a null
                // WarehouseSummary after a successful lookup.
                record.WarehouseSummary = summaries.TryGetValue(record.Id, out var summaryList)
                    ? summaryList
                    : new List<FilenetRecordWarehouseSummary>();
            }
        }

        /// <summary>
        /// Throws InvalidOperationException("NodeNotFound") for a missing node or a node of another
        /// type. The response leaves out CatalogRecord.
        /// </summary>
        public async Task<FilenetRecordResponseModel> GetByIdAsync(Guid applicationId, Guid id)
        {
            var node = await _nodeService.FindAsync(applicationId, id);
            EnsureFilenetRecord(node);
            return MapToResponse(node, false);
        }

        /// <summary>
        /// The node is built from the request, saved, and then queued for indexing. The queued id
        /// is the saved node's id, which is newly generated when the request has no Id.
        /// </summary>
        public async Task<FilenetRecordResponseModel> SaveAsync(Guid applicationId, FilenetRecordRequestModel model, RequestUser actor)
        {
            var node = await BuildNodeAsync(applicationId, model, actor);
            var saved = await _nodeService.SaveAsync(applicationId, node, false, false, actor);

            // Indexing runs as a background job, so search results can briefly lag behind the
            // saved node.
            BackgroundJob.Enqueue<FilenetRecordSearchIndexJob>(job => job.IndexAsync(applicationId, saved.Id));

            return MapToResponse(saved, true);
        }

        /// <summary>
        /// Saves the entity exactly as given. Catalogue fields are not applied, and the title and
        /// collection extras are not rebuilt.
        /// </summary>
        public async Task<FilenetRecordResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, RequestUser actor)
        {
            var saved = await _nodeService.SaveAsync(applicationId, nodeEntity, false, false, actor);
            BackgroundJob.Enqueue<FilenetRecordSearchIndexJob>(job => job.IndexAsync(applicationId, saved.Id));
            return MapToResponse(saved, true);
        }

        /// <summary>
        /// Duplicate ids are handled once. Each id is checked before deletion, so a missing or
        /// wrong-type node throws and stops the loop. Deletions and index removals already issued
        /// for earlier ids are not undone here.
        /// </summary>
        public async Task<IEnumerable<FilenetRecordResponseModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor)
        {
            var deleted = new List<FilenetRecordResponseModel>();
            foreach (var id in ids.Distinct())
            {
                var existing = await _nodeService.FindAsync(applicationId, id);
                EnsureFilenetRecord(existing);

                var node = await _nodeService.DeleteAsync(applicationId, FILENET_RECORD, id, actor);
                // The captured loop variable is evaluated when the job is enqueued, so each job
                // receives its own id.
                BackgroundJob.Enqueue<FilenetRecordSearchIndexJob>(job => job.DeleteAsync(applicationId, id));
                deleted.Add(MapToResponse(node));
            }

            return deleted;
        }

        /// <summary>
        /// The resulting node uses the generated title as its Name and model.Code as both Code and
        /// CompleteCode. A missing model Id means a new node with a fresh Guid.
        /// </summary>
        private async Task<NodeEntity> BuildNodeAsync(Guid applicationId, FilenetRecordRequestModel model, RequestUser actor)
        {
            // The same list becomes both MetadataObj and MetadataContentObj; the catalogue fields
            // are applied to it and the title is built from it.
            var metadata = model.MetadataContentObj ?? new List<MetaField>();
            // Must run before BuildTitle so that title fields sent in CatalogRecord appear in the
            // Name.
            ApplyCatalogRecord(metadata, model);
            var title = BuildTitle(metadata);

            var node = new NodeEntity
            {
                Id = model.Id ?? Guid.NewGuid(),
                CompleteCode = model.Code,
                Name = title,
                ApplicationId = applicationId,
                Type = FILENET_RECORD,
                ParentId = model.ParentId,
                Code = model.Code,
                Description = model.Description,
                ImageUrl = model.ImageUrl,
                ObjectType = model.ObjectType,
                MetaContentType = model.MetaContentType,
                MetadataObj = metadata,
                MetadataContentObj = metadata,
                RelatedArchiveTypeId = model.RelatedArchiveTypeId,
                RelatedRecordCollectionId = model.RecordCollectionId
            };

            // A null list is stored as an empty list of extras.
            var collectionExtras = model.RecordCollectionExtras ?? new List<FilenetRecordCollectionReferenceModel>();

            // A lookup happens only when some entry has a non-empty Id but is missing its Code or
            // Name.
            if (_collectionsRepository != null && collectionExtras.Any(x => x.Id != Guid.Empty && (string.IsNullOrWhiteSpace(x.Code) || string.IsNullOrWhiteSpace(x.Name))))
            {
                var lookupIds = collectionExtras
                    .Where(x => x.Id != Guid.Empty && (string.IsNullOrWhiteSpace(x.Code) || string.IsNullOrWhiteSpace(x.Name)))
                    .Select(x => x.Id)
                    .Distinct()
                    .ToList();
                try
                {
                    var cols = await _collectionsRepository.FindByIdsAsync(applicationId, lookupIds);
                    var colMap = cols.ToDictionary(c => c.Id);
                    foreach (var extra in collectionExtras)
                    {
                        // Only blank values are filled in. Values supplied by the caller are kept,
                        // and entries whose id is not found stay as sent.
                        if (colMap.TryGetValue(extra.Id, out var col))
                        {
                            if (string.IsNullOrWhiteSpace(extra.Code))
                                extra.Code = col.Code;
                            if (string.IsNullOrWhiteSpace(extra.Name))
                                extra.Name = col.Name;
                        }
                    }
                }
                catch
                {
                    // Keep caller-provided values if target lookup fails.
                }
            }

            // Writes the extras into the node's metadata, where the MapToResponse methods read
            // them back through RecordCollectionExtrasMetadataHelper.Get.
            RecordCollectionExtrasMetadataHelper.Set(node, collectionExtras);

            return node;
        }

        /// <summary>
        /// Each CatalogRecord entry is applied in turn, so later entries see the list changes made
        /// by earlier ones.
        /// </summary>
        private static void ApplyCatalogRecord(List<MetaField> metadata, FilenetRecordRequestModel model)
        {
            foreach (var (fieldName, value) in model.CatalogRecord)
            {
                SetMetadata(metadata, fieldName, value);
            }
        }

        /// <summary>
        /// Field names match case-insensitively. A JSON null removes every matching field. Another
        /// value replaces the value of the first match only, or appends a new field if there is no
        /// match. A C# null with no existing field adds nothing, but on an existing field it sets
        /// FieldValues to null instead of removing the field.
        /// </summary>
        private static void SetMetadata(List<MetaField> metadata, string fieldName, object? value)
        {
            var metadataValue = metadata.FirstOrDefault(item => item.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
            if (value is JsonElement json && json.ValueKind == JsonValueKind.Null)
            {
                metadata.RemoveAll(item => item.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
                return;
            }

            var serialized = SerializeMetadataValue(value);
            if (metadataValue == null)
            {
                if (serialized == null)
                {
                    return;
                }

                metadata.Add(new MetaField(fieldName, serialized));
                return;
            }

            metadataValue.FieldValues = serialized;
        }

        /// <summary>
        /// JSON strings are unquoted, and other JSON values keep their raw text: the number 5
        /// becomes "5" and [1,2] becomes "[1,2]". DateTime uses round-trip "O" format, bools become
        /// "true"/"false", and any other object is JSON-serialized.
        /// </summary>
        private static string? SerializeMetadataValue(object? value)
        {
            return value switch
            {
                null => null,
                JsonElement json when json.ValueKind == JsonValueKind.String => json.GetString(),
                JsonElement json when json.ValueKind == JsonValueKind.Null => null,
                JsonElement json => json.GetRawText(),
                DateTime date => date.ToString("O"),
                bool boolean => boolean.ToString().ToLowerInvariant(),
                string text => text,
                _ => System.Text.Json.JsonSerializer.Serialize(value)
            };
        }

        /// <summary>
        /// Names match case-sensitively and only the first field per name is used. A field's prefix
        /// is added only when an earlier part exists, and its suffix is appended with no space. For
        /// example, 245a "History" and 245b "an overview" with prefix ":" give "History : an
        /// overview".
        /// </summary>
        private static string BuildTitle(IEnumerable<MetaField> metadata)
        {
            var parts = new List<string>();
            foreach (var fieldName in TitleFields)
            {
                var field = metadata.FirstOrDefault(item => item.FieldName == fieldName);
                if (!string.IsNullOrWhiteSpace(field?.FieldValues))
                {
                    var value = field.FieldValues.Trim();
                    if (parts.Count > 0 && !string.IsNullOrWhiteSpace(field.PrefixValue))
                    {
                        value = $"{field.PrefixValue.Trim()} {value}";
                    }

                    if (!string.IsNullOrWhiteSpace(field.SuffixValue))
                    {
                        value = $"{value}{field.SuffixValue}";
                    }

                    parts.Add(value);
                }
            }

            return string.Join(" ", parts).Trim();
        }

        /// <summary>
        /// Blank values are dropped and the rest are trimmed, so the list has at most three
        /// entries.
        /// </summary>
        private static List<string> BuildAuthors(IEnumerable<MetaField> metadata)
        {
            return AuthorFields
                .Select(fieldName => metadata.FirstOrDefault(item => item.FieldName == fieldName)?.FieldValues)
                .Where(value => !string.IsNullOrWhiteSpace(value))
                .Select(value => value!.Trim())
                .ToList();
        }

        /// <summary>
        /// Reads from both metadata lists. Content fields come first in allFields, so a content
        /// value wins over a metadata value with the same name.
        /// </summary>
        internal static FilenetRecordResponseModel MapToResponse(NodeEntity node)
        {
            var savedContent = node.MetadataContentObj ?? new List<MetaField>();
            var savedMetadata = node.MetadataObj ?? new List<MetaField>();
            var allFields = savedContent.Concat(savedMetadata).ToList();
            var isDigitizedValue = allFields
                .FirstOrDefault(m => string.Equals(m.FieldName, "Is_Digitized", StringComparison.OrdinalIgnoreCase))?.FieldValues;
            // Accepts "true"/"false" in any case, or "1"/"0". Anything else, such as "yes", or a
            // missing field gives null.
            bool? isDigitized = bool.TryParse(isDigitizedValue, out var b) ? b
                : isDigitizedValue == "1" ? true
                : isDigitizedValue == "0" ? false : null;
            // Only the first collection extra becomes RecordCollectionId; a missing extra gives
            // null.
            var cvId = RecordCollectionExtrasMetadataHelper.Get(node).FirstOrDefault()?.Id.ToString();
            var rnRaw = allFields.FirstOrDefault(m => string.Equals(m.FieldName, "RecordNumber", StringComparison.OrdinalIgnoreCase))?.FieldValues;
            // A non-integer value such as "12a" gives a null RecordNumber.
            int? recordNumber = int.TryParse(rnRaw, out var rn) ? rn : null;
            var catalogStatus = allFields.FirstOrDefault(m => string.Equals(m.FieldName, "CatalogStatus", StringComparison.OrdinalIgnoreCase))?.FieldValues ?? null;

            // The extras field is excluded because it is returned separately. Names that repeat in
            // any letter case form a JSON array: two "650a" fields "A" and "B" become ["A","B"],
            // while a single field becomes a single value.
            var catalogRecord = savedContent
                .Where(field => !string.Equals(field.FieldName, "RecordCollectionExtras", StringComparison.OrdinalIgnoreCase))
                .GroupBy(field => field.FieldName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    g => g.Key,
                    g => g.Count() > 1
                        ? ToJsonElement(g.Select(f => ToJsonElement(f.FieldValues)))
                        : ToJsonElement(g.First().FieldValues),
                    StringComparer.OrdinalIgnoreCase);

            // Metadata-only fields fill gaps left by content, one value each. The Where is
            // evaluated lazily while the dictionary grows, so for a name repeated in metadata the
            // first field wins.
            foreach (var item in savedMetadata.Where(field => !string.Equals(field.FieldName, "RecordCollectionExtras", StringComparison.OrdinalIgnoreCase) && !catalogRecord.ContainsKey(field.FieldName)))
            {
                catalogRecord[item.FieldName] = ToJsonElement(item.FieldValues);
            }

            return new FilenetRecordResponseModel
            {
                Id = node.Id,
                ParentId = node.ParentId,
                Code = node.Code,
                Title = BuildTitle(savedContent),
                Authors = BuildAuthors(savedContent),
                Name = node.Name,
                Description = node.Description,
                ImageUrl = node.ImageUrl,
                ObjectType = node.ObjectType,
                MetaContentType = node.MetaContentType,
                CreatedOnDate = node.CreatedOnDate,
                LastModifiedOnDate = node.LastModifiedOnDate,
                RelatedArchiveTypeId = node.RelatedArchiveTypeId,
                RecordCollectionId = Guid.TryParse(cvId, out var rcid) ? rcid : null,
                RecordNumber = recordNumber,
                CatalogStatus = catalogStatus,
                IsDigitized = isDigitized,
                RecordCollectionExtras = RecordCollectionExtrasMetadataHelper.Get(node).ToList(),
                CatalogRecord = catalogRecord
            };
        }

        /// <summary>
        /// Title and authors come from content metadata when it is non-empty and from MetadataObj
        /// otherwise. Collection extras always come from MetadataObj. RecordCollectionId,
        /// RecordNumber, CatalogStatus and IsDigitized are not set here.
        /// </summary>
        private static FilenetRecordResponseModel MapToResponse(NodeFullResponseModel node, bool? includeCatalogRecord = false)
        {
            var metadata = (node.MetadataContentObj != null && node.MetadataContentObj.Count > 0) ? node.MetadataContentObj : (node.MetadataObj ?? new List<MetaField>());

            var response = new FilenetRecordResponseModel
            {
                Id = node.Id,
                ParentId = node.ParentId,
                Code = node.Code,
                Title = BuildTitle(metadata),
                Authors = BuildAuthors(metadata),
                Name = node.Name,
                Description = node.Description,
                ImageUrl = node.ImageUrl,
                ObjectType = node.ObjectType,
                MetaContentType = node.MetaContentType,
                CreatedOnDate = node.CreatedOnDate,
                LastModifiedOnDate = node.LastModifiedOnDate,
                RelatedArchiveTypeId = node.RelatedArchiveTypeId,
                RecordCollectionExtras = new List<FilenetRecordCollectionReferenceModel>(),
                MetadataContentObj = node.MetadataContentObj
            };
            response.RecordCollectionExtras = RecordCollectionExtrasMetadataHelper
                .Get(Array.Empty<MetaField>(), node.MetadataObj)
                .ToList();

            // CatalogRecord is built from content fields only, and only when includeCatalogRecord
            // is true; otherwise it keeps the model's default.
            if (includeCatalogRecord == true)
            {
                var savedContent = node.MetadataContentObj ?? new List<MetaField>();
                response.CatalogRecord = savedContent
                    .Where(field => !string.Equals(field.FieldName, "RecordCollectionExtras", StringComparison.OrdinalIgnoreCase))
                    .GroupBy(field => field.FieldName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(
                        g => g.Key,
                        g => g.Count() > 1
                            ? ToJsonElement(g.Select(f => ToJsonElement(f.FieldValues)))
                            : ToJsonElement(g.First().FieldValues),
                        StringComparer.OrdinalIgnoreCase);
            }

            return response;
        }

        /// <summary>
        /// Null or blank input becomes JSON null. Other strings are parsed as JSON when possible,
        /// so "42" becomes a number, "true" a boolean and "{...}" an object. Text that fails to
        /// parse, such as "Paris", becomes a JSON string.
        /// </summary>
        private static JsonElement ToJsonElement(object? value)
        {
            if (value == null)
            {
                return JsonSerializer.SerializeToElement<string?>(null);
            }

            if (value is string text)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return JsonSerializer.SerializeToElement<string?>(null);
                }

                try
                {
                    using var document = JsonDocument.Parse(text);
                    // Clone is required because the document is disposed when this block ends.
                    return document.RootElement.Clone();
                }
                catch (JsonException)
                {
                    return JsonSerializer.SerializeToElement(text);
                }
            }

            // Non-string values, such as the sequence of elements used for repeated fields, are
            // serialized directly; a sequence serializes to a JSON array.
            return JsonSerializer.SerializeToElement(value);
        }

        /// <summary>
        /// A null node and a node of another type produce the same "NodeNotFound" error.
        /// </summary>
        private static void EnsureFilenetRecord(NodeFullResponseModel? node)
        {
            if (node == null || node.Type != FILENET_RECORD)
            {
                throw new InvalidOperationException("NodeNotFound");
            }
        }
    }
}
