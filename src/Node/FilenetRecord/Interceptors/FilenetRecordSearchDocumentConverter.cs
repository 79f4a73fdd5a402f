/*
 * Turns a node record into a search-service document. It first flattens the record's metadata
 * fields into a case-insensitive map from name to value. Three views are built from that map: MARC
 * tag/subfield groups, search-enabled fields taken from the mapping meta class, and
 * record-collection reference entries. These views and the core record properties fill
 * AdditionProperties, and every non-blank string among them is joined into SearchKeyword. The map
 * must exist before any builder runs, because all of them read it. The class keeps no state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Entities;
using GALREVAN.SLibrary.Business.ResPartner.UserCard;


namespace GALREVAN.SLibrary.Business.Node.FilenetRecord.Interceptors;

public static class FilenetRecordSearchDocumentConverter
{
    public static SearchDocumentResponseModel Convert(
        NodeFullResponseModel record,
        MetaClass mapping)
    {
        // MetadataContentObj is used only when it has at least one entry. An empty list falls back
        // to MetadataObj, and when both are null the result is an empty list.
        var fields = (record.MetadataContentObj?.Count > 0 ? record.MetadataContentObj : record.MetadataObj) ??
                     [];
        // Fields with blank names are dropped. Fields whose names differ only in letter case merge
        // into one entry, keyed by the first name seen.
        var flatMetadata = fields
            .Where(field => !string.IsNullOrWhiteSpace(field.FieldName))
            .GroupBy(field => field.FieldName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                g => g.Key,
                g =>
                {
                    // Values are ordered by SortOrder and blank values are removed.
                    var values = g
                        .OrderBy(field => field.SortOrder)
                        .Select(field => field.FieldValues)
                        .Where(value => !string.IsNullOrWhiteSpace(value))
                        .ToArray();

                    // Zero or one value is stored as a plain string (null when there is none). Two
                    // or more are stored as a string array, and GetMetadataValues reads both
                    // shapes. Example: two "245a" fields, "A" with order 2 and "B" with order 1,
                    // become ["B", "A"].
                    return values.Length <= 1
                        ? (object)values.FirstOrDefault()
                        : values;
                },
                StringComparer.OrdinalIgnoreCase);

        var marcFields = BuildMarcFields(flatMetadata);
        var semanticValues = BuildSemanticValues(flatMetadata, mapping);
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["Type"] = record.Type,
            ["Code"] = record.Code,
            ["Name"] = record.Name,
            ["ParentId"] = record.ParentId?.ToString(),
            ["RecordCollectionId"] = record.RelatedRecordCollectionId?.ToString(),
            ["RelatedArchiveTypeId"] = record.RelatedArchiveTypeId?.ToString(),
            ["MetaContentType"] = record.MetaContentType,
            ["CreatedOnDate"] = record.CreatedOnDate,
            ["LastModifiedOnDate"] = record.LastModifiedOnDate
        };

        // A metadata entry with at least one non-blank value overwrites the same-named core key.
        // For example, a metadata field "Name" replaces record.Name here, while the document's own
        // Code stays record.Code.
        foreach (var (key, value) in flatMetadata.Where(kv => GetMetadataValues(kv.Value).Any()))
            result[key] = value;

        // TryAdd means a semantic value never replaces a core or metadata key of the same name.
        foreach (var (key, value) in semanticValues)
            result.TryAdd(key, value);

        // This is set after the merges, so a metadata field named marcFields is replaced by the
        // grouped view.
        result["marcFields"] = marcFields;

        var recordCollectionExtras = BuildRecordCollectionExtras(fields, flatMetadata);

        // The else branch drops any raw RecordCollectionExtras text copied from metadata. The
        // property is therefore either the parsed list or absent.
        if (recordCollectionExtras != null)
            result["RecordCollectionExtras"] = recordCollectionExtras;
        else
            result.Remove("RecordCollectionExtras");

        // Keyword order is code, name, semantic values, metadata values except the raw extras
        // JSON, then each extras Code and Value. A value found in both a semantic field and its
        // source metadata appears twice.
        var fullTextParts = new[] { record.Code, record.Name }
            .Concat(semanticValues.Values)
            .Concat(flatMetadata
                .Where(kv => !string.Equals(kv.Key, "RecordCollectionExtras", StringComparison.OrdinalIgnoreCase))
                .SelectMany(kv => GetMetadataValues(kv.Value)))
            .Concat(recordCollectionExtras?
                        .SelectMany(dict => new[]
                        {
                            dict.TryGetValue("Code", out var codeValue) ? codeValue?.ToString() : null,
                            dict.TryGetValue("Value", out var val) ? val?.ToString() : null
                        })
                    ?? Array.Empty<string>())
            .Where(v => !string.IsNullOrWhiteSpace(v));

        var fullTextValue = string.Join(
            ' ',
            fullTextParts);

        // Title prefers the semantic "Title" field (key matched case-insensitively) over
        // record.Name. Properties whose value is null, such as a missing ParentId, are left out.
        return new SearchDocumentResponseModel
        {
            Id = record.Id.ToString(),
            ApplicationId = record.ApplicationId.ToString(),
            Title = semanticValues.GetValueOrDefault("Title") ?? record.Name,
            Code = record.Code,
            ObjectType = "filenet-record",
            OriginalType = "NodeFullResponseModel",
            ObjectGetterService = typeof(NodeFullResponseModel).FullName,
            SearchKeyword = fullTextValue,
            AdditionProperties = result
                .Where(kv => kv.Value != null)
                .ToDictionary(kv => kv.Key, kv => kv.Value),
            Metadata = BuildCodeMetadata(record.Code)
        };
    }

    /// <summary>
    /// Returns null when the code does not parse, so the document gets no Metadata. CodeSuffix is
    /// always set; CodePrefix is added only when non-empty, in invariant upper case.
    /// </summary>
    private static Dictionary<string, object> BuildCodeMetadata(string code)
    {
        var parsed = UserCardCode.Parse(code);
        if (parsed == null)
            return null;

        var metadata = new Dictionary<string, object>
        {
            ["CodeSuffix"] = parsed.Value.Number
        };

        if (!string.IsNullOrEmpty(parsed.Value.Prefix))
            metadata["CodePrefix"] = parsed.Value.Prefix.ToUpperInvariant();

        return metadata;
    }

    /// <summary>
    /// For each mapping field with AllowSearch and a name, every selection entry's Value names a
    /// source metadata field, and all their values are joined with spaces. Example: field "Title"
    /// selecting "245a" = "Main" and "245b" = "Sub" gives "Main Sub". A null mapping gives an empty
    /// result.
    /// </summary>
    private static Dictionary<string, string> BuildSemanticValues(
        IReadOnlyDictionary<string, object> metadata,
        MetaClass mapping)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var fields = mapping?.MetaFields ?? [];

        foreach (var field in fields)
        {
            if (!field.AllowSearch || string.IsNullOrWhiteSpace(field.FieldName))
                continue;

            var sourceFieldNames = field.FieldSelectionValues?
                .Select(sel => sel.Value ?? string.Empty)
                .Where(name => !string.IsNullOrWhiteSpace(name)) ?? [];

            // A source name missing from the metadata yields null, which GetMetadataValues skips,
            // so it adds nothing.
            var value = string.Join(' ', sourceFieldNames
                .SelectMany(name => GetMetadataValues(metadata.GetValueOrDefault(name))));

            if (!string.IsNullOrWhiteSpace(value))
                result[field.FieldName] = value;
        }

        return result;
    }

    /// <summary>
    /// Groups keys whose first three characters are digits and that have at least one more
    /// character: "245a" becomes tag "245", subfield "a". Keys such as "245" or "ab1c" are skipped.
    /// </summary>
    private static Dictionary<string, Dictionary<string, List<string>>> BuildMarcFields(
        IReadOnlyDictionary<string, object> metadata)
    {
        var result = new Dictionary<string, Dictionary<string, List<string>>>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, value) in metadata)
        {
            if (key.Length < 4)
                continue;

            var tag = key[..3];
            if (!tag.All(char.IsDigit))
                continue;

            // Keys with no usable values are skipped, so no empty tag or subfield is created.
            var values = GetMetadataValues(value).ToList();
            if (values.Count == 0)
                continue;

            // The subfield is everything after the tag, so "650ax" gives subfield "ax".
            var subField = key[3..];
            if (!result.TryGetValue(tag, out var subFields))
                result[tag] = subFields = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            if (!subFields.TryGetValue(subField, out var subFieldValues))
                subFields[subField] = subFieldValues = [];

            subFieldValues.AddRange(values);
        }

        return result;
    }

    /// <summary>
    /// Yields trimmed, non-blank strings from either a single string or a string sequence. Null,
    /// blank strings and any other type yield nothing, because a string is not an
    /// IEnumerable&lt;string&gt;.
    /// </summary>
    private static IEnumerable<string> GetMetadataValues(object value)
    {
        switch (value)
        {
            case string stringValue when !string.IsNullOrWhiteSpace(stringValue):
                yield return stringValue.Trim();
                yield break;
            case IEnumerable<string> stringValues:
            {
                foreach (var item in stringValues)
                    if (!string.IsNullOrWhiteSpace(item))
                        yield return item.Trim();

                break;
            }
        }
    }

    /// <summary>
    /// Ưu tiên từ metaFields FieldSelectionValues (index, code, value,...);
    /// nếu không có thì fallback JSON lưu trên field <c>RecordCollectionExtras</c>.
    /// </summary>
    private static List<Dictionary<string, object>> BuildRecordCollectionExtras(
        IEnumerable<MetaField> metaFields,
        IReadOnlyDictionary<string, object> flatMetadata)
    {
        // Searches the record's own metadata fields, not the mapping. The first name match,
        // ignoring case, wins.
        var recordCollectionField = metaFields
            .FirstOrDefault(field => string.Equals(field.FieldName, "RecordCollectionExtras",
                StringComparison.OrdinalIgnoreCase));

        if (recordCollectionField?.FieldSelectionValues is { Count: > 0 })
            return recordCollectionField.FieldSelectionValues
                .Select(kv => new Dictionary<string, object>
                {
                    ["Key"] = kv.Key ?? string.Empty,
                    ["Code"] = kv.Code ?? string.Empty,
                    ["Value"] = kv.Value ?? string.Empty,
                    ["Order"] = kv.Order
                })
                .ToList();

        // The flat-map fallback is read only when no such field exists or its FieldValues is null.
        // A field with an empty FieldValues gives no extras.
        var json = recordCollectionField?.FieldValues
                   ?? GetMetadataValues(flatMetadata.GetValueOrDefault("RecordCollectionExtras"))
                       .FirstOrDefault();

        return string.IsNullOrWhiteSpace(json) ? null : ParseRecordCollectionExtrasJson(json);
    }

    /// <summary>
    /// Accepts only a top-level JSON array and skips elements that are not objects. Any parse error
    /// returns null, so the caller omits the extras.
    /// </summary>
    private static List<Dictionary<string, object>> ParseRecordCollectionExtrasJson(string json)
    {
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
                return null;

            var items = new List<Dictionary<string, object>>();

            foreach (var el in doc.RootElement.EnumerateArray())
            {
                if (el.ValueKind != System.Text.Json.JsonValueKind.Object)
                    continue;

                var dict = new Dictionary<string, object>(StringComparer.Ordinal);

                // Strings are kept and booleans and null are mapped directly. Numbers take the
                // first type that fits: 5 becomes int, 5000000000 becomes long, 1.5 becomes
                // double. Nested arrays and objects are kept as raw JSON text.
                foreach (var prop in el.EnumerateObject())
                    dict[prop.Name] = prop.Value.ValueKind switch
                    {
                        System.Text.Json.JsonValueKind.String => prop.Value.GetString() ?? string.Empty,
                        System.Text.Json.JsonValueKind.Number when prop.Value.TryGetInt32(out var i) => i,
                        System.Text.Json.JsonValueKind.Number when prop.Value.TryGetInt64(out var l) => l,
                        System.Text.Json.JsonValueKind.Number => prop.Value.GetDouble(),
                        System.Text.Json.JsonValueKind.True => true,
                        System.Text.Json.JsonValueKind.False => false,
                        _ => prop.Value.ValueKind == System.Text.Json.JsonValueKind.Null
                            ? null
                            : prop.Value.ToString()
                    };

                // Keys are matched case-sensitively. Missing Key, Value, Code and Order are filled
                // so items match the selection-value shape, e.g. {"Id":"x","Name":"Box 1"} gives
                // Key "x", Code "", Value "Box 1", Order 0.
                if (!dict.ContainsKey("Key") && dict.TryGetValue("Id", out var idVal))
                    dict["Key"] = idVal;

                if (!dict.ContainsKey("Code"))
                    dict["Code"] = string.Empty;

                if (!dict.ContainsKey("Value") && dict.TryGetValue("Name", out var nameVal))
                    dict["Value"] = nameVal;

                if (!dict.ContainsKey("Order"))
                    dict["Order"] = 0;

                items.Add(dict);
            }

            return items;
        }
        catch
        {
            return null;
        }
    }
}
