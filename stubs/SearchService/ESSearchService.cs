// Stand-in for the GALREVAN SearchService platform module (not the real one): the search service over Elasticsearch (through NEST), which the product's LibrarySearchService derives from.
using Elasticsearch.Net;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.Entities.Models.ElasticSearch;
using GALREVAN.SearchService.Business.Core;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using Microsoft.Extensions.Logging;
using Nest;

namespace GALREVAN.SearchService.Business
{
    public interface ISearchService
    {
        Task<ExtraPaginationResponse<SearchDocumentResponseModel>?> FilterAsync(SearchDocumentQueryModel model);
        Task<ExtraPaginationResponse<SearchDocumentResponseModel>?> SearchAsync(SearchDocumentQueryModel model);

        /// <summary>Indexes (adds or replaces by Id) documents into their object type's index, or the default index; gives the ids.</summary>
        Task<IEnumerable<string>> IndexAsync(IEnumerable<SearchDocumentResponseModel> searchDocuments, bool useDefaultIndex = false);

        Task<string?> DeleteAsync(string applicationId, string id);
        Task<string?> DeleteAsync(string applicationId, string? objectType, string id);
        Task<IEnumerable<string>?> DeleteManyAsync(string applicationId, IEnumerable<string> documentIds);
        Task<IEnumerable<string>?> DeleteManyAsync(string applicationId, string? objectType, IEnumerable<string> documentIds);
    }

    /// <summary>
    /// Documents of an application live in "{IndexName}-{objectType}" (IndexName from its ElasticSearchSettings),
    /// or in "{IndexName}" when indexed with the default index; a search without an object type reads "{IndexName}*".
    /// </summary>
    public class ESSearchService : ISearchService
    {
        private readonly IElasticSearchSettingResolver _settingResolver;
        private readonly IElasticClientBuilder _clientBuilder;
        private readonly IEsQueryHelper _queryHelper;
        private readonly ILogger<ESSearchService> _log;

        public ESSearchService(IElasticSearchSettingResolver settingResolver, IElasticClientBuilder clientBuilder,
            IEsQueryHelper queryHelper, ILogger<ESSearchService> logger)
        {
            _settingResolver = settingResolver;
            _clientBuilder = clientBuilder;
            _queryHelper = queryHelper;
            _log = logger;
        }

        /// <summary>
        /// The client for the settings, with the object type's index created when it does not exist yet. Its
        /// mapping keeps the typed metadata lists (metadata.MetadataObj / MetadataContentObj) in _source only, so
        /// their mixed values don't fix one dynamic field type; every other field is mapped dynamically.
        /// </summary>
        protected virtual async Task<ElasticClient> BuildClient(ElasticSearchSettings settings, string? objectType)
        {
            var client = _clientBuilder.Build(settings);
            var index = _clientBuilder.BuildIndexName(settings, objectType);
            var exists = await client.Indices.ExistsAsync(index);
            if (exists.ApiCall.HttpStatusCode == 404)
            {
                var created = await client.Indices.CreateAsync(new CreateIndexRequest(index)
                {
                    Mappings = new TypeMapping
                    {
                        Properties = new Properties
                        {
                            {
                                "metadata", new ObjectProperty
                                {
                                    Properties = new Properties
                                    {
                                        { "MetadataObj", new ObjectProperty { Enabled = false } },
                                        { "MetadataContentObj", new ObjectProperty { Enabled = false } }
                                    }
                                }
                            }
                        }
                    }
                });
                if (!created.IsValid && created.ServerError?.Error?.Type != "resource_already_exists_exception")
                    _log.LogWarning("Could not create search index {Index}: {Error}", index, created.ServerError?.ToString());
            }
            return client;
        }

        public virtual Task<ExtraPaginationResponse<SearchDocumentResponseModel>?> FilterAsync(SearchDocumentQueryModel model) =>
            RunSearchAsync(model, allIndicesWithoutType: true);

        public virtual Task<ExtraPaginationResponse<SearchDocumentResponseModel>?> SearchAsync(SearchDocumentQueryModel model) =>
            RunSearchAsync(model, allIndicesWithoutType: true);

        private async Task<ExtraPaginationResponse<SearchDocumentResponseModel>?> RunSearchAsync(SearchDocumentQueryModel model, bool allIndicesWithoutType)
        {
            var settings = _settingResolver.GetSetting(model.ApplicationId?.ToString() ?? string.Empty);
            if (settings == null) return null;
            var client = await BuildClient(settings, model.ObjectType);
            var index = _clientBuilder.BuildIndexName(settings, model.ObjectType);
            if (allIndicesWithoutType && string.IsNullOrEmpty(model.ObjectType)) index += "*";
            var request = new SearchRequest<SearchDocumentResponseModel>(index)
            {
                Query = BuildQueryContainer(model),
                Sort = _queryHelper.BuildSimpleBaseSorts(model.Sort),
                Aggregations = BuildAggregations(model)
            };
            if (request.Sort.Any(s => s.SortKey.Name == "_score")) request.TrackScores = true;
            if (model.IsHightLight == true) request.Highlight = BuildQuerySearchHighlight();
            return await client.GetPagedAsync(request, model);
        }

