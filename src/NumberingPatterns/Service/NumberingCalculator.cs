/*
 * Renders and advances the X, Y and Z counters of a subscription according to a numbering pattern.
 * The public methods first validate the pattern's placeholders and per-token settings. They then
 * build a CounterRule for each placeholder the method uses and step those counters. Finally they
 * substitute the formatted values into the numbering method. Advance returns a copy made by a
 * with-expression rather than changing its input, and RenderCurrent returns the input state itself
 * with its rendering.
 */
using System.Globalization;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Service;
using GALREVAN.SLibrary.Business.NumberingPatterns.Helper;
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;
using GALREVAN.SLibrary.Business.Subscriptions.Model;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Enum;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Service;

/// <summary>
/// Calculates rendered numbering sequences for subscriptions.
/// </summary>
/// <remarks>
/// Callers receive a complete replacement <see cref="SubscriptionState"/> together with
/// the rendered sequence.
/// </remarks>
public static class NumberingCalculator
{
    /// <summary>
    /// Renders the resulting sequence string for the supplied numbering state.
    /// </summary>
    public static SequenceResult RenderCurrent(SubscriptionState subscription, NumberingPattern pattern)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        ArgumentNullException.ThrowIfNull(pattern);
        // Validation runs first, so malformed or unsupported placeholders raise ArgumentException
        // instead of being left unreplaced in the output.
        ValidatePattern(pattern);

