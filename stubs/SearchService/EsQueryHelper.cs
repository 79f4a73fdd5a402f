// Stand-in for the GALREVAN SearchService platform module (not the real one): builds the sorts and the common queries of document searches.
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;
using Nest;

namespace GALREVAN.SearchService.Common
{
    public interface IEsQueryHelper
    {
        /// <summary>Sorts from the API's sort input ("+Code,-CreatedOnDate" or "Code desc").</summary>
        List<ISort> BuildSimpleBaseSorts(string? sort);

        /// <summary>All the terms of the model's FullTextSearch, over title, code, searchKeyword and description.</summary>
        QueryContainer BuildFullTextSearchQuery(SearchDocumentQueryModel model);

        /// <summary>All the terms of a text, over title, code, searchKeyword and description; none for a blank text.</summary>
        QueryContainer BuildFullTextSearchQuery(string? text);

        /// <summary>A document whose field (a keyword) holds any of the values.</summary>
        QueryContainer BuildListSearchQuery<TValue>(IEnumerable<TValue> values, Expression<Func<SearchDocumentResponseModel, object>> field);

        /// <summary>Documents labelled with the labels (any one when minimumShouldMatch is not given).</summary>
        QueryContainer BuildLabelsSearchQuery(IEnumerable<string> labels, string? minimumShouldMatch);

        /// <summary>Each non-blank text must match, with the given percentage of its terms.</summary>
        QueryContainer BuildListTextSearchQuery(IEnumerable<string> texts, double minimumShouldMatchPercentage);

        /// <summary>Metadata filter queries on the documents' metadata.{FieldName}.</summary>
        QueryContainer BuildMetadataSearch(IEnumerable<MetadataFilterQuery> queries);

        /// <summary>The query's metadata filters; minimumShouldMatch, when given, is how many filters of an OR group must match.</summary>
        QueryContainer BuildMetadataSearch(NodeBaseQueryModel query, string? minimumShouldMatch);
    }

    public class EsQueryHelper : IEsQueryHelper
    {
        private static readonly string[] TextFields = ["title^3", "code^2", "searchKeyword", "description"];

        /// <summary>Document properties (camelCased as NEST writes them); other names sort on additionProperties.</summary>
        private static readonly string[] DocumentFields =
            ["id", "applicationId", "title", "code", "description", "objectType", "originalType", "searchKeyword", "ownerId"];

        public List<ISort> BuildSimpleBaseSorts(string? sort)
        {
            var sorts = new List<ISort>();
            if (string.IsNullOrWhiteSpace(sort)) return sorts;
            foreach (var raw in sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var words = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var name = words[0].TrimStart('+', '-');
                if (name.Length == 0) continue;
                var descending = words[0].StartsWith('-') || (words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase));
                var document = DocumentFields.FirstOrDefault(f => f.Equals(name, StringComparison.OrdinalIgnoreCase));
                var field = document != null ? document + ".keyword"
                    : name.Equals("_score", StringComparison.Ordinal) ? "_score"
                    : "additionProperties." + char.ToUpperInvariant(name[0]) + name[1..];
                sorts.Add(new FieldSort { Field = field, Order = descending ? SortOrder.Descending : SortOrder.Ascending });
            }
            return sorts;
        }

        public QueryContainer BuildFullTextSearchQuery(SearchDocumentQueryModel model) => BuildFullTextSearchQuery(model.FullTextSearch);

        public QueryContainer BuildFullTextSearchQuery(string? text) =>
            string.IsNullOrWhiteSpace(text) ? null! : new MultiMatchQuery
            {
                Query = text.Trim(),
                Fields = TextFields,
                Type = TextQueryType.BestFields,
                Operator = Operator.And
            };

        public QueryContainer BuildListSearchQuery<TValue>(IEnumerable<TValue> values, Expression<Func<SearchDocumentResponseModel, object>> field) =>
            new TermsQuery
            {
                Field = Infer.Field(field),
                Terms = values.Where(v => v != null).Select(v => (object)v!.ToString()!).ToList()
            };

        public QueryContainer BuildLabelsSearchQuery(IEnumerable<string> labels, string? minimumShouldMatch) =>
            new BoolQuery
            {
                Should = labels.Where(l => !string.IsNullOrWhiteSpace(l))
                    .Select(l => (QueryContainer)new TermQuery { Field = "labelsObjs.keyword", Value = l }).ToList(),
                MinimumShouldMatch = string.IsNullOrWhiteSpace(minimumShouldMatch) ? 1 : minimumShouldMatch
            };

        public QueryContainer BuildListTextSearchQuery(IEnumerable<string> texts, double minimumShouldMatchPercentage)
        {
            QueryContainer query = null!;
            foreach (var text in texts.Where(t => !string.IsNullOrWhiteSpace(t)))
            {
                query &= new MultiMatchQuery
                {
                    Query = text.Trim(),
                    Fields = TextFields,
                    Type = TextQueryType.BestFields,
                    MinimumShouldMatch = MinimumShouldMatch.Percentage(minimumShouldMatchPercentage)
                };
            }
            return query;
        }

