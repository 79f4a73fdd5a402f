/*
 * Checks serial rules in two ways: numbering patterns and frequency definitions are stored and
 * validated through the HTTP services, and the static NumberingCalculator and FrequencyCalculator
 * are called in process. The calculator tests pass a SubscriptionState in, take the new state from
 * each result and feed it to the next call. This is how counters, cycles, irregular issues and
 * dates are traced step by step.
 */
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Service;
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;
using GALREVAN.SLibrary.Business.NumberingPatterns.Service;
using GALREVAN.SLibrary.Business.Subscriptions.Model;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Entities.Enum;

namespace GALREVAN.SLibrary.Business.Tests.Catalogue;

/// <summary>Numbering patterns and frequency definitions of serials, and the calculators on them (CAT12, CAT13).</summary>
public class SerialRulesTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public SerialRulesTests(HostFixture host) => _host = host;

    private object App => _host.ApplicationId;

    [Fact]
    public async Task NumberingPatternsAreStoredListedUpdatedAndDeletedWithUniqueLabelsAndValidTokens()
    {
        var client = await _host.ClientForAsync();
        // Builds a pattern request in which only the label and numbering method vary. The step and
        // cycle settings are kept fixed and valid, so each rejection comes from the label or the
        // tokens alone.
        object Pattern(string label, string method) => new
        {
            label, description = "Volume and number", numberingMethod = method,
            xStepValue = 1, xIssuesPerStep = 12, yStepValue = 1, yIssuesPerStep = 1, yCycleStartValue = 1, yCycleEndValue = 12, zIssuesPerStep = 1
        };
        // The label is trimmed before it is stored, so " SR1 Vol " becomes "SR1 Vol", and the
        // duplicate check below compares against that trimmed form.
        var created = await _host.OkAsync(client, "INumberingPatternService", "Create", new { applicationId = App, model = Pattern(" SR1 Vol ", "Vol.{X} No.{Y}") });
        var id = (Guid)created["Id"]!;
        Assert.Equal("SR1 Vol", created["Label"]!.ToString());

        Assert.Equal("A numbering pattern with the same label already exists.",
            await _host.FailsAsync(client, "INumberingPatternService", "Create", new { applicationId = App, model = Pattern("SR1 Vol", "{X}") }));
        // Tokens are case-sensitive, so {x} is unsupported and an unclosed {X is malformed.
        // StartsWith is used because the messages may continue past these words.
        Assert.StartsWith("Numbering method contains unsupported token(s): {x}.",
            await _host.FailsAsync(client, "INumberingPatternService", "Create", new { applicationId = App, model = Pattern("SR1 Lower", "No.{x}") }));
        Assert.StartsWith("Numbering method contains malformed token syntax.",
            await _host.FailsAsync(client, "INumberingPatternService", "Create", new { applicationId = App, model = Pattern("SR1 Open", "No.{X") }));

        // Updating with the pattern's own label passes, so the label check does not count the
        // pattern being updated.
        await _host.OkAsync(client, "INumberingPatternService", "Update", new { applicationId = App, id, model = Pattern("SR1 Vol", "T.{X} S.{Y}") });
        // Filtering by "SR1" matches the stored label by part, and only one pattern is found
        // because the refused ones were never stored.
        var listed = await _host.OkAsync(client, "INumberingPatternService", "Filter", new { applicationId = App, queryModel = new { label = "SR1" } });
        Assert.Equal("T.{X} S.{Y}", listed["Content"]!.Single()["NumberingMethod"]!.ToString());

        await _host.OkAsync(client, "INumberingPatternService", "Delete", new { applicationId = App, id });
        Assert.Equal("Numbering pattern was not found.", await _host.FailsAsync(client, "INumberingPatternService", "GetById", new { applicationId = App, id }));
    }

    [Fact]
    public void CountersStepAfterTheirIssuesWrapAtTheCycleEndAndRenderInTheirFormat()
    {
        // X moves up one after every three issues. Y moves each issue from 1 up to 3 and then
        // wraps. Z moves each issue and renders as a month abbreviation.
        var pattern = new NumberingPattern
        {
            NumberingMethod = "Vol.{X} No.{Y} ({Z})",
            XStepValue = 1, XIssuesPerStep = 3,
            YStepValue = 1, YIssuesPerStep = 1, YCycleStartValue = 1, YCycleEndValue = 3,
            ZStepValue = 1, ZIssuesPerStep = 1, ZValueFormat = NumberValueFormat.MonthAbbreviation
        };
        var state = new SubscriptionState { FirstIssueDate = new DateOnly(2026, 1, 1), X = new(1, 0), Y = new(1, 0), Z = new(0, 0) };
        Assert.Equal("Vol.1 No.1 (Jan)", NumberingCalculator.RenderCurrent(state, pattern).Sequence);

        var seen = new List<string>();
        // Trace from Vol.1 No.1 (Jan): steps 1 and 2 raise Y to 2 and 3. Step 3 completes X's
        // three issues, so X becomes 2 and Y wraps from 3 back to the start 1, giving Apr. Step 4
        // gives Vol.2 No.2 (May).
        for (var i = 0; i < 4; i++)
        {
            var next = NumberingCalculator.Advance(state, pattern);
            seen.Add(next.Sequence);
            state = next.State;
        }
        Assert.Equal(new[] { "Vol.1 No.2 (Feb)", "Vol.1 No.3 (Mar)", "Vol.2 No.1 (Apr)", "Vol.2 No.2 (May)" }, seen);

        var start = new SubscriptionState { FirstIssueDate = new DateOnly(2026, 1, 1), X = new(1, 0), Y = new(1, 0) };
        // Advancing four issues in one call gives the same result as four single steps. Here Z is
        // left unset in the state and still renders May.
        Assert.Equal("Vol.2 No.2 (May)", NumberingCalculator.Advance(start, pattern, 4).Sequence);
        // An XIssuesPerStep of zero is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => NumberingCalculator.Advance(start, new NumberingPattern { NumberingMethod = "{X}", XIssuesPerStep = 0 }));
    }

    [Fact]
    public async Task FrequencyDefinitionsAreStoredWithOneSidedRatiosAndKnownUnits()
    {
        var client = await _host.ClientForAsync();
        // The unit is sent as its integer value, and the description is trimmed when stored.
        var created = await _host.OkAsync(client, "IFrequencyDefinitionService", "Create",
            new { applicationId = App, model = new { description = " SR3 Weekly ", unit = 2, unitsPerIssue = 1, issuesPerUnit = 1 } });
        var id = (Guid)created["Id"]!;
        Assert.Equal("SR3 Weekly", created["Description"]!.ToString());

        // With 2 units per issue and 3 issues per unit, neither ratio is one, so the request fails
        // with an ArgumentException message naming the 'model' parameter.
        Assert.Equal("Either UnitsPerIssue or IssuesPerUnit must equal one. (Parameter 'model')", await _host.FailsAsync(client, "IFrequencyDefinitionService", "Create",
            new { applicationId = App, model = new { description = "SR3 Odd", unit = 3, unitsPerIssue = 2, issuesPerUnit = 3 } }));
        // An integer outside the known units is refused with InvalidFrequencyUnit.
        Assert.Equal("InvalidFrequencyUnit", await _host.FailsAsync(client, "IFrequencyDefinitionService", "Create",
            new { applicationId = App, model = new { description = "SR3 Unknown", unit = 9, unitsPerIssue = 1, issuesPerUnit = 1 } }));

        // Two units per issue is valid here because issuesPerUnit stays at one.
        var updated = await _host.OkAsync(client, "IFrequencyDefinitionService", "Update",
            new { applicationId = App, id, model = new { description = "SR3 Fortnightly", unit = 2, unitsPerIssue = 2, issuesPerUnit = 1 } });
        Assert.Equal(2, (int)updated["UnitsPerIssue"]!);
        var listed = await _host.OkAsync(client, "IFrequencyDefinitionService", "GetAll", new { applicationId = App });
        Assert.Contains(listed, x => x["Description"]!.ToString() == "SR3 Fortnightly");
        await _host.OkAsync(client, "IFrequencyDefinitionService", "Delete", new { applicationId = App, id });
        Assert.Equal("Frequency definition was not found.", await _host.FailsAsync(client, "IFrequencyDefinitionService", "GetById", new { applicationId = App, id }));
    }

    /// <summary>
    /// Calls GetNextDate count times, each time feeding back the date and state it just returned.
    /// The first issue date itself is not in the list. Irregular issue numbers go into the starting
    /// state as a set.
    /// </summary>
    private static List<DateOnly> NextDates(FrequencyUnit? unit, int unitsPerIssue, int issuesPerUnit, DateOnly first, int count, params int[] irregular)
    {
        var frequency = new FrequencyDefinition { Unit = unit, UnitsPerIssue = unitsPerIssue, IssuesPerUnit = issuesPerUnit };
        var state = new SubscriptionState { FirstIssueDate = first, IrregularIssueNumbers = irregular.ToHashSet() };
        var dates = new List<DateOnly>();
        var date = first;
        for (var i = 0; i < count; i++)
        {
            var next = FrequencyCalculator.GetNextDate(state, date, frequency)!;
            dates.Add(date = next.Date);
            state = next.State;
        }
        return dates;
    }

    [Fact]
    public void NextDatesFollowEachFrequencyUnit()
    {
        var monday = new DateOnly(2026, 1, 5);
        // Two days per issue from Monday 5 January gives the 7th and then the 9th.
        Assert.Equal(new[] { new DateOnly(2026, 1, 7), new DateOnly(2026, 1, 9) }, NextDates(FrequencyUnit.Day, 2, 1, monday, 2));
        // Two issues per day means each day is used twice: the next issue after Monday is on
        // Monday again, followed by two on Tuesday.
        Assert.Equal(new[] { monday, monday.AddDays(1), monday.AddDays(1) }, NextDates(FrequencyUnit.Day, 1, 2, monday, 3));
        // Three issues per week from Monday fall on Wednesday, Friday and the next Monday.
        Assert.Equal(new[] { new DateOnly(2026, 1, 7), new DateOnly(2026, 1, 9), new DateOnly(2026, 1, 12) }, NextDates(FrequencyUnit.Week, 1, 3, monday, 3));
        // Every two months from 31 January lands on 31 March and 31 May.
        Assert.Equal(new[] { new DateOnly(2026, 3, 31), new DateOnly(2026, 5, 31) }, NextDates(FrequencyUnit.Month, 2, 1, new DateOnly(2026, 1, 31), 2));
        // Two issues a month from 1 January fall on the 16th and then on 1 February.
        Assert.Equal(new[] { new DateOnly(2026, 1, 16), new DateOnly(2026, 2, 1) }, NextDates(FrequencyUnit.Month, 1, 2, new DateOnly(2026, 1, 1), 2));
        Assert.Equal(new DateOnly(2027, 1, 1), NextDates(FrequencyUnit.Year, 1, 4, new DateOnly(2026, 1, 1), 4)[3]);
        // A definition with no unit gives null instead of a date.
        Assert.Null(FrequencyCalculator.GetNextDate(new SubscriptionState { FirstIssueDate = monday }, monday, new FrequencyDefinition()));
    }

    [Fact]
    public void IrregularIssuesTakeTheirSlotAndDatesBeforeTheFirstIssueAreRefused()
    {
        var first = new DateOnly(2026, 1, 1);
        // Daily from 1 January, issue 2 is irregular and takes the 2 January slot. The regular
        // dates returned are therefore the 3rd and 4th.
        Assert.Equal(new[] { new DateOnly(2026, 1, 3), new DateOnly(2026, 1, 4) }, NextDates(FrequencyUnit.Day, 1, 1, first, 2, irregular: 2));
        var frequency = new FrequencyDefinition { Unit = FrequencyUnit.Day };
        // A current date before the first issue date is refused with ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            FrequencyCalculator.GetNextDate(new SubscriptionState { FirstIssueDate = first }, first.AddDays(-1), frequency));
        // The calculator applies the same rule as the service and refuses a definition in which
        // neither ratio is one.
        Assert.Throws<ArgumentException>(() =>
            FrequencyCalculator.GetNextDate(new SubscriptionState { FirstIssueDate = first }, first, new FrequencyDefinition { Unit = FrequencyUnit.Week, UnitsPerIssue = 2, IssuesPerUnit = 2 }));
    }
}
