/*
 * Keeps the search index in line with stored variant nodes. IndexAsync and IndexManyAsync clean
 * the incoming ids and load the nodes in batches. Each batch is handled in three steps. First,
 * every variant is converted to a search document with a converter resolved from the service
 * provider. Second, each document gets its id, application, object type and a keyword string, and
 * the batch is indexed. Third, any requested id in the batch that did not come back as a variant
 * is deleted from the index through DeleteManyAsync. The public methods are the ones the save and
 * delete interceptors enqueue as Hangfire jobs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SLibrary.Business.Node.Variant.Interceptors
{
    public sealed class VariantSearchIndexJob
    {
        /// <summary>
        /// This is the batch size for both ListByIdsAsync and IndexAsync. For example, 250 ids give
        /// batches of 100, 100 and 50.
        /// </summary>
        private const int IndexBatchSize = 100;
        /// <summary>
        /// Metadata field names, matched case-insensitively, whose values are added to the search
        /// keyword.
        /// </summary>
        private static readonly HashSet<string> KeywordFields = new(StringComparer.OrdinalIgnoreCase)
        {
            "245a",   // Nhan đề chính
            "100a",   // Tên tác giả chính
            "952b"    // Mã phân loại trong kho
        };

        private readonly INodeService _nodeService;
        private readonly SearchService.Business.ISearchService _searchService;
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<VariantSearchIndexJob> _logger;

        public VariantSearchIndexJob(
            INodeService nodeService,
            SearchService.Business.ISearchService searchService,
            IServiceProvider serviceProvider,
            ILogger<VariantSearchIndexJob> logger)
        {
            _nodeService = nodeService;
            _searchService = searchService;
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        public Task IndexAsync(Guid applicationId, Guid variantId)
        {
            return IndexManyAsync(applicationId, new List<Guid> { variantId });
        }

        public async Task IndexManyAsync(Guid applicationId, List<Guid> variantIds)
        {
            // A null list becomes empty, and empty Guids and duplicates are dropped. For example,
            // [a, a, Guid.Empty, b] becomes [a, b]. If nothing remains, the method returns without
            // touching the index.
            var ids = (variantIds ?? new List<Guid>())
                .Where(id => id != Guid.Empty)
                .Distinct()
                .ToList();

            if (ids.Count == 0)
            {
                return;
            }

            // The converter is resolved at run time. If none is registered, the job throws before
            // any batch is fetched, so nothing is indexed or deleted.
            var converter = _serviceProvider.GetService<ISearchDocumentConverter<NodeEntity>>()
                ?? throw new InvalidOperationException("ISearchDocumentConverter<NodeEntity> chưa được đăng ký trên host.");

            foreach (var chunk in ids.Chunk(IndexBatchSize))
            {
                var nodes = (await _nodeService.ListByIdsAsync(applicationId, chunk))
                    .Where(node => node != null)
                    .ToList();

                var variants = nodes
                    .Where(node => string.Equals(node.Type, "variant", StringComparison.OrdinalIgnoreCase))
                    .ToList();

                var documents = new List<SearchDocumentResponseModel>();
                foreach (var node in variants)
                {
                    var document = await converter.ConvertFromObject(node);
                    // A null conversion skips indexing for that node. The node is still in
                    // variants, so it is not treated as not found, and any existing document for
                    // it is left in the index.
                    if (document == null)
                    {
                        continue;
                    }

                    // These assignments overwrite whatever the converter set. Documents are keyed
                    // by node Id and tagged "variant", which matches the object type
                    // DeleteManyAsync deletes by.
                    document.Id = node.Id.ToString();
                    document.ApplicationId = applicationId.ToString();
                    document.ObjectType = "variant";
                    document.SearchKeyword = BuildSearchKeyword(node);
                    documents.Add(document);
                }

                if (documents.Count > 0)
                {
                    await _searchService.IndexAsync(documents);
                }

                var variantIdsInChunk = chunk.ToList();
                // Requested ids that came back missing, null or of another type are removed from
                // the index. For example, for chunk [a, b, c] where only a and c load as variants,
                // b is deleted.
                var notFoundIds = variantIdsInChunk.Except(variants.Select(node => node.Id)).ToList();
                if (notFoundIds.Count > 0)
                {
                    await DeleteManyAsync(applicationId, notFoundIds);
                }
            }

            // The count is the cleaned id total, which includes ids that were deleted or skipped
            // rather than indexed.
            _logger.LogInformation(
                "Indexed {Count} variant(s) to Elasticsearch for application {ApplicationId}",
                ids.Count,
                applicationId);
        }

        public Task DeleteManyAsync(Guid applicationId, List<Guid> variantIds)
        {
            // A null list becomes empty. Ids are sent as strings without the Guid.Empty or
            // duplicate filtering that IndexManyAsync applies.
            return _searchService.DeleteManyAsync(
                applicationId.ToString(),
                "variant",
                (variantIds ?? new List<Guid>())
                    .Select(id => id.ToString())
                    .ToList());
        }

        private static string BuildSearchKeyword(NodeEntity node)
        {
            // The keyword starts with Code and Name. Then come the values of the keyword fields,
            // from MetadataObj first and then MetadataContentObj, using FieldValueTexts when it
            // has text and FieldValues otherwise. Blank values are dropped and exact duplicates
            // removed before joining with single spaces. For example, Code "A1", Name "X" and a
            // 245a text of "X" give "A1 X".
            var values = new[] { node.Code, node.Name }
                .Concat((node.MetadataObj ?? new List<MetaField>())
                    .Concat(node.MetadataContentObj ?? new List<MetaField>())
                    .Where(field => KeywordFields.Contains(field.FieldName))
                    .Select(field => string.IsNullOrWhiteSpace(field.FieldValueTexts)
                        ? field.FieldValues
                        : field.FieldValueTexts))
                .Where(value => !string.IsNullOrWhiteSpace(value));

            return string.Join(' ', values.Distinct());
        }
    }
}
