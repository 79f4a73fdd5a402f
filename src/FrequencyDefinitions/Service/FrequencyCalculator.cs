/*
 * Works out where an issue falls in a subscription's schedule and when the next issue is due, from
 * a frequency made of an optional unit (day, week, month or year) and two ratios, one of which
 * must be 1. GetIssueOrdinal counts whole units from the subscription's FirstIssueDate to a
 * publication date and turns them into a 1-based issue number. GetNextDate takes the ordinal after
 * that one, uses up one schedule slot for each irregular issue number it meets, then one more slot
 * for the real next issue. Each slot step switches on the unit and returns a new date together
 * with the issue's position inside its unit. Both public methods validate the frequency first and
 * return null when no unit is set.
 */
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;
using GALREVAN.SLibrary.Business.Subscriptions.Model;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Enum;

namespace GALREVAN.SLibrary.Business.FrequencyDefinitions.Service;

public static class FrequencyCalculator
{
    /// <summary>
    /// Example: monthly with IssuesPerUnit 2 and CountIssuesPerUnit 1, publication on the 15th two
    /// months after a first issue on the 10th gives deltaUnits 2, so 2*2+1 = 5; every 3 months, six
    /// full months gives 6/3 = 2 periods, so issue 3.
    /// </summary>
    public static int? GetIssueOrdinal(
                SubscriptionState subscription,
                DateOnly publicationDate,
                FrequencyDefinition frequency)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        ArgumentNullException.ThrowIfNull(frequency);

        ValidateFrequency(frequency);

        if (!frequency.Unit.HasValue)
        {
            return null;
        }

        // Dates before the first issue would give negative unit counts, so they are rejected
        // rather than numbered.
        if (publicationDate < subscription.FirstIssueDate)
        {
            throw new ArgumentOutOfRangeException(
                nameof(publicationDate),
                "Publication date cannot precede the first issue date.");
        }

        var deltaUnits = DeltaUnits(
            subscription.FirstIssueDate,
            publicationDate,
            frequency.Unit.Value);

        // Integer division drops a partly elapsed period, so an issue only counts once its whole
        // span of units has passed.
        var periods = frequency.UnitsPerIssue == 1
            ? deltaUnits
            : deltaUnits / frequency.UnitsPerIssue;

