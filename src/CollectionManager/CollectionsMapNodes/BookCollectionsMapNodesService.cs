/*
 * Adds record nodes to book collections, removes them, and pages through a collection's nodes.
 * Each mutation runs the same steps: validate the input, load the collection, read which requested
 * nodes the link repository already holds, then load the nodes and keep only those of type
 * "filenet-record". Each kept node has its collection entry edited through
 * RecordCollectionExtrasMetadataHelper and is saved through the filenet record service. Reads
 * clamp the paging values, take one page of node ids from the link repository, fetch those nodes
 * from the node service, and map each node into a response with a title, authors, flags and a JSON
 * catalog record. The code-based read resolves the code to a collection id and then runs the
 * id-based read.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SLibrary.Business.CollectionManager.Collections;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Helper;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Model;
using GALREVAN.SLibrary.Business.Node.FilenetRecord;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.SLibrary.Entities;
using System.Text.Json;

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes
{
    public sealed class BookCollectionsMapNodesService : IBookCollectionsMapNodesService
    {
        /// <summary>
        /// Page size used when the query gives none.
        /// </summary>
        private const int DefaultPageSize = 20;
        /// <summary>
        /// Upper bound for the requested page size. A request for 500 becomes 200, and 0 or a
        /// negative value becomes 1.
        /// </summary>
        private const int MaxPageSize = 200;
        /// <summary>
        /// Order matters: title parts are joined in this order, and a field's prefix is used only
        /// once an earlier part exists.
        /// </summary>
        private static readonly string[] TitleFields = { "245a", "245b", "246a", "245n", "245p" };
        /// <summary>
        /// Each field contributes at most one author, in this order.
        /// </summary>
        private static readonly string[] AuthorFields = { "100a", "110a", "110b" };

        /// <summary>
        /// Link store between collections and nodes: existing-link lookups, paged filtering and
        /// collection codes.
        /// </summary>
        private readonly IBookCollectionsMapNodesRepository _repository;
        /// <summary>
        /// Collection entities, found by id or listed in full for the lookup by code.
        /// </summary>
        private readonly IBookCollectionsRepository _collectionsRepository;
        private readonly INodeService _nodeService;
        private readonly IFilenetRecordService _filenetRecordService;
        private readonly Microsoft.Extensions.Logging.ILogger<BookCollectionsMapNodesService> _logger;

        public BookCollectionsMapNodesService(
            IBookCollectionsMapNodesRepository repository,
            IBookCollectionsRepository collectionsRepository,
            INodeService nodeService,
            IFilenetRecordService filenetRecordService,
            Microsoft.Extensions.Logging.ILogger<BookCollectionsMapNodesService> logger)
        {
            _repository = repository;
            _collectionsRepository = collectionsRepository;
            _nodeService = nodeService;
            _filenetRecordService = filenetRecordService;
            _logger = logger;
        }

        /// <summary>
        /// Runs AddNodesToCollectionAsync once per distinct collection, in order, and merges the
        /// results. A node id therefore appears once per collection in the processed or skipped
        /// list. An exception part way through, such as a missing collection, propagates after
        /// earlier collections have already been saved.
        /// </summary>
        public async Task<CollectionNodesMutationResponseModel> AddNodeToCollectionsAsync(Guid applicationId, List<Guid> collectionIds, Guid nodeId, RequestUser actor)
        {
            ValidateApplicationId(applicationId);
            ValidateActor(actor);
            var validatedCollectionIds = ValidateCollectionIds(collectionIds);
            // Wraps the single id so it gets the same empty-Guid check as a list, then takes the
            // one id back out.
            var validatedNodeId = ValidateNodeIds(new[] { nodeId })[0];
            var processedNodeIds = new List<Guid>();
            var skippedNodeIds = new List<Guid>();

            foreach (var collectionId in validatedCollectionIds)
            {
                var result = await AddNodesToCollectionAsync(
                    applicationId,
                    collectionId,
                    new List<Guid> { validatedNodeId },
                    actor);

                processedNodeIds.AddRange(result.ProcessedNodeIds);
                skippedNodeIds.AddRange(result.SkippedNodeIds);
            }

            // The response carries one collection id only when exactly one distinct collection was
            // given; for example [A, A] reduces to A, and [A, B] gives Guid.Empty.
            return new CollectionNodesMutationResponseModel
            {
                CollectionId = validatedCollectionIds.Length == 1 ? validatedCollectionIds[0] : Guid.Empty,
                ProcessedNodeIds = processedNodeIds,
                SkippedNodeIds = skippedNodeIds
            };
        }

        public async Task<CollectionNodesMutationResponseModel> AddNodesToCollectionAsync(
            Guid applicationId,
            Guid collectionId,
            List<Guid> nodeIds,
            RequestUser actor)
        {
            ValidateContext(applicationId, collectionId, actor);
            var validatedNodeIds = ValidateNodeIds(nodeIds);
            // Loaded before any node is touched, so a missing collection throws
            // KeyNotFoundException with no saves done. Its id, code and name form the reference
            // passed to the helper.
            var collection = await GetCollectionAsync(applicationId, collectionId);
            var existingNodeIds = await _repository.GetExistingNodeIdsAsync(applicationId, collectionId, validatedNodeIds);
            // Set of nodes the repository already links to this collection, used for constant-time
            // checks in the loop.
            var existingSet = existingNodeIds.ToHashSet();
            var nodes = await _nodeService.ListByIdsAsync(applicationId, validatedNodeIds);
            // Nodes the service did not return and nodes of any other type are left out of the
            // dictionary, so the loop reports them as skipped.
            var nodesById = nodes
                .Where(IsFilenetRecord)
                .ToDictionary(node => node.Id);
            var processedNodeIds = new List<Guid>();
            var skippedNodeIds = new List<Guid>();
            var collectionReference = new FilenetRecordCollectionReferenceModel
            {
                Id = collection.Id,
                Code = collection.Code,
                Name = collection.Name
            };

            // Walks the validated ids rather than the loaded nodes, so every requested id ends up
            // in exactly one output list, in request order.
            foreach (var nodeId in validatedNodeIds)
            {
                if (!nodesById.TryGetValue(nodeId, out var node))
                {
                    skippedNodeIds.Add(nodeId);
                    continue;
                }

                // The helper runs on every loaded node, before the skip decision.
                var metadataChanged = RecordCollectionExtrasMetadataHelper.Add(node, collectionReference);
                // A node is skipped only when the helper reports no change and the link already
                // exists. A node whose metadata already names the collection but has no link row
                // is still saved.
                var needsRelationRepair = !existingSet.Contains(nodeId);
                if (!metadataChanged && !needsRelationRepair)
                {
                    skippedNodeIds.Add(nodeId);
                    continue;
                }

                // Saved through the filenet record service, which also reindexes the record.
                await _filenetRecordService.SaveAsync(applicationId, node, actor);
                processedNodeIds.Add(nodeId);
            }

            _logger.LogInformation(
                "Nodes added to collection. CollectionId: {CollectionId}, AddedCount: {AddedCount}, SkippedCount: {SkippedCount}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
                collectionId,
                processedNodeIds.Count,
                skippedNodeIds.Count,
                applicationId,
                actor.UserId);

            return new CollectionNodesMutationResponseModel
            {
                CollectionId = collectionId,
                ProcessedNodeIds = processedNodeIds,
                SkippedNodeIds = skippedNodeIds
            };
        }

        /// <summary>
        /// Mirror of the add path: the helper drops the collection from the node's metadata, and
        /// the node is saved unless nothing changed and no link remains.
        /// </summary>
        public async Task<CollectionNodesMutationResponseModel> RemoveNodesFromCollectionAsync(
            Guid applicationId,
            Guid collectionId,
            List<Guid> nodeIds,
            RequestUser actor)
        {
            ValidateContext(applicationId, collectionId, actor);
            var validatedNodeIds = ValidateNodeIds(nodeIds);
            // The returned collection is not used; the call only makes a missing collection throw
            // before any node is touched.
            await GetCollectionAsync(applicationId, collectionId);
            var existingNodeIds = await _repository.GetExistingNodeIdsAsync(applicationId, collectionId, validatedNodeIds);
            var existingSet = existingNodeIds.ToHashSet();
            var nodes = await _nodeService.ListByIdsAsync(applicationId, validatedNodeIds);
            var nodesById = nodes
                .Where(IsFilenetRecord)
                .ToDictionary(node => node.Id);
            var processedNodeIds = new List<Guid>();
            var skippedNodeIds = new List<Guid>();

            foreach (var nodeId in validatedNodeIds)
            {
                if (!nodesById.TryGetValue(nodeId, out var node))
                {
                    skippedNodeIds.Add(nodeId);
                    continue;
                }

                var metadataChanged = RecordCollectionExtrasMetadataHelper.Remove(node, collectionId);
                // Here a still-present link is what forces a save, the reverse of the add path.
                var needsRelationRepair = existingSet.Contains(nodeId);
                if (!metadataChanged && !needsRelationRepair)
                {
                    skippedNodeIds.Add(nodeId);
                    continue;
                }

                await _filenetRecordService.SaveAsync(applicationId, node, actor);
                processedNodeIds.Add(nodeId);
            }

            _logger.LogInformation(
                "Nodes removed from collection. CollectionId: {CollectionId}, RemovedCount: {RemovedCount}, SkippedCount: {SkippedCount}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
                collectionId,
                processedNodeIds.Count,
                skippedNodeIds.Count,
                applicationId,
                actor.UserId);

            return new CollectionNodesMutationResponseModel
            {
                CollectionId = collectionId,
                ProcessedNodeIds = processedNodeIds,
                SkippedNodeIds = skippedNodeIds
            };
        }

        public async Task<Pagination<FilenetRecordResponseModel>> GetNodesByCollectionAsync(
            Guid applicationId,
            Guid collectionId,
            CollectionsMapNodesQueryModel queryModel)
        {
            ValidateContext(applicationId, collectionId);
            ArgumentNullException.ThrowIfNull(queryModel);
            // The code is discarded; the call only throws KeyNotFoundException when the link
            // repository has no code for this collection.
            await GetCollectionCodeAsync(applicationId, collectionId);

            // A missing page becomes 1, and a zero or negative page is raised to 1.
            var currentPage = Math.Max(queryModel.CurrentPage.GetValueOrDefault(1), 1);
            var pageSize = Math.Clamp(queryModel.PageSize.GetValueOrDefault(DefaultPageSize), 1, MaxPageSize);
            // The repository applies the paging and returns the page's link rows plus the total
            // link count for the collection.
            var (items, totalRecords) = await _repository.FilterAsync(applicationId, collectionId, currentPage, pageSize);
            var nodeIds = items.Select(item => item.NodeId).ToArray();
            // The ids are already the requested page, so the node service reads them as its first
            // page; an empty page asks it nothing, as an empty id list filters no node.
            var nodes = nodeIds.Length == 0 ? new List<FilenetRecordResponseModel>() : (await _nodeService.GetAllAsync(applicationId, new NodeQueryModel
            {
                ListId = nodeIds,
                PageSize = pageSize,
                CurrentPage = 1
            })).Content.Select(MapToResponse).ToList();

            // NumberOfRecords counts link rows on the page, so it can exceed the size of Content
            // when the node service returns fewer nodes than were asked for.
            return new Pagination<FilenetRecordResponseModel>
            {
                CurrentPage = currentPage,
                PageSize = pageSize,
                NumberOfRecords = items.Count(),
                TotalRecords = totalRecords,
                TotalPages = (int)Math.Ceiling(totalRecords / (double)pageSize),
                Content = nodes
            };
        }

        public async Task<Pagination<FilenetRecordResponseModel>> GetNodesByCollectionAsync(
            Guid applicationId,
            string collectionCode,
            CollectionsMapNodesQueryModel queryModel)
        {
            // The code is trimmed and compared ordinally and case-sensitively against every
            // collection of the application. The first match wins, and having none throws
            // KeyNotFoundException.
            ValidateApplicationId(applicationId);
            if (string.IsNullOrWhiteSpace(collectionCode))
            {
                throw new ArgumentException("Collection code is required.", nameof(collectionCode));
            }

            var normalizedCode = collectionCode.Trim();
            var collection = (await _collectionsRepository.ListAllAsync(applicationId))
                .FirstOrDefault(item => string.Equals(item.Code, normalizedCode, StringComparison.Ordinal));
            if (collection == null)
            {
                throw new KeyNotFoundException("Collection was not found.");
            }

            return await GetNodesByCollectionAsync(applicationId, collection.Id, queryModel);
        }

        /// <summary>
        /// Builds the response from two metadata lists: content metadata (MetadataContentObj) and
        /// node metadata (MetadataObj). Lookups over the combined list find content fields first,
        /// so a content field shadows a node field of the same name. A null list is treated as
        /// empty.
        /// </summary>
        private static FilenetRecordResponseModel MapToResponse(NodeEntity node)
        {
            var metadata = node.MetadataContentObj ?? new List<MetaField>();
            var nodeMetadata = node.MetadataObj ?? new List<MetaField>();
            var allMetadata = metadata.Concat(nodeMetadata).ToList();
            var isDigitizedValue = allMetadata.FirstOrDefault(m =>
                    string.Equals(m.FieldName, "Is_Digitized", StringComparison.OrdinalIgnoreCase))
                ?.FieldValues;
            // Accepts "true" or "false" in any case through bool.TryParse, then "1" or "0"; any
            // other value, or a missing field, gives null.
            bool? isDigitized = bool.TryParse(isDigitizedValue, out var isDigitizedParsed)
                ? isDigitizedParsed
                : isDigitizedValue switch
                {
                    "1" => true,
                    "0" => false,
                    _ => (bool?)null
                };

            // Uses the first collection entry the helper finds on the node. The id goes through
            // string and back to Guid, and having no entry gives null.
            Guid? recordCollectionId = Guid.TryParse(RecordCollectionExtrasMetadataHelper.Get(node).FirstOrDefault()?.Id.ToString(), out var parsedRecordCollectionId)
                ? parsedRecordCollectionId
                : null;

            // A missing field or a non-integer value gives null rather than failing.
            int? recordNumber = int.TryParse(allMetadata.FirstOrDefault(m =>
                    string.Equals(m.FieldName, "RecordNumber", StringComparison.OrdinalIgnoreCase))
                ?.FieldValues, out var parsedRecordNumber)
                ? parsedRecordNumber
                : null;

            var catalogStatus = allMetadata.FirstOrDefault(m =>
                string.Equals(m.FieldName, "CatalogStatus", StringComparison.OrdinalIgnoreCase))?.FieldValues;

            // Content fields become the catalog record under case-insensitive names. When names
            // repeat, only the first field's value is kept, and the collection-extras field is
            // left out.
            var catalogRecord = metadata
                .Where(field => !string.Equals(field.FieldName, "RecordCollectionExtras", StringComparison.OrdinalIgnoreCase))
                .GroupBy(field => field.FieldName, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(
                    group => group.Key,
                    group => ToJsonElement(group.First().FieldValues),
                    StringComparer.OrdinalIgnoreCase);

            // Node metadata fills in only names the content fields lack. Because the filter checks
            // the dictionary as it goes, a repeated node field name also keeps only its first
            // value.
            foreach (var field in nodeMetadata.Where(f => !catalogRecord.ContainsKey(f.FieldName)))
            {
                catalogRecord[field.FieldName] = ToJsonElement(field.FieldValues);
            }

            return new FilenetRecordResponseModel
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
                RecordCollectionId = recordCollectionId,
                RecordNumber = recordNumber,
                CatalogStatus = catalogStatus,
                IsDigitized = isDigitized,
                CatalogRecord = catalogRecord
            };
        }

        /// <summary>
        /// For each title field, takes the first field whose name matches exactly and skips it if
        /// blank. For example, 245a "Hamlet" followed by 245b "a tragedy" with prefix ":" gives
        /// "Hamlet : a tragedy". A prefix on the first part found is ignored, and a suffix is
        /// appended with no space and is not trimmed.
        /// </summary>
        private static string BuildTitle(IEnumerable<MetaField> metadata)
        {
            var titleParts = new List<string>();
            foreach (var fieldName in TitleFields)
            {
                var field = metadata.FirstOrDefault(item => item.FieldName == fieldName);
                if (string.IsNullOrWhiteSpace(field?.FieldValues))
                {
                    continue;
                }

                var value = field.FieldValues.Trim();
                if (titleParts.Count > 0 && !string.IsNullOrWhiteSpace(field.PrefixValue))
                {
                    value = field.PrefixValue.Trim() + " " + value;
                }

                if (!string.IsNullOrWhiteSpace(field.SuffixValue))
                {
                    value += field.SuffixValue;
                }

                titleParts.Add(value);
            }

            return string.Join(" ", titleParts).Trim();
        }

        /// <summary>
        /// Takes the first exact-name match for each author field, drops blank values and trims the
        /// rest, so at most three authors come back.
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
        /// A blank value becomes JSON null. Text that parses as JSON keeps its shape, so "42"
        /// becomes a number and "[1,2]" an array. Anything else, such as abc, becomes a JSON
        /// string.
        /// </summary>
        private static JsonElement ToJsonElement(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return JsonSerializer.SerializeToElement<string?>(null);
            }

            try
            {
                using var document = JsonDocument.Parse(value);
                // Cloned because the element would otherwise refer to the document that is
                // disposed when the method returns.
                return document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return JsonSerializer.SerializeToElement(value);
            }
        }

        /// <summary>
        /// Resolves through the link repository rather than the collections repository; a null
        /// result becomes KeyNotFoundException.
        /// </summary>
        private async Task<string> GetCollectionCodeAsync(Guid applicationId, Guid collectionId)
        {
            return await _repository.GetCollectionCodeAsync(applicationId, collectionId)
                ?? throw new KeyNotFoundException("Collection was not found.");
        }

        private async Task<CollectionEntity> GetCollectionAsync(Guid applicationId, Guid collectionId)
        {
            return await _collectionsRepository.FindAsync(applicationId, collectionId)
                ?? throw new KeyNotFoundException("Collection was not found.");
        }

        private static bool IsFilenetRecord(NodeEntity node)
        {
            return string.Equals(node.Type, "filenet-record", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Throws on a null or empty sequence, and on any Guid.Empty. Otherwise returns the
        /// distinct ids in first-occurrence order, for example [A, B, A] gives [A, B].
        /// </summary>
        private static Guid[] ValidateNodeIds(IEnumerable<Guid> nodeIds)
        {
            if (nodeIds == null || nodeIds.Count() == 0)
            {
                throw new ArgumentException("At least one node ID is required.", nameof(nodeIds));
            }

            if (nodeIds.Any(nodeId => nodeId == Guid.Empty))
            {
                throw new ArgumentException("Node IDs cannot be empty.", nameof(nodeIds));
            }

            return nodeIds.Distinct().ToArray();
        }

        /// <summary>
        /// Same rules as ValidateNodeIds, applied to collection ids.
        /// </summary>
        private static Guid[] ValidateCollectionIds(IEnumerable<Guid> collectionIds)
        {
            if (collectionIds == null || collectionIds.Count() == 0)
            {
                throw new ArgumentException("At least one collection ID is required.", nameof(collectionIds));
            }

            if (collectionIds.Any(collectionId => collectionId == Guid.Empty))
            {
                throw new ArgumentException("Collection IDs cannot be empty.", nameof(collectionIds));
            }

            return collectionIds.Distinct().ToArray();
        }

        private static void ValidateContext(Guid applicationId, Guid collectionId)
        {
            ValidateApplicationId(applicationId);
            if (collectionId == Guid.Empty)
            {
                throw new ArgumentException("Collection ID is required.", nameof(collectionId));
            }
        }

        /// <summary>
        /// Used by the mutations, which also need an actor; the reads use the two-argument form.
        /// </summary>
        private static void ValidateContext(Guid applicationId, Guid collectionId, RequestUser actor)
        {
            ValidateContext(applicationId, collectionId);
            ValidateActor(actor);
        }

        private static void ValidateApplicationId(Guid applicationId)
        {
            if (applicationId == Guid.Empty)
            {
                throw new ArgumentException("Application ID is required.", nameof(applicationId));
            }
        }

        /// <summary>
        /// Requires an actor with a non-empty user id, which the mutations also write to their log
        /// entries.
        /// </summary>
        private static void ValidateActor(RequestUser actor)
        {
            ArgumentNullException.ThrowIfNull(actor);
            if (actor.UserId == Guid.Empty)
            {
                throw new ArgumentException("Actor user ID is required.", nameof(actor));
            }
        }
    }
}
