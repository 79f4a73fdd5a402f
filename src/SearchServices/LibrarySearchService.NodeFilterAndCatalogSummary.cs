/*
 * Library search over Elasticsearch through NEST, covering four paths. A generic document filter
 * supports score-aware sorting and highlighting. A dashboard summary counts filenet records in
 * total and within one month. A per-catalog warehouse summary pages a composite aggregation over
 * variant documents. A file-node filter turns search hits into node responses. Every path first
 * resolves search settings from the application id, then asks _elasticClientBuilder for a client
 * and an index name for an object type before sending its request.
 */
using System.Linq.Expressions;
using Elasticsearch.Net;
using Microsoft.Extensions.Logging;
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.ElasticSearch.Abstraction;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.ElasticSearch.Extensions;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.SearchService.Entities.Extensions;
using GALREVAN.SLibrary.Business.Dashboard;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using ISearchService = GALREVAN.SearchService.Business.ISearchService;
using FileManagementNodeFullResponseModel = GALREVAN.FileManagementService.Models.NodeFullResponseModel;
using FileSearchQueryModel = GALREVAN.FileManagementService.Models.FileSearchQueryModel;
using Microsoft.Extensions.Configuration;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.SearchServices;

public partial class LibrarySearchService : ESSearchService, ILibrarySearchService
{
    /// <summary>
    /// Hides the base FilterAsync and returns null instead of throwing when no search settings
    /// exist for the application. The model drives the query, sorts, aggregations and optional
    /// highlight, and GetPagedAsync runs the paged search that produces the result.
    /// </summary>
    public new async Task<ExtraPaginationResponse<SearchDocumentResponseModel>> FilterAsync(LibrarySearchDocumentQueryModel model)
    {
        var applicationId = model.ApplicationId.ToString();
        var settings = _searchSettingResolver.GetSetting(applicationId);

        if (settings == null)
        {
            return null;
        }

        var client = await BuildClient(settings, model.ObjectType);

        var queryContainer = BuildQueryContainer(model);
        var sorts = BuildSorts(model);
        var aggregations = BuildAggregations(model);
        var indexName = _elasticClientBuilder.BuildIndexName(settings, model.ObjectType);
        // With no object type, the trailing "*" turns the name into an index pattern, so the
        // search spans every index sharing that prefix rather than one object-type index.
        if (string.IsNullOrEmpty(model.ObjectType))
        {
            indexName += "*";
        }

        var searchRequest = new SearchRequest<SearchDocumentResponseModel>(indexName)
        {
            Query = new BoolQuery
            {
                Must = [queryContainer]
            },
            Aggregations = aggregations,
            Sort = sorts,
        };


        if (sorts != null)
        {
            // Score tracking is switched on only when a sort targets _score, so hits carry a
            // computed score for that sort key.
            var hasScoreSort = sorts
                .Any(s => s is FieldSort fieldSort && fieldSort.Field == "_score");

            if (hasScoreSort)
            {
                searchRequest.TrackScores = true;
            }
        }
        // The comparison with true is needed because IsHightLight is compared as a nullable flag;
        // only an explicit true adds highlighting.
        if (model.IsHightLight == true)
        {
            searchRequest.Highlight = BuildQuerySearchHighlight();
        }

        var content = client.RequestResponseSerializer.SerializeToString(searchRequest);
        var response = client.Search<SearchDocumentResponseModel>(searchRequest);

        // The paging helper receives both the built request and the model, so page position and
        // size come from the model while the query, sorts and aggregations come from the request.
        var paginationSearchResponse = await client.GetPagedAsync(searchRequest, model);

        return paginationSearchResponse;
    }

