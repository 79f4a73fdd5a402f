/*
 * Runs filtered document searches against Elasticsearch for library records, user cards and
 * catalogue records via the NEST client. FilterAsync resolves per-application settings, then
 * assembles the request from BuildQueryContainer (the filter tree), BuildSorts and
 * BuildAggregations, and returns a paged result. BuildQueryContainer ANDs one clause per populated
 * model field, with an extra block for catalogue-record queries. BuildSorts puts relevance score
 * first when a fuzzy name or text search is active, and FilterAsync then turns on score tracking.
 * BuildIdsQuery is a standalone helper that splits large id lists into several terms queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Elasticsearch.Net;
using Nest;
using GALREVAN.FileManagementService.Business;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.Node.FilenetRecord;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
#nullable enable

namespace GALREVAN.SLibrary.Business.SearchServices;

public partial class LibrarySearchService: ESSearchService, ILibrarySearchService
{
    /// <summary>
    /// The constructor keeps its own references to the same dependencies it passes to the base
    /// class, so the overrides here can use them directly.
    /// </summary>
    private readonly IElasticSearchSettingResolver _searchSettingResolver;
    private readonly INodeEsQueryHepper _nodeEsQueryHepper;
    private readonly IElasticClientBuilder _elasticClientBuilder;
    private readonly IEsQueryHelper _esQueryHelper;
    private readonly ILogger<ESSearchService> _logger;
    private readonly ICacheService _dashboardCache;
    /// <summary>
    /// Holds an aggregation size that starts at 10; no shown member reads it.
    /// </summary>
    private int _sizeAggs = 10;

    public LibrarySearchService
    (
        IElasticSearchSettingResolver searchServiceSettingsResolver,
        IElasticClientBuilder elasticClientBuilder,
        IEsQueryHelper esQueryHelper,
        ILogger<ESSearchService> logger,
        INodeEsQueryHepper nodeEsQueryHepper,
        ICacheService dashboardCache
    ) : base(searchServiceSettingsResolver, elasticClientBuilder, esQueryHelper, logger)
    {
        _searchSettingResolver = searchServiceSettingsResolver;
        _dashboardCache = dashboardCache;
        _nodeEsQueryHepper = nodeEsQueryHepper;
        _elasticClientBuilder = elasticClientBuilder;
        _esQueryHelper = esQueryHelper;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when no search settings exist for the model's application; otherwise it returns
    /// the paged result of the assembled request.
    /// </summary>
    public override async Task<ExtraPaginationResponse<SearchDocumentResponseModel>?> FilterAsync(SearchDocumentQueryModel model)
    {
        var appId = model.ApplicationId.ToString();
        var settings = _searchSettingResolver.GetSetting(appId);
        if (settings == null)
        {
            return null;
        }
        var client = await BuildClient(settings, model.ObjectType);
        var query = BuildQueryContainer(model);
        var sorts = BuildSorts(model);
        var aggs = BuildAggregations(model);
        // The index name comes from the settings and object type together.
        var indexName = _elasticClientBuilder.BuildIndexName(settings, model.ObjectType);
        if (string.IsNullOrEmpty(model.ObjectType))
        {
            // Without an object type, the trailing wildcard makes the name a prefix pattern, so
            // the search covers every index whose name begins with it.
            indexName += "*";
        }
        var searchRequest = new SearchRequest<SearchDocumentResponseModel>(indexName)
        {
            Query = new BoolQuery
            {
                Must = new QueryContainer[] { query }
            },
            Aggregations = aggs ?? null,
            Sort = sorts
        };
        // Only a sort list that contains a score sort turns on score tracking, so hits ranked by
        // relevance also carry their scores next to the other sort values.
        if (sorts != null) {
            if (sorts.Any(s => s is FieldSort fs && fs.Field is Field field && field == new Field("_score"))) {
                searchRequest.TrackScores = true;
            }
        }
        if (model.IsHightLight == true)
        {
            searchRequest.Highlight = BuildQuerySearchHighlight();
        }
        var requestBody = client.RequestResponseSerializer.SerializeToString(searchRequest);
        try
        {
            var response = client.Search<SearchDocumentResponseModel>(searchRequest);
        } catch(Exception ex) {
        }
        // Paging is delegated to GetPagedAsync, which receives the model along with the request.
        return await client.GetPagedAsync<SearchDocumentResponseModel>(searchRequest, model);
    }


    /// <summary>
    /// Returns the base sorts built from model.Sort, with a descending score sort put in front only
    /// when a fuzzy search applies.
    /// </summary>
    protected virtual List<ISort>? BuildSorts(SearchDocumentQueryModel model)
    {
        var qLibraryModel = model as LibrarySearchDocumentQueryModel;
        var qFilenetRecordModel = model as FilenetRecordQueryModel;
        // Prefers the catalogue-record model's ListTextSearch when the model is of that type, and
        // falls back to the base property otherwise; a null or empty list counts as no text
        // search.
        var hasTextSearch = ( qFilenetRecordModel?.ListTextSearch ?? model.ListTextSearch )?.Any() == true;
        // The user-card check compares the object type exactly and is case-sensitive, while the
        // catalogue-record check below ignores case or relies on the model's runtime type.
        var hasUserCardFuzzy = model.ObjectType == "user-card" && (qLibraryModel?.Filters?.HasUserCardNameFuzzyFilter() == true || hasTextSearch);
        var hasFilenetFuzzy = (string.Equals(model.ObjectType, "filenet-record", StringComparison.OrdinalIgnoreCase) || qFilenetRecordModel != null) && (qLibraryModel?.Filters?.HasCatalogTextFuzzyFilter() == true || hasTextSearch);
        var sorts = _esQueryHelper.BuildSimpleBaseSorts(model.Sort) ?? new List<ISort>();
        // Example: model.Sort gives [title asc] and the object type is "user-card" with a fuzzy
        // name filter; the result is [_score desc, title asc], so the best matches come first and
        // title only breaks ties.
        if (hasUserCardFuzzy || hasFilenetFuzzy)
        {
            var scoreSortedFirst = new List<ISort>
            {
                new FieldSort { Field = "_score", Order = SortOrder.Descending }
            };
            scoreSortedFirst.AddRange(sorts);
            return scoreSortedFirst;
        }
        return sorts;
    }


    /// <summary>
    /// Builds one conjunction, with one clause for each populated criterion; when nothing is set it
    /// returns null.
    /// </summary>
    protected virtual QueryContainer BuildQueryContainer(LibrarySearchDocumentQueryModel model)
    {

        // Starting from null works because NEST's query operators return the other operand when
        // one side is null, so the first clause becomes the whole query.
        QueryContainer containerQuery = null;
        // Rule Built-in :
        // ApplicationId -> Term Equal
        // Title -> Match Query
        // Id -> Equal
        // Code -> Equal

        if (model.ApplicationId != null && model.ApplicationId != Guid.Empty)
        {
            containerQuery &= new TermQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.ApplicationId.Suffix("keyword")), Value = model.ApplicationId.ToString() };
        }

        if (!string.IsNullOrEmpty(model.Title))
        {
            containerQuery &= new MatchQuery()
            {
                Field = Infer.Field<SearchDocumentResponseModel>(x => x.Title),
                MinimumShouldMatch = model.MinimumShouldMatch,
                Query = model.Title
            };
        }
        if (model.Id != null && model.Id != Guid.Empty)
        {
            containerQuery &= new TermQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.Id.Suffix("keyword")), Value = model.Id };
        }
        if (!string.IsNullOrEmpty(model.Code))
        {
            containerQuery &= new TermQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.Code.Suffix("keyword")), Value = model.Code };
        }
        if (model.ParentId != null && model.ParentId != Guid.Empty)
        {
            containerQuery &= new TermQuery() { Field = "additionProperties.ParentId.keyword", Value = model.ParentId.ToString() };
        }

        // This block applies only to catalogue-record queries and adds text, archive type,
        // collection, content type and code range constraints.
        if (model is FilenetRecordQueryModel q)
        {
            if (q.ListTextSearch != null) {
                // Blank entries are skipped, and each remaining phrase is a separate required
                // match on SearchKeyword with 90% of its terms present, so every phrase must
                // match.
                foreach(var txt in q.ListTextSearch.Where(value => !string.IsNullOrWhiteSpace(value))) {
                    containerQuery &= new MatchQuery()
                    {
                        Field = Infer.Field<SearchDocumentResponseModel, string>(x => x.SearchKeyword),
                        Query = txt.Trim(),
                        MinimumShouldMatch = MinimumShouldMatch.Percentage(90)
                    };
                }
            }

            if (q.RelatedArchiveTypeId is Guid relatedArchiveTypeId && relatedArchiveTypeId != Guid.Empty) {
                containerQuery &= new TermQuery() { Field = "additionProperties.RelatedArchiveTypeId.keyword", Value = relatedArchiveTypeId.ToString() };
            }

            var recordCollectionId = q.RecordCollectionId;
            // The collection id falls back to Properties only when no explicit id was given. Four
            // key spellings are tried in order, and a value that is not a valid Guid is ignored.
            if ((recordCollectionId == null || recordCollectionId == Guid.Empty) && q.Properties != null)
            {
                if (q.Properties.TryGetValue("RecordCollectionId", out var rawRecordCollectionId) ||
                    q.Properties.TryGetValue("recordCollectionId", out rawRecordCollectionId) ||
                    q.Properties.TryGetValue("BookCollectionId", out rawRecordCollectionId) ||
                    q.Properties.TryGetValue("bookCollectionId", out rawRecordCollectionId))
                {
                    if (Guid.TryParse(rawRecordCollectionId, out var parsedRecordCollectionId))
                    {
                        recordCollectionId = parsedRecordCollectionId;
                    }
                }
            }
            if (recordCollectionId is Guid rId && rId != Guid.Empty)
            {
                var recordIdValue = rId.ToString();
                // The right-hand OR group is built first and then ANDed in as one unit. A record
                // matches when the id appears as its direct collection id or as a key among its
                // collection extras, on either the keyword or the plain field.
                containerQuery &= new TermQuery()
                {
                    Field = "additionProperties.RecordCollectionId.keyword",
                    Value = recordIdValue
                } || new TermQuery()
                {
                    Field = "additionProperties.RecordCollectionId",
                    Value = recordIdValue
                } || new TermQuery()
                {
                    Field = "additionProperties.RecordCollectionExtras.Key.keyword",
                    Value = recordIdValue
                } || new TermQuery()
                {
                    Field = "additionProperties.RecordCollectionExtras.Key",
                    Value = recordIdValue
                };
            }

            if (!string.IsNullOrWhiteSpace(q.MetaContentType))
            {
                containerQuery &= new TermQuery() { Field = "additionProperties.MetaContentType.keyword", Value = q.MetaContentType };
            }

            if (!string.IsNullOrWhiteSpace(q.FromCode) || !string.IsNullOrWhiteSpace(q.ToCode))
            {
                // Either bound may be null, which leaves that side open. The comparison is
                // lexicographic on the keyword field, so From "A100" and To "A200" also admit
                // "A1500".
                containerQuery &= new TermRangeQuery()
                {
                    Field = "code.keyword",
                    GreaterThanOrEqualTo = q.FromCode,
                    LessThanOrEqualTo = q.ToCode
                };
            }
        }
        

        if (model.CreatedOnDateFrom != null || model.CreatedOnDateTo != null)
        {
            // Either date bound may be absent, which gives an open-ended range.
            containerQuery &= new DateRangeQuery()
            {
                Field = "additionProperties.CreatedOnDate",
                GreaterThanOrEqualTo = model.CreatedOnDateFrom,
                LessThanOrEqualTo = model.CreatedOnDateTo
            };
        }
        if (!string.IsNullOrWhiteSpace(model.ObjectType))
        {
            // The object type may match either the object type keyword or the Type keyword under
            // the additional properties.
            containerQuery &= new MultiMatchQuery
            {
                Query = model.ObjectType,
                Fields = new[] { Infer.Field<SearchDocumentResponseModel>(x => x.ObjectType.Suffix("keyword")),
                    Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("Type").Suffix("keyword")) }
            };
        }
        if (!string.IsNullOrWhiteSpace(model.OriginalType))
        {
            containerQuery &= new TermQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.OriginalType.Suffix("keyword")), Value = model.OriginalType };
        }
        if (model.FieldFilters != null && model.FieldFilters.Any())
        {
            var fieldFilterInnerQueries = new List<QueryContainer>();
            foreach (var fieldFilter in model.FieldFilters)
            {
                fieldFilterInnerQueries.Add(new MatchQuery()
                {
                    Field = Infer.Field(fieldFilter.FieldName),
                    Query = fieldFilter.FilterValue,
                    MinimumShouldMatch = MinimumShouldMatch.Percentage(fieldFilter.MinimumShouldMatch)
                });
            }
            // A bool query with only should clauses requires at least one of them to match, so
            // these field filters act as alternatives, each with its own minimum-should-match
            // percentage.
            containerQuery &= new BoolQuery()
            {
                Should = fieldFilterInnerQueries
            };
        }
        // Unlike FieldFilters, every required filter is an exact term clause ANDed with the
        // others, and all of them must hold.
        if (model.RequiredFieldFilters != null && model.RequiredFieldFilters.Any())
        {
            QueryContainer requiredFieldFilterInnerQueries = null;
            foreach (var fieldFilter in model.RequiredFieldFilters)
            {
                requiredFieldFilterInnerQueries &= new TermQuery()
                {
                    Field = Infer.Field(fieldFilter.FieldName),
                    Value = fieldFilter.FilterValue
                };
            }
            containerQuery &= requiredFieldFilterInnerQueries;
        }
        if (!string.IsNullOrWhiteSpace(model.FullTextSearch))
        {
            containerQuery &= _esQueryHelper.BuildFullTextSearchQuery(model);
        }
        if (model.Labels != null && model.Labels.Any())
        {
            containerQuery &= BuildLabelsSearchQuery(model);
        }
        if (model.MetaDataQueries != null && model.MetaDataQueries.Any())
        {
            containerQuery &= BuildMetadataSearch(model);
        }
        if (model.Filters != null)
        {
            // The flag passed here is true only for the "user-card" object type. A null result
            // adds no constraint.
            var queryFilterContainer = model.Filters.ToQueryContainer(model.ObjectType == "user-card");
            if (queryFilterContainer != null)
            {
                containerQuery &= queryFilterContainer;
            }
        }
        return containerQuery;
    }

    /// <summary>
    /// Empty Guids are dropped first. When no ids remain, the method returns a new empty container
    /// instead of null.
    /// </summary>
    protected virtual QueryContainer BuildIdsQuery(IEnumerable<Guid>? ids)
    {
        var normalizedIds = ids?
            .Where(id => id != Guid.Empty)
            .Select(id => id.ToString())
            .ToList() ?? new List<string>();

        if (normalizedIds.Count == 0)
        {
            return new QueryContainer();
        }

        // Use chunks to avoid oversized term arrays in a single request payload.
        var chunkQueries = normalizedIds
            .Chunk(10000)
            .Select(chunk => (QueryContainer)new TermsQuery()
            {
                Field = "id.keyword",
                Terms = chunk.Cast<object>()
            })
            .ToList();

        // A single chunk is returned as it is; the bool wrapper is needed only when there are
        // several.
        if (chunkQueries.Count == 1)
        {
            return chunkQueries[0];
        }

        // The chunks are ORed, so a document matches when its id is in any chunk. Example: 25,000
        // ids give chunks of 10,000, 10,000 and 5,000, wrapped as three should clauses.
        return new BoolQuery
        {
            Should = chunkQueries
        };
    }
}
