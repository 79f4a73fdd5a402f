using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities;
using GALREVAN.SLibrary.Entities.Enum;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// How often a serial appears: one issue every UnitsPerIssue units, or IssuesPerUnit issues in
/// each unit. A null Unit means the serial has no regular schedule.
/// </summary>
[Table("FrequencyDefinitions")]
public class FrequencyDefinition : BaseEntity
{
    public Guid ApplicationId { get; set; }
    public string Description { get; set; } = string.Empty;
    public int DisplayOrder { get; set; }
    public FrequencyUnit? Unit { get; set; }
    public int UnitsPerIssue { get; set; } = 1;
    public int IssuesPerUnit { get; set; } = 1;
}