    /// <summary>
    /// Unlike the filter path, this method throws on an empty application id, missing settings,
    /// failed or partial responses, or a missing aggregation. Callers therefore never receive a
    /// silently wrong count.
    /// </summary>
    public async Task<CatalogDashboardSummary> GetCatalogDashboardSummaryAsync(Guid applicationId, DateTime monthStart)
    {
        if (applicationId == Guid.Empty)
        {
            throw new ArgumentException("ApplicationId is required.", nameof(applicationId));
        }

        var settings = _searchSettingResolver.GetSetting(applicationId.ToString())
            ?? throw new InvalidOperationException("Dashboard search settings are unavailable.");
        var client = await BuildClient(settings, "filenet-record");
        var indexName = _elasticClientBuilder.BuildIndexName(settings, "filenet-record");
        var queryContainer = BuildQueryContainer(new FilenetRecordQueryModel
        {
            ApplicationId = applicationId,
            ObjectType = "filenet-record",
        });

        // Size 0 returns no hits, only counts. TrackTotalHits makes response.Total exact instead
        // of stopping at Elasticsearch's default cap of ten thousand.
        var searchRequest = new SearchRequest(indexName)
        {
            Size = 0,
            TrackTotalHits = true,
            Query = queryContainer,
        };
        // The range is half-open: it includes monthStart and excludes monthStart plus one month,
        // so a month start at midnight counts records up to, but not including, midnight of the
        // next month's first day. The format has no zone suffix, so the value is written as is,
        // whatever the DateTime kind.
        searchRequest.Aggregations = new AggregationDictionary
        {
            ["new_records_this_month"] = new AggregationContainer
            {
                Filter = new FilterAggregation("new_records_this_month")
                {
                    Filter = new DateRangeQuery
                    {
                        Field = "additionProperties.CreatedOnDate",
                        GreaterThanOrEqualTo = monthStart.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                        LessThan = monthStart.AddMonths(1).ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                    }
                }
            }
        };

        var response = await client.SearchAsync<SearchDocumentResponseModel>(searchRequest);
        // Timeouts and any failed shard count as errors, because a partial aggregation would
        // understate both totals.
        if (!response.IsValid || response.TimedOut || response.Shards?.Failed > 0)
        {
            throw new InvalidOperationException("Dashboard search failed or returned partial results.");
        }

        var newRecords = response.Aggregations.Filter("new_records_this_month")
            ?? throw new InvalidOperationException("Dashboard aggregation is missing.");

        return new CatalogDashboardSummary
        {
            TotalRecords = response.Total,
            NewRecordsThisMonth = newRecords.DocCount
        };
    }

    /// <summary>
    /// Returns a dictionary keyed by each distinct, non-empty catalog id. An empty id list gives an
    /// empty dictionary even if the application id is empty. An empty application id, missing
    /// settings, or any exception, which is logged, gives null.
    /// </summary>
    public async Task<Dictionary<Guid, List<FilenetRecordWarehouseSummary>>> GetCatalogWarehouseSummaryAsync(
        Guid applicationId,
        IEnumerable<Guid> catalogIds)
    {
        var ids = catalogIds
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
        // Pre-seeding means every requested catalog appears in the result, with an empty list when
        // no variant matched it.
        var result = ids.ToDictionary(
            id => id,
            _ => new List<FilenetRecordWarehouseSummary>());
        if (ids.Length == 0)
        {
            return result;
        }
        if (applicationId == Guid.Empty)
        {
            return null;
        }

        try
        {
            var settings = _searchSettingResolver.GetSetting(applicationId.ToString());
            if (settings == null)
            {
                return null;
            }

            var client = await BuildClient(settings, "variant");
            var indexName = _elasticClientBuilder.BuildIndexName(settings, "variant");
            CompositeKey afterKey = null;

            // Pages through the composite aggregation until a page comes back without buckets. For
            // example, 1200 buckets at 500 per page take requests returning 500, 500, 200 and then
            // 0.
            do
            {
                var response = await client.SearchAsync<SearchDocumentResponseModel>(
                    BuildCatalogWarehouseSummaryRequest(indexName, applicationId, ids, afterKey));

                if (!response.IsValid || response.TimedOut || response.Shards?.Failed > 0)
                {
                    throw new InvalidOperationException("Catalog warehouse aggregation failed or returned partial results.");
                }

                var composite = response.Aggregations.Composite("warehouses");
                if (composite == null)
                {
                    throw new InvalidOperationException("Catalog warehouse aggregation is missing.");
                }

                foreach (var bucket in composite.Buckets)
                {
                    // The warehouse key can be null because that source keeps a missing bucket;
                    // the catalog key has no missing bucket, so documents without a ParentId never
                    // form a bucket.
                    bucket.Key.TryGetValue("catalog", out string catalog);
                    bucket.Key.TryGetValue("warehouse", out string warehouseId);
                    // Buckets whose catalog key is not one of the requested ids are skipped. Such
                    // buckets can appear because the query also matches on parentIds, while
                    // buckets group only by additionProperties.ParentId.
                    if (!Guid.TryParse(catalog, out var catalogId)
                        || !result.TryGetValue(catalogId, out var warehouseSummaries))
                    {
                        continue;
                    }

                    // The sample hit is the bucket's most recently modified variant. Its 852b
                    // value is used as the name when non-blank, otherwise its 952b value even if
                    // blank, otherwise null.
                    var warehouse = bucket.TopHits("sample").Documents<SearchDocumentResponseModel>()?.FirstOrDefault();
                    warehouseSummaries.Add(new FilenetRecordWarehouseSummary
                    {
                        WarehouseId = warehouseId,
                        WarehouseName = warehouse?.Metadata != null
                            && warehouse.Metadata.TryGetValue("852b", out var warehouseName)
                            && !string.IsNullOrWhiteSpace(warehouseName?.ToString())
                            ? warehouseName.ToString()
                            : warehouse?.Metadata != null
                            && warehouse.Metadata.TryGetValue("952b", out var warehouseCode)
                                ? warehouseCode?.ToString()
                                : null,
                        TotalCount = bucket.DocCount.GetValueOrDefault(),
                        AvailableCount = bucket.Filter("available")?.DocCount ?? 0,
                        BorrowedCount = bucket.Filter("borrowed")?.DocCount ?? 0
                    });
                }

                // AfterKey is carried into the next request to resume after the last bucket.
                // Clearing it on an empty page ends the loop.
                afterKey = composite.Buckets.Count > 0
                    ? composite.AfterKey
                    : null;
            }
            while (afterKey != null);

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Cannot load catalog warehouse summary for application {ApplicationId}.", applicationId);
            return null;
        }
    }

