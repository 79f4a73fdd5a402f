// Stand-in for the Elasticsearch cluster behind the GALREVAN SearchService platform module (not the real one): the query DSL kinds the code sends, parsed and evaluated against stored documents.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SearchService.Engine;

/// <summary>An Elasticsearch error: HTTP status, error type and reason, written back as ES does.</summary>
internal sealed class SearchEngineException(int status, string type, string reason) : Exception(reason)
{
    public int Status { get; } = status;
    public string Type { get; } = type;
}

/// <summary>The documents a search runs over, with the term statistics that relevance scoring needs (BM25).</summary>
internal sealed class SearchScope(IReadOnlyList<StoredDocument> documents)
{
    private readonly Dictionary<string, (int Docs, double AverageLength)> _fieldStats = new();
    private readonly Dictionary<(string, string), int> _docFrequency = new();

    public IReadOnlyList<StoredDocument> Documents { get; } = documents;

    /// <summary>BM25 weight of a term found tf times in a field of dl tokens.</summary>
    public double Bm25(ResolvedField field, string term, int tf, int dl, Func<StoredDocument, bool> hasTerm)
    {
        if (!_fieldStats.TryGetValue(field.Path + "|" + field.Kind, out var stats))
        {
            var lengths = Documents.Select(d => Length(d, field)).Where(l => l > 0).ToList();
            stats = (lengths.Count, lengths.Count == 0 ? 1 : lengths.Average());
            _fieldStats[field.Path + "|" + field.Kind] = stats;
        }
        var key = (field.Path + "|" + field.Kind, term);
        if (!_docFrequency.TryGetValue(key, out var df))
        {
            df = Documents.Count(hasTerm);
            _docFrequency[key] = df;
        }
        var idf = Math.Log(1 + (stats.Docs - df + 0.5) / (df + 0.5));
        const double k1 = 1.2, b = 0.75;
        var norm = field.Kind == FieldKind.Text ? 1 - b + b * dl / stats.AverageLength : 1;
        return idf * tf * (k1 + 1) / (tf + k1 * norm);
    }

    private static int Length(StoredDocument doc, ResolvedField field) =>
        field.Kind == FieldKind.Text ? doc.Tokens(field.Path).Sum(t => t.Count) : Terms.Values(doc, field).Count;
}

/// <summary>A compiled query: a match gives a score, no match gives null.</summary>
internal abstract class QueryNode
{
    public double Boost { get; init; } = 1;
    public abstract double? Evaluate(StoredDocument doc, SearchScope scope);
}

internal static class QueryParser
{
    public static QueryNode Parse(JToken? token)
    {
        if (token is not JObject obj || obj.Count == 0) return new MatchAllNode();
        if (obj.Count != 1)
            throw Parsing($"[{obj.Properties().Skip(1).First().Name}] malformed query, expected [END_OBJECT] but found [FIELD_NAME]");
        var kind = obj.Properties().First();
        var body = kind.Value as JObject ?? throw Parsing($"[{kind.Name}] query malformed, no start_object after query name");
        return kind.Name switch
        {
            "bool" => ParseBool(body),
            "match_all" => new MatchAllNode { Boost = Boost(body) },
            "match_none" => new MatchNoneNode(),
            "term" => ParseTerm(body),
            "terms" => ParseTerms(body),
            "ids" => new IdsNode(Strings(body["values"])) { Boost = Boost(body) },
            "match" => ParseMatch(body, phrase: false, prefix: false),
            "match_phrase" => ParseMatch(body, phrase: true, prefix: false),
            "match_phrase_prefix" => ParseMatch(body, phrase: true, prefix: true),
            "multi_match" => ParseMultiMatch(body),
            "prefix" => ParsePattern(body, "prefix"),
            "wildcard" => ParsePattern(body, "wildcard"),
            "exists" => new ExistsNode((string?)body["field"] ?? throw Parsing("[exists] must be provided with a [field]")) { Boost = Boost(body) },
            "range" => ParseRange(body),
            "constant_score" => new ConstantScoreNode(Parse(body["filter"])) { Boost = Boost(body) },
            _ => throw Parsing($"unknown query [{kind.Name}]")
        };
    }

