/*
 * Reads, builds, replaces and removes name-keyed metadata entries in lists of MetaField or
 * MetadataValue, with the same logic repeated for both types. Lookups return an empty string
 * instead of null when the list, name or value is missing. Writes replace by removing every entry
 * with the name and appending a freshly built one. ParseData reads a field's value as a JSON array
 * and turns it into a typed list.
 */
using Newtonsoft.Json;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using System.Linq.Expressions;

namespace GALREVAN.SLibrary.Business.Helper;

public static class MetadataFieldHelper
{
    /// <summary>
    /// Returns FieldValueTexts, while GetMetaDataFieldValue returns FieldValues, so the two can
    /// differ for the same entry.
    /// </summary>
    public static string GetMetaDataFieldValueText(List<MetaField> metaFields, string fieldName)
    {
        string fieldValue = string.Empty;
        if (metaFields == null || string.IsNullOrEmpty(fieldName)) return fieldValue;

        // Null entries are skipped, and only the first entry whose name matches exactly
        // (case-sensitive) is used; an empty or null text becomes an empty string.
        var fieldValueText = metaFields.Where(x => x != null).FirstOrDefault(x => x.FieldName == fieldName)?.FieldValueTexts;
        fieldValue = !string.IsNullOrEmpty(fieldValueText) ? fieldValueText : string.Empty;

        return fieldValue;
    }

    public static string GetMetaDataFieldValueText(List<MetadataValue> metaFields, string fieldName)
    {
        string fieldValue = string.Empty;
        if (metaFields == null || string.IsNullOrEmpty(fieldName)) return fieldValue;

        var fieldValueText = metaFields.Where(x => x != null).FirstOrDefault(x => x.FieldName == fieldName)?.FieldValueTexts;
        fieldValue = !string.IsNullOrEmpty(fieldValueText) ? fieldValueText : string.Empty;

        return fieldValue;
    }

    public static string GetMetaDataFieldValue(List<MetaField> metaFields, string fieldName)
    {
        string fieldValue = string.Empty;
        if (metaFields == null || string.IsNullOrEmpty(fieldName)) return fieldValue;

        var fieldValueText = metaFields.Where(x => x != null).FirstOrDefault(x => x.FieldName == fieldName)?.FieldValues;
        fieldValue = !string.IsNullOrEmpty(fieldValueText) ? fieldValueText : string.Empty;

        return fieldValue;
    }

    public static string GetMetaDataFieldDisplayName(List<MetaField> metaFields, string fieldName)
    {
        string fieldDisplayName = string.Empty;
        if (metaFields == null || string.IsNullOrEmpty(fieldName)) return fieldDisplayName;

        var displayName = metaFields.Where(x => x != null)?.FirstOrDefault(x => x.FieldName == fieldName)?.FieldDisplayName;
        fieldDisplayName = !string.IsNullOrEmpty(displayName) ? displayName : string.Empty;

        return fieldDisplayName;
    }

    public static string GetMetaDataFieldValue(List<MetadataValue> metaFields, string fieldName)
    {
        string fieldValue = string.Empty;
        if (metaFields == null || string.IsNullOrEmpty(fieldName)) return fieldValue;

        var fieldValueText = metaFields.Where(x => x != null).FirstOrDefault(x => x.FieldName == fieldName)?.FieldValues;
        fieldValue = !string.IsNullOrEmpty(fieldValueText) ? fieldValueText : string.Empty;

        return fieldValue;
    }

    /// <summary>
    /// A new Guid is generated on every call, so a rebuilt entry never keeps the Id of the one it
    /// replaces.
    /// </summary>
    public static MetaField BuildMetadata(string fieldName, string fieldValue, MetafieldTypeEnum typeEnum)
    {
        return new MetaField()
        {
            Id = Guid.NewGuid(),
            FieldName = fieldName,
            FieldValues = fieldValue,
            FieldType = typeEnum
        };
    }

    public static MetadataValue BuildMetadataValue(string fieldName, string fieldValue, MetafieldTypeEnum typeEnum)
    {
        return new MetadataValue()
        {
            Id = Guid.NewGuid(),
            FieldName = fieldName,
            FieldValues = fieldValue,
            FieldType = typeEnum
        };
    }

    /// <summary>
    /// This differs from AddMetaFieldIfNotEmpty: the value is trimmed, every duplicate is removed,
    /// and the new entry goes to the end of the list with a new Id.
    /// </summary>
    public static void UpdateOrInsertMetadata(this List<MetaField> list, string fieldName, string value, MetafieldTypeEnum typeEnum = MetafieldTypeEnum.NULL)
    {
        if (list == null) return;

        var s = value?.Trim();
        // A blank or whitespace-only value leaves any existing entry in place instead of removing
        // it.
        if (string.IsNullOrWhiteSpace(s)) return;

        // The name comparison is case-sensitive, so entries whose names differ only in case are
        // not removed.
        list.RemoveAll(x => x.FieldName == fieldName);
        list.Add(MetadataFieldHelper.BuildMetadata(fieldName, s, typeEnum));
    }

    public static void UpdateOrInsertMetadata(this List<MetadataValue> list, string fieldName, string value, MetafieldTypeEnum typeEnum = MetafieldTypeEnum.NULL)
    {
        if (list == null) return;

        var s = value?.Trim();
        if (string.IsNullOrWhiteSpace(s)) return;

        list.RemoveAll(x => x.FieldName == fieldName);
        list.Add(MetadataFieldHelper.BuildMetadataValue(fieldName, s, typeEnum));
    }

    public static void RemoveMetadata(this List<MetaField> list, string fieldName)
    {
        if (list == null) return;

        // Removes every entry with the name, not just the first one.
        list.RemoveAll(x => x.FieldName == fieldName);
    }

    /// <summary>
    /// For example, a value of [1,2] with T as int gives a list of two items. A blank value, the
    /// JSON literal null, or text that fails to parse each give an empty list.
    /// </summary>
    public static List<T> ParseData<T>(List<MetaField>? metaFields, string fieldName)
    {
        if (metaFields == null || string.IsNullOrWhiteSpace(fieldName))
            return new List<T>();

        string data = GetMetaDataFieldValue(metaFields, fieldName);

        if (string.IsNullOrWhiteSpace(data))
            return new List<T>();

        try
        {
            return JsonConvert.DeserializeObject<List<T>>(data) ?? new List<T>();
        }
        catch (JsonException)
        {
            return new List<T>();
        }
    }
}
