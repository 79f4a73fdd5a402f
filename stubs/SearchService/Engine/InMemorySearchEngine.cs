// Stand-in for the Elasticsearch cluster behind the GALREVAN SearchService platform module (not the real one): the in-memory engine, one a process, answering the REST calls NEST makes.
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SearchService.Engine;

/// <summary>
/// Keeps documents per index in memory and answers, in Elasticsearch 7 shapes, the calls the code makes:
/// index (single and bulk), delete, delete-by-query, search (query, from/size, sort, track_total_hits,
/// _source, aggregations, scroll), count, scroll and clear-scroll, index exists/create. Writes are
/// visible to search at once. Thread-safe: every call runs under one lock.
/// </summary>
public sealed class InMemorySearchEngine
{
    /// <summary>
    /// A fixed limit in this stub; Elasticsearch reads index.max_result_window per index, 10000 by
    /// default, and lets it be changed.
    /// </summary>
    private const int MaxResultWindow = 10000;

    private readonly object _lock = new();
    private readonly Dictionary<string, StoredIndex> _indices = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ScrollContext> _scrolls = new(StringComparer.Ordinal);

    /// <summary>The engine of this process, shared by every client the ElasticClientBuilder makes.</summary>
    public static InMemorySearchEngine Shared { get; } = new();

    private sealed class ScrollContext
    {
        public required List<JObject> Hits { get; init; }
        public required int Size { get; init; }
        public required JObject Total { get; init; }
        public int Position { get; set; }
        public DateTime ExpiresAt { get; set; }
    }

    /// <summary>Serves one REST call: method, path (without leading '/'), query string and body; gives the status and the JSON body.</summary>
    public (int Status, string? Body) Handle(string method, string path, IReadOnlyDictionary<string, string> query, string? body)
    {
        try
        {
            lock (_lock)
            {
                var (status, json) = Route(method.ToUpperInvariant(), path.Trim('/'), query, body);
                return (status, json?.ToString(Formatting.None));
            }
        }
        catch (SearchEngineException e)
        {
            return (e.Status, Error(e.Status, e.Type, e.Message).ToString(Formatting.None));
        }
        catch (JsonException e)
        {
            return (400, Error(400, "parsing_exception", e.Message).ToString(Formatting.None));
        }
    }

    private (int, JObject?) Route(string method, string path, IReadOnlyDictionary<string, string> query, string? body)
    {
        var parts = path.Length == 0 ? [] : path.Split('/').Select(Uri.UnescapeDataString).ToArray();
        var typedKeys = query.TryGetValue("typed_keys", out var tk) && tk != "false";
        switch (parts)
        {
            case [] when method is "GET" or "HEAD":
                return (200, RootInfo());
            case ["_bulk"] when method is "POST" or "PUT":
                return Bulk(null, body);
            case [var index, "_bulk"] when method is "POST" or "PUT":
                return Bulk(index, body);
            case ["_search", "scroll"] or ["_search", "scroll", _] when method is "GET" or "POST":
                return Scroll(Json(body), parts.Length == 3 ? parts[2] : null, typedKeys);
            case ["_search", "scroll"] or ["_search", "scroll", _] when method == "DELETE":
                return ClearScroll(Json(body), parts.Length == 3 ? parts[2] : null);
            case ["_search"] when method is "GET" or "POST":
                return Search("*", Json(body), query, typedKeys);
            case [var index, "_search"] when method is "GET" or "POST":
                return Search(index, Json(body), query, typedKeys);
            case [var index, "_count"] when method is "GET" or "POST":
                return Count(index, Json(body));
            case [var index, "_delete_by_query"] when method == "POST":
                return DeleteByQuery(index, Json(body));
            case [var index, "_doc" or "_create", var id] when method is "PUT" or "POST":
                return IndexOne(index, id, Json(body), parts[1] == "_create" ? "create" : "index");
            case [var index, "_doc"] when method == "POST":
                return IndexOne(index, null, Json(body), "index");
            case [var index, "_doc", var id] when method == "DELETE":
                return DeleteOne(index, id);
            case [var index] when method == "HEAD":
                return (ResolveIndices(index, mustExist: false).Count > 0 ? 200 : 404, null);
            case [var index] when method == "PUT":
                return CreateIndex(index, Json(body));
            // Any call not listed above fails here with 405, including get-by-id, mapping,
            // settings and update requests, which Elasticsearch serves.
            default:
                throw new SearchEngineException(405, "illegal_argument_exception",
                    $"Incorrect HTTP method for uri [/{path}] and method [{method}] (not served by the in-memory stand-in)");
        }
    }

