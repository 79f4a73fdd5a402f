// Stand-in for the Elasticsearch cluster behind the GALREVAN SearchService platform module (not the real one): an index kept in memory, with its dynamic mapping and its documents.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SearchService.Engine;

/// <summary>How a field is indexed, as Elasticsearch's dynamic mapping would decide it from the first value seen.</summary>
internal enum FieldKind { Text, Keyword, Date, Long, Double, Boolean, Object }

/// <summary>A field of a query resolved against an index's mapping: the source path and how its values are read.</summary>
internal sealed record ResolvedField(string Path, FieldKind Kind);

internal sealed class StoredDocument
{
    private readonly Dictionary<string, List<JToken>> _raw = new();
    private readonly Dictionary<string, List<string>[]> _tokens = new();

    public StoredDocument(StoredIndex index, string id, JObject source, long seqNo, long version)
    {
        Index = index;
        Id = id;
        Source = source;
        SeqNo = seqNo;
        Version = version;
    }

    public StoredIndex Index { get; }
    public string Id { get; }
    public JObject Source { get; }
    public long SeqNo { get; }
    public long Version { get; }

    /// <summary>The leaf values (arrays flattened, nulls left out) or objects found at a dotted path.</summary>
    public List<JToken> Raw(string path)
    {
        if (!_raw.TryGetValue(path, out var values))
        {
            values = new List<JToken>();
            Collect(Source, path.Split('.'), 0, values);
            _raw[path] = values;
        }
        return values;
    }

    /// <summary>The analysed tokens of a text field, one list per value.</summary>
    public List<string>[] Tokens(string path)
    {
        if (!_tokens.TryGetValue(path, out var tokens))
        {
            tokens = Raw(path).Where(v => v is JValue).Select(v => Analyzer.Analyze(FieldValues.AsString(v))).ToArray();
            _tokens[path] = tokens;
        }
        return tokens;
    }

    private static void Collect(JToken node, string[] parts, int i, List<JToken> into)
    {
        if (node is JArray array)
        {
            foreach (var item in array) Collect(item, parts, i, into);
            return;
        }
        if (i == parts.Length)
        {
            if (node.Type != JTokenType.Null && node.Type != JTokenType.Undefined) into.Add(node);
            return;
        }
        if (node is not JObject obj) return;
        // A key may itself hold dots ("a.b"): Elasticsearch reads it as the path a -> b.
        for (var j = parts.Length; j > i; j--)
        {
            var key = j == i + 1 ? parts[i] : string.Join('.', parts, i, j - i);
            if (obj.TryGetValue(key, out var child)) Collect(child, parts, j, into);
        }
    }
}

internal sealed class StoredIndex
{
    private static readonly Regex DateDetection = new(
        @"^\d{4}-\d{2}-\d{2}(T\d{2}(:\d{2}(:\d{2}([.,]\d{1,9})?)?)?(Z|[+-]\d{2}(:?\d{2})?)?)?$", RegexOptions.Compiled);

    public StoredIndex(string name) => Name = name;

    public string Name { get; }
    public Dictionary<string, FieldKind> Mapping { get; } = new(StringComparer.Ordinal);
    /// <summary>Object fields mapped with "enabled": false: kept in _source, neither mapped nor searchable.</summary>
    public HashSet<string> Disabled { get; } = new(StringComparer.Ordinal);
    public Dictionary<string, StoredDocument> Documents { get; } = new(StringComparer.Ordinal);
    public long NextSeqNo { get; set; }

    /// <summary>Resolves a query's field name: a mapped path, or the .keyword sub-field of a text field; null if unmapped.</summary>
    public ResolvedField? Resolve(string field)
    {
        if (Mapping.TryGetValue(field, out var kind)) return new ResolvedField(field, kind);
        if (field.EndsWith(".keyword", StringComparison.Ordinal)
            && Mapping.TryGetValue(field[..^".keyword".Length], out var parent) && parent == FieldKind.Text)
        {
            return new ResolvedField(field[..^".keyword".Length], FieldKind.Keyword);
        }
        return null;
    }

    /// <summary>
    /// Checks a document against the mapping and adds the fields it brings, as dynamic mapping does.
    /// Returns an error reason (mapper_parsing_exception) instead when a value does not fit its field.
    /// </summary>
    public string? MapDocument(JObject source)
    {
        var added = new Dictionary<string, FieldKind>(StringComparer.Ordinal);
        var error = Walk(source, "", added);
        if (error != null) return error;
        foreach (var (path, kind) in added) Mapping[path] = kind;
        return null;
    }

