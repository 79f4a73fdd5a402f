// Stand-in for the Elasticsearch cluster behind the GALREVAN SearchService platform module (not the real one): sorting, _source filtering, hits and the aggregation kinds the code sends.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SearchService.Engine;

/// <summary>
/// Orders hits by sort keys and search_after, filters _source, writes each hit as JSON, and
/// computes filter, terms, composite and top_hits aggregations over an in-memory list of hits.
/// Sub-aggregations run recursively on each bucket's own hits.
/// </summary>
internal sealed record Hit(StoredDocument Doc, double Score, int Order);

/// <summary>A sort key of a hit: a number or a string; null when the document has no value.</summary>
internal sealed record SortValue(double? Number, string? Text, bool IsLong)
{
    public bool Missing => Number == null && Text == null;

    public JToken ToJson() => Number is { } n ? (IsLong ? new JValue((long)n) : new JValue(n)) : Text != null ? new JValue(Text) : JValue.CreateNull();
}

internal sealed class Sorter
{
    private sealed record Key(string Field, bool Descending, JToken? Missing, string? Mode);

    private readonly List<Key> _keys = new();

    public Sorter(JToken? sort)
    {
        IEnumerable<JToken> items = sort switch { JArray a => a, null => [], _ => [sort] };
        foreach (var item in items)
        {
            switch (item)
            {
                case JValue v:
                    var name = (string)v!;
                    _keys.Add(new Key(name, name == "_score", null, null));
                    break;
                case JObject o:
                    foreach (var p in o.Properties())
                    {
                        var options = p.Value as JObject;
                        var order = options != null ? (string?)options["order"] : (string?)p.Value;
                        var descending = order != null ? order.Equals("desc", StringComparison.OrdinalIgnoreCase) : p.Name == "_score";
                        _keys.Add(new Key(p.Name, descending, options?["missing"], (string?)options?["mode"]));
                    }
                    break;
            }
        }
    }

    public bool IsEmpty => _keys.Count == 0;
    public bool SortsOnScoreOnly => _keys.Count == 0 || (_keys.Count == 1 && _keys[0].Field == "_score");

    /// <summary>Orders the hits; without keys by score (best first), ties in index order.</summary>
    public List<(Hit Hit, SortValue[] Values)> Sort(IEnumerable<Hit> hits)
    {
        var keys = _keys.Count == 0 ? new List<Key> { new("_score", true, null, null) } : _keys;
        var rows = hits.Select(h => (Hit: h, Values: keys.Select(k => Value(h, k)).ToArray())).ToList();
        rows.Sort((a, b) =>
        {
            for (var i = 0; i < keys.Count; i++)
            {
                var c = Compare(a.Values[i], b.Values[i], keys[i]);
                if (c != 0) return c;
            }
            return a.Hit.Order.CompareTo(b.Hit.Order);
        });
        return rows;
    }

    private static SortValue Value(Hit hit, Key key)
    {
        if (key.Field == "_score") return new SortValue(hit.Score, null, false);
        if (key.Field == "_doc") return new SortValue(hit.Order, null, true);
        var field = hit.Doc.Index.Resolve(key.Field);
        var values = field == null ? [] : Terms.Values(hit.Doc, field);
        if (values.Count == 0)
        {
            if (key.Missing is JValue { Type: not JTokenType.Null } m && (string?)m is not ("_last" or "_first"))
                return FieldValues.AsNumber(m) is { } mn ? new SortValue(mn, null, false) : new SortValue(null, FieldValues.AsString(m), false);
            return new SortValue(null, null, false);
        }
        var kind = field!.Kind;
        if (kind is FieldKind.Text or FieldKind.Keyword)
        {
            var texts = values.Select(FieldValues.AsString).OrderBy(t => t, StringComparer.Ordinal).ToList();
            // A text field is sorted here by its raw string values. Elasticsearch rejects a sort
            // on a text field unless fielddata is enabled for it, and it is disabled by default.
            return new SortValue(null, key.Descending && key.Mode != "min" ? texts[^1] : texts[0], false);
        }
        var numbers = values.Select(v => kind switch
        {
            FieldKind.Date => FieldValues.AsDate(v),
            FieldKind.Boolean => FieldValues.AsBoolean(v) is { } b ? (b ? 1 : 0) : (double?)null,
            _ => FieldValues.AsNumber(v)
        }).Where(n => n != null).Select(n => n!.Value).ToList();
        if (numbers.Count == 0) return new SortValue(null, null, false);
        var picked = key.Mode switch
        {
            "avg" => numbers.Average(),
            "sum" => numbers.Sum(),
            "min" => numbers.Min(),
            "max" => numbers.Max(),
            _ => key.Descending ? numbers.Max() : numbers.Min()
        };
        return new SortValue(picked, null, kind != FieldKind.Double);
    }