    private static JObject? Json(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        return Parse(body) as JObject ?? throw QueryParser.Parsing("request body is required to be an object");
    }

    private static JToken Parse(string text)
    {
        using var reader = new JsonTextReader(new StringReader(text)) { DateParseHandling = DateParseHandling.None, FloatParseHandling = FloatParseHandling.Double };
        return JToken.ReadFrom(reader);
    }

    private static JObject RootInfo() => new()
    {
        ["name"] = "in-memory-search-engine",
        ["cluster_name"] = "galrevan-stand-in",
        ["cluster_uuid"] = "in-memory",
        ["version"] = new JObject
        {
            ["number"] = "7.17.5",
            ["build_flavor"] = "default",
            ["build_type"] = "in-memory",
            ["build_snapshot"] = false,
            ["lucene_version"] = "8.11.1",
            ["minimum_wire_compatibility_version"] = "6.8.0",
            ["minimum_index_compatibility_version"] = "6.0.0-beta1"
        },
        ["tagline"] = "You Know, for Search"
    };

    private static JObject Error(int status, string type, string reason)
    {
        var cause = new JObject { ["type"] = type, ["reason"] = reason };
        return new JObject
        {
            ["error"] = new JObject { ["root_cause"] = new JArray(cause), ["type"] = type, ["reason"] = reason },
            ["status"] = status
        };
    }

    private static JObject Shards() => new() { ["total"] = 1, ["successful"] = 1, ["skipped"] = 0, ["failed"] = 0 };

    // ---- indices ----

    /// <summary>Index names of a request: comma separated, a trailing (or any) '*' is a wildcard, _all is every index.</summary>
    private List<StoredIndex> ResolveIndices(string expression, bool mustExist = true)
    {
        var result = new List<StoredIndex>();
        // Only index names are matched. Aliases and '-' exclusions, which Elasticsearch resolves,
        // are not, so such a name gives 404 where it must exist, or nothing otherwise.
        foreach (var name in expression.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (name is "_all" or "*" || name.Contains('*'))
            {
                var regex = new System.Text.RegularExpressions.Regex("^" + QueryParser.WildcardToRegex(name == "_all" ? "*" : name) + "$");
                result.AddRange(_indices.Values.Where(i => regex.IsMatch(i.Name)).OrderBy(i => i.Name, StringComparer.Ordinal));
            }
            else if (_indices.TryGetValue(name, out var index)) result.Add(index);
            else if (mustExist)
                throw new SearchEngineException(404, "index_not_found_exception", $"no such index [{name}]");
        }
        return result.Distinct().ToList();
    }

    private StoredIndex IndexForWrite(string name)
    {
        if (_indices.TryGetValue(name, out var index)) return index;
        // Elasticsearch also rejects a name longer than 255 bytes; this stub does not check the
        // length.
        if (name.Length == 0 || name != name.ToLowerInvariant() || name[0] is '_' or '-' or '+' || name is "." or ".."
            || name.IndexOfAny(['\\', '/', '*', '?', '"', '<', '>', '|', ' ', ',', '#', ':']) >= 0)
            throw new SearchEngineException(400, "invalid_index_name_exception", $"Invalid index name [{name}], must be lowercase and without [\\, /, *, ?, \", <, >, |, ' ', ',', #, :]");
        index = new StoredIndex(name);
        _indices[name] = index;
        return index;
    }