    public static SearchEngineException Parsing(string reason) => new(400, "parsing_exception", reason);

    private static QueryNode ParseBool(JObject body)
    {
        List<QueryNode> Clauses(string name) => body[name] switch
        {
            JArray array => array.Select(Parse).ToList(),
            JObject single => [Parse(single)],
            _ => []
        };
        return new BoolNode(Clauses("must"), Clauses("filter"), Clauses("should"), Clauses("must_not"),
            body["minimum_should_match"] is { } msm && msm.Type != JTokenType.Null ? FieldValues.AsString(msm) : null)
        { Boost = Boost(body) };
    }

    private static (string Field, JToken Options) Single(JObject body, string kind)
    {
        var field = body.Properties().FirstOrDefault(p => p.Name is not ("boost" or "_name"))
            ?? throw Parsing($"[{kind}] query doesn't support multiple fields or is missing a field");
        return (field.Name, field.Value);
    }

    private static QueryNode ParseTerm(JObject body)
    {
        var (field, options) = Single(body, "term");
        if (options is JObject o)
            return new TermNode(field, o["value"] ?? throw Parsing("[term] query does not support a missing [value]"), (bool?)o["case_insensitive"] ?? false) { Boost = Boost(o) };
        return new TermNode(field, options, false);
    }

    private static QueryNode ParseTerms(JObject body)
    {
        var (field, values) = Single(body, "terms");
        // A terms value given as an object (a terms lookup of index, id and path) is rejected here
        // with a parsing error, where Elasticsearch fetches the terms from that stored document
        // and matches against them.
        if (values is not JArray array) throw Parsing("[terms] query does not support [" + field + "] as a lookup here");
        return new TermsNode(field, array.Where(v => v.Type != JTokenType.Null).ToList()) { Boost = Boost(body) };
    }

    private static QueryNode ParseMatch(JObject body, bool phrase, bool prefix)
    {
        var kind = prefix ? "match_phrase_prefix" : phrase ? "match_phrase" : "match";
        var (field, options) = Single(body, kind);
        var o = options as JObject ?? new JObject { ["query"] = options };
        var text = o["query"] ?? throw Parsing($"[{kind}] requires query value");
        var settings = MatchSettings.From(o, phrase, prefix);
        return new MatchNode(field, FieldValues.AsString(text), settings) { Boost = Boost(o) };
    }

    private static QueryNode ParseMultiMatch(JObject body)
    {
        var text = body["query"] ?? throw Parsing("[multi_match] requires query value");
        var type = (string?)body["type"] ?? "best_fields";
        var fields = new List<(string, double)>();
        foreach (var f in Strings(body["fields"]))
        {
            var caret = f.LastIndexOf('^');
            fields.Add(caret > 0 ? (f[..caret], double.Parse(f[(caret + 1)..], CultureInfo.InvariantCulture)) : (f, 1));
        }
        // Without fields this stub throws, unlike Elasticsearch, which searches the fields named
        // by index.query.default_field, all eligible fields unless that setting is changed.
        if (fields.Count == 0) throw Parsing("[multi_match] needs fields here (index.query.default_field is not set by the stand-in)");
        var settings = MatchSettings.From(body, type is "phrase" or "phrase_prefix", type == "phrase_prefix");
        var queries = fields.Select(f => (QueryNode)new MatchNode(f.Item1, FieldValues.AsString(text), settings) { Boost = f.Item2 }).ToList();
        // Only most_fields sums the field scores here, and every other type, cross_fields and
        // bool_prefix included, scores as best_fields does, while Elasticsearch blends term
        // statistics across the fields for cross_fields and sums the field scores for bool_prefix.
        return new MultiMatchNode(queries, type == "most_fields", (double?)body["tie_breaker"] ?? 0) { Boost = Boost(body) };
    }