    /// <summary>Whether a hit's sort values come after search_after's, one a sort key (numbers may come as text).</summary>
    public bool IsAfter(SortValue[] values, JArray after)
    {
        if (_keys.Count == 0 || after.Count != _keys.Count)
            throw new SearchEngineException(400, "illegal_argument_exception", $"search_after has {after.Count} value(s) but the sort has {_keys.Count} field(s)");
        for (var i = 0; i < _keys.Count; i++)
        {
            var token = after[i];
            var value = token.Type switch
            {
                JTokenType.Null => new SortValue(null, null, false),
                JTokenType.Integer or JTokenType.Float => new SortValue((double)token, null, values[i].IsLong),
                _ when values[i].Number != null && double.TryParse((string?)token, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var number) => new SortValue(number, null, values[i].IsLong),
                _ => new SortValue(null, (string?)token, false)
            };
            var c = Compare(values[i], value, _keys[i]);
            if (c != 0) return c > 0;
        }
        return false;
    }

    private static int Compare(SortValue a, SortValue b, Key key)
    {
        if (a.Missing || b.Missing)
        {
            if (a.Missing && b.Missing) return 0;
            var first = key.Missing is JValue m && (string?)m == "_first";
            return a.Missing == first ? -1 : 1;
        }
        int c;
        if (a.Number != null && b.Number != null) c = a.Number.Value.CompareTo(b.Number.Value);
        else if (a.Text != null && b.Text != null) c = string.CompareOrdinal(a.Text, b.Text);
        else c = a.Number != null ? -1 : 1;
        return key.Descending ? -c : c;
    }
}

/// <summary>_source filtering: false, a pattern, a list of patterns, or includes/excludes.</summary>
internal sealed class SourceFiltering
{
    private readonly bool _enabled = true;
    private readonly List<(string Pattern, Regex Regex)> _includes = new();
    private readonly List<Regex> _excludes = new();

    public SourceFiltering(JToken? spec)
    {
        switch (spec)
        {
            case null:
                break;
            case JValue { Type: JTokenType.Boolean } b:
                _enabled = (bool)b;
                break;
            case JObject o:
                Add(_includes, o["includes"] ?? o["include"]);
                _excludes.AddRange(QueryParser.Strings(o["excludes"] ?? o["exclude"]).Select(ToRegex));
                break;
            default:
                Add(_includes, spec);
                break;
        }
    }

    public JObject? Apply(JObject source)
    {
        if (!_enabled) return null;
        if (_includes.Count == 0 && _excludes.Count == 0) return source;
        return Filter(source, "");
    }

    private static void Add(List<(string, Regex)> into, JToken? patterns) =>
        into.AddRange(QueryParser.Strings(patterns).Select(p => (p, ToRegex(p))));

    private static Regex ToRegex(string pattern) => new("^" + QueryParser.WildcardToRegex(pattern) + "$", RegexOptions.Singleline);