        /// <summary>
        /// Groups join their filters by CombineOperators and each group joins the ones before it by its
        /// LinkCombineOperators; a filter joins its comparisons by its LinkCombineOperators.
        /// </summary>
        public QueryContainer BuildMetadataSearch(IEnumerable<MetadataFilterQuery> queries) => BuildMetadataSearch(queries, null);

        public QueryContainer BuildMetadataSearch(NodeBaseQueryModel query, string? minimumShouldMatch) =>
            BuildMetadataSearch(query.MetaDataQueries ?? [], minimumShouldMatch);

        private QueryContainer BuildMetadataSearch(IEnumerable<MetadataFilterQuery> queries, string? minimumShouldMatch)
        {
            QueryContainer? result = null;
            foreach (var group in queries.Where(q => q.Filters is { Count: > 0 }))
            {
                var filters = group.Filters.Select(BuildFilter).Where(f => f != null).Select(f => f!).ToList();
                if (filters.Count == 0) continue;
                QueryContainer groupQuery = IsOr(group.CombineOperators)
                    ? new BoolQuery { Should = filters, MinimumShouldMatch = string.IsNullOrWhiteSpace(minimumShouldMatch) ? 1 : minimumShouldMatch }
                    : new BoolQuery { Must = filters };
                result = result == null ? groupQuery
                    : IsOr(group.LinkCombineOperators) ? new BoolQuery { Should = [result, groupQuery], MinimumShouldMatch = 1 }
                    : new BoolQuery { Must = [result, groupQuery] };
            }
            return result!;
        }

        private static bool IsOr(string? op) => string.Equals(op?.Trim(), "OR", StringComparison.OrdinalIgnoreCase);

        private static QueryContainer? BuildFilter(MetadataFilterObject filter)
        {
            if (string.IsNullOrWhiteSpace(filter.FieldName) || filter.Compare is not { Count: > 0 }) return null;
            var compares = filter.Compare.Select(c => BuildCompare("metadata." + filter.FieldName.Trim(), c)).ToList();
            return IsOr(filter.LinkCombineOperators)
                ? new BoolQuery { Should = compares, MinimumShouldMatch = 1 }
                : new BoolQuery { Must = compares };
        }

        /// <summary>One comparison: text compares the .keyword ignoring case (as the SQL collation does), numbers and dates by value.</summary>
        private static QueryContainer BuildCompare(string field, CompareModel compare)
        {
            var op = (compare.FieldOperator ?? "EQ").Trim().ToUpperInvariant();
            var type = (compare.DataType ?? "TEXT").Trim().ToUpperInvariant();
            var value = compare.FieldValues?.Trim() ?? string.Empty;
            var keyword = field + ".keyword";
            if (op == "INCLUDE" || type == "LIST")
            {
                // The stored value is a list (a JSON array or comma separated): any wanted value is enough.
                var any = new BoolQuery
                {
                    Should = SplitList(value).Select(v => (QueryContainer)new MatchPhraseQuery { Field = field, Query = v }).ToList(),
                    MinimumShouldMatch = 1
                };
                return op == "NE" ? !any : any;
            }
            if (op == "LIKE")
                return new WildcardQuery { Field = keyword, Value = "*" + value.Replace("\\", "\\\\").Replace("*", "\\*").Replace("?", "\\?") + "*", CaseInsensitive = true };
            var isDate = type is "DATE" or "DATETIME";
            var isNumber = type is "INT" or "LONG" or "DOUBLE" or "DECIMAL" or "NUMBER";
            if (op is "EQ" or "NE")
            {
                QueryContainer equal;
                if (isDate && DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) && type == "DATE")
                    equal = new DateRangeQuery { Field = field, GreaterThanOrEqualTo = day.Date, LessThan = day.Date.AddDays(1) };
                else if (isDate || isNumber)
                    equal = new TermQuery { Field = field, Value = value };
                else
                    equal = new TermQuery { Field = keyword, Value = value, CaseInsensitive = true };
                return op == "NE" ? !equal : equal;
            }
            if (isNumber && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return new NumericRangeQuery
                {
                    Field = field,
                    GreaterThan = op == "GT" ? number : null, GreaterThanOrEqualTo = op == "GE" ? number : null,
                    LessThan = op == "LT" ? number : null, LessThanOrEqualTo = op == "LE" ? number : null
                };
            }
            if (isDate)
            {
                return new DateRangeQuery
                {
                    Field = field,
                    GreaterThan = op == "GT" ? value : null, GreaterThanOrEqualTo = op == "GE" ? value : null,
                    LessThan = op == "LT" ? value : null, LessThanOrEqualTo = op == "LE" ? value : null
                };
            }
            return new TermRangeQuery
            {
                Field = keyword,
                GreaterThan = op == "GT" ? value : null, GreaterThanOrEqualTo = op == "GE" ? value : null,
                LessThan = op == "LT" ? value : null, LessThanOrEqualTo = op == "LE" ? value : null
            };
        }

        private static List<string> SplitList(string value)
        {
            if (value.StartsWith('['))
            {
                try
                {
                    return JsonSerializer.Deserialize<List<JsonElement>>(value)!
                        .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : x.ToString()).ToList();
                }
                catch (JsonException) { }
            }
            return value.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }
}