    private static QueryNode ParsePattern(JObject body, string kind)
    {
        var (field, options) = Single(body, kind);
        var o = options as JObject;
        var value = o != null ? (string?)(o["value"] ?? o[kind]) : (string?)options;
        if (value == null) throw Parsing($"[{kind}] requires a value");
        var caseInsensitive = (bool?)o?["case_insensitive"] ?? false;
        var pattern = kind == "prefix" ? Regex.Escape(value) + ".*" : WildcardToRegex(value);
        var regex = new Regex("^" + pattern + "$", RegexOptions.Singleline | (caseInsensitive ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.None));
        return new PatternNode(field, regex) { Boost = o != null ? Boost(o) : 1 };
    }

    private static QueryNode ParseRange(JObject body)
    {
        var (field, options) = Single(body, "range");
        if (options is not JObject o) throw Parsing("[range] query malformed, no start_object after field name");
        JToken? Bound(string name) => o[name] is { Type: not JTokenType.Null } t ? t : null;
        var lower = Bound("gt") ?? Bound("gte") ?? Bound("from");
        var upper = Bound("lt") ?? Bound("lte") ?? Bound("to");
        var includeLower = Bound("gt") == null && ((bool?)o["include_lower"] ?? true);
        var includeUpper = Bound("lt") == null && ((bool?)o["include_upper"] ?? true);
        return new RangeNode(field, lower, includeLower, upper, includeUpper) { Boost = Boost(o) };
    }

    internal static double Boost(JObject o) => (double?)o["boost"] ?? 1;

    internal static List<string> Strings(JToken? token) => token switch
    {
        JArray array => array.Where(v => v.Type != JTokenType.Null).Select(FieldValues.AsString).ToList(),
        JValue { Type: not JTokenType.Null } v => [FieldValues.AsString(v)],
        _ => []
    };

    internal static string WildcardToRegex(string pattern)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            if (c == '\\' && i + 1 < pattern.Length) sb.Append(Regex.Escape(pattern[++i].ToString()));
            else if (c == '*') sb.Append(".*");
            else if (c == '?') sb.Append('.');
            else sb.Append(Regex.Escape(c.ToString()));
        }
        return sb.ToString();
    }

    /// <summary>minimum_should_match of n optional clauses: "2", "-1", "75%", "-25%" (at most n).</summary>
    internal static int MinimumShouldMatch(string spec, int n)
    {
        spec = spec.Trim();
        int result;
        if (spec.EndsWith('%'))
        {
            var calc = (int)(n * int.Parse(spec[..^1].Trim(), CultureInfo.InvariantCulture) / 100f);
            result = calc < 0 ? n + calc : calc;
        }
        else
        {
            var calc = (int)double.Parse(spec, CultureInfo.InvariantCulture);
            result = calc < 0 ? n + calc : calc;
        }
        // Never more than the optional clauses there are, as Elasticsearch caps it.
        return Math.Min(n, Math.Max(result, 0));
    }
}

/// <summary>Reads and compares a document's values as a resolved field holds them.</summary>
internal static class Terms
{
    /// <summary>
    /// This stub drops any keyword value over 256 characters on every keyword field, whereas
    /// Elasticsearch applies ignore_above only where the mapping sets it, as dynamic mapping does
    /// with 256 on keyword subfields.
    /// </summary>
    public const int IgnoreAbove = 256;

    /// <summary>The indexed values of a field: strings for text/keyword (keyword drops values over ignore_above).</summary>
    public static List<JToken> Values(StoredDocument doc, ResolvedField field)
    {
        var raw = doc.Raw(field.Path);
        if (field.Kind == FieldKind.Keyword)
            return raw.Where(v => v is JValue && FieldValues.AsString(v).Length <= IgnoreAbove).ToList();
        return raw.Where(v => field.Kind == FieldKind.Object ? v is JObject : v is JValue).ToList();
    }

