/*
 * Builds the Elasticsearch query and the sort string for a file search. BuildQueryContainer starts
 * from a base clause, then ANDs on an optional list-text clause and one clause for each entry in
 * query.Property, choosing the clause type from the entry's key. It relies on the fields
 * _nodeEsQueryHepper and _esQueryHelper. BuildSortExpression is separate and static: it either
 * supplies a default sort or formats the caller's sort.
 */
using Newtonsoft.Json;
using Nest;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALREVAN.SLibrary.Business.SearchServices
{
    public partial class LibrarySearchService: ESSearchService, ILibrarySearchService 

    {
        /// <summary>
        /// Every clause after the base one is added with &amp;&amp; or &amp;=, so each property can
        /// only narrow the result set.
        /// </summary>
        protected QueryContainer BuildQueryContainer(Guid appId, FileSearchQueryModel query)
        {
            QueryContainer queryContainer;
            
            // This is an exact, case-sensitive string comparison; any other Type, including null,
            // takes the helper's simple node query.
            if (query.Type == "lineitem-borrow")
            {
                queryContainer = BuildCustomSimpleNodeBaseQuery(query, appId);
                // Filtering on the keyword subfield means the stored Type must equal query.Type
                // exactly, for example "lineitem-borrow".
                queryContainer = queryContainer && new TermQuery {Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("Type").Suffix("keyword")), Value = query.Type };
            }
            else
            {
                queryContainer = _nodeEsQueryHepper.BuildSimpleNodeQuery(query, appId);
            }
            // A null or empty ListTextSearch adds nothing.
            if (query.ListTextSearch != null && query.ListTextSearch.Any())
            {
                var queryContainer2 = _esQueryHelper.BuildListTextSearchQuery(query.ListTextSearch, 90d);
                queryContainer &= queryContainer2;
            }

            // Module Property
            if (query.Property != null && query.Property.Any())
            {
                // Branches are tested in order and the first match wins. For example, "HighLight"
                // with an empty value skips the highlight branch and lands in the do-nothing
                // branch, so it is ignored.
                foreach (var property in query.Property)
                {
                    // Kho tai lieu
                    if (property.Key == "WarehouseNames")
                    {
                        // The value is read as a JSON string array. For example, ["A","B"] yields
                        // two exact terms on KhoTaiLieu.keyword.
                        var lstWarehouseName = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(property.Value);
                        var lstWarehouse = new List<QueryContainer>();
                        foreach (var warehouse in lstWarehouseName)
                        {
                            lstWarehouse.Add(new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("KhoTaiLieu").Suffix("keyword")), Value = warehouse });
                        }
                        // Should with MinimumShouldMatch 1 makes the warehouses an OR group inside
                        // the overall AND.
                        var bqWarehouseName = new BoolQuery { Should = lstWarehouse, MinimumShouldMatch = 1 };
                        queryContainer &= bqWarehouseName;
                    }
                    // Highlight
                    else if (property.Key== "HighLight" && !string.IsNullOrEmpty(property.Value))
                    {
                        // The value is a JSON object that maps field suffixes to text. For
                        // example, {"NhanDe":"abc"} matches AdditionProperties.NhanDe with 90% of
                        // the terms required, and matching any one entry is enough.
                        Dictionary<string,string> keyValues = JsonConvert.DeserializeObject<Dictionary<string, string>>(property.Value);
                        var list = new List<QueryContainer>();
                        foreach (var field in keyValues)
                        {
                            list.Add(new MatchQuery {Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix(field.Key)), Query = field.Value,MinimumShouldMatch = MinimumShouldMatch.Percentage(90)});
                        }
                        var bqIsHighlight = new BoolQuery { Should = list, MinimumShouldMatch = 1 };
                        queryContainer &= bqIsHighlight;
                    }
                    
                    // Exclude Module Property

                    else if (property.Key == "IsHighLight" || property.Key == "HighLight" || property.Key == "GroupNames" || property.Key =="GroupFieldNames")
                    {
                        // Do nothing
                    }
                    // Search Exact Property
                    else if (property.Key == "DangKyCaBiet" || property.Key == "KhoTaiLieu" ||
                             property.Key == "TacGia" || property.Key == "Code" )
                    {
                        // A null value becomes an empty phrase. Otherwise the terms must appear
                        // together and in order.
                        queryContainer &= new MatchPhraseQuery() { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix(property.Key)), Query = property.Value ?? "" ,};
                    }
                    else if (property.Key == "ParentId" || property.Key == "ArchiveTypeId")
                    {
                        // The term goes against the keyword subfield, so only the whole value
                        // matches, unanalysed.
                        queryContainer &= new TermQuery { Field = Infer.Field<SearchDocumentResponseModel>(x=>x.AdditionProperties.Suffix(property.Key).Suffix("keyword")),Value = property.Value };

                    }
                    else if (property.Key == "AllCategories" || property.Key == "NhanDe")
                    {
                        // Setting 100% requires every analysed term of the value to appear, in any
                        // order.
                        queryContainer &= new MatchQuery()
                        {
                            Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix(property.Key)),
                            Query = property.Value,
                            MinimumShouldMatch = MinimumShouldMatch.Percentage(100)
                        };
                    }
                    else if (property.Key == "Title")
                    {
                        // The Title key searches Name.keyword, not a Title field. On a keyword
                        // field the whole value is compared as one term.
                        queryContainer &= new MatchQuery()
                        {
                            Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("Name").Suffix("keyword")),
                            Query = property.Value,
                            MinimumShouldMatch = MinimumShouldMatch.Percentage(100)
                        };
                    }
                    // Search Range
                    else
                    {
                        // Any key not handled above lands here; the registration-number logic
                        // runs for each range key, so both range keys each add the same range or
                        // wildcard clause, while any other key gets its own free-text clause.
                        var isRangeKey = property.Key == "StartDangKyCaBiet" || property.Key == "EndDangKyCaBiet";
                        var tmp = new List<QueryContainer>();
                        // Start range
                        var start = query.Property.FirstOrDefault(x => x.Key == "StartDangKyCaBiet");
                        // End range
                        var end = query.Property.FirstOrDefault(x => x.Key == "EndDangKyCaBiet");
                        // The range is used only when both bounds exist and share the text before
                        // the first dot; a value with no dot is compared as a whole. For example,
                        // "ABC.001" and "ABC.050" share "ABC", so a range is built. "ABC.001" and
                        // "XYZ.010" do not.
                        if (isRangeKey && start.Value != null && end.Value != null && start.Value.Split('.')[0] == end.Value.Split('.')[0])
                        {
                            // The bounds are compared as strings, not numbers. With start
                            // "ABC.001" and end "ABC.050", "ABC.010" is inside the range but
                            // "ABC.9" sorts after "ABC.050" and is excluded.
                            tmp.Add(new TermRangeQuery { Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("DangKyCaBiet").Suffix("keyword")), GreaterThanOrEqualTo = start.Value, LessThanOrEqualTo = end.Value });
                            // A bool with only one should clause requires that clause, so this
                            // adds just the range.
                            queryContainer &= new BoolQuery() { Should = tmp };
                        }
                        else
                        {
                            // When the prefixes differ or only one bound is set, start takes
                            // precedence and end is then ignored. The wildcard matches the value
                            // anywhere in the registration number.
                            if (isRangeKey && start.Value != null)
                            {
                                queryContainer &= new WildcardQuery
                                {
                                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("DangKyCaBiet").Suffix("keyword")),
                                    Value = $"*{start.Value}*",
                                };
                            }
                            else if (isRangeKey && end.Value != null)
                            {
                                queryContainer &= new WildcardQuery
                                {
                                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix("DangKyCaBiet").Suffix("keyword")),
                                    Value = $"*{end.Value}*",
                                };
                            }
                            else
                            {
                                // Reached for an unrecognised key, or when neither range key has
                                // a value; the key is matched as free text with 90% of its terms
                                // required.
                                queryContainer &= new MatchQuery()
                                {
                                    Field = Infer.Field<SearchDocumentResponseModel>(x => x.AdditionProperties.Suffix(property.Key)),
                                    Query = property.Value,
                                    MinimumShouldMatch = MinimumShouldMatch.Percentage(90)
                                };
                            }
                        }
                    }
                }
            }

            // The result always contains at least the base clause chosen above.
            return queryContainer;
        }
        
        /// <summary>
        /// Static and stateless, so it depends only on query.Sort.
        /// </summary>
        protected static string BuildSortExpression(FileSearchQueryModel query)
        {
            if (string.IsNullOrWhiteSpace(query.Sort))
            {
                // A Sort that is null, empty or whitespace-only gets this default ordering on
                // NodeType and Name.
                return "-NodeType,+Name";
            }

            // Any non-blank Sort is handed to QueryUtils.FormatSortInput, and its output is
            // returned as is.
            return QueryUtils.FormatSortInput(query.Sort);
        }
        
       
    }
}