    /// <summary>
    /// Builds one page of the warehouse aggregation. Matching documents must belong to the
    /// application, be typed variant by either type field, and link to a requested catalog through
    /// either parent field. Documents whose IsDeleted is true are excluded.
    /// </summary>
    protected static SearchRequest<SearchDocumentResponseModel> BuildCatalogWarehouseSummaryRequest(
        string index,
        Guid applicationId,
        IEnumerable<Guid> catalogIds,
        CompositeKey after = null)
    {
        // The ids are converted to strings because the terms queries compare them against keyword
        // fields.
        var catalogValues = catalogIds.Select(id => (object)id.ToString()).ToArray();
        var request = new SearchRequest<SearchDocumentResponseModel>(index)
        {
            Size = 0,
            Query = new BoolQuery
            {
                Filter =
                [
                    new TermQuery
                    {
                        Field = $"applicationId{KeywordHelper.KeywordField}",
                        Value = applicationId.ToString()
                    },
                    new BoolQuery
                    {
                        Should =
                        [
                            new TermQuery
                            {
                                Field = $"objectType{KeywordHelper.KeywordField}",
                                Value = "variant"
                            },
                            new TermQuery
                            {
                                Field = $"additionProperties.Type{KeywordHelper.KeywordField}",
                                Value = "variant"
                            }
                        ],
                        MinimumShouldMatch = 1
                    },
                    new BoolQuery
                    {
                        Should =
                        [
                            new TermsQuery
                            {
                                Field = $"additionProperties.ParentId{KeywordHelper.KeywordField}",
                                Terms = catalogValues
                            },
                            new TermsQuery
                            {
                                Field = $"parentIds{KeywordHelper.KeywordField}",
                                Terms = catalogValues
                            }
                        ],
                        MinimumShouldMatch = 1
                    }
                ],
                MustNot =
                [
                    new TermQuery
                    {
                        Field = $"additionProperties.{nameof(AdditionPropertiesBase.IsDeleted)}",
                        Value = true
                    }
                ]
            },
            Aggregations = new AggregationDictionary
            {
                ["unindexed_status"] = (AggregationContainer)new FilterAggregation("unindexed_status")
                {
                    // Counts matching variants that have no Status field at all, alongside the
                    // warehouse buckets.
                    Filter = !new ExistsQuery
                    {
                        Field = $"additionProperties.{nameof(AdditionPropertiesBase.Status)}"
                    }
                },
                ["warehouses"] = (AggregationContainer)new CompositeAggregation("warehouses")
                {
                    // At most 500 catalog-warehouse combinations per page; the caller loops with
                    // the returned after key for the rest.
                    Size = 500,
                    After = after,
                    Sources =
                    [
                        new TermsCompositeAggregationSource("catalog")
                        {
                            // The bucket key pairs a catalog with a warehouse, so one catalog
                            // yields one summary per distinct 952b value, plus one for variants
                            // lacking it.
                            Field = $"additionProperties.ParentId{KeywordHelper.KeywordField}"
                        },
                        new TermsCompositeAggregationSource("warehouse")
                        {
                            Field = $"metadata.952b{KeywordHelper.KeywordField}",
                            MissingBucket = true
                        }
                    ],
                    Aggregations = new AggregationDictionary
                    {
                        ["available"] = (AggregationContainer)new FilterAggregation("available")
                        {
                            // Available means status 0 or no status, and also a 9520 keyword equal
                            // to "true" or no 9520 field. A variant with status 0 but 9520 set to
                            // anything else is not counted.
                            Filter = (ByStatus(0) || !new ExistsQuery
                                     {
                                         Field = $"additionProperties.{nameof(AdditionPropertiesBase.Status)}"
                                     }) && (new TermQuery
                                     {
                                         Field = $"metadata.9520{KeywordHelper.KeywordField}",
                                         Value = "true"
                                     } || !new ExistsQuery
                                     {
                                         Field = "metadata.9520"
                                     })
                        },
                        ["borrowed"] = (AggregationContainer)new FilterAggregation("borrowed")
                        {
                            // Borrowed counts only the ByStatus(1) query, with no 9520 condition.
                            Filter = ByStatus(1)
                        },
                        ["sample"] = (AggregationContainer)new TopHitsAggregation("sample")
                        {
                            // Only one hit is fetched and only the two fields read for the
                            // warehouse name are returned, which keeps each bucket's payload
                            // small.
                            Size = 1,
                            Source = new SourceFilter
                            {
                                Includes = new[]
                                {
                                    "metadata.852b",
                                    "metadata.952b"
                                }
                            },
                            Sort = new List<ISort>
                            {
                                new FieldSort
                                {
                                    Field = "additionProperties.LastModifiedOnDate",
                                    Order = SortOrder.Descending
                                }
                            }
                        }
                    }
                }
            }
        };

        return request;
    }