    /// <summary>Whether a stored value equals a query value, read with the field's type.</summary>
    public static bool Equal(JToken stored, JToken query, FieldKind kind, bool caseInsensitive)
    {
        switch (kind)
        {
            case FieldKind.Long:
            case FieldKind.Double:
                return FieldValues.AsNumber(query) is { } q && FieldValues.AsNumber(stored) == q;
            case FieldKind.Date:
                return FieldValues.AsDate(query) is { } d && FieldValues.AsDate(stored) == d;
            case FieldKind.Boolean:
                return FieldValues.AsBoolean(query) is { } b && FieldValues.AsBoolean(stored) == b;
            case FieldKind.Object:
                return false;
            default:
                return string.Equals(FieldValues.AsString(stored), FieldValues.AsString(query),
                    caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
        }
    }

    /// <summary>Orders two values of one field kind: numbers and dates by value, strings ordinally.</summary>
    public static int Compare(JToken a, JToken b, FieldKind kind)
    {
        switch (kind)
        {
            case FieldKind.Long:
            case FieldKind.Double:
                return Nullable.Compare(FieldValues.AsNumber(a), FieldValues.AsNumber(b));
            case FieldKind.Date:
                return Nullable.Compare(FieldValues.AsDate(a), FieldValues.AsDate(b));
            case FieldKind.Boolean:
                return Nullable.Compare(FieldValues.AsBoolean(a), FieldValues.AsBoolean(b));
            default:
                return string.CompareOrdinal(FieldValues.AsString(a), FieldValues.AsString(b));
        }
    }
}

internal sealed class MatchAllNode : QueryNode
{
    public override double? Evaluate(StoredDocument doc, SearchScope scope) => Boost;
}

internal sealed class MatchNoneNode : QueryNode
{
    public override double? Evaluate(StoredDocument doc, SearchScope scope) => null;
}

internal sealed class ConstantScoreNode(QueryNode filter) : QueryNode
{
    public override double? Evaluate(StoredDocument doc, SearchScope scope) => filter.Evaluate(doc, scope) == null ? null : Boost;
}

internal sealed class IdsNode(List<string> ids) : QueryNode
{
    public override double? Evaluate(StoredDocument doc, SearchScope scope) => ids.Contains(doc.Id) ? Boost : null;
}

internal sealed class BoolNode(List<QueryNode> must, List<QueryNode> filter, List<QueryNode> should, List<QueryNode> mustNot, string? minimumShouldMatch) : QueryNode
{
    public override double? Evaluate(StoredDocument doc, SearchScope scope)
    {
        double score = 0;
        foreach (var q in must)
        {
            if (q.Evaluate(doc, scope) is not { } s) return null;
            score += s;
        }
        foreach (var q in filter)
            if (q.Evaluate(doc, scope) == null) return null;
        foreach (var q in mustNot)
            if (q.Evaluate(doc, scope) != null) return null;
        var required = minimumShouldMatch != null
            ? QueryParser.MinimumShouldMatch(minimumShouldMatch, should.Count)
            : must.Count == 0 && filter.Count == 0 && should.Count > 0 ? 1 : 0;
        var matched = 0;
        foreach (var q in should)
        {
            if (q.Evaluate(doc, scope) is not { } s) continue;
            matched++;
            score += s;
        }
        if (should.Count > 0 && matched < required) return null;
        return score * Boost;
    }
}

internal abstract class FieldNode(string field) : QueryNode
{
    public string Field { get; } = field;

    public override double? Evaluate(StoredDocument doc, SearchScope scope)
    {
        var resolved = doc.Index.Resolve(Field);
        return resolved == null ? null : Evaluate(doc, resolved, scope);
    }

    protected abstract double? Evaluate(StoredDocument doc, ResolvedField field, SearchScope scope);

