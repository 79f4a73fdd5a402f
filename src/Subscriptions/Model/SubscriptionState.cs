/*
 * Immutable subscription state record; only FirstIssueDate is required, while the three counters
 * default to (0, 0), issues per unit to 1, locale to "en" and irregular issue numbers to an empty
 * set.
 */
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;

namespace GALREVAN.SLibrary.Business.Subscriptions.Model;

public sealed record SubscriptionState
{
    public required DateOnly FirstIssueDate { get; init; }
    public CounterState X { get; init; } = new(0, 0);
    public CounterState Y { get; init; } = new(0, 0);
    public CounterState Z { get; init; } = new(0, 0);
    public int CountIssuesPerUnit { get; init; } = 1;
    public string Locale { get; init; } = "en";
    public IReadOnlySet<int> IrregularIssueNumbers { get; init; } =
        new HashSet<int>();
    public bool SkipSerialSequence { get; init; }
}