        /// <summary>The model's conditions, all required: application, object type, id, title, texts, labels, metadata, field filters.</summary>
        protected virtual QueryContainer BuildQueryContainer(SearchDocumentQueryModel model)
        {
            QueryContainer query = null!;
            if (model.ApplicationId is { } app && app != Guid.Empty)
                query &= new TermQuery { Field = "applicationId.keyword", Value = app.ToString() };
            if (!string.IsNullOrWhiteSpace(model.ObjectType))
                query &= new MultiMatchQuery { Query = model.ObjectType, Fields = new[] { "objectType.keyword", "additionProperties.Type.keyword" } };
            if (!string.IsNullOrWhiteSpace(model.OriginalType))
                query &= new TermQuery { Field = "originalType.keyword", Value = model.OriginalType };
            if (model.Id is { } id && id != Guid.Empty)
                query &= new TermQuery { Field = "id.keyword", Value = id.ToString() };
            if (!string.IsNullOrWhiteSpace(model.Title))
                query &= new MatchQuery { Field = "title", Query = model.Title, MinimumShouldMatch = model.MinimumShouldMatch };
            if (model.ListTextSearch is { Count: > 0 })
                query &= _queryHelper.BuildListTextSearchQuery(model.ListTextSearch, 90);
            if (!string.IsNullOrWhiteSpace(model.FullTextSearch))
                query &= _queryHelper.BuildFullTextSearchQuery(model);
            if (model.Labels is { Count: > 0 })
                query &= BuildLabelsSearchQuery(model);
            if (model.MetaDataQueries is { Count: > 0 })
                query &= BuildMetadataSearch(model);
            if (model.FieldFilters is { Count: > 0 })
            {
                query &= new BoolQuery
                {
                    Should = model.FieldFilters.Select(f => (QueryContainer)new MatchQuery
                    {
                        Field = f.FieldName, Query = f.FilterValue, MinimumShouldMatch = MinimumShouldMatch.Percentage(f.MinimumShouldMatch)
                    }).ToList(),
                    MinimumShouldMatch = 1
                };
            }
            foreach (var filter in model.RequiredFieldFilters ?? [])
                query &= new TermQuery { Field = filter.FieldName, Value = filter.FilterValue };
            return query;
        }

        protected virtual QueryContainer BuildLabelsSearchQuery(SearchDocumentQueryModel model) =>
            _queryHelper.BuildLabelsSearchQuery(model.Labels ?? [], model.MinimumShouldMatch);

        protected virtual QueryContainer BuildMetadataSearch(SearchDocumentQueryModel model) =>
            _queryHelper.BuildMetadataSearch(model.MetaDataQueries ?? []);

        /// <summary>Terms aggregations: one a GroupFieldNames field, one a GroupNames addition property.</summary>
        protected virtual AggregationDictionary BuildAggregations(SearchDocumentQueryModel model)
        {
            var aggregations = new AggregationDictionary();
            foreach (var field in model.GroupFieldNames ?? [])
            {
                var name = field.BuildGroupCount();
                aggregations.Add(name, BuildTermsAggregationByField(field, name));
            }
            foreach (var group in model.GroupNames ?? [])
            {
                var aggregation = BuildTermsAggregationByGroupName(group);
                aggregations.Add(((IAggregation)aggregation).Name, aggregation);
            }
            return aggregations;
        }

        protected virtual TermsAggregation BuildTermsAggregationByField(string fieldName, string countName) =>
            new(countName) { Field = fieldName, Size = 10 };

        protected virtual TermsAggregation BuildTermsAggregationByGroupName(string groupName) =>
            new(groupName.BuildGroupCount()) { Field = $"additionProperties.{groupName}.keyword", Size = 10 };

        /// <summary>Marks matches in the title, description and searchKeyword.</summary>
        protected virtual Highlight BuildQuerySearchHighlight() => new()
        {
            PreTags = ["<mark>"],
            PostTags = ["</mark>"],
            Fields = new Dictionary<Field, IHighlightField>
            {
                { "title", new HighlightField { Type = HighlighterType.Unified } },
                { "description", new HighlightField { Type = HighlighterType.Unified } },
                { "searchKeyword", new HighlightField { Type = HighlighterType.Unified } }
            }
        };