    /// <summary>Score of an exact (not analysed) term: BM25 over the documents the same term matches.</summary>
    protected double TermScore(ResolvedField field, string term, SearchScope scope, Func<StoredDocument, ResolvedField, bool> matches) =>
        scope.Bm25(field, term, 1, 1, d => d.Index.Resolve(Field) is { } f && matches(d, f)) * Boost;
}

internal sealed class TermNode(string field, JToken value, bool caseInsensitive) : FieldNode(field)
{
    protected override double? Evaluate(StoredDocument doc, ResolvedField field, SearchScope scope) =>
        Matches(doc, field) ? TermScore(field, FieldValues.AsString(value), scope, Matches) : null;

    private bool Matches(StoredDocument doc, ResolvedField field)
    {
        if (Terms.Values(doc, field).Any(v => Terms.Equal(v, value, field.Kind, caseInsensitive))) return true;
        // A term on a text field also matches one of its tokens, as the inverted index holds them.
        var term = FieldValues.AsString(value);
        return field.Kind == FieldKind.Text && doc.Tokens(field.Path).Any(t => t.Any(token =>
            string.Equals(token, term, caseInsensitive ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)));
    }
}

internal sealed class TermsNode(string field, List<JToken> values) : FieldNode(field)
{
    protected override double? Evaluate(StoredDocument doc, ResolvedField field, SearchScope scope)
    {
        var stored = Terms.Values(doc, field);
        if (stored.Any(s => values.Any(v => Terms.Equal(s, v, field.Kind, false)))) return Boost;
        if (field.Kind == FieldKind.Text)
        {
            var terms = values.Select(FieldValues.AsString).ToHashSet(StringComparer.Ordinal);
            if (doc.Tokens(field.Path).Any(t => t.Any(terms.Contains))) return Boost;
        }
        return null;
    }
}

internal sealed class PatternNode(string field, Regex regex) : FieldNode(field)
{
    protected override double? Evaluate(StoredDocument doc, ResolvedField field, SearchScope scope)
    {
        // A prefix or wildcard query on a numeric, date, boolean or object field simply matches
        // nothing here, where Elasticsearch rejects the query with an error saying such queries
        // need keyword, text or wildcard fields.
        var hit = field.Kind switch
        {
            FieldKind.Keyword => Terms.Values(doc, field).Any(v => regex.IsMatch(FieldValues.AsString(v))),
            FieldKind.Text => doc.Tokens(field.Path).Any(t => t.Any(regex.IsMatch)),
            _ => false
        };
        return hit ? Boost : null;
    }
}

internal sealed class ExistsNode(string field) : FieldNode(field)
{
    protected override double? Evaluate(StoredDocument doc, ResolvedField field, SearchScope scope) =>
        field.Kind == FieldKind.Object
            ? doc.Raw(field.Path).OfType<JObject>().Any(o => o.Properties().Any(p => p.Value.Type != JTokenType.Null)) ? Boost : null
            : Terms.Values(doc, field).Count > 0 ? Boost : null;
}

internal sealed class RangeNode(string field, JToken? lower, bool includeLower, JToken? upper, bool includeUpper) : FieldNode(field)
{
    protected override double? Evaluate(StoredDocument doc, ResolvedField field, SearchScope scope)
    {
        bool InRange(JToken value, FieldKind kind)
        {
            if (lower != null)
            {
                var c = Terms.Compare(value, lower, kind);
                if (c < 0 || (c == 0 && !includeLower) || !Comparable(lower, kind)) return false;
            }
            if (upper != null)
            {
                var c = Terms.Compare(value, upper, kind);
                if (c > 0 || (c == 0 && !includeUpper) || !Comparable(upper, kind)) return false;
            }
            return true;
        }
        // A range on a text field compares its terms (tokens); on other kinds, the values.
        var hit = field.Kind == FieldKind.Text
            ? doc.Tokens(field.Path).Any(t => t.Any(token => InRange(new JValue(token), FieldKind.Keyword)))
            : Terms.Values(doc, field).Any(v => InRange(v, field.Kind));
        return hit ? Boost : null;
    }