    /// <summary>Creates an index; of an explicit mapping, object fields and "enabled": false (kept in _source, not indexed) are served.</summary>
    private (int, JObject?) CreateIndex(string name, JObject? body)
    {
        if (_indices.ContainsKey(name))
            throw new SearchEngineException(400, "resource_already_exists_exception", $"index [{name}] already exists");
        var index = IndexForWrite(name);
        // Only mappings.properties is read here. Settings and aliases in the body are ignored,
        // where Elasticsearch applies them.
        if (body?["mappings"]?["properties"] is JObject properties) MapExplicitly(index, properties, "");
        return (200, new JObject { ["acknowledged"] = true, ["shards_acknowledged"] = true, ["index"] = name });
    }

    private static void MapExplicitly(StoredIndex index, JObject properties, string prefix)
    {
        foreach (var p in properties.Properties())
        {
            var path = prefix + p.Name;
            var field = p.Value as JObject ?? throw QueryParser.Parsing($"Expected map for property [{p.Name}]");
            var type = (string?)field["type"] ?? "object";
            // Any field type but object, such as text or keyword, is refused here with 400;
            // Elasticsearch accepts them.
            if (type != "object")
                throw new SearchEngineException(400, "mapper_parsing_exception", $"The mapping type [{type}] of [{path}] is not served by the in-memory stand-in (dynamic mapping is)");
            if ((bool?)field["enabled"] == false)
            {
                index.Disabled.Add(path);
                continue;
            }
            index.Mapping[path] = FieldKind.Object;
            if (field["properties"] is JObject inner) MapExplicitly(index, inner, path + ".");
        }
    }

    // ---- writes ----