        public virtual async Task<IEnumerable<string>> IndexAsync(IEnumerable<SearchDocumentResponseModel> searchDocuments, bool useDefaultIndex = false)
        {
            var ids = new List<string>();
            foreach (var group in searchDocuments.Where(d => d != null).GroupBy(d => (d.ApplicationId, Type: useDefaultIndex ? null : d.ObjectType)))
            {
                var settings = _settingResolver.GetSetting(group.Key.ApplicationId);
                if (settings == null)
                {
                    _log.LogError("No ElasticSearchSettings for application {ApplicationId}: {Count} document(s) not indexed", group.Key.ApplicationId, group.Count());
                    continue;
                }
                var client = await BuildClient(settings, group.Key.Type);
                var index = _clientBuilder.BuildIndexName(settings, group.Key.Type);
                var request = new BulkRequest { Refresh = Refresh.True, Operations = new BulkOperationsCollection<IBulkOperation>() };
                foreach (var document in group)
                    request.Operations.Add(new BulkIndexOperation<SearchDocumentResponseModel>(document) { Id = document.Id, Index = index });
                var response = await client.BulkAsync(request);
                if (response.Errors || !response.IsValid)
                    _log.LogError("Indexing into {Index} failed: {Debug}", index, response.DebugInformation);
                ids.AddRange(response.Items.Where(i => i.IsValid).Select(i => i.Id));
            }
            return ids;
        }

        public virtual Task<string?> DeleteAsync(string applicationId, string id) => DeleteAsync(applicationId, null, id);

        public virtual async Task<string?> DeleteAsync(string applicationId, string? objectType, string id)
        {
            var settings = _settingResolver.GetSetting(applicationId);
            if (settings == null) return null;
            var client = await BuildClient(settings, objectType);
            var response = await client.DeleteAsync(new DeleteRequest(_clientBuilder.BuildIndexName(settings, objectType), id) { Refresh = Refresh.True });
            if (!response.IsValid) _log.LogWarning("Delete of {Id} failed: {Debug}", id, response.DebugInformation);
            return id;
        }

        /// <summary>Without an object type, the documents are deleted from every index of the application.</summary>
        public virtual Task<IEnumerable<string>?> DeleteManyAsync(string applicationId, IEnumerable<string> documentIds) =>
            DeleteManyAsync(applicationId, null, documentIds);

        public virtual async Task<IEnumerable<string>?> DeleteManyAsync(string applicationId, string? objectType, IEnumerable<string> documentIds)
        {
            var settings = _settingResolver.GetSetting(applicationId);
            if (settings == null) return null;
            var ids = documentIds.Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();
            if (ids.Count == 0) return ids;
            var client = await BuildClient(settings, objectType);
            var index = _clientBuilder.BuildIndexName(settings, objectType) + (string.IsNullOrEmpty(objectType) ? "*" : string.Empty);
            var response = await client.DeleteByQueryAsync(new DeleteByQueryRequest(index)
            {
                Query = new TermsQuery { Field = "id.keyword", Terms = ids },
                Refresh = true
            });
            if (!response.IsValid) _log.LogWarning("Delete of {Count} document(s) from {Index} failed: {Debug}", ids.Count, index, response.DebugInformation);
            return ids;
        }
    }

    public static class ElasticClientPagingExtensions
    {
        /// <summary>
        /// Runs the search for the model's page (CurrentPage from 1, PageSize 20 when not given) with the
        /// exact total; the aggregations come in ExtraData by name. A failed search throws.
        /// </summary>
        public static async Task<ExtraPaginationResponse<T>> GetPagedAsync<T>(this IElasticClient client, SearchRequest<T> request, PaginationRequest model)
            where T : class
        {
            var page = Math.Max(model.CurrentPage ?? 1, 1);
            var size = Math.Max(model.PageSize ?? 20, 0);
            request.From = (page - 1) * size;
            request.Size = size;
            request.TrackTotalHits = true;
            var response = await client.SearchAsync<T>(request);
            if (!response.IsValid)
                throw new InvalidOperationException("Search failed: " + (response.ServerError?.Error?.Reason ?? response.OriginalException?.Message));
            var result = new ExtraPaginationResponse<T>(response.Documents, response.Total, page, size);
            foreach (var (name, aggregate) in response.Aggregations ?? new AggregateDictionary(new Dictionary<string, IAggregate>()))
            {
                result.ExtraData[name] = aggregate switch
                {
                    BucketAggregate buckets => buckets.Items.OfType<KeyedBucket<object>>().ToDictionary(b => b.Key.ToString()!, b => b.DocCount ?? 0),
                    SingleBucketAggregate single => single.DocCount,
                    ValueAggregate value => value.Value!,
                    _ => aggregate
                };
            }
            return result;
        }
    }
}

namespace GALREVAN.SearchService.Business.Core
{
    public static class SearchGroupExtensions
    {
        /// <summary>The aggregation name that counts a group's values: "{name}_count".</summary>
        public static string BuildGroupCount(this string name) => $"{name}_count";
    }
}
