using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities;
using GALREVAN.SLibrary.Entities.Enum;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// How serial issues are labelled: NumberingMethod is a text with up to three tokens {X}, {Y} and
/// {Z}, each a counter with its own step, cycle and display format. A cycle end of 0 or less means
/// the counter never wraps.
/// </summary>
[Table("NumberingPatterns")]
public class NumberingPattern : BaseEntity
{
    public Guid ApplicationId { get; set; }
    public string Label { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string NumberingMethod { get; set; } = string.Empty;
    public int Order { get; set; }

    public string? XLabel { get; set; }
    public int XStepValue { get; set; }
    public int XIssuesPerStep { get; set; } = 1;
    public int XCycleStartValue { get; set; }
    public int XCycleEndValue { get; set; }
    public NumberValueFormat XValueFormat { get; set; }

    public string? YLabel { get; set; }
    public int YStepValue { get; set; }
    public int YIssuesPerStep { get; set; } = 1;
    public int YCycleStartValue { get; set; }
    public int YCycleEndValue { get; set; }
    public NumberValueFormat YValueFormat { get; set; }

    public string? ZLabel { get; set; }
    public int ZStepValue { get; set; }
    public int ZIssuesPerStep { get; set; } = 1;
    public int ZCycleStartValue { get; set; }
    public int ZCycleEndValue { get; set; }
    public NumberValueFormat ZValueFormat { get; set; }
}
