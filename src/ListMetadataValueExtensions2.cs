/*
 * Returns the first field whose name matches case-insensitively, or null when the list is null or
 * has no match.
 */
using GALREVAN.Framework.Entities.Metadata;
namespace GALREVAN.SLibrary.Business;

public static class ListMetadataValueExtensions2
{
    public static MetaField? GetMetadataValueObj(this List<MetaField>? metaFields, string fieldName)
    {
        return metaFields?.FirstOrDefault(x => x.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));
    }
}
