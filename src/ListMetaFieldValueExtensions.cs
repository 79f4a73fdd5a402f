/*
 * Extension methods that copy metadata fields into MetadataValue objects and look up a field by
 * exact, case-sensitive name, returning either its stored value or its display text.
 */
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.SLibrary.Business
{
    public static class ListMetaFieldValueExtensions
    {
        public static List<MetadataValue> ConvertToMetadataValue(this List<MetaField> metadataContentObj){
            var listData = new List<MetadataValue>();
            foreach(var item in metadataContentObj){
                listData.Add(new MetadataValue(){
					FieldDisplayName = item.FieldDisplayName,
					FieldName = item.FieldName,
					FieldSelectionValues = item.FieldSelectionValues,
					FieldType = item.FieldType,
					FieldValues = item.FieldValues,
					FieldValueTexts = item.FieldValueTexts,
					FieldValueType = item.FieldValueType,
					Id = item.Id,
				});
            }
            return listData;
        }

        public static string GetFieldValueTexts(this List<MetadataValue> metadataValues, string fieldName){
            // Returns the raw FieldValues, not FieldValueTexts, of the first matching field, or
            // null when nothing matches; a null list or an item with a null FieldName throws.
            var value = metadataValues.FirstOrDefault(x => x.FieldName.Equals(fieldName));
            return value?.FieldValues;
        }

        public static string GetMetadataTextValue(this List<MetadataValue> metadataTextValues, string fieldName){
            var value = metadataTextValues.FirstOrDefault(x => x.FieldName.Equals(fieldName));
            return value?.FieldValueTexts;
        }

        public static string GetMetaFieldValue(this List<MetaField> metaField, string fieldName){
            var value = metaField?.FirstOrDefault(x => x.FieldName.Equals(fieldName));
            // Unlike the two lookups above, this one tolerates a null list and returns an empty
            // string instead of null when nothing matches.
            return value?.FieldValues ?? string.Empty;
        }
    }
}
