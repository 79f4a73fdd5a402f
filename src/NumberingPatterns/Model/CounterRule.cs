using GALREVAN.SLibrary.Entities.Enum;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Model;

/// <summary>
/// Immutable rule for one numbering token. A missing cycle-end value represents an
/// unlimited counter.
/// </summary>
public sealed record CounterRule
{
    public string? Label { get; init; }

    public int StepValue { get; init; }

    /// <summary>
    /// Defaults to 1 so a rule built without this value advances on every issue.
    /// </summary>
    public int IssuesPerStep { get; init; } = 1;

    public int CycleStartValue { get; init; }

    public int? CycleEndValue { get; init; }

    public NumberValueFormat ValueFormat { get; init; }
}