    private (int Status, JObject Result) Write(string indexName, string? id, JObject? source, string opType)
    {
        var index = IndexForWrite(indexName);
        if (source == null) throw new SearchEngineException(400, "illegal_argument_exception", "request body or source parameter is required");
        id ??= Guid.NewGuid().ToString("N")[..20];
        var exists = index.Documents.TryGetValue(id, out var previous);
        if (opType == "create" && exists)
            return (409, ItemError(index.Name, id, 409, "version_conflict_engine_exception", $"[{id}]: version conflict, document already exists (current version [{previous!.Version}])"));
        var mappingError = index.MapDocument(source);
        if (mappingError != null) return (400, ItemError(index.Name, id, 400, "mapper_parsing_exception", mappingError));
        var version = (previous?.Version ?? 0) + 1;
        var seqNo = index.NextSeqNo++;
        index.Documents[id] = new StoredDocument(index, id, source, seqNo, version);
        return (exists ? 200 : 201, new JObject
        {
            ["_index"] = index.Name, ["_type"] = "_doc", ["_id"] = id, ["_version"] = version,
            ["result"] = exists ? "updated" : "created", ["_shards"] = new JObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 },
            ["_seq_no"] = seqNo, ["_primary_term"] = 1, ["status"] = exists ? 200 : 201
        });
    }

    private (int Status, JObject Result) Remove(string indexName, string id)
    {
        if (!_indices.TryGetValue(indexName, out var index))
            return (404, ItemError(indexName, id, 404, "index_not_found_exception", $"no such index [{indexName}]"));
        var found = index.Documents.Remove(id, out var previous);
        var status = found ? 200 : 404;
        return (status, new JObject
        {
            ["_index"] = index.Name, ["_type"] = "_doc", ["_id"] = id, ["_version"] = (previous?.Version ?? 0) + 1,
            ["result"] = found ? "deleted" : "not_found", ["_shards"] = new JObject { ["total"] = 1, ["successful"] = 1, ["failed"] = 0 },
            ["_seq_no"] = index.NextSeqNo++, ["_primary_term"] = 1, ["status"] = status
        });
    }

    private static JObject ItemError(string index, string id, int status, string type, string reason) => new()
    {
        ["_index"] = index, ["_type"] = "_doc", ["_id"] = id, ["status"] = status,
        ["error"] = new JObject { ["type"] = type, ["reason"] = reason, ["index"] = index }
    };

    private (int, JObject?) IndexOne(string index, string? id, JObject? source, string opType)
    {
        var (status, result) = Write(index, id, source, opType);
        if (result["error"] is JObject error) throw new SearchEngineException(status, (string)error["type"]!, (string)error["reason"]!);
        result.Remove("status");
        return (status, result);
    }

    private (int, JObject?) DeleteOne(string index, string id)
    {
        var (status, result) = Remove(index, id);
        if (result["error"] is JObject error) throw new SearchEngineException(status, (string)error["type"]!, (string)error["reason"]!);
        result.Remove("status");
        return (status, result);
    }

    /// <summary>NDJSON: an action line (index, create, delete) and, but for delete, a document line.</summary>
    private (int, JObject?) Bulk(string? defaultIndex, string? body)
    {
        // Blank lines are dropped, and a body without a final newline is accepted unless its last
        // action lacks its document line; Elasticsearch requires the body to end with a newline.
        var lines = (body ?? "").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
        if (lines.Count == 0) throw new SearchEngineException(400, "action_request_validation_exception", "Validation Failed: 1: no requests added;");
        var items = new JArray();
        var errors = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var action = Parse(lines[i]) as JObject ?? throw QueryParser.Parsing("Malformed action/metadata line [" + (i + 1) + "]");
            var op = action.Properties().Single();
            var meta = op.Value as JObject ?? new JObject();
            var index = (string?)meta["_index"] ?? defaultIndex
                ?? throw new SearchEngineException(400, "action_request_validation_exception", "Validation Failed: 1: index is missing;");
            var id = (string?)meta["_id"];
            (int Status, JObject Result) outcome;
            switch (op.Name)
            {
                case "index":
                case "create":
                    if (++i >= lines.Count) throw new SearchEngineException(400, "illegal_argument_exception", "The bulk request must be terminated by a newline [\\n]");
                    outcome = Write(index, id, Parse(lines[i]) as JObject, op.Name);
                    break;
                case "delete":
                    outcome = Remove(index, id ?? throw new SearchEngineException(400, "action_request_validation_exception", "Validation Failed: 1: id is missing;"));
                    break;
                default:
                    throw new SearchEngineException(400, "illegal_argument_exception",
                        $"Malformed action/metadata line [{i + 1}], expected one of [create, delete, index] but found [{op.Name}] (update is not served by the in-memory stand-in)");
            }
            errors |= outcome.Result["error"] != null;
            items.Add(new JObject { [op.Name] = outcome.Result });
        }
        return (200, new JObject { ["took"] = 1, ["errors"] = errors, ["items"] = items });
    }

    private (int, JObject?) DeleteByQuery(string indexExpression, JObject? body)
    {
        var indices = ResolveIndices(indexExpression);
        var query = QueryParser.Parse(body?["query"]);
        var scope = new SearchScope(indices.SelectMany(i => i.Documents.Values).ToList());
        var matched = scope.Documents.Where(d => query.Evaluate(d, scope) != null).ToList();
        // All matches are removed at once under the engine lock, so none of Elasticsearch's
        // version conflicts or batching arise, and its refresh and conflicts parameters are not
        // read.
        foreach (var doc in matched) doc.Index.Documents.Remove(doc.Id);
        return (200, new JObject
        {
            ["took"] = 1, ["timed_out"] = false, ["total"] = matched.Count, ["deleted"] = matched.Count, ["batches"] = matched.Count > 0 ? 1 : 0,
            ["version_conflicts"] = 0, ["noops"] = 0, ["retries"] = new JObject { ["bulk"] = 0, ["search"] = 0 },
            ["throttled_millis"] = 0, ["requests_per_second"] = -1.0, ["throttled_until_millis"] = 0, ["failures"] = new JArray()
        });
    }

    // ---- reads ----

    private (int, JObject?) Count(string indexExpression, JObject? body)
    {
        var indices = ResolveIndices(indexExpression);
        var scope = new SearchScope(Ordered(indices));
        var query = QueryParser.Parse(body?["query"]);
        return (200, new JObject { ["count"] = scope.Documents.Count(d => query.Evaluate(d, scope) != null), ["_shards"] = Shards() });
    }

    private static List<StoredDocument> Ordered(List<StoredIndex> indices) =>
        indices.SelectMany(i => i.Documents.Values.OrderBy(d => d.SeqNo)).ToList();

    /// <summary>
    /// Accepted but ignored here: a search with highlight gets no fragments, terminate_after stops
    /// nothing and timeout never trips, unlike in Elasticsearch.
    /// </summary>
    private static readonly HashSet<string> IgnoredSearchKeys = new(StringComparer.Ordinal)
    {
        "highlight", "timeout", "explain", "version", "seq_no_primary_term", "stored_fields", "docvalue_fields", "profile", "terminate_after"
    };

    private (int, JObject?) Search(string indexExpression, JObject? body, IReadOnlyDictionary<string, string> queryString, bool typedKeys)
    {
        body ??= new JObject();
        foreach (var p in body.Properties())
        {
            // Any other key, such as post_filter, min_score, collapse or suggest, fails here as a
            // parsing error, though Elasticsearch serves it.
            if (p.Name is not ("query" or "from" or "size" or "sort" or "search_after" or "aggs" or "aggregations" or "track_total_hits" or "track_scores" or "_source")
                && !IgnoredSearchKeys.Contains(p.Name))
                throw QueryParser.Parsing($"Unknown key for a START_OBJECT in [{p.Name}] (not served by the in-memory stand-in)");
        }
        int Param(string name, int fallback) =>
            body[name] is { Type: not JTokenType.Null } t ? (int)t
            : queryString.TryGetValue(name, out var s) ? int.Parse(s, CultureInfo.InvariantCulture) : fallback;
        var from = Param("from", 0);
        var size = Param("size", 10);
        queryString.TryGetValue("scroll", out var scroll);
        // With a scroll no window check is made; Elasticsearch still refuses a scroll batch size
        // above the window.
        if (scroll == null && from + size > MaxResultWindow)
            throw new SearchEngineException(400, "illegal_argument_exception",
                $"Result window is too large, from + size must be less than or equal to: [{MaxResultWindow}] but was [{from + size}].");

        var indices = ResolveIndices(indexExpression);
        var scope = new SearchScope(Ordered(indices));
        var query = QueryParser.Parse(body["query"]);
        var hits = new List<Hit>();
        for (var i = 0; i < scope.Documents.Count; i++)
        {
            if (query.Evaluate(scope.Documents[i], scope) is { } score) hits.Add(new Hit(scope.Documents[i], score, i));
        }

        var sorter = new Sorter(body["sort"]);
        var tracked = sorter.SortsOnScoreOnly || (bool?)body["track_scores"] == true;
        var source = new SourceFiltering(body["_source"]);
        var sorted = sorter.Sort(hits);
        // search_after: the page resumes after the sort values of the previous page's last hit.
        if (body["search_after"] is JArray after) sorted = sorted.Where(r => sorter.IsAfter(r.Values, after)).ToList();
        var written = sorted.Select(r => HitsWriter.Write(r.Hit, sorter.IsEmpty ? null : r.Values, tracked, source));

        // took is fixed at 1 and _shards at one shard with no failures; a real cluster measures
        // and reports these.
        var result = new JObject { ["took"] = 1, ["timed_out"] = false, ["_shards"] = Shards() };
        var hitsJson = new JObject();
        var total = Total(hits.Count, body["track_total_hits"]);
        if (total != null) hitsJson["total"] = total;
        hitsJson["max_score"] = tracked && hits.Count > 0 ? new JValue(hits.Max(h => h.Score)) : JValue.CreateNull();
        if (scroll != null)
        {
            var all = written.ToList();
            var id = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).TrimEnd('=');
            _scrolls[id] = new ScrollContext
            {
                Hits = all, Size = size, Total = total ?? new JObject { ["value"] = hits.Count, ["relation"] = "eq" },
                Position = Math.Min(size, all.Count), ExpiresAt = DateTime.UtcNow + KeepAlive(scroll)
            };
            result["_scroll_id"] = id;
            // The first scroll page starts at the first hit whatever from says; Elasticsearch
            // rejects a from above zero in a scroll.
            hitsJson["hits"] = new JArray(all.Take(size));
        }
        else
        {
            hitsJson["hits"] = new JArray(written.Skip(from).Take(size));
        }
        result["hits"] = hitsJson;
        if ((body["aggs"] ?? body["aggregations"]) is JObject aggs)
            result["aggregations"] = Aggregations.Run(aggs, hits, scope, typedKeys);
        return (200, result);
    }

    /// <summary>hits.total: exact when track_total_hits is true, left out when false, else counted up to the limit (10000 by default).</summary>
    private static JObject? Total(int count, JToken? track)
    {
        if (track is { Type: JTokenType.Boolean } && !(bool)track) return null;
        var limit = track switch
        {
            { Type: JTokenType.Boolean } => int.MaxValue,
            { Type: JTokenType.Integer } => (int)track,
            _ => MaxResultWindow
        };
        return count > limit
            ? new JObject { ["value"] = limit, ["relation"] = "gte" }
            : new JObject { ["value"] = count, ["relation"] = "eq" };
    }

    private static TimeSpan KeepAlive(string value)
    {
        // Only ms, s, m, h and d are read. Elasticsearch also takes nanos and micros, and it
        // rejects a keep-alive above search.max_keep_alive, which is not checked here.
        var unit = value.TrimStart("0123456789".ToCharArray());
        var amount = double.Parse(value[..^unit.Length], CultureInfo.InvariantCulture);
        return unit switch
        {
            "ms" => TimeSpan.FromMilliseconds(amount),
            "s" => TimeSpan.FromSeconds(amount),
            "m" => TimeSpan.FromMinutes(amount),
            "h" => TimeSpan.FromHours(amount),
            "d" => TimeSpan.FromDays(amount),
            _ => throw new SearchEngineException(400, "illegal_argument_exception", $"failed to parse setting [scroll] with value [{value}] as a time value")
        };
    }

    private (int, JObject?) Scroll(JObject? body, string? pathId, bool typedKeys)
    {
        var id = (string?)body?["scroll_id"] ?? pathId
            ?? throw new SearchEngineException(400, "action_request_validation_exception", "Validation Failed: 1: scrollId is missing;");
        // Expired contexts are dropped only when a scroll call comes in, while Elasticsearch frees
        // them in the background. Clear-scroll can therefore still free, and count, one past its
        // keep-alive.
        foreach (var expired in _scrolls.Where(s => s.Value.ExpiresAt < DateTime.UtcNow).Select(s => s.Key).ToList()) _scrolls.Remove(expired);
        if (!_scrolls.TryGetValue(id, out var context))
            throw new SearchEngineException(404, "search_context_missing_exception", $"No search context found for id [{id}]");
        // Only a scroll value in the body renews the keep-alive. A scroll query-string parameter,
        // which Elasticsearch also reads, never reaches this method.
        if ((string?)body?["scroll"] is { } keepAlive) context.ExpiresAt = DateTime.UtcNow + KeepAlive(keepAlive);
        var page = context.Hits.Skip(context.Position).Take(context.Size).ToList();
        context.Position += page.Count;
        return (200, new JObject
        {
            ["_scroll_id"] = id, ["took"] = 1, ["timed_out"] = false, ["_shards"] = Shards(),
            ["hits"] = new JObject { ["total"] = context.Total, ["max_score"] = JValue.CreateNull(), ["hits"] = new JArray(page) }
        });
    }

    private (int, JObject?) ClearScroll(JObject? body, string? pathIds)
    {
        var ids = QueryParser.Strings(body?["scroll_id"]);
        if (pathIds != null) ids.AddRange(pathIds.Split(','));
        var freed = 0;
        foreach (var id in ids)
        {
            if (id == "_all") { freed += _scrolls.Count; _scrolls.Clear(); }
            else if (_scrolls.Remove(id)) freed++;
        }
        return (freed > 0 || ids.Count == 0 ? 200 : 404, new JObject { ["succeeded"] = true, ["num_freed"] = freed });
    }

    /// <summary>Decodes a UTF-8 request body.</summary>
    internal static string? Text(byte[]? bytes) => bytes == null || bytes.Length == 0 ? null : Encoding.UTF8.GetString(bytes);
}