    private JObject Filter(JObject obj, string prefix)
    {
        var result = new JObject();
        foreach (var p in obj.Properties())
        {
            var path = prefix + p.Name;
            if (_excludes.Any(r => r.IsMatch(path))) continue;
            var included = _includes.Count == 0 || _includes.Any(i => i.Regex.IsMatch(path) || IsAncestorOf(i.Regex, path));
            if (included)
            {
                result[p.Name] = FilterExcludes(p.Value, path);
                continue;
            }
            var below = Below(p.Value, path);
            if (below != null) result[p.Name] = below;
        }
        return result;
    }

    /// <summary>Keeps the parts of a value below a path that an include names.</summary>
    private JToken? Below(JToken value, string path)
    {
        if (!_includes.Any(i => CouldMatchBelow(i.Pattern, path))) return null;
        switch (value)
        {
            case JObject o:
                var inner = Filter(o, path + ".");
                return inner.Count > 0 ? inner : null;
            case JArray a:
                var items = a.Select(item => item is JObject io ? Filter(io, path + ".") : null).Where(i => i is { Count: > 0 }).ToList();
                return items.Count > 0 ? new JArray(items) : null;
            default:
                return null;
        }
    }

    private JToken FilterExcludes(JToken value, string path) =>
        _excludes.Count == 0 ? value : value switch
        {
            JObject o => new JObject(o.Properties().Where(p => !_excludes.Any(r => r.IsMatch(path + "." + p.Name)))
                .Select(p => new JProperty(p.Name, FilterExcludes(p.Value, path + "." + p.Name)))),
            JArray a => new JArray(a.Select(i => FilterExcludes(i, path))),
            _ => value
        };

    private static bool IsAncestorOf(Regex include, string path)
    {
        var parts = path.Split('.');
        for (var i = 1; i < parts.Length; i++)
            if (include.IsMatch(string.Join('.', parts, 0, i))) return true;
        return false;
    }

    private static bool CouldMatchBelow(string pattern, string path)
    {
        var star = pattern.IndexOf('*');
        var literal = star < 0 ? pattern : pattern[..star];
        var below = path + ".";
        return star < 0 ? pattern.StartsWith(below, StringComparison.Ordinal)
            : literal.StartsWith(below, StringComparison.Ordinal) || below.StartsWith(literal, StringComparison.Ordinal);
    }
}

internal static class HitsWriter
{
    /// <summary>A hit as Elasticsearch writes it: _index, _type, _id, _score, _source and (when sorted) sort.</summary>
    public static JObject Write(Hit hit, SortValue[]? sortValues, bool scoreTracked, SourceFiltering source)
    {
        var json = new JObject
        {
            ["_index"] = hit.Doc.Index.Name,
            ["_type"] = "_doc",
            ["_id"] = hit.Doc.Id,
            ["_score"] = scoreTracked ? new JValue(hit.Score) : JValue.CreateNull()
        };
        var filtered = source.Apply(hit.Doc.Source);
        if (filtered != null) json["_source"] = ReferenceEquals(filtered, hit.Doc.Source) ? filtered.DeepClone() : filtered;
        if (sortValues != null) json["sort"] = new JArray(sortValues.Select(v => v.ToJson()));
        return json;
    }
}

