using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;

namespace GALREVAN.SLibrary.Common.LibraryHelper;

public static partial class LibraryHelper
{
    public const string VariantNodeType = "variant";

    /// <summary>
    /// A new copy (ĐKCB) node of the record parent: type "variant" under the record, with the
    /// given code and title (the record's name when the title is blank), its own copy of the
    /// metadata fields (952b, the warehouse id, shows the warehouse name), and the holdings fields
    /// 852b (warehouse name) and 852j (code) that the record's holdings summary is built from.
    /// The copy starts available (status 0).
    /// </summary>
    public static NodeEntity BuildNodeVariant(this NodeEntity parent, List<MetaField>? metadata, string code, string? stockName, string? title)
    {
        ArgumentNullException.ThrowIfNull(parent);

        var fields = metadata?.Clone() ?? new List<MetaField>();
        var warehouse = fields.FirstOrDefault(x => string.Equals(x.FieldName, "952b", StringComparison.OrdinalIgnoreCase));
        if (warehouse != null && string.IsNullOrWhiteSpace(warehouse.FieldValueTexts))
        {
            warehouse.FieldValueTexts = stockName;
        }
        NormalizeDateMetaFields(fields);

        return new NodeEntity
        {
            ApplicationId = parent.ApplicationId,
            ParentId = parent.Id,
            Type = VariantNodeType,
            Code = code,
            Name = string.IsNullOrWhiteSpace(title) ? parent.Name : title,
            StatusObj = StatusEnum.Draft,
            MetadataObj = fields,
            MetadataContentObj = new List<MetaField>
            {
                new("852b", stockName) { FieldValueTexts = stockName, FieldType = MetafieldTypeEnum.Text },
                new("852j", code) { FieldValueTexts = code, FieldType = MetafieldTypeEnum.Text }
            }
        };
    }
}
