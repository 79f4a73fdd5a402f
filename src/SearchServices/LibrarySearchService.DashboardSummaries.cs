/*
 * Computes dashboard counts for one application from Elasticsearch. Both public methods validate
 * the application id, resolve its search settings, build a client and index name for a fixed
 * object type, and limit every query to that application and object type. The user-card summary
 * runs one hit-less search with three filter aggregations, which GetFilteredCount reads. The
 * variant summary pages through a composite aggregation on department group until a page comes
 * back short. An invalid or timed-out response, or one with any failed shard, throws instead of
 * returning partial counts.
 */
using Elasticsearch.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Nest;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch.Builders;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.Entities.Models.ElasticSearch;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using GALREVAN.SearchService.Repositories.MappingObjects;
using GALREVAN.SLibrary.Business.Dashboard;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.SearchServices
{
    public partial class LibrarySearchService : ESSearchService, ILibrarySearchService
    {
        public async Task<UserCardDashboardSummary> GetUserCardDashboardSummaryAsync(
            Guid applicationId,
            DateTime monthStart,
            Guid[] directGroupIds,
            Guid[] monthlyGroupIds)
        {
            if (applicationId == Guid.Empty)
            {
                throw new ArgumentException("ApplicationId is required.", nameof(applicationId));
            }

            // A null setting throws here, so no query is built without index settings for the
            // application.
            ElasticSearchSettings searchSetting = _searchSettingResolver.GetSetting(applicationId.ToString())
                ?? throw new InvalidOperationException("Dashboard search settings are unavailable.");

            const string objectType = "user-card";
            ElasticClient client = await BuildClient(searchSetting, objectType);
            string indexName = _elasticClientBuilder.BuildIndexName(searchSetting, objectType);
            QueryContainer baseQuery = BuildQueryContainer(new LibrarySearchDocumentQueryModel
            {
                ApplicationId = applicationId,
                ObjectType = objectType,
            });

            // Group filters stay inside their own aggregation branches.
            QueryContainer direct = directGroupIds.Length == 0
                ? (QueryContainer)new MatchNoneQuery()
                : new TermsQuery
                {
                    Field = "metadata.GroupType.keyword",
                    Terms = directGroupIds.Select(id => (object)id.ToString()),
                };
            // An empty id array becomes MatchNone, so that branch counts zero instead of falling
            // back to an unfiltered count.
            QueryContainer monthly = monthlyGroupIds.Length == 0
                ? (QueryContainer)new MatchNoneQuery()
                : new TermsQuery
                {
                    Field = "metadata.GroupType.keyword",
                    Terms = monthlyGroupIds.Select(id => (object)id.ToString()),
                };
            // Combines the monthly group filter with a half-open creation window: monthStart is
            // included and the same moment one month later is excluded. For a monthStart of
            // midnight on the first of March, the window runs up to, but not including, midnight
            // on the first of April. The format carries no offset, so the DateTime Kind is dropped
            // from the bounds.
            QueryContainer createdThisMonth = monthly && new DateRangeQuery
            {
                Field = "additionProperties.CreatedOnDate",
                GreaterThanOrEqualTo = monthStart.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                LessThan = monthStart.AddMonths(1).ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
            };

            // Size 0 returns no documents, only the aggregations, and every aggregation counts
            // within the documents that match baseQuery.
            SearchRequest searchRequest = new(indexName)
            {
                Size = 0,
                Query = baseQuery,
                Aggregations = new AggregationDictionary
                {
                    ["active"] = (AggregationContainer)new FilterAggregation("active")
                    {
                        // Active counts cards in the direct groups whose status field equals 32,
                        // whatever their creation date.
                        Filter = direct && new TermQuery
                        {
                            Field = "metadata.CardStatus",
                            Value = 32,
                        },
                    },
                    ["monthly"] = (AggregationContainer)new FilterAggregation("monthly")
                    {
                        // Counts cards in the monthly groups that were created inside the month
                        // window.
                        Filter = createdThisMonth,
                    },
                    ["direct"] = (AggregationContainer)new FilterAggregation("direct")
                    {
                        // This is an intersection: a card counts only if its group is in both id
                        // arrays and it was created this month.
                        Filter = createdThisMonth && direct,
                    },
                },
            };

            var response = await client.SearchAsync<SearchDocumentResponseModel>(searchRequest);
            // If Shards is null, the comparison is false, so only the other two conditions apply.
            if (!response.IsValid || response.TimedOut || response.Shards?.Failed > 0)
            {
                throw new InvalidOperationException("Dashboard user-card search failed or returned partial results.");
            }

            // Each count is the document count of a named filter aggregation, not the search
            // total.
            return new UserCardDashboardSummary
            {
                ActiveCards = GetFilteredCount("active", response),
                NewCardsThisMonth = GetFilteredCount("monthly", response),
                DirectCardsThisMonth = GetFilteredCount("direct", response),
            };
        }

        public async Task<VariantDashboardSummary> GetVariantDashboardSummaryAsync(Guid applicationId)
        {
            if (applicationId == Guid.Empty)
            {
                throw new ArgumentException("ApplicationId is required.", nameof(applicationId));
            }

            ElasticSearchSettings searchSetting = _searchSettingResolver.GetSetting(applicationId.ToString())
                ?? throw new InvalidOperationException("Dashboard search settings are unavailable.");

            const string objectType = "variant";
            ElasticClient client = await BuildClient(searchSetting, objectType);
            string indexName = _elasticClientBuilder.BuildIndexName(searchSetting, objectType);
            QueryContainer baseQuery = BuildQueryContainer(new LibrarySearchDocumentQueryModel
            {
                ApplicationId = applicationId,
                ObjectType = objectType,
            });

            var summary = new VariantDashboardSummary();
            // A null key asks for the first page of buckets.
            CompositeKey afterKey = null;

            do
            {
                // TrackTotalHits makes Total exact instead of capped at the Elasticsearch default.
                var response = await client.SearchAsync<SearchDocumentResponseModel>(new SearchRequest(indexName)
                {
                    Size = 0,
                    TrackTotalHits = true,
                    Query = baseQuery,
                    Aggregations = new AggregationDictionary
                    {
                        ["libraries"] = (AggregationContainer)new CompositeAggregation("libraries")
                        {
                            // Each page holds at most 100 library buckets.
                            Size = 100,
                            After = afterKey,
                            Sources = new ICompositeAggregationSource[]
                            {
                                new TermsCompositeAggregationSource("library")
                                {
                                    // Buckets are keyed by the raw keyword value of
                                    // DepartmentGroup.
                                    Field = "additionProperties.DepartmentGroup.keyword",
                                },
                            },
                        },
                    },
                });

                if (!response.IsValid || response.TimedOut || response.Shards?.Failed > 0)
                {
                    throw new InvalidOperationException("Dashboard variant search failed or returned partial results.");
                }

                var libraries = response.Aggregations.Composite("libraries")
                    ?? throw new InvalidOperationException("Dashboard library aggregation is missing.");
                // Every page repeats the same query, so Total is the same each time and simply
                // overwritten.
                summary.TotalRecords = response.Total;

                foreach (var bucket in libraries.Buckets)
                {
                    bucket.Key.TryGetValue("library", out string value);
                    // Keys that are missing or are not GUIDs are skipped, yet their documents
                    // still count toward TotalRecords.
                    if (Guid.TryParse(value, out Guid groupId))
                    {
                        summary.Libraries.Add(new LibraryVariantCount
                        {
                            LibraryId = groupId,
                            Count = bucket.DocCount ?? 0,
                        });
                    }
                }

                // A full page may have more after it, while a short page ends the loop. For 250
                // libraries the pages hold 100, 100 and 50. For exactly 200, a third request
                // returns an empty page, which stops the loop.
                afterKey = libraries.Buckets.Count == 100 ? libraries.AfterKey : null;
            }
            while (afterKey != null);

            return summary;
        }

        /// <summary>
        /// Throws when the named aggregation is absent, and the checked cast throws
        /// OverflowException for counts above int.MaxValue.
        /// </summary>
        private static int GetFilteredCount(string name, ISearchResponse<SearchDocumentResponseModel> response)
        {
            return response.Aggregations.Filter(name)?.DocCount is long count
                ? checked((int)count)
                : throw new InvalidOperationException($"Dashboard {name} aggregation is missing.");
        }

    }
}