/// <summary>The aggregations the code sends: terms, filter, composite (terms sources, after) and top_hits, nested.</summary>
internal static class Aggregations
{
    public static JObject Run(JObject spec, List<Hit> hits, SearchScope scope, bool typedKeys)
    {
        var result = new JObject();
        foreach (var agg in spec.Properties())
        {
            if (agg.Value is not JObject body) throw QueryParser.Parsing($"Expected [START_OBJECT] under [{agg.Name}]");
            var sub = body["aggs"] as JObject ?? body["aggregations"] as JObject;
            var kind = body.Properties().FirstOrDefault(p => p.Name is not ("aggs" or "aggregations" or "meta"))
                ?? throw QueryParser.Parsing($"Missing definition for aggregation [{agg.Name}]");
            var options = kind.Value as JObject ?? new JObject();
            var (type, value) = kind.Name switch
            {
                "filter" => ("filter", Filter(options, sub, hits, scope, typedKeys)),
                "terms" => TermsAgg(options, sub, hits, scope, typedKeys),
                "composite" => ("composite", Composite(options, sub, hits, scope, typedKeys)),
                "top_hits" => ("top_hits", TopHits(options, hits)),
                _ => throw new SearchEngineException(400, "parsing_exception", $"Unknown aggregation type [{kind.Name}] (not served by the in-memory stand-in)")
            };
            if (body["meta"] is JObject meta) value["meta"] = meta;
            result[typedKeys ? type + "#" + agg.Name : agg.Name] = value;
        }
        return result;
    }

    private static void AddSub(JObject into, JObject? sub, List<Hit> hits, SearchScope scope, bool typedKeys)
    {
        if (sub == null) return;
        foreach (var p in Run(sub, hits, scope, typedKeys).Properties()) into[p.Name] = p.Value;
    }

    private static JObject Filter(JObject query, JObject? sub, List<Hit> hits, SearchScope scope, bool typedKeys)
    {
        var compiled = QueryParser.Parse(query);
        var inside = hits.Where(h => compiled.Evaluate(h.Doc, scope) != null).ToList();
        var result = new JObject { ["doc_count"] = inside.Count };
        AddSub(result, sub, inside, scope, typedKeys);
        return result;
    }

    /// <summary>A bucket key of a field value: typed as the field (numbers, dates as epoch ms, booleans as 1/0).</summary>
    private static (JToken Key, string? KeyAsString) BucketKey(JToken value, FieldKind kind) => kind switch
    {
        FieldKind.Long => (new JValue((long)(FieldValues.AsNumber(value) ?? 0)), null),
        FieldKind.Double => (new JValue(FieldValues.AsNumber(value) ?? 0), null),
        FieldKind.Date => (new JValue(FieldValues.AsDate(value) ?? 0), FieldValues.DateString(FieldValues.AsDate(value) ?? 0)),
        FieldKind.Boolean => (new JValue(FieldValues.AsBoolean(value) == true ? 1L : 0L), FieldValues.AsBoolean(value) == true ? "true" : "false"),
        _ => (new JValue(FieldValues.AsString(value)), null)
    };

    private static (string Type, JObject Value) TermsAgg(JObject options, JObject? sub, List<Hit> hits, SearchScope scope, bool typedKeys)
    {
        // Only a field is read here. Elasticsearch also accepts a script in place of the field,
        // but a script alone still throws this error in this stub.
        var fieldName = (string?)options["field"] ?? throw QueryParser.Parsing("Required one of fields [field, script], but none were specified.");
        var size = (int?)options["size"] ?? 10;
        var minDocCount = (long?)options["min_doc_count"] ?? 1;
        var missing = options["missing"];
        var buckets = new Dictionary<string, (JToken Key, string? KeyAsString, List<Hit> Hits)>();
        FieldKind? kindSeen = null;
        foreach (var hit in hits)
        {
            var field = hit.Doc.Index.Resolve(fieldName);
            // A text field is bucketed here by its whole stored values. Elasticsearch refuses a
            // terms aggregation on a text field that has no fielddata.
            var values = field == null ? [] : Terms.Values(hit.Doc, field).Where(v => v is JValue).ToList();
            var kind = field?.Kind ?? FieldKind.Keyword;
            if (values.Count == 0 && missing != null) values = [missing];
            else if (field != null) kindSeen ??= kind;
            foreach (var (key, keyAsString) in values.Select(v => BucketKey(v, kind)).DistinctBy(k => k.Key.ToString()))
            {
                var id = key.ToString(Newtonsoft.Json.Formatting.None);
                if (!buckets.TryGetValue(id, out var bucket)) buckets[id] = bucket = (key, keyAsString, new List<Hit>());
                bucket.Hits.Add(hit);
            }
        }
        var ordered = Order(buckets.Values.Where(b => b.Hits.Count >= minDocCount).ToList(), options["order"]);
        var kept = ordered.Take(size).ToList();
        var array = new JArray();
        foreach (var b in kept)
        {
            var bucket = new JObject { ["key"] = b.Key };
            if (b.KeyAsString != null) bucket["key_as_string"] = b.KeyAsString;
            bucket["doc_count"] = b.Hits.Count;
            AddSub(bucket, sub, b.Hits, scope, typedKeys);
            array.Add(bucket);
        }
        var type = kindSeen switch
        {
            FieldKind.Long or FieldKind.Date or FieldKind.Boolean => "lterms",
            FieldKind.Double => "dterms",
            _ => "sterms"
        };
        return (type, new JObject
        {
            ["doc_count_error_upper_bound"] = 0,
            ["sum_other_doc_count"] = ordered.Skip(size).Sum(b => b.Hits.Count),
            ["buckets"] = array
        });
    }