    /// <summary>
    /// Returns an empty page numbered from the query, defaulting to page 1 and size 20, when the
    /// underlying filter yields nothing. Otherwise the page totals come from the filter result.
    /// </summary>
    public virtual async Task<Pagination<FileManagementNodeFullResponseModel>> FilterAsync(
        Guid applicationId,
        FileSearchQueryModel query,
        bool isGetStatusVariant = false)
    {
        var filteredResult = await FilterSearchDocumentAsync(applicationId, query);

        if (filteredResult == null || filteredResult.Content == null)
        {
            return new Pagination<FileManagementNodeFullResponseModel>(
                [],
                0,
                query.CurrentPage ?? 1,
                query.PageSize ?? 20);
        }

        var filterSearchDocumentResponseModels = filteredResult.Content;

        // The sort expression is applied in memory to the returned page only, so it orders hits
        // within that page and does not change which documents the page holds.
        var orderExpression = BuildSortExpression(query);

        // --- Convert SearchDocumentResponseModel sang NodeFullResponseModel

        var nodeFullResponse = ConvertSearchDocumentToNodeFullResponseModels(
            filterSearchDocumentResponseModels
                .AsQueryable()
                .ApplySorting(orderExpression)
                .ToList());

        return new Pagination<FileManagementNodeFullResponseModel>(
           nodeFullResponse,
           filteredResult.TotalRecords,
           filteredResult.CurrentPage,
           filteredResult.PageSize);
    }

    /// <summary>
    /// Null or empty input gives a new empty list; otherwise each document is converted in order by
    /// ConvertSearchDocumentToNodeFullResponseModel.
    /// </summary>
    public static List<FileManagementNodeFullResponseModel> ConvertSearchDocumentToNodeFullResponseModels(List<SearchDocumentResponseModel> searchDocuments)
    {
        if (searchDocuments == null || searchDocuments.Count == 0)
        {
            return [];
        }

        return searchDocuments.Select(ConvertSearchDocumentToNodeFullResponseModel).ToList();
    }
}
