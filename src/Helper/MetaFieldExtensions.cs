/*
 * Adds or updates entries in a list of MetaField by reading one property of a model through a
 * lambda such as m => m.Title. Each overload takes the key from the member's name unless a field
 * name is given. It only writes when the value is present: a non-blank string, or an int or
 * DateTime with a value. If an entry with that key exists, its value is overwritten in place;
 * otherwise a new entry is appended.
 */
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using System.Linq.Expressions;

namespace GALREVAN.SLibrary.Business.Helper;

public static class MetaFieldExtensions
{
    public static void AddMetaFieldIfNotEmpty<T>(this List<MetaField> metaFields, T model, Expression<Func<T, string>> propertyExpression, string? fieldName = null, MetafieldTypeEnum type = MetafieldTypeEnum.NULL)
    {
        // Only a bare member access is accepted; a body like m => m.Title.Trim() is not a
        // MemberExpression, so the call silently does nothing.
        if (propertyExpression.Body is not MemberExpression member)
            return;

        var propertyName = fieldName ?? member.Member.Name;
        // The expression is compiled on every call, which costs more than reading the property
        // directly.
        var value = propertyExpression.Compile().Invoke(model);

        // Null, empty or whitespace-only values are skipped, and an existing entry is left
        // unchanged rather than cleared.
        if (!string.IsNullOrWhiteSpace(value))
        {
            var existing = metaFields.FirstOrDefault(x => x.FieldName == propertyName);
            if (existing != null)
            {
                // Only the value changes here; an existing entry keeps its FieldType even if a
                // different type is passed in.
                existing.FieldValues = value;
            }
            else
            {
                metaFields.Add(new MetaField
                {
                    FieldName = propertyName,
                    FieldValues = value,
                    FieldType = type
                });
            }
        }
    }

    /// <summary>
    /// Entries added by this overload get no FieldType, so they keep MetaField's default.
    /// </summary>
    public static void AddMetaFieldIfNotEmpty<T>(this List<MetaField> metaFields, T model, Expression<Func<T, int?>> propertyExpression, string? fieldName = null)
    {
        if (propertyExpression.Body is not MemberExpression member)
            return;

        var propertyName = fieldName ?? member.Member.Name;
        var value = propertyExpression.Compile().Invoke(model);

        if (value.HasValue)
        {
            var existing = metaFields.FirstOrDefault(x => x.FieldName == propertyName);
            if (existing != null)
            {
                existing.FieldValues = value.ToString();
            }
            else
            {
                metaFields.Add(new MetaField
                {
                    FieldName = propertyName,
                    FieldValues = value.ToString(),
                });
            }
        }
    }

    public static void AddMetaFieldIfNotEmpty<T>(this List<MetaField> metaFields, T model, Expression<Func<T, DateTime?>> propertyExpression, string? fieldName = null)
    {
        if (propertyExpression.Body is not MemberExpression member)
            return;

        var propertyName = fieldName ?? member.Member.Name;
        var value = propertyExpression.Compile().Invoke(model);

        if (value.HasValue)
        {
            // The result is fixed at seconds precision with a 24-hour clock, so milliseconds are
            // dropped and the Kind (UTC or local) is not recorded or converted.
            var dateString = value.Value.ToString("yyyy-MM-dd HH:mm:ss");
            var existing = metaFields.FirstOrDefault(x => x.FieldName == propertyName);
            if (existing != null)
            {
                existing.FieldValues = dateString;
            }
            else
            {
                metaFields.Add(new MetaField
                {
                    FieldName = propertyName,
                    FieldValues = dateString,
                });
            }
        }
    }
}