    private static List<(JToken Key, string? KeyAsString, List<Hit> Hits)> Order(
        List<(JToken Key, string? KeyAsString, List<Hit> Hits)> buckets, JToken? order)
    {
        var rules = new List<(string By, bool Desc)>();
        IEnumerable<JToken> items = order switch { JArray a => a, JObject o => [o], _ => [] };
        foreach (var item in items.OfType<JObject>())
            foreach (var p in item.Properties())
                rules.Add((p.Name == "_term" ? "_key" : p.Name, string.Equals((string?)p.Value, "desc", StringComparison.OrdinalIgnoreCase)));
        if (rules.Count == 0) rules.Add(("_count", true));
        if (!rules.Any(r => r.By == "_key")) rules.Add(("_key", false));
        buckets.Sort((a, b) =>
        {
            foreach (var (by, desc) in rules)
            {
                var c = by switch
                {
                    "_count" => a.Hits.Count.CompareTo(b.Hits.Count),
                    "_key" => CompareKeys(a.Key, b.Key),
                    _ => throw QueryParser.Parsing($"Invalid aggregation order path [{by}] (not served by the in-memory stand-in)")
                };
                if (c != 0) return desc ? -c : c;
            }
            return 0;
        });
        return buckets;
    }

    private static int CompareKeys(JToken? a, JToken? b)
    {
        var aNull = a == null || a.Type == JTokenType.Null;
        var bNull = b == null || b.Type == JTokenType.Null;
        if (aNull || bNull) return aNull == bNull ? 0 : aNull ? -1 : 1;
        if (a!.Type is JTokenType.Integer or JTokenType.Float && b!.Type is JTokenType.Integer or JTokenType.Float)
            return a.Value<double>().CompareTo(b.Value<double>());
        return string.CompareOrdinal(FieldValues.AsString(a), FieldValues.AsString(b!));
    }

