/*
 * Reads and writes a node's collection memberships, kept as a JSON array inside the metadata field
 * named RecordCollectionExtras. Get prefers that field in the content metadata and falls back to
 * the plain metadata list, parsing entries into reference models with duplicates collapsed by Id.
 * Add and Remove load the current list and change it in memory. Only when something differs do
 * they call Set, which rewrites the field in both metadata lists so the two stay in step. Readers
 * accept either Key or Id and either Value or Name as property names.
 */
using System.Text.Json;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Helper;

public static class RecordCollectionExtrasMetadataHelper
{
    public const string RecordCollectionExtras = "RecordCollectionExtras";

    public static IReadOnlyCollection<FilenetRecordCollectionReferenceModel> Get(NodeEntity? node)
    {
        // A null node yields an empty collection instead of throwing.
        return node is null
            ? Array.Empty<FilenetRecordCollectionReferenceModel>()
            : Get(node.MetadataContentObj, node.MetadataObj);
    }

    public static IReadOnlyCollection<FilenetRecordCollectionReferenceModel> Get(
        IEnumerable<MetaField>? metadataContent,
        IEnumerable<MetaField>? metadata)
    {
        // Once the content field is found it wins, even if its value is blank: an empty content
        // field returns nothing without consulting the plain metadata.
        var metadataContentField = FindField(metadataContent);

        if (metadataContentField is not null)
        {
            return DeserializeCollections(metadataContentField.FieldValues);
        }

        var metadataField = FindField(metadata);

        return metadataField is not null
            ? DeserializeCollections(metadataField.FieldValues)
            : Array.Empty<FilenetRecordCollectionReferenceModel>();
    }

    public static bool Add(NodeEntity node, FilenetRecordCollectionReferenceModel collection)
    {
        ArgumentNullException.ThrowIfNull(node);
        ArgumentNullException.ThrowIfNull(collection);

        // An empty Id is rejected here because Set would silently drop such an entry anyway.
        if (collection.Id == Guid.Empty)
        {
            throw new ArgumentException("Collection ID is required.", nameof(collection));
        }

        var collections = Get(node).ToList();
        var existingCollection = collections.FirstOrDefault(item => item.Id == collection.Id);

        if (existingCollection is not null)
        {
            // An existing entry is rewritten only when Code or Name differ ordinally; an identical
            // entry returns false and no metadata is rewritten.
            var hasChanged = !string.Equals(existingCollection.Code, collection.Code, StringComparison.Ordinal) ||
                             !string.Equals(existingCollection.Name, collection.Name, StringComparison.Ordinal);

            if (!hasChanged)
            {
                return false;
            }

            existingCollection.Code = collection.Code;
            existingCollection.Name = collection.Name;
            Set(node, collections);

            return true;
        }

        collections.Add(new FilenetRecordCollectionReferenceModel
        {
            Id = collection.Id,
            Code = collection.Code,
            Name = collection.Name
        });

        Set(node, collections);
        return true;
    }

    public static bool Remove(NodeEntity node, Guid collectionId)
    {
        ArgumentNullException.ThrowIfNull(node);

        if (collectionId == Guid.Empty)
        {
            throw new ArgumentException("Collection ID is required.", nameof(collectionId));
        }

        var collections = Get(node).ToList();

        // Nothing matched, so the metadata is left as it was and false tells the caller no save is
        // needed.
        if (collections.RemoveAll(item => item.Id == collectionId) == 0)
        {
            return false;
        }

        Set(node, collections);

        return true;
    }

    public static void Set(NodeEntity node, IEnumerable<FilenetRecordCollectionReferenceModel> collections)
    {
        ArgumentNullException.ThrowIfNull(node);

        // Null entries and empty Ids are dropped, and for a repeated Id the last one wins. For
        // example, entries A named x and A named y become a single A named y. A null Code or Name
        // is stored as an empty string.
        var values = (collections ?? Array.Empty<FilenetRecordCollectionReferenceModel>())
            .Where(item => item is not null && item.Id != Guid.Empty)
            .GroupBy(item => item.Id)
            .Select(group => group.Last())
            .Select(item => new MetaKeyValue
            {
                Key = item.Id.ToString(),
                Code = item.Code ?? string.Empty,
                Value = item.Name ?? string.Empty
            })
            .ToList();

        var json = JsonSerializer.Serialize(values);
        // Missing lists are created so that both of them receive the field.
        node.MetadataContentObj ??= [];
        node.MetadataObj ??= [];

        Set(node.MetadataContentObj, json, values);

        // When both properties refer to the same list instance, the second write is skipped, since
        // it would only repeat the first.
        if (!ReferenceEquals(node.MetadataContentObj, node.MetadataObj))
        {
            Set(node.MetadataObj, json, values);
        }
    }

    private static MetaField? FindField(IEnumerable<MetaField>? metadata)
    {
        // The field name is matched case-insensitively, and the first match is used.
        return metadata?.FirstOrDefault(field => string.Equals(field.FieldName,
            RecordCollectionExtras,
            StringComparison.OrdinalIgnoreCase));
    }

    private static void Set(List<MetaField> metadata, string json, List<MetaKeyValue> values)
    {
        // Every existing copy of the field, in any casing, is removed first, so only the newly
        // written value remains.
        metadata.RemoveAll(field => string.Equals(field.FieldName, RecordCollectionExtras, StringComparison.OrdinalIgnoreCase));
        metadata.SetMetaFieldValue(RecordCollectionExtras, json, null, values, MetafieldTypeEnum.SystemValue);
    }

    private static IReadOnlyCollection<FilenetRecordCollectionReferenceModel> DeserializeCollections(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<FilenetRecordCollectionReferenceModel>();
        }

        try
        {
            using var document = JsonDocument.Parse(json);

            // A non-array root is raised as a JsonException so that it is wrapped by the same
            // catch as malformed JSON.
            if (document.RootElement.ValueKind != JsonValueKind.Array)
            {
                throw new JsonException("RecordCollectionExtras must be a JSON array.");
            }

            var collections = new List<FilenetRecordCollectionReferenceModel>();

            foreach (var item in document.RootElement.EnumerateArray())
            {
                // Key takes precedence over Id. Entries whose value is missing, is not a GUID, or
                // is the empty GUID are skipped without error.
                if (!Guid.TryParse(GetString(item, "Key") ?? GetString(item, "Id"), out var id) ||
                    id == Guid.Empty)
                {
                    continue;
                }

                collections.Add(new FilenetRecordCollectionReferenceModel
                {
                    Id = id,
                    Code = GetString(item, "Code"),
                    Name = GetString(item, "Value") ?? GetString(item, "Name")
                });
            }

            // Duplicate Ids keep the last entry, while groups stay in the order in which each Id
            // first appeared.
            return collections
                .GroupBy(item => item.Id)
                .Select(group => group.Last())
                .ToArray();
        }
        catch (JsonException exception)
        {
            // Parse failures surface as InvalidOperationException, with the original JsonException
            // as the inner exception.
            throw new InvalidOperationException("RecordCollectionExtras metadata contains invalid JSON.", exception);
        }
    }

    private static string? GetString(JsonElement element, string propertyName)
    {
        // Property names are matched case-insensitively, and the first match wins. A non-string
        // value comes back as its raw text; for example, the number 5 yields "5".
        foreach (var property in element.EnumerateObject())
        {
            if (string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.ValueKind == JsonValueKind.String
                    ? property.Value.GetString()
                    : property.Value.ToString();
            }
        }

        return null;
    }
}
