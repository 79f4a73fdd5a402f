using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.SLibrary.Models;

/// <summary>
/// Registers RecordNumber copies (variants) under the record ParentId, numbered as the LotModel
/// says, each with the metadata in MetadataObj (952b holds the warehouse id). For serial issues,
/// the issues are given by SerialIssueIds, or by TypeNewPaper and the creation dates.
/// </summary>
public class VariantRequestModel : LotModel
{
    public Guid ParentId { get; set; }
    public int RecordNumber { get; set; } = 1;
    public Guid? TypeNewPaper { get; set; }
    public DateTime? CreatedOnDateFrom { get; set; }
    public DateTime? CreatedOnDateTo { get; set; }
    public List<Guid> SerialIssueIds { get; set; } = new();
    public List<MetaField> MetadataObj { get; set; } = new();
}