    private static JObject Composite(JObject options, JObject? sub, List<Hit> hits, SearchScope scope, bool typedKeys)
    {
        var size = (int?)options["size"] ?? 10;
        var sources = new List<(string Name, string Field, bool MissingBucket, bool Desc)>();
        foreach (var source in (options["sources"] as JArray ?? []).OfType<JObject>())
        {
            var named = source.Properties().Single();
            var terms = (named.Value as JObject)?["terms"] as JObject
                ?? throw new SearchEngineException(400, "parsing_exception", $"Composite source [{named.Name}] is not a terms source (not served by the in-memory stand-in)");
            sources.Add((named.Name, (string?)terms["field"] ?? throw QueryParser.Parsing("[field] is required"),
                (bool?)terms["missing_bucket"] ?? false, string.Equals((string?)terms["order"], "desc", StringComparison.OrdinalIgnoreCase)));
        }
        if (sources.Count == 0) throw new SearchEngineException(400, "illegal_argument_exception", "Composite [sources] cannot be null or empty");

        var groups = new Dictionary<string, (JToken?[] Key, List<Hit> Hits)>();
        foreach (var hit in hits)
        {
            var combos = new List<JToken?[]> { Array.Empty<JToken?>() };
            foreach (var s in sources)
            {
                var field = hit.Doc.Index.Resolve(s.Field);
                var values = new List<JToken?>();
                if (field != null)
                {
                    foreach (var v in Terms.Values(hit.Doc, field).Where(v => v is JValue))
                    {
                        // Composite keys are typed values: strings, numbers, dates as epoch ms, booleans as true/false.
                        JToken key = field.Kind == FieldKind.Boolean ? new JValue(FieldValues.AsBoolean(v) == true)
                            : BucketKey(v, field.Kind == FieldKind.Text ? FieldKind.Keyword : field.Kind).Key;
                        if (!values.Any(x => JToken.DeepEquals(x, key))) values.Add(key);
                    }
                }
                if (values.Count == 0)
                {
                    if (!s.MissingBucket) { combos.Clear(); break; }
                    values.Add(null);
                }
                combos = combos.SelectMany(c => values.Select(v => c.Append(v).ToArray())).ToList();
            }
            foreach (var combo in combos)
            {
                var id = string.Join("\u0001", combo.Select(v => v?.ToString(Newtonsoft.Json.Formatting.None) ?? "\u0000"));
                if (!groups.TryGetValue(id, out var group)) groups[id] = group = (combo, new List<Hit>());
                group.Hits.Add(hit);
            }
        }

        int CompareCombo(JToken?[] a, JToken?[] b)
        {
            for (var i = 0; i < sources.Count; i++)
            {
                var c = CompareKeys(a[i], b[i]);
                if (c != 0) return sources[i].Desc ? -c : c;
            }
            return 0;
        }

        var ordered = groups.Values.OrderBy(g => g.Key, Comparer<JToken?[]>.Create(CompareCombo)).ToList();
        if (options["after"] is JObject after)
        {
            var afterKey = sources.Select(s => after[s.Name] is { Type: not JTokenType.Null } t ? t : null).ToArray();
            ordered = ordered.Where(g => CompareCombo(g.Key, afterKey) > 0).ToList();
        }
        var page = ordered.Take(size).ToList();
        JObject KeyObject(JToken?[] key) => new(sources.Select((s, i) => new JProperty(s.Name, key[i] ?? JValue.CreateNull())));
        var buckets = new JArray();
        foreach (var g in page)
        {
            var bucket = new JObject { ["key"] = KeyObject(g.Key), ["doc_count"] = g.Hits.Count };
            AddSub(bucket, sub, g.Hits, scope, typedKeys);
            buckets.Add(bucket);
        }
        var result = new JObject();
        if (page.Count > 0) result["after_key"] = KeyObject(page[^1].Key);
        result["buckets"] = buckets;
        return result;
    }

    private static JObject TopHits(JObject options, List<Hit> hits)
    {
        var from = (int?)options["from"] ?? 0;
        var size = (int?)options["size"] ?? 3;
        var sorter = new Sorter(options["sort"]);
        var sorted = sorter.Sort(hits);
        var source = new SourceFiltering(options["_source"]);
        var tracked = sorter.SortsOnScoreOnly || (bool?)options["track_scores"] == true;
        return new JObject
        {
            ["hits"] = new JObject
            {
                ["total"] = new JObject { ["value"] = hits.Count, ["relation"] = "eq" },
                ["max_score"] = tracked && hits.Count > 0 ? new JValue(hits.Max(h => h.Score)) : JValue.CreateNull(),
                ["hits"] = new JArray(sorted.Skip(from).Take(size)
                    .Select(r => HitsWriter.Write(r.Hit, sorter.IsEmpty ? null : r.Values, tracked, source)))
            }
        };
    }
}
