// Stand-in for the GALREVAN Metadata platform module (not the real one): metadata filter queries and their evaluation.
using System.Globalization;
using System.Text.Json;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.Metadata.Models.Query
{
    public enum CombineOperatorType { AND, OR }

    public enum FieldOperatorType { EQ, NE, GT, GE, LT, LE, LIKE, INCLUDE }

    public enum DataType { TEXT, String, Int, Long, Double, Decimal, NUMBER, DATE, DateTime, LIST }

    /// <summary>One comparison of a field's value.</summary>
    public class CompareModel
    {
        public string? FieldValues { get; set; }
        public string? FieldOperator { get; set; }
        public string? DataType { get; set; }
    }

    /// <summary>The comparisons on one field, joined by LinkCombineOperators.</summary>
    public class MetadataFilterObject
    {
        public string FieldName { get; set; } = string.Empty;
        public string? LinkCombineOperators { get; set; } = "AND";
        public List<CompareModel> Compare { get; set; } = new();
    }

    /// <summary>
    /// A group of field filters joined by CombineOperators; LinkCombineOperators joins the group
    /// to the groups before it.
    /// </summary>
    public class MetadataFilterQuery
    {
        public string? CombineOperators { get; set; } = "AND";
        public string? LinkCombineOperators { get; set; } = "AND";
        public List<MetadataFilterObject> Filters { get; set; } = new();
    }

    /// <summary>Evaluates metadata filter queries against an entity's metadata fields.</summary>
    public static class MetadataFilterEvaluator
    {
        public static bool Matches(IEnumerable<MetadataValue>? fields, IEnumerable<MetadataFilterQuery>? queries)
        {
            var list = fields?.ToList() ?? new List<MetadataValue>();
            bool? result = null;
            foreach (var query in queries ?? Enumerable.Empty<MetadataFilterQuery>())
            {
                if (query.Filters == null || query.Filters.Count == 0) continue;
                var matches = query.Filters.Select(f => MatchesField(list, f));
                var groupResult = IsOr(query.CombineOperators) ? matches.Any(x => x) : matches.All(x => x);
                result = result == null ? groupResult : IsOr(query.LinkCombineOperators) ? result.Value || groupResult : result.Value && groupResult;
            }
            return result ?? true;
        }

        private static bool IsOr(string? op) => string.Equals(op?.Trim(), "OR", StringComparison.OrdinalIgnoreCase);

        private static bool MatchesField(List<MetadataValue> fields, MetadataFilterObject filter)
        {
            var field = fields.FirstOrDefault(x => string.Equals(x.FieldName, filter.FieldName, StringComparison.OrdinalIgnoreCase));
            var compares = filter.Compare ?? new List<CompareModel>();
            if (compares.Count == 0) return true;
            var results = compares.Select(c => Compare(field?.FieldValues, c));
            return IsOr(filter.LinkCombineOperators) ? results.Any(x => x) : results.All(x => x);
        }

        private static bool Compare(string? actual, CompareModel compare)
        {
            var op = (compare.FieldOperator ?? "EQ").Trim().ToUpperInvariant();
            var expected = compare.FieldValues;
            var type = (compare.DataType ?? "TEXT").Trim().ToUpperInvariant();
            if (op == "INCLUDE" || type == "LIST")
            {
                var values = SplitList(actual);
                var wanted = SplitList(expected);
                return op == "NE" ? !wanted.Any(w => values.Contains(w, StringComparer.OrdinalIgnoreCase))
                                  : wanted.Any(w => values.Contains(w, StringComparer.OrdinalIgnoreCase));
            }
            if (op == "LIKE")
                return actual != null && expected != null && actual.Contains(expected, StringComparison.OrdinalIgnoreCase);
            int? order = type switch
            {
                "DATE" or "DATETIME" => CompareDates(actual, expected, type == "DATE"),
                "INT" or "LONG" or "DOUBLE" or "DECIMAL" or "NUMBER" => CompareNumbers(actual, expected),
                _ => actual == null && expected == null ? 0 : actual == null || expected == null ? null
                    : string.Compare(actual.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase),
            };
            if (order == null) return op == "NE";
            return op switch
            {
                "EQ" => order == 0,
                "NE" => order != 0,
                "GT" => order > 0,
                "GE" => order >= 0,
                "LT" => order < 0,
                "LE" => order <= 0,
                _ => false,
            };
        }

        private static int? CompareDates(string? actual, string? expected, bool dayOnly)
        {
            if (!TryDate(actual, out var a) || !TryDate(expected, out var e)) return null;
            return dayOnly ? a.Date.CompareTo(e.Date) : a.CompareTo(e);
        }

        private static bool TryDate(string? value, out DateTime date) =>
            DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out date)
            || DateTime.TryParse(value, CultureInfo.GetCultureInfo("vi-VN"), DateTimeStyles.None, out date);

        private static int? CompareNumbers(string? actual, string? expected) =>
            decimal.TryParse(actual, NumberStyles.Any, CultureInfo.InvariantCulture, out var a)
            && decimal.TryParse(expected, NumberStyles.Any, CultureInfo.InvariantCulture, out var e) ? a.CompareTo(e) : null;

        private static List<string> SplitList(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return new List<string>();
            var trimmed = value.Trim();
            if (trimmed.StartsWith('['))
            {
                try
                {
                    return JsonSerializer.Deserialize<List<JsonElement>>(trimmed)!
                        .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString()! : x.ToString()).ToList();
                }
                catch (JsonException) { }
            }
            return trimmed.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }
    }
}