        // With several issues per unit, the issues already counted in the current unit are added
        // on; with one issue every N units, the period count is shifted to start at 1.
        return frequency.UnitsPerIssue == 1
            ? periods * frequency.IssuesPerUnit + subscription.CountIssuesPerUnit
            : 1 + periods;
    }

    public static NextDateResult? GetNextDate(SubscriptionState subscription, DateOnly publicationDate, FrequencyDefinition frequency)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        ArgumentNullException.ThrowIfNull(frequency);

        ValidateFrequency(frequency);

        if (!frequency.Unit.HasValue)
        {
            return null;
        }

        // The null-forgiving access holds because Unit was checked just above; GetIssueOrdinal
        // still throws if publicationDate is before FirstIssueDate.
        var ordinal = GetIssueOrdinal(subscription, publicationDate, frequency)!.Value + 1;
        var scheduledDate = publicationDate;
        var scheduledCount = subscription.CountIssuesPerUnit;

        // Example: next ordinal 6 with IrregularIssueNumbers {6} advances one slot in the loop,
        // finds 7 regular, then advances once more, so the result lands two slots ahead.
        while (subscription.IrregularIssueNumbers.Contains(ordinal))
        {
            // irregular only move scheduleDate and countInPeriod
            (scheduledDate, scheduledCount) = AdvanceOneScheduledSlot(
                scheduledDate,
                scheduledCount,
                frequency);
            ordinal++;
        }

        (scheduledDate, scheduledCount) = AdvanceOneScheduledSlot(
                scheduledDate,
                scheduledCount,
                frequency);

        // Only CountIssuesPerUnit changes in the returned copy made by the with expression.
        return new NextDateResult(scheduledDate, subscription with { CountIssuesPerUnit = scheduledCount });
    }


    /// <summary>
    /// Callers must have confirmed Unit has a value, because Unit! is read unchecked here.
    /// </summary>
    private static (DateOnly Date, int Count) AdvanceOneScheduledSlot(DateOnly date, int countIssuesPerUnit, FrequencyDefinition frequency)
    {
        switch (frequency.Unit!.Value)
        {
            case FrequencyUnit.Day:
                return AdvanceDay(date, countIssuesPerUnit, frequency);
            case FrequencyUnit.Week:
                return AdvanceWeek(date, countIssuesPerUnit, frequency);
            case FrequencyUnit.Month:
                return AdvanceMonth(date, countIssuesPerUnit, frequency);
            case FrequencyUnit.Year:
                return AdvanceYear(date, countIssuesPerUnit, frequency);
            default:
                throw new ArgumentOutOfRangeException(nameof(frequency.Unit));
        }
    }

    /// <summary>
    /// When IssuesPerUnit is above 1, issues share the same day until count reaches IssuesPerUnit,
    /// then move to the next day with count 1.
    /// </summary>
    private static (DateOnly Date, int Count) AdvanceDay(DateOnly date, int count, FrequencyDefinition frequency)
    {
        // eg 1. End of day, 2. Every 5 day
        if (frequency.IssuesPerUnit == 1)
        {
            return (date.AddDays(frequency.UnitsPerIssue), count);
        }

        if (count < frequency.IssuesPerUnit)
        {
            return (date, count + 1);
        }

        return (date.AddDays(1), 1);
    }

    /// <summary>
    /// For three issues a week, stepDays is 2, so Monday (1) goes to Wednesday (2) and then Friday
    /// (3). From Friday the date steps back 4 days to Monday and forward 7, giving next Monday with
    /// count 1.
    /// </summary>
    private static (DateOnly Date, int Count) AdvanceWeek(DateOnly date, int count, FrequencyDefinition frequency)
    {
        if (frequency.IssuesPerUnit == 1)
        {
            return (date.AddDays(7 * frequency.UnitsPerIssue), count);
        }

        var stepDays = 7 / frequency.IssuesPerUnit;
        if (count < frequency.IssuesPerUnit)
        {
            return (date.AddDays(stepDays), count + 1);
        }

        return (date.AddDays(-stepDays * (frequency.IssuesPerUnit - 1)).AddDays(7), 1);
    }

    private static (DateOnly Date, int Count) AdvanceMonth(DateOnly date, int count, FrequencyDefinition frequency)
    {
        // eg 1. End of the month, 2. Each month, 3. every 2 month
        if (frequency.IssuesPerUnit == 1)
        {
            return (date.AddMonths(frequency.UnitsPerIssue), count);
        }

        // A month is taken as 30 days for spacing, so two issues a month are 15 days apart. The
        // roll-over returns to the month's first slot and adds a calendar month.
        var stepDays = 30 / frequency.IssuesPerUnit;
        if (count < frequency.IssuesPerUnit)
        {
            return (date.AddDays(stepDays), count + 1);
        }

        return (date.AddDays(-stepDays * (frequency.IssuesPerUnit - 1)).AddMonths(1), 1);
    }

    private static (DateOnly Date, int Count) AdvanceYear(DateOnly date, int count, FrequencyDefinition frequency)
    {
        // eg 1.End of the year, 2. Each year, 3. every 2 year
        if (frequency.IssuesPerUnit == 1)
        {
            return (date.AddYears(frequency.UnitsPerIssue), count);
        }

        // A year is taken as 365 days, so four issues a year are 91 days apart.
        var stepDays = 365 / frequency.IssuesPerUnit;
        if (count < frequency.IssuesPerUnit)
        {
            return (date.AddDays(stepDays), count + 1);
        }

        return (date.AddDays(-stepDays * (frequency.IssuesPerUnit - 1)).AddYears(1), 1);
    }

    /// <summary>
    /// Week counts are whole weeks by integer division, so 13 days count as 1.
    /// </summary>
    private static int DeltaUnits(DateOnly start, DateOnly end, FrequencyUnit unit) => unit switch
    {
        FrequencyUnit.Day => end.DayNumber - start.DayNumber,
        FrequencyUnit.Week => (end.DayNumber - start.DayNumber) / 7,
        FrequencyUnit.Month => FullMonthsBetween(start, end),
        FrequencyUnit.Year => FullYearsBetween(start, end),
        _ => throw new ArgumentOutOfRangeException(nameof(unit))
    };

    /// <summary>
    /// Example: from the 15th of one month to the 10th of the next, the first estimate is 1, but
    /// the start plus one month passes the end, so the result is 0.
    /// </summary>
    private static int FullMonthsBetween(DateOnly start, DateOnly end)
    {
        var value = (end.Year - start.Year) * 12 + end.Month - start.Month;
        if (start.AddMonths(value) > end)
        {
            value--;
        }

        return value;
    }

    /// <summary>
    /// Same correction as for months: a year only counts once its anniversary has been reached.
    /// </summary>
    private static int FullYearsBetween(DateOnly start, DateOnly end)
    {
        var value = end.Year - start.Year;
        if (start.AddYears(value) > end)
        {
            value--;
        }

        return value;
    }

    /// <summary>
    /// Enforces ratios of at least 1, with at least one of them equal to 1, and a unit that is a
    /// declared FrequencyUnit member, so that cast integers outside the enum are rejected.
    /// </summary>
    private static void ValidateFrequency(FrequencyDefinition frequency)
    {
        if (frequency.UnitsPerIssue < 1 || frequency.IssuesPerUnit < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(frequency), "Frequency ratios must be greater than zero.");
        }

        if (frequency.UnitsPerIssue != 1 && frequency.IssuesPerUnit != 1)
        {
            throw new ArgumentException("Either UnitsPerIssue or IssuesPerUnit must equal one.", nameof(frequency));
        }

        if (frequency.Unit.HasValue)
        {
            if (!Enum.IsDefined(typeof(FrequencyUnit), frequency.Unit.Value))
                throw new ArgumentOutOfRangeException(nameof(frequency), "Frequency unit is invalid.");
        };
    }
}
