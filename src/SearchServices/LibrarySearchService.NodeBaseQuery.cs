/*
 * Builds the Elasticsearch filter used for node searches in a library by turning each filled-in
 * field of a NodeBaseQueryModel into a clause and AND-ing all clauses into one QueryContainer. The
 * application id filter is always added, and every other filter is added only when its field is
 * set, so a nearly empty model still returns a query scoped to one application. List, label and
 * metadata filters come from the shared _esQueryHelper. Exact-value filters target the keyword
 * subfields through Suffix("keyword"), while the boolean and date filters use the base
 * AdditionProperties paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SLibrary.Business.SearchServices
{

    /// <summary>
    /// LibrarySearchService
    /// </summary>
    public partial class LibrarySearchService : ESSearchService, ILibrarySearchService
    {
        /// <summary>
        /// Starts from a null container and grows it with &amp;=, which NEST's operator overload
        /// resolves to the other operand when one side is null, so the first clause becomes the
        /// whole query and later clauses join it as must-style conjuncts.
        /// </summary>
        private QueryContainer BuildCustomSimpleNodeBaseQuery(NodeBaseQueryModel query, Guid applicationId)
        {
            QueryContainer filterQuery = null;

            // Added before any optional filter, so the returned container is never null and each
            // search is confined to the given application.
            filterQuery &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.ApplicationId.Suffix("keyword")), Value = applicationId };

            if (query.Id != null)
            {
                filterQuery &= new TermQuery
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.Id.Suffix("keyword")),
                    Value = query.Id.Value
                };
            }

            // Null and empty lists are both skipped, so an empty list means "no filter" rather
            // than "match nothing".
            if (query.ListId != null && query.ListId.Any())
            {
                filterQuery &= _esQueryHelper.BuildListSearchQuery(query.ListId, x => x.Id.Suffix("keyword"));
            }

            if (query.OwnerId != null)
            {
                filterQuery &= new TermQuery
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.OwnerId.Suffix("keyword")),
                    Value = query.OwnerId.Value
                };
            }

            if (query.Types != null && query.Types.Any())
            {
                // Type lives under AdditionProperties, so the path chains two suffixes to reach
                // the keyword subfield of the nested Type value.
                filterQuery &= _esQueryHelper.BuildListSearchQuery(query.Types, x => x.AdditionProperties.Suffix("Type").Suffix("keyword"));
            }

            if (query.Labels != null && query.Labels.Any())
            {
                // The same MinimumShouldMatch value on the model is passed here and to the
                // metadata search below, so changing it affects both filters.
                filterQuery &= _esQueryHelper.BuildLabelsSearchQuery(query.Labels, query.MinimumShouldMatch);
            }

            if (query.WorkflowState != null && query.WorkflowState.Any())
            {
                filterQuery &= _esQueryHelper.BuildListSearchQuery(query.WorkflowState, x => x.AdditionProperties.Suffix("WorkflowState").Suffix("keyword"));
            }

            // Files are excluded by default; the clause is a must_not on NodeTypeObj compared with
            // the enum member's name string, so the indexed value must match
            // NodeTypeEnum.File.ToString() exactly for this exclusion to take effect.
            if (!query.IncludeFile)
            {
                filterQuery &= new BoolQuery()
                {
                    MustNot = new List<QueryContainer>()
                {
                    new TermQuery
                    {
                        Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("NodeTypeObj").Suffix("keyword")),
                        Value = NodeTypeEnum.File.ToString()
                    }
                }
                };
            }

            // A nullable flag lets callers distinguish "only published", "only unpublished" and
            // "don't care" (null, no clause added).
            if (query.IsPublish != null)
            {
                filterQuery &= new TermQuery
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("IsPublish")),
                    Value = query.IsPublish.Value
                };
            }

            if (query.IsSearchable != null)
            {
                filterQuery &= new TermQuery
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("IsSearchable")),
                    Value = query.IsSearchable.Value
                };
            }

            // Each role becomes a match query on RelatedRoleCode that requires all of its analyzed
            // terms (MinimumShouldMatch 100), and the roles are gathered into a should group so a
            // document carrying any one of them passes.
            if (query.RelatedRoles != null && query.RelatedRoles.Any())
            {
                List<QueryContainer> queryRelatedRole = new List<QueryContainer>();

                foreach (var item in query.RelatedRoles)
                {
                    queryRelatedRole.Add(new MatchQuery
                    {
                        Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("RelatedRoleCode")),
                        Query = "*" + item + "*",
                        MinimumShouldMatch = 100
                    });


                    filterQuery &= new BoolQuery()
                    {
                        Should = queryRelatedRole
                    };
                }
            }

            if (query.MetaDataQueries != null && query.MetaDataQueries.Any())
            {
                filterQuery &= _esQueryHelper.BuildMetadataSearch(query, query.MinimumShouldMatch);
            }

            // Both bounds are inclusive; giving From and To adds two separate range clauses that
            // are AND-ed, and giving only one leaves the range open on the other side.
            if (query.LastModifiedDateTo != null)
            {
                filterQuery &= new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("LastModifiedOnDate")),
                    LessThanOrEqualTo = query.LastModifiedDateTo.Value
                };
            }


            if (query.LastModifiedDateFrom != null)
            {
                filterQuery &= new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("LastModifiedOnDate")),
                    GreaterThanOrEqualTo = query.LastModifiedDateFrom.Value
                };
            }

            if (query.CreatedOnDateTo != null)
            {
                filterQuery &= new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("CreatedOnDate")),
                    LessThanOrEqualTo = query.CreatedOnDateTo.Value
                };
            }

            if (query.CreatedOnDateFrom != null)
            {
                filterQuery &= new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("CreatedOnDate")),
                    GreaterThanOrEqualTo = query.CreatedOnDateFrom.Value
                };
            }

            // A bool query with only should clauses needs at least one to match, so a node passes
            // when its PublishStartDate or its PublishEndDate is at or after PublishDateFrom.
            if (query.PublishDateFrom != null)
            {
                var listpublishDate = new List<QueryContainer>();
                listpublishDate.Add(new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("PublishStartDate")),
                    GreaterThanOrEqualTo = query.PublishDateFrom.Value
                });


                listpublishDate.Add(new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("PublishEndDate")),
                    GreaterThanOrEqualTo = query.PublishDateFrom.Value
                });

                filterQuery &= new BoolQuery()
                {
                    Should = listpublishDate
                };
            }

            // Mirrors the From case: a node passes when either PublishStartDate or PublishEndDate
            // is at or before PublishDateTo.
            if (query.PublishDateTo != null)
            {
                var listpublishDate = new List<QueryContainer>();
                listpublishDate.Add(new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("PublishStartDate")),
                    LessThanOrEqualTo = query.PublishDateTo.Value
                });


                listpublishDate.Add(new DateRangeQuery()
                {
                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("PublishEndDate")),
                    LessThanOrEqualTo = query.PublishDateTo.Value
                });

                filterQuery &= new BoolQuery()
                {
                    Should = listpublishDate
                };
            }

            // The caller's JSON string is sent as-is and AND-ed with the other filters, so it can
            // only narrow results further.
            if (!string.IsNullOrEmpty(query.RawQueryES))
            {
                filterQuery &= new RawQuery(query.RawQueryES);
            }

            // Never null here because the application id term is always present.
            return filterQuery;
        }
    }
}