    /// <summary>
    /// A bound that does not parse as a number or a date makes the range match no document in this
    /// stub, while Elasticsearch rejects such a bound on a numeric or date field with an error.
    /// </summary>
    private static bool Comparable(JToken bound, FieldKind kind) => kind switch
    {
        FieldKind.Long or FieldKind.Double => FieldValues.AsNumber(bound) != null,
        FieldKind.Date => FieldValues.AsDate(bound) != null,
        _ => true
    };
}

/// <summary>The options of match, match_phrase, match_phrase_prefix (and multi_match).</summary>
internal sealed record MatchSettings(bool Phrase, bool Prefix, bool And, string? MinimumShouldMatch, string? Fuzziness, int PrefixLength, int Slop)
{
    public static MatchSettings From(JObject o, bool phrase, bool prefix) => new(
        phrase, prefix,
        string.Equals((string?)o["operator"], "and", StringComparison.OrdinalIgnoreCase),
        o["minimum_should_match"] is { Type: not JTokenType.Null } msm ? FieldValues.AsString(msm) : null,
        o["fuzziness"] is { Type: not JTokenType.Null } fz ? FieldValues.AsString(fz) : null,
        (int?)o["prefix_length"] ?? 0,
        (int?)o["slop"] ?? 0);

    /// <summary>Edits allowed for a term of this length: AUTO is 0 below 3 chars, 1 below 6, else 2.</summary>
    public int Edits(string term)
    {
        if (string.IsNullOrEmpty(Fuzziness)) return 0;
        if (Fuzziness.StartsWith("AUTO", StringComparison.OrdinalIgnoreCase))
        {
            var (low, high) = (3, 6);
            var parts = Fuzziness.Split(':', ',');
            if (parts.Length == 3) (low, high) = (int.Parse(parts[1], CultureInfo.InvariantCulture), int.Parse(parts[2], CultureInfo.InvariantCulture));
            return term.Length < low ? 0 : term.Length < high ? 1 : 2;
        }
        return Math.Min(2, (int)double.Parse(Fuzziness, CultureInfo.InvariantCulture));
    }
}

internal sealed class MatchNode(string field, string text, MatchSettings settings) : FieldNode(field)
{
    private readonly List<string> _tokens = Analyzer.Analyze(text);

    protected override double? Evaluate(StoredDocument doc, ResolvedField field, SearchScope scope)
    {
        if (field.Kind == FieldKind.Text) return settings.Phrase ? Phrase(doc, field, scope) : AnyTerms(doc, field, scope);
        if (field.Kind == FieldKind.Object) return null;
        // Keyword, numeric, date and boolean fields take the whole query as one term.
        return WholeValue(doc, field) ? TermScore(field, text, scope, WholeValue) : null;
    }

    private bool WholeValue(StoredDocument doc, ResolvedField field)
    {
        var value = new JValue(text);
        var edits = settings.Edits(text);
        return field.Kind != FieldKind.Text && Terms.Values(doc, field).Any(v => settings.Prefix && field.Kind == FieldKind.Keyword
            ? FieldValues.AsString(v).StartsWith(text, StringComparison.Ordinal)
            : Terms.Equal(v, value, field.Kind, false)
              || (edits > 0 && field.Kind == FieldKind.Keyword && Fuzzy(FieldValues.AsString(v), text, edits, settings.PrefixLength)));
    }

    private double? AnyTerms(StoredDocument doc, ResolvedField field, SearchScope scope)
    {
        if (_tokens.Count == 0) return null;
        var docTokens = doc.Tokens(field.Path);
        var length = docTokens.Sum(t => t.Count);
        var matched = 0;
        double score = 0;
        foreach (var token in _tokens)
        {
            var edits = settings.Edits(token);
            var found = docTokens.SelectMany(t => t).Where(t => t == token || (edits > 0 && Fuzzy(t, token, edits, settings.PrefixLength)))
                .GroupBy(t => t).ToList();
            if (found.Count == 0) continue;
            matched++;
            foreach (var group in found)
            {
                var term = group.Key;
                var weight = scope.Bm25(field, term, group.Count(), length, d => d.Tokens(field.Path).Any(t => t.Contains(term)));
                // A fuzzy (not exact) match weighs less, as Elasticsearch scales rewritten terms.
                score += term == token ? weight : weight * (1 - (double)Distance(term, token) / Math.Max(term.Length, token.Length));
            }
        }
        int required;
        if (settings.And) required = _tokens.Count;
        else if (settings.MinimumShouldMatch != null && _tokens.Count > 1) required = Math.Max(1, QueryParser.MinimumShouldMatch(settings.MinimumShouldMatch, _tokens.Count));
        else required = 1;
        return matched >= required ? score * Boost : null;
    }

