/*
 * Converts Elasticsearch search documents into node response models, deletes one or many documents
 * by id, streams entry ids for a variant report, and runs filtered, sorted and aggregated
 * searches. Each operation first resolves the application's search setting. When there is none,
 * the deletes and searches return null or an empty result, while the variant report throws. A
 * delete with no object type, or with one that feeds the dashboard summary, asks Elasticsearch to
 * refresh and then removes the current month's dashboard cache entry, so the next summary read
 * counts the deletion. The bulk delete and the searches append a wildcard to the index name when
 * no object type is given, so they span every index sharing the prefix.
 */
namespace GALREVAN.SLibrary.Business.SearchServices;

using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Metadata;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;
using Elasticsearch.Net;
using Nest;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.Json;
using GALREVAN.SLibrary.Business.Dashboard;
using GALREVAN.Framework.Cache;
using GALREVAN.SLibrary.Entities;

public partial class LibrarySearchService : ESSearchService, ILibrarySearchService
{
    /// <summary>
    /// Metadata comes from the typed MetadataObj and MetadataContentObj lists inside the document's
    /// metadata, or else from its raw keys. AdditionProperties then adds digit-prefixed content
    /// fields and fills the typed node properties. Every parse is lenient, so a missing or
    /// malformed value leaves that property at its default rather than failing the conversion.
    /// </summary>
    public static FileManagementService.Models.NodeFullResponseModel? ConvertSearchDocumentToNodeFullResponseModel(SearchDocumentResponseModel? searchDocument)
    {
        if (searchDocument == null) return null;

        // Initialize MetadataObj and MetadataContentObj
        var metadataContentObj = new List<MetaField>();
        var metadataObj = new List<MetaField>();

        if (searchDocument.Metadata is not null)
        {
            // First pass: typed deserialization for well-known fields
            try
            {
                // The metadata is serialized to JSON text and parsed back, so its contents can be
                // read as a JObject whatever runtime type it has.
                var metadataContent = JObject.Parse(JsonConvert.SerializeObject(searchDocument.Metadata, Formatting.Indented));
                // A missing key falls back to an empty list, never null, so the later Any and Add
                // calls are always valid.
                metadataContentObj = metadataContent["MetadataContentObj"]?.ToObject<List<MetaField>>() ?? new List<MetaField>();
                metadataObj = metadataContent["MetadataObj"]?.ToObject<List<MetaField>>() ?? new List<MetaField>();
            }
            catch { /* Schema mismatch — raw keys are all we have */ }

            // When no typed MetadataObj entries were found, each top-level key becomes one
            // MetaField holding the value's ToString text. If the metadata is not an
            // IDictionary<string, object>, MetadataObj stays empty.
            if (metadataObj == null || !metadataObj.Any())
            {
                // Typed branches all missed (e.g. empty/unknown metadata shape).
                metadataObj = new List<MetaField>();
                var metadataDict = searchDocument.Metadata as IDictionary<string, object>;
                if (metadataDict != null)
                    foreach (var kvp in metadataDict)
                        metadataObj.Add(new MetaField { FieldName = kvp.Key, FieldValues = kvp.Value?.ToString() });
            }
        }

        if (searchDocument.AdditionProperties is not null)
        {
            foreach (var kvp in searchDocument.AdditionProperties)
            {
                // A key counts as a content field when it has at least four characters and its
                // first three are digits. For example, "001a" qualifies, but "001" is too short
                // and "01ab" fails the third-digit test. A key already in MetadataContentObj,
                // compared case-insensitively, is not added again.
                if (kvp.Key.Length >= 4 && char.IsDigit(kvp.Key[0]) && char.IsDigit(kvp.Key[1]) && char.IsDigit(kvp.Key[2])
                    && !metadataContentObj.Any(m => string.Equals(m.FieldName, kvp.Key, StringComparison.OrdinalIgnoreCase)))
                {
                    metadataContentObj.Add(new MetaField { FieldName = kvp.Key, FieldValues = kvp.Value?.ToString() });
                }
            }
        }

        // An Id that is not valid GUID text becomes Guid.Empty instead of throwing.
        NodeFullResponseModel nodeFull = new NodeFullResponseModel
        {
            Id = Guid.TryParse(searchDocument.Id, out var parsedId) ? parsedId : Guid.Empty,
            Code = searchDocument.Code,
            ACLObject = searchDocument.ACLObject,
            Name = searchDocument.Title,
            ImageUrl = searchDocument.ImageUrl,
            Description = searchDocument.Description,
            MetadataObj = metadataObj,
            MetadataContentObj = metadataContentObj
        };

        // If AdditionProperties contains additional information, populate NodeFullResponseModel
        if (searchDocument.AdditionProperties is not null)
        {
            // Each typed property below is assigned only when its key exists and its text parses.
            // Otherwise the initializer's value is kept.
            if (searchDocument.AdditionProperties.TryGetValue("ParentId", out var parentIdObj))
            {
                if (Guid.TryParse(parentIdObj?.ToString(), out var parentId))
                {
                    nodeFull.ParentId = parentId;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("IsPublish", out var isPublishObj))
            {
                if (bool.TryParse(isPublishObj?.ToString(), out var isPublish))
                {
                    nodeFull.IsPublish = isPublish;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("CreatedByUserId", out var createdByUserIdObj))
            {
                if (Guid.TryParse(createdByUserIdObj?.ToString(), out var createdByUserId))
                {
                    nodeFull.CreatedByUserId = createdByUserId;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("LastModifiedByUserId", out var lastModifiedByUserIdObj))
            {
                if (Guid.TryParse(lastModifiedByUserIdObj?.ToString(), out var lastModifiedByUserId))
                {
                    nodeFull.LastModifiedByUserId = lastModifiedByUserId;
                }
            }

            // DateTime.TryParse uses the current culture, so how ambiguous date text is read
            // depends on the running thread's culture.
            if (searchDocument.AdditionProperties.TryGetValue("CreatedOnDate", out var createdOnDateObj))
            {
                if (DateTime.TryParse(createdOnDateObj?.ToString(), out var createdOnDate))
                {
                    nodeFull.CreatedOnDate = createdOnDate;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("LastModifiedOnDate", out var lastModifiedOnDateObj))
            {
                if (DateTime.TryParse(lastModifiedOnDateObj?.ToString(), out var lastModifiedOnDate))
                {
                    nodeFull.LastModifiedOnDate = lastModifiedOnDate;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("NodeTypeObj", out var nodeTypeObj))
            {
                // Enum.TryParse accepts a member name or numeric text, and numeric text parses
                // even when no enum member has that value.
                if (Enum.TryParse<FileManagementService.Entities.Enums.NodeTypeEnum>(nodeTypeObj?.ToString(), out var nodeTypeEnum))
                {
                    nodeFull.NodeTypeObj = nodeTypeEnum;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("OwnerId", out var ownerIdObj))
            {
                if (Guid.TryParse(ownerIdObj?.ToString(), out var ownerId))
                {
                    nodeFull.OwnerId = ownerId;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("IsDeleted", out var isDeletedObj))
            {
                if (bool.TryParse(isDeletedObj?.ToString(), out var isDeleted))
                {
                    nodeFull.IsDeleted = isDeleted;
                }
            }

            if (searchDocument.AdditionProperties.TryGetValue("Type", out var typeObj))
            {
                // Unlike the parsed fields, Type is set whenever the key is present, and a null
                // value becomes an empty string.
                nodeFull.Type = typeObj?.ToString() ?? string.Empty;
            }

            // If Code is not already set from the Code property, try AdditionProperties
            if (string.IsNullOrEmpty(nodeFull.Code) && searchDocument.AdditionProperties.TryGetValue("Code", out var codeObj))
            {
                nodeFull.Code = codeObj?.ToString();
            }
        }

        // Set ObjectType from SearchDocumentRoot
        if (searchDocument.ObjectType is string objectType && !string.IsNullOrWhiteSpace(objectType))
        {
            nodeFull.ObjectType = objectType;
        }

        // Set LabelsObjs from SearchDocumentRoot
        if (searchDocument.LabelsObjs is var labelsObjs && labelsObjs != null && labelsObjs.Any())
        {
            nodeFull.LabelsObjs = labelsObjs;
        }

        // ApplicationId is set only when the document's text is a valid GUID.
        if (Guid.TryParse(searchDocument.ApplicationId, out var applicationId))
        {
            nodeFull.ApplicationId = applicationId;
        }

        return nodeFull;
    }

    /// <summary>
    /// The empty object type is treated as "no object type" by the overload below, so this delete
    /// always counts as affecting the dashboard.
    /// </summary>
    public override Task<string?> DeleteAsync(string applicationId, string id)
    {
        return DeleteAsync(applicationId, string.Empty, id);
    }

    public override async Task<string?> DeleteAsync(string applicationId, string? objectType, string id)
    {
        // A missing setting returns null without contacting Elasticsearch.
        var setting = _searchSettingResolver.GetSetting(applicationId);
        if (setting is null)
        {
            return null;
        }

        var client = await BuildClient(setting, objectType);
        var deleteRequest = new DeleteRequest(_elasticClientBuilder.BuildIndexName(setting, objectType), id);
        // An empty object type counts as affecting the dashboard, because the deleted document's
        // type is unknown.
        var affectsDashboard = string.IsNullOrEmpty(objectType) || LibraryDashboardCache.AffectsSummary(objectType);
        if (affectsDashboard)
        {
            // WaitFor makes the call return only after the deletion is visible to searches, so a
            // dashboard rebuilt after the cache removal below does not still count the document.
            deleteRequest.Refresh = Elasticsearch.Net.Refresh.WaitFor;
        }

        var response = await client.DeleteAsync(deleteRequest);
        if (!response.IsValid)
        {
            // A failed delete is only logged. The method still returns the id, so callers cannot
            // tell success from failure by the return value.
            _logger.LogError(response.ToString());
        }

        if (affectsDashboard && response.IsValid)
        {
            // Invalidation follows only a valid response. A "not found" reply would not be valid
            // here, so it leaves the cache untouched.
            await InvalidateDashboardAsync(applicationId);
        }

        return id;
    }

    public override Task<IEnumerable<string>?> DeleteManyAsync(string applicationId, IEnumerable<string> documentIds)
    {
        return DeleteManyAsync(applicationId, string.Empty, documentIds);
    }

    public override async Task<IEnumerable<string>?> DeleteManyAsync(string applicationId, string? objectType, IEnumerable<string> documentIds)
    {
        var setting = _searchSettingResolver.GetSetting(applicationId);
        if (setting is null)
        {
            return Enumerable.Empty<string>();
        }

        // Null input gives an empty array, and blank and repeated ids are dropped. For example,
        // ["a", "", "a", "b"] becomes ["a", "b"].
        var ids = documentIds?
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .ToArray() ?? Array.Empty<string>();

        // With nothing to delete, no request is sent and the empty array is returned.
        if (ids.Length == 0)
        {
            return ids;
        }

        var client = await BuildClient(setting, objectType);
        var indexName = _elasticClientBuilder.BuildIndexName(setting, objectType);
        // Without an object type the documents are looked for in every index of the prefix.
        if (string.IsNullOrEmpty(objectType)) indexName += "*";
        // A terms query on id.keyword matches exact, case-sensitive id strings, so all ids go in
        // one request.
        var deleteRequest = new DeleteByQueryRequest(indexName)
        {
            Query = new TermsQuery
            {
                Field = "id.keyword",
                Terms = ids
            }
        };
        var affectsDashboard = string.IsNullOrEmpty(objectType) || LibraryDashboardCache.AffectsSummary(objectType);
        if (affectsDashboard)
        {
            // Refresh=true refreshes the affected indices once the delete-by-query finishes, so
            // the dashboard recount sees the result.
            deleteRequest.Refresh = true;
        }

        var response = await client.DeleteByQueryAsync(deleteRequest);

        // Timeouts and per-document failures can come with a valid response, so they are checked
        // on their own. They are logged only, and the method goes on.
        if (!response.IsValid || response.TimedOut || response.Failures?.Any() == true)
        {
            _logger.LogError(
                "DeleteManyAsync Elasticsearch failed. Index: {Index}, Error: {Error}",
                indexName,
                response.DebugInformation);
        }

        // Unlike the single delete, invalidation here depends on at least one document actually
        // being deleted, not on the response being valid.
        if (affectsDashboard && response.Deleted > 0)
        {
            await InvalidateDashboardAsync(applicationId);
        }

        // The cleaned requested ids are returned, not the ones Elasticsearch actually deleted.
        return ids;
    }

    /// <summary>
    /// Yields ids of entry documents in pages of up to 200, ordered by _doc and resumed with
    /// search_after, stopping at 2000 hits. For example, after nine full pages emitted is 1800, the
    /// tenth page asks for Math.Min(200, 200) = 200, and the loop then ends at 2000. Hits whose id
    /// is not a GUID are dropped from a batch but still count toward the cap.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyList<Guid>> ReadVariantReportIdsAsync(
        Guid applicationId,
        QueryFilter filters)
    {
        // Unlike the other operations, a missing setting throws here, because an async iterator
        // has no null result to return.
        var setting = _searchSettingResolver.GetSetting(applicationId.ToString())
            ?? throw new InvalidOperationException($"Elasticsearch setting not found for ApplicationId: {applicationId}");
        var client = await BuildClient(setting, SLibraryObjectType.Entry);
        var query = BuildVariantReportMetadataFilter(applicationId, filters);
        const int pageSize = 200;
        const int variantLimit = 2000;
        var emitted = 0;
        string? cursor = null;

        // Cancellation is checked between pages, and the token is also passed to each search, so a
        // page in flight can be cancelled.
        while (emitted < variantLimit && !filters.CancellationToken.IsCancellationRequested)
        {
            var limit = Math.Min(pageSize, variantLimit - emitted);
            var response = await client.SearchAsync<SearchDocumentResponseModel>(body =>
            {
                body.Index(_elasticClientBuilder.BuildIndexName(setting, SLibraryObjectType.Entry))
                    .Size(limit)
                    .TrackTotalHits(false)
                    .Sort(s => s.Field("_doc", SortOrder.Ascending))
                    .Source(SearchSourceDescriptorExtensions.IncludeAll)
                    .Query(_ => query);
                // The first page has no cursor. Later pages resume after the last hit's _doc sort
                // value.
                if (cursor != null) body.SearchAfter(cursor);
                // Cap Elasticsearch's own execution per page, not just the
                // application-level document count. Resuming from the _doc
                // cursor stays deterministic without an unbounded live scan.
                body.Timeout("15s");
                return body;
            }, filters.CancellationToken);

            if (!response.IsValid)
            {
                // A failed page throws out of the enumeration, and the batches already yielded
                // stay with the consumer.
                throw new InvalidOperationException(response.ServerError?.ToString() ?? response.ToString());
            }

            var hits = response.Hits ?? [];
            emitted += hits.Count;
            // If the last hit carries no sort values, the cursor becomes null, and the check below
            // ends the stream rather than restarting from the first page.
            cursor = hits.LastOrDefault()?.Sorts?.LastOrDefault()?.ToString();
            yield return hits
                .Select(hit => Guid.TryParse(hit.Source?.Id, out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty)
                .ToArray();

            // A page shorter than requested means the index is exhausted.
            if (hits.Count < limit || cursor is null)
            {
                yield break;
            }
        }
    }

    /// <summary>
    /// The copies of the application that pass the report's filters.
    /// </summary>
    private static QueryContainer BuildVariantReportMetadataFilter(Guid applicationId, QueryFilter filters)
    {
        // Guid.ToString gives lowercase, hyphenated text, so the keyword term only matches
        // ApplicationId values stored in that form.
        QueryContainer query = new TermQuery
        {
            Field = Infer.Field<SearchDocumentResponseModel>(x => x.ApplicationId.Suffix("keyword")),
            Value = applicationId.ToString()
        };
        // NEST's & operator combines both sides into a bool query that requires each of them.
        return query & filters.ToQueryContainer();
    }

    /// <summary>
    /// Builds the same query, sorts and aggregations as SearchAsync, but from a
    /// LibrarySearchDocumentQueryModel, and without score tracking or highlighting. It returns null
    /// when the application has no search setting.
    /// </summary>
    public async Task<ExtraPaginationResponse<SearchDocumentResponseModel>?> SearchAsync1(LibrarySearchDocumentQueryModel model)
    {
        string applicationId = model.ApplicationId.ToString();
        var setting = _searchSettingResolver.GetSetting(applicationId);
        if (setting is null)
        {
            return null;
        }

        var client = await BuildClient(setting, model.ObjectType);
        var queryDescriptor = BuildQueryContainer(model);
        var sorts = BuildSorts(model);
        var aggregationDescriptor = BuildAggregations(model);

        var indexName = _elasticClientBuilder.BuildIndexName(setting, model.ObjectType);
        if (string.IsNullOrEmpty(model.ObjectType))
        {
            indexName += "*"; // search all indices
        }
        // The built query is wrapped as the single must clause of a bool query.
        var searchRequest = new SearchRequest<SearchDocumentResponseModel>(indexName)
        {
            Query = new BoolQuery
            {
                Must = new QueryContainer[] { queryDescriptor }
            },
            Aggregations = aggregationDescriptor,
            Sort = sorts
        };
        var searchRequestJson = client.RequestResponseSerializer.SerializeToString(searchRequest);
        // search
        var response = client.Search<SearchDocumentResponseModel>(searchRequest);
        // Paging from the model is applied by GetPagedAsync, which runs the request.
        return await client.GetPagedAsync(searchRequest, model);
    }


    /// <summary>
    /// Resolves the setting, then builds the query, sorts and aggregations from the model. Score
    /// tracking and highlighting are added only when the sorts or the model ask for them.
    /// </summary>
    public override async Task<ExtraPaginationResponse<SearchDocumentResponseModel>?> SearchAsync(SearchDocumentQueryModel model)
    {
        var setting = _searchSettingResolver.GetSetting(model.ApplicationId.ToString());
        if (setting is null)
        {
            return null;
        }

        var client = await BuildClient(setting, model.ObjectType);

        var queryDescriptor = BuildQueryContainer(model);
        var sorts = BuildSorts(model);
        var aggregationDescriptor = BuildAggregations(model);

        var indexName = _elasticClientBuilder.BuildIndexName(setting, model.ObjectType);
        if (string.IsNullOrEmpty(model.ObjectType))
        {
            indexName += "*";
        }
        var searchRequest = new SearchRequest<SearchDocumentResponseModel>(indexName)
        {
            Query = new BoolQuery
            {
                Must = new QueryContainer[] { queryDescriptor }
            },
            Aggregations = aggregationDescriptor,
            Sort = sorts
        };

        // Required for _score sorts: ES defaults track_scores to false.
        if (sorts != null &&
            sorts.Any(s => s is FieldSort fs && fs.Field == "_score"))
        {
            searchRequest.TrackScores = true;
        }

        // A null IsHightLight is treated as false.
        if (model.IsHightLight == true)
        {
            searchRequest.Highlight = BuildQuerySearchHighlight();
        }

        var searchRequestJson = client.RequestResponseSerializer.SerializeToString(searchRequest);
        // search
        var response = client.Search<SearchDocumentResponseModel>(searchRequest);
        // The paged result comes from GetPagedAsync, using the model's paging.
        return await client.GetPagedAsync(searchRequest, model);
    }

    /// <summary>
    /// Only the current month's dashboard entry is removed. A non-GUID application id skips
    /// invalidation. A cache failure is logged as a warning and not rethrown, so the delete that
    /// triggered it still completes.
    /// </summary>
    private async Task InvalidateDashboardAsync(string applicationId)
    {
        if (!Guid.TryParse(applicationId, out var appId)) return;
        try { await _dashboardCache.Remove(LibraryDashboardCache.Key(appId, LibraryDashboardCache.CurrentMonth())); }
        catch (Exception ex) { _logger.LogWarning(ex, "Could not invalidate dashboard cache for {ApplicationId}", appId); }
    }

    /// <summary>
    /// Returns the document count of the named filter aggregation, and throws when that aggregation
    /// is missing so an absent count is not read as zero.
    /// </summary>
    private static long Bucket(string name, AggregateDictionary a)
    {
        var f = a.Filter(name) ?? throw new InvalidOperationException($"Dashboard {name} aggregation is missing.");
        return f.DocCount;
    }

    /// <summary>
    /// Matches documents whose additionProperties.Status equals the given integer exactly.
    /// </summary>
    internal static Nest.QueryContainer ByStatus(int value) => new Nest.TermQuery { Field = "additionProperties.Status", Value = value };
}