    private string? Walk(JToken node, string path, Dictionary<string, FieldKind> added)
    {
        if (Disabled.Contains(path)) return null;
        switch (node)
        {
            case JArray array:
                foreach (var item in array)
                {
                    var error = Walk(item, path, added);
                    if (error != null) return error;
                }
                return null;
            case JObject obj:
                if (path.Length > 0)
                {
                    var known = Known(path, added);
                    if (known == null) added[path] = FieldKind.Object;
                    else if (known != FieldKind.Object)
                        return $"failed to parse field [{path}] of type [{KindName(known.Value)}]: an object was found where a value was expected";
                }
                foreach (var property in obj.Properties())
                {
                    if (string.IsNullOrWhiteSpace(property.Name) || property.Name.StartsWith('.') || property.Name.EndsWith('.'))
                        return $"field name cannot be an empty string or start/end with a dot: [{property.Name}]";
                    var error = Walk(property.Value, path.Length == 0 ? property.Name : path + "." + property.Name, added);
                    if (error != null) return error;
                }
                return null;
            case JValue value when value.Type is JTokenType.Null or JTokenType.Undefined:
                return null;
            case JValue value:
                {
                    var known = Known(path, added);
                    if (known == null)
                    {
                        added[path] = Infer(value);
                        return null;
                    }
                    if (known == FieldKind.Object)
                        return $"object mapping for [{path}] tried to parse field [{path}] as object, but found a concrete value";
                    return Fits(value, known.Value) ? null
                        : $"failed to parse field [{path}] of type [{KindName(known.Value)}] in document: value [{FieldValues.AsString(value)}]";
                }
            default:
                return null;
        }
    }

    private FieldKind? Known(string path, Dictionary<string, FieldKind> added) =>
        added.TryGetValue(path, out var kind) ? kind : Mapping.TryGetValue(path, out kind) ? kind : null;

    private static FieldKind Infer(JValue value) => value.Type switch
    {
        JTokenType.Integer => FieldKind.Long,
        JTokenType.Float => FieldKind.Double,
        JTokenType.Boolean => FieldKind.Boolean,
        JTokenType.Date => FieldKind.Date,
        JTokenType.String when DateDetection.IsMatch((string)value!) && FieldValues.AsDate(value) != null => FieldKind.Date,
        _ => FieldKind.Text
    };

    private static bool Fits(JValue value, FieldKind kind) => kind switch
    {
        FieldKind.Long or FieldKind.Double => FieldValues.AsNumber(value) != null,
        FieldKind.Date => FieldValues.AsDate(value) != null,
        FieldKind.Boolean => FieldValues.AsBoolean(value) != null,
        _ => true
    };

    private static string KindName(FieldKind kind) => kind switch
    {
        FieldKind.Text => "text",
        FieldKind.Long => "long",
        FieldKind.Double => "float",
        _ => kind.ToString().ToLowerInvariant()
    };
}

/// <summary>Reads JSON values as the field types do.</summary>
internal static class FieldValues
{
    public static string AsString(JToken value) => value switch
    {
        JValue { Type: JTokenType.Boolean } b => (bool)b! ? "true" : "false",
        JValue { Type: JTokenType.Date } d => ((DateTime)d!).ToString("o", CultureInfo.InvariantCulture),
        JValue { Value: IFormattable f } => f.ToString(null, CultureInfo.InvariantCulture),
        JValue v => v.Value?.ToString() ?? "",
        _ => value.ToString(Newtonsoft.Json.Formatting.None)
    };

    public static double? AsNumber(JToken value) => value.Type switch
    {
        JTokenType.Integer or JTokenType.Float => value.Value<double>(),
        JTokenType.String when double.TryParse((string)value!, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
        _ => null
    };

    public static bool? AsBoolean(JToken value) => value.Type switch
    {
        JTokenType.Boolean => (bool)value,
        JTokenType.String when (string)value! == "true" => true,
        JTokenType.String when (string)value! is "false" or "" => false,
        _ => null
    };

    /// <summary>A date as epoch milliseconds; a string without an offset is UTC, a number is epoch milliseconds.</summary>
    public static long? AsDate(JToken value)
    {
        switch (value.Type)
        {
            case JTokenType.Integer:
            case JTokenType.Float:
                return (long)value.Value<double>();
            case JTokenType.Date:
                var dt = (DateTime)value;
                return new DateTimeOffset(dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Utc) : dt.ToUniversalTime()).ToUnixTimeMilliseconds();
            case JTokenType.String:
                var text = (string)value!;
                if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var millis) && text.Length > 8) return millis;
                return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                    ? parsed.ToUnixTimeMilliseconds()
                    : null;
            default:
                return null;
        }
    }

    public static string DateString(long millis) =>
        DateTimeOffset.FromUnixTimeMilliseconds(millis).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
}

/// <summary>A plain analyser: lowercase, split on what is not a letter, digit or underscore (a '.', ',' or '\'' between digits stays).</summary>
internal static class Analyzer
{
    public static List<string> Analyze(string? text)
    {
        var tokens = new List<string>();
        if (string.IsNullOrEmpty(text)) return tokens;
        var current = new StringBuilder();
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsLetterOrDigit(c) || c == '_'
                || (c is '.' or ',' or '\'' && current.Length > 0 && i + 1 < text.Length
                    && char.IsDigit(text[i - 1]) && char.IsDigit(text[i + 1])))
            {
                current.Append(char.ToLowerInvariant(c));
            }
            else if (current.Length > 0)
            {
                tokens.Add(current.ToString());
                current.Clear();
            }
        }
        if (current.Length > 0) tokens.Add(current.ToString());
        return tokens;
    }
}