    private double? Phrase(StoredDocument doc, ResolvedField field, SearchScope scope)
    {
        if (_tokens.Count == 0) return null;
        // Positions run on across the values of an array with a gap of 100, as position_increment_gap does.
        var positions = new List<string>();
        foreach (var value in doc.Tokens(field.Path))
        {
            if (positions.Count > 0) positions.AddRange(Enumerable.Repeat("", 100));
            positions.AddRange(value);
        }
        bool At(int pos, int i) =>
            pos >= 0 && pos < positions.Count && (settings.Prefix && i == _tokens.Count - 1
                ? positions[pos].StartsWith(_tokens[i], StringComparison.Ordinal) && positions[pos].Length > 0
                : positions[pos] == _tokens[i]);
        for (var start = 0; start < positions.Count; start++)
        {
            if (!At(start, 0)) continue;
            var used = 0;
            var ok = true;
            for (var i = 1; i < _tokens.Count && ok; i++)
            {
                var best = -1;
                for (var d = 0; d <= settings.Slop - used && best < 0; d++)
                {
                    if (At(start + i + d, i)) best = d;
                    else if (d > 0 && At(start + i - d, i)) best = d;
                }
                if (best < 0) ok = false;
                else used += best;
            }
            if (!ok) continue;
            var length = positions.Count(p => p.Length > 0);
            double score = 0;
            foreach (var token in _tokens.Distinct())
            {
                var tf = Math.Max(1, positions.Count(p => p == token));
                score += scope.Bm25(field, token, tf, length, d => d.Tokens(field.Path).Any(t => t.Contains(token)));
            }
            return score * Boost / (1 + used);
        }
        return null;
    }

    private static bool Fuzzy(string candidate, string term, int edits, int prefixLength) =>
        (prefixLength == 0 || (candidate.Length >= prefixLength && term.Length >= prefixLength
            && string.CompareOrdinal(candidate, 0, term, 0, prefixLength) == 0))
        && Math.Abs(candidate.Length - term.Length) <= edits && Distance(candidate, term) <= edits;

    /// <summary>Edit distance with transpositions (Damerau, optimal string alignment), as fuzzy queries count edits.</summary>
    private static int Distance(string a, string b)
    {
        var d = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (var j = 0; j <= b.Length; j++) d[0, j] = j;
        for (var i = 1; i <= a.Length; i++)
        for (var j = 1; j <= b.Length; j++)
        {
            var cost = a[i - 1] == b[j - 1] ? 0 : 1;
            d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + cost);
            if (i > 1 && j > 1 && a[i - 1] == b[j - 2] && a[i - 2] == b[j - 1]) d[i, j] = Math.Min(d[i, j], d[i - 2, j - 2] + 1);
        }
        return d[a.Length, b.Length];
    }
}

internal sealed class MultiMatchNode(List<QueryNode> fields, bool sum, double tieBreaker) : QueryNode
{
    public override double? Evaluate(StoredDocument doc, SearchScope scope)
    {
        var scores = fields.Select(f => f.Evaluate(doc, scope)).Where(s => s != null).Select(s => s!.Value).ToList();
        if (scores.Count == 0) return null;
        var best = scores.Max();
        return (sum ? scores.Sum() : best + tieBreaker * (scores.Sum() - best)) * Boost;
    }
}