        // Nothing advances here, so the returned state is the very instance passed in.
        return new SequenceResult(Render(subscription, pattern), subscription);
    }

    /// <summary>
    /// Advances once for the next publication date. Skipped issue numbers are consumed
    /// only when serial-sequence skipping is enabled on the subscription.
    /// </summary>
    public static SequenceResult AdvanceForNextPublishedIssue(
        SubscriptionState subscription,
        NumberingPattern pattern,
        FrequencyDefinition frequency,
        DateOnly currentPublicationDate)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        ArgumentNullException.ThrowIfNull(pattern);
        ArgumentNullException.ThrowIfNull(frequency);

        // One step is always taken; extra steps are added only for irregular issue numbers that
        // directly and consecutively follow the current ordinal.
        var steps = 1;
        if (subscription.SkipSerialSequence)
        {
            var ordinal = FrequencyCalculator.GetIssueOrdinal(subscription, currentPublicationDate, frequency);
            if (ordinal.HasValue)
            {
                // For example, ordinal 4 with irregular numbers {5, 6, 8} checks 5 and 6, stops at
                // 7, and yields 3 steps; if the ordinal lookup returns no value, steps stays 1.
                for (var candidate = ordinal.Value + 1; subscription.IrregularIssueNumbers.Contains(candidate); candidate++)
                {
                    steps++;
                }
            }
        }

        // Pattern validation and the steps range check happen inside Advance.
        return Advance(subscription, pattern, steps);
    }

    /// <summary>
    /// Advances the state by one or more numbering steps and renders the resulting sequence.
    /// </summary>
    public static SequenceResult Advance(SubscriptionState subscription, NumberingPattern pattern, int steps = 1)
    {
        ArgumentNullException.ThrowIfNull(subscription);
        ArgumentNullException.ThrowIfNull(pattern);
        ValidatePattern(pattern);
        if (steps < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(steps));
        }

        // Rules are built only for placeholders present in the method, so counters of absent
        // tokens are carried over unchanged and their settings are not read.
        var usedTokens = NumberingPatternHelper.GetUsedTokens(pattern.NumberingMethod);
        var xRule = usedTokens.Contains('X') ? GetCounterRule(pattern, 'X') : null;
        var yRule = usedTokens.Contains('Y') ? GetCounterRule(pattern, 'Y') : null;
        var zRule = usedTokens.Contains('Z') ? GetCounterRule(pattern, 'Z') : null;

        var x = subscription.X;
        var y = subscription.Y;
        var z = subscription.Z;

        // Every active counter moves once per step under its own rule, so steps = 3 advances each
        // of them three times.
        for (var step = 0; step < steps; step++)
        {
            if (xRule is not null) x = AdvanceCounter(x, xRule);
            if (yRule is not null) y = AdvanceCounter(y, yRule);
            if (zRule is not null) z = AdvanceCounter(z, zRule);
        }

        // The with-expression produces a copy, so the caller's state object keeps its old
        // counters.
        var next = subscription with { X = x, Y = y, Z = z };
        return new SequenceResult(Render(next, pattern), next);
    }

    /// <summary>
    /// Moves one counter by one issue. InnerLoop counts issues within the current step, and the
    /// value grows by StepValue only after IssuesPerStep issues. With IssuesPerStep 3 and state (5,
    /// 1), one call gives (5, 2) and the next gives (6, 0).
    /// </summary>
    private static CounterState AdvanceCounter(CounterState state, CounterRule rule)
    {
        var nextInnerLoop = state.InnerLoop + 1;
        var nextValue = state.Value;

        if (nextInnerLoop >= rule.IssuesPerStep)
        {
            nextInnerLoop = 0;
            nextValue += rule.StepValue;
        }

        // Wrapping resets to CycleStartValue rather than carrying the excess: with end 12, start 1
        // and step 5, a value of 10 goes to 15 and then to 1. The bound is tested on every call,
        // so a stored value already above the end resets even when the inner loop has not
        // completed.
        if (rule.CycleEndValue is not null && nextValue > rule.CycleEndValue.Value)
        {
            nextValue = rule.CycleStartValue;
        }

        return new CounterState(nextValue, nextInnerLoop);
    }

    private static string Render(SubscriptionState subscription, NumberingPattern pattern)
    {
        // All three placeholders are formatted and replaced ordinally whether or not the method
        // contains them; a missing placeholder simply yields no substitution.
        return pattern.NumberingMethod
            .Replace("{X}", FormatValue(subscription.X.Value, pattern.XValueFormat, subscription.Locale), StringComparison.Ordinal)
            .Replace("{Y}", FormatValue(subscription.Y.Value, pattern.YValueFormat, subscription.Locale), StringComparison.Ordinal)
            .Replace("{Z}", FormatValue(subscription.Z.Value, pattern.ZValueFormat, subscription.Locale), StringComparison.Ordinal);
    }

    private static string FormatValue(int value, NumberValueFormat format, string locale)
    {
        // The culture is resolved from the subscription locale on each call.
        var culture = GetCulture(locale);
        // Modulo keeps names in range for any integer. Value 0 gives DayOfWeek.Sunday, and for
        // months the + 1 turns the 0-based index into the 1-based month number, so 13 gives month
        // 2 and -1 gives month 12. Season names are fixed English strings that ignore the culture,
        // and other formats print invariant-culture digits.
        return format switch
        {
            NumberValueFormat.WeekdayName => culture.DateTimeFormat.GetDayName((DayOfWeek)Modulo(value, 7)),
            NumberValueFormat.WeekdayAbbreviation => culture.DateTimeFormat.GetAbbreviatedDayName((DayOfWeek)Modulo(value, 7)),
            NumberValueFormat.MonthName => culture.DateTimeFormat.GetMonthName(Modulo(value, 12) + 1),
            NumberValueFormat.MonthAbbreviation => culture.DateTimeFormat.GetAbbreviatedMonthName(Modulo(value, 12) + 1),
            NumberValueFormat.SeasonName => new[] { "Spring", "Summer", "Fall", "Winter" }[Modulo(value, 4)],
            NumberValueFormat.SeasonAbbreviation => new[] { "Spr", "Sum", "Fal", "Win" }[Modulo(value, 4)],
            _ => value.ToString(CultureInfo.InvariantCulture)
        };
    }

    private static CounterRule GetCounterRule(NumberingPattern pattern, char token) => token switch
    {
        'X' => CreateRule(pattern.XLabel, pattern.XStepValue, pattern.XIssuesPerStep, pattern.XCycleStartValue, pattern.XCycleEndValue, pattern.XValueFormat),
        'Y' => CreateRule(pattern.YLabel, pattern.YStepValue, pattern.YIssuesPerStep, pattern.YCycleStartValue, pattern.YCycleEndValue, pattern.YValueFormat),
        'Z' => CreateRule(pattern.ZLabel, pattern.ZStepValue, pattern.ZIssuesPerStep, pattern.ZCycleStartValue, pattern.ZCycleEndValue, pattern.ZValueFormat),
        _ => throw new ArgumentOutOfRangeException(nameof(token))
    };

    /// <summary>
    /// A cycle end of zero or less becomes null, which AdvanceCounter treats as an unlimited
    /// counter that never wraps.
    /// </summary>
    private static CounterRule CreateRule(string? label, int stepValue, int issuesPerStep, int cycleStartValue, int cycleEndValue, NumberValueFormat valueFormat) => new()
    {
        Label = label,
        StepValue = stepValue,
        IssuesPerStep = issuesPerStep,
        CycleStartValue = cycleStartValue,
        CycleEndValue = cycleEndValue > 0 ? cycleEndValue : null,
        ValueFormat = valueFormat
    };

    /// <summary>
    /// Only tokens present in the method are checked. A zero StepValue passes, and IsDefined
    /// rejects integers cast to NumberValueFormat that match no member.
    /// </summary>
    private static void ValidatePattern(NumberingPattern pattern)
    {
        NumberingPatternHelper.ValidateTokens(pattern.NumberingMethod);
        foreach (var token in NumberingPatternHelper.GetUsedTokens(pattern.NumberingMethod))
        {
            var rule = GetCounterRule(pattern, token);
            if (rule.StepValue < 0)
            {
                throw new ArgumentException($"StepValue of token {{{token}}} cannot be negative.", nameof(pattern));
            }
            if (rule.IssuesPerStep < 1)
            {
                throw new ArgumentException($"IssuesPerStep of token {{{token}}} must be greater than zero.", nameof(pattern));
            }
            if (!Enum.IsDefined(typeof(NumberValueFormat), rule.ValueFormat))
            {
                throw new ArgumentException($"ValueFormat of token {{{token}}} is invalid.", nameof(pattern));
            }
        }
    }

    /// <summary>
    /// A null, blank or unknown locale falls back to the "en" culture instead of throwing.
    /// </summary>
    private static CultureInfo GetCulture(string? locale)
    {
        try
        {
            return CultureInfo.GetCultureInfo(string.IsNullOrWhiteSpace(locale) ? "en" : locale);
        }
        catch (CultureNotFoundException)
        {
            return CultureInfo.GetCultureInfo("en");
        }
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so adding the divisor and taking % again maps negatives
    /// into 0 to divisor - 1: Modulo(-1, 7) is (-1 + 7) % 7 = 6.
    /// </summary>
    private static int Modulo(int value, int divisor) => ((value % divisor) + divisor) % divisor;
}
