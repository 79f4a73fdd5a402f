/*
 * Pins down the library search's filter rules by indexing small document sets into a fresh
 * application and querying them through ILibrarySearchService.Filter via the host. Helpers build
 * the nested shape (a query of conditions, conditions of field filters, field filters of
 * comparisons), each level carrying its own combineOperator. FindAsync reduces an answer to its
 * sorted codes. Other tests read paging, ordering and aggregations from the raw page, and one
 * consumes the variant report stream from the service resolved in a scope.
 */
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using Microsoft.Extensions.DependencyInjection;
using static GALREVAN.SLibrary.Business.Tests.Search.SearchHelpers;

namespace GALREVAN.SLibrary.Business.Tests.Search;

/// <summary>
/// The rules the library search rests on: QueryFilter operators and how filters, conditions and
/// comparisons combine, paging and sorting, and the aggregations the query models ask for.
/// </summary>
public class QueryFilterTests : IClassFixture<HostFixture>
{
    private const string Type = "srch-item";
    private readonly HostFixture _host;
    public QueryFilterTests(HostFixture host) => _host = host;

    /// <summary>Three items of a new application: a shelf, a price, an issue date, a note (blank on the second, missing on the third).</summary>
    private async Task<Guid> ItemsAsync()
    {
        // The missing and blank fields split IsNull from IsNullOrEmpty and show which operators
        // keep or drop a document that lacks the field.
        var app = Guid.NewGuid();
        await _host.IndexAsync(
            Document(app, Type, "QF-001", "Alpha river", new() { ["Name"] = "Alpha river", ["Shelf"] = "A-1", ["Price"] = 10, ["Issued"] = "2024-01-10", ["Note"] = "fragile" }),
            Document(app, Type, "QF-002", "Beta mountain", new() { ["Name"] = "Beta mountain", ["Shelf"] = "B-2", ["Price"] = 25, ["Issued"] = "2024-03-05", ["Note"] = "" }),
            Document(app, Type, "QF-003", "Gamma river", new() { ["Name"] = "Gamma river", ["Price"] = 40, ["Issued"] = "2024-06-20" }));
        return app;
    }

    /// <summary>
    /// Value defaults to empty and dataType to String, so numeric and date comparisons must pass
    /// "Int" or "DateTime" as the third argument.
    /// </summary>
    private static object Compare(string op, string value = "", string dataType = "String") => new { value, @operator = op, dataType };

    private static object Field(string fieldName, string combine, params object[] comparisons) => new { fieldName, combineOperator = combine, comparisons };

    private static object Condition(string combine, params object[] filters) => new { combineOperator = combine, filters };

    private static object Query(string combine, params object[] conditions) => new { combineOperator = combine, conditions };

    /// <summary>
    /// pageSize 50 puts every seeded item on one page, and Codes sorts ordinally, so assertions
    /// check membership rather than the search's own order.
    /// </summary>
    private async Task<List<string>> FindAsync(Guid app, object filters, string objectType = Type) =>
        Codes(await _host.SearchAsync(new { applicationId = app, objectType, filters, pageSize = 50 }));

    /// <summary>
    /// Wraps one comparison in a single field, condition and query, all joined by And.
    /// </summary>
    private Task<List<string>> FindAsync(Guid app, string field, object comparison) =>
        FindAsync(app, Query("And", Condition("And", Field(field, "And", comparison))));

    [Fact]
    public async Task EachOperatorSelectsTheItemsItDescribes()
    {
        var app = await ItemsAsync();
        // NotEqual A-1 keeps QF-003 even though it has no shelf. LessThanOrEqual B-2 on a string
        // compares as text, taking A-1 and B-2 but not the shelf-less QF-003. In accepts the space
        // after the comma in "A-1, B-2". GreaterThanOrEqual on the date includes QF-002's own
        // 2024-03-05.
        var expected = new (string Field, object Compare, string[] Codes)[]
        {
            ("Shelf", Compare("Equal", "A-1"), ["QF-001"]),
            ("Shelf", Compare("NotEqual", "A-1"), ["QF-002", "QF-003"]),
            ("Name", Compare("Contains", "river"), ["QF-001", "QF-003"]),
            ("Name", Compare("NotContains", "river"), ["QF-002"]),
            ("Shelf", Compare("StartsWith", "B"), ["QF-002"]),
            ("Note", Compare("EndsWith", "gile"), ["QF-001"]),
            ("Price", Compare("GreaterThan", "10", "Int"), ["QF-002", "QF-003"]),
            ("Price", Compare("LessThanOrEqual", "25", "Int"), ["QF-001", "QF-002"]),
            ("Issued", Compare("GreaterThanOrEqual", "2024-03-05", "DateTime"), ["QF-002", "QF-003"]),
            ("Shelf", Compare("LessThanOrEqual", "B-2"), ["QF-001", "QF-002"]),
            ("Shelf", Compare("In", "A-1, B-2"), ["QF-001", "QF-002"]),
            ("Shelf", Compare("NotIn", "A-1,B-2"), ["QF-003"]),
            ("Shelf", Compare("IsNull"), ["QF-003"]),
            ("Shelf", Compare("IsNotNull"), ["QF-001", "QF-002"]),
            ("Note", Compare("IsNullOrEmpty"), ["QF-002", "QF-003"]),
            ("Note", Compare("IsNotNullOrEmpty"), ["QF-001"]),
            // A blank value leaves the comparison out, and with it the whole filter.
            ("Shelf", Compare("Equal", " "), ["QF-001", "QF-002", "QF-003"]),
        };
        // The failure message names the field and the serialized comparison, so a failing row can
        // be found in the table.
        foreach (var (field, compare, codes) in expected)
            Assert.True(codes.SequenceEqual(await FindAsync(app, field, compare)), $"{field} {Newtonsoft.Json.JsonConvert.SerializeObject(compare)}");
    }

    [Fact]
    public async Task ComparisonsFieldsAndConditionsCombineByTheirOwnOperators()
    {
        var app = await ItemsAsync();
        // Comparisons of one field.
        Assert.Equal(["QF-001", "QF-002"], await FindAsync(app, Query("And", Condition("And",
            Field("Shelf", "Or", Compare("Equal", "A-1"), Compare("Equal", "B-2"))))));
        // Prices 10, 25 and 40 tested against >10 and <40 leave only 25, so only QF-002.
        Assert.Equal(["QF-002"], await FindAsync(app, Query("And", Condition("And",
            Field("Price", "And", Compare("GreaterThan", "10", "Int"), Compare("LessThan", "40", "Int"))))));
        // Fields of one condition.
        Assert.Equal(["QF-001", "QF-003"], await FindAsync(app, Query("And", Condition("Or",
            Field("Shelf", "And", Compare("Equal", "A-1")), Field("Price", "And", Compare("GreaterThan", "30", "Int"))))));
        // Both fields must hold: of the two river items only QF-003 is priced over 30. The Or
        // above added QF-001 through its shelf instead.
        Assert.Equal(["QF-003"], await FindAsync(app, Query("And", Condition("And",
            Field("Name", "And", Compare("Contains", "river")), Field("Price", "And", Compare("GreaterThan", "30", "Int"))))));
        // Conditions of the query.
        var shelfB = Condition("And", Field("Shelf", "And", Compare("Equal", "B-2")));
        var priceFrom25 = Condition("And", Field("Price", "And", Compare("GreaterThanOrEqual", "25", "Int")));
        // Or over the conditions gives QF-002 by shelf plus QF-003 by price; And keeps only
        // QF-002, which meets both.
        Assert.Equal(["QF-002", "QF-003"], await FindAsync(app, Query("Or", shelfB, priceFrom25)));
        Assert.Equal(["QF-002"], await FindAsync(app, Query("And", shelfB, priceFrom25)));
    }

    [Fact]
    public async Task ACodeSuffixFilterTakesThePrefixFilterWithItOrAsksForNoPrefix()
    {
        // CodeSuffix 7 alone matches only the document with no CodePrefix, not BD0007 or TN0007.
        // Adding a CodePrefix filter narrows it to that prefix, and a prefix filter alone takes
        // every suffix.
        var app = Guid.NewGuid();
        await _host.IndexAsync(
            Document(app, Type, "BD0007", metadata: new() { ["CodePrefix"] = "BD", ["CodeSuffix"] = 7 }),
            Document(app, Type, "TN0007", metadata: new() { ["CodePrefix"] = "TN", ["CodeSuffix"] = 7 }),
            Document(app, Type, "0007", metadata: new() { ["CodeSuffix"] = 7 }),
            Document(app, Type, "BD0008", metadata: new() { ["CodePrefix"] = "BD", ["CodeSuffix"] = 8 }));
        var suffix7 = Field("CodeSuffix", "And", Compare("Equal", "7"));

        Assert.Equal(["0007"], await FindAsync(app, Query("And", Condition("And", suffix7))));
        Assert.Equal(["BD0007"], await FindAsync(app, Query("And", Condition("And", Field("CodePrefix", "And", Compare("Equal", "BD")), suffix7))));
        Assert.Equal(["BD0007", "BD0008"], await FindAsync(app, Query("And", Condition("And", Field("CodePrefix", "And", Compare("Equal", "BD"))))));
    }

    [Fact]
    public async Task ReaderCardFiltersReadCodeAndNameFromTheDocumentItselfIgnoringCase()
    {
        var app = Guid.NewGuid();
        // These cards carry no Name property, so Name filters match the document title and Code
        // filters the document code.
        await _host.IndexAsync(
            Document(app, "user-card", "QFC0011", "Nguyen Van An", new() { ["PhoneNumber"] = "0901*22" }),
            Document(app, "user-card", "QFC0012", "Tran Thi Binh", new() { ["PhoneNumber"] = "0901722" }),
            Document(app, "user-card", "QFX0013", "Nguyen Thi Cuc"));

        // A leading space and lowercase text still match, so the value is expected to be trimmed
        // and compared without case.
        Assert.Equal(["QFC0011", "QFC0012"], await FindAsync(app, Query("And", Condition("And", Field("Code", "And", Compare("StartsWith", " qfc")))), "user-card"));
        Assert.Equal(["QFC0012"], await FindAsync(app, Query("And", Condition("And", Field("Code", "And", Compare("Equal", " qfc0012 ")))), "user-card"));
        // Code and phone contain the text as it is: a * in it is a character to find, not a wildcard.
        Assert.Equal(["QFC0011"], await FindAsync(app, Query("And", Condition("And", Field("PhoneNumber", "And", Compare("Contains", "1*2")))), "user-card"));
        Assert.Equal(["QFC0011", "QFX0013"], await FindAsync(app, Query("And", Condition("And", Field("Name", "And", Compare("Contains", "nguyen")))), "user-card"));
        Assert.Equal(["QFC0012"], await FindAsync(app, Query("And", Condition("And", Field("Name", "And", Compare("Equal", "tran thi binh")))), "user-card"));
    }

    [Fact]
    public async Task PagesFollowTheSortAndANameSearchRanksTheClosestCardFirst()
    {
        var app = Guid.NewGuid();
        // The five documents hold only their codes PG-1 to PG-5, so their order comes from the
        // sort alone.
        await _host.IndexAsync(Enumerable.Range(1, 5).Select(i => Document(app, Type, $"PG-{i}")).ToArray());

        // Ascending by code, page 2 of size 2 holds the third and fourth items. Five records at
        // two per page make 3 pages.
        var page = await _host.SearchAsync(new { applicationId = app, objectType = Type, sort = "+code", currentPage = 2, pageSize = 2 });
        // Content is read directly, not through Codes, which would sort and hide the order under
        // test.
        Assert.Equal(["PG-3", "PG-4"], page["Content"]!.Select(d => d["Code"]!.ToString()));
        Assert.Equal([5, 3, 2], new[] { "TotalRecords", "TotalPages", "CurrentPage" }.Select(k => (int)page[k]!));
        // Descending, the pages run PG-5 PG-4, PG-3 PG-2, then PG-1 alone on page 3.
        var last = await _host.SearchAsync(new { applicationId = app, objectType = Type, sort = "-code", currentPage = 3, pageSize = 2 });
        Assert.Equal(["PG-1"], last["Content"]!.Select(d => d["Code"]!.ToString()));

        var cards = Guid.NewGuid();
        await _host.IndexAsync(
            Document(cards, "user-card", "RK-1", "An Van Nguyen"),
            Document(cards, "user-card", "RK-2", "Nguyen Van An"),
            Document(cards, "user-card", "RK-3", "Le Thi Hoa"));
        var ranked = await _host.SearchAsync(new
        {
            applicationId = cards, objectType = "user-card", sort = "+code",
            filters = Query("And", Condition("And", Field("Name", "And", Compare("Contains", "Nguyen Van An"))))
        });
        // +code would put RK-1 first, but RK-2, whose name is the searched text word for word, is
        // expected first. RK-3 does not match.
        Assert.Equal(["RK-2", "RK-1"], ranked["Content"]!.Select(d => d["Code"]!.ToString()));
    }

    [Fact]
    public async Task TheVariantReportReadsEveryMatchingCopyOncePageAfterPage()
    {
        var app = Guid.NewGuid();
        // Every tenth index (45 copies) goes on shelf X, leaving 405 on Y.
        var copies = Enumerable.Range(0, 450).Select(i => Document(app, "variant", $"VR{i:0000}", properties: new() { ["Shelf"] = i % 10 == 0 ? "X" : "Y" })).ToArray();
        await _host.IndexAsync(copies);

        using var scope = _host.Scope();
        var search = scope.ServiceProvider.GetRequiredService<ILibrarySearchService>();
        // The filter sets only FieldName and a Value, with no operator or data type, and is
        // expected to select the Y copies.
        var onShelfY = new QueryFilter { Conditions = [new FilterCondition { Filters = [new FieldFilter { FieldName = "Shelf", Comparisons = [new CompareModel { Value = "Y" }] }] }] };
        var batches = new List<IReadOnlyList<Guid>>();
        // The report yields batches of ids as an async stream; the test collects each batch to
        // check both the batch sizes and the ids.
        await foreach (var batch in search.ReadVariantReportIdsAsync(app, onShelfY)) batches.Add(batch);

        // 405 ids arrive as two full batches of 200 and a last batch of 5.
        Assert.Equal([200, 200, 5], batches.Select(b => b.Count));
        // Both id lists are sorted before comparing, so every Y copy must appear, and a repeated
        // id would make the lists unequal.
        Assert.Equal(copies.Where((_, i) => i % 10 != 0).Select(c => Guid.Parse(c.Id)).Order(), batches.SelectMany(b => b).Order());
    }

    [Fact]
    public async Task AggregationsCountTheValuesOfTheMatchingDocuments()
    {
        var app = await ItemsAsync();
        // QF-004 adds a second A-1 shelf priced 10, so the river filter matches QF-001, QF-003 and
        // QF-004.
        await _host.IndexAsync(Document(app, Type, "QF-004", "Delta river", new() { ["Name"] = "Delta river", ["Shelf"] = "A-1", ["Price"] = 10 }));

        // The library search model: addition properties by GroupNames, document fields by GroupFieldNames.
        var found = await _host.SearchAsync(new
        {
            applicationId = app, objectType = Type, groupNames = new[] { "Shelf" }, groupFieldNames = new[] { "additionProperties.Price" },
            filters = Query("And", Condition("And", Field("Name", "And", Compare("Contains", "river"))))
        });
        // QF-003 has no shelf and adds no bucket, so Shelf_count is A-1: 2. The Price buckets are
        // 10 from QF-001 and QF-004 and 40 from QF-003.
        Assert.Equal(new Dictionary<string, int> { ["A-1"] = 2 }, found["ExtraData"]!["Shelf_count"]!.ToObject<Dictionary<string, int>>());
        Assert.Equal(new Dictionary<string, int> { ["10"] = 2, ["40"] = 1 }, found["ExtraData"]!["additionProperties.Price_count"]!.ToObject<Dictionary<string, int>>());

        // The file search model asks for them in its Property: group names keyed as named, fields by their count name.
        var files = await _host.OkAsync("ILibrarySearchService", "FilterSearchDocument", new
        {
            applicationId = app,
            query = new
            {
                applicationId = app, type = Type,
                property = new Dictionary<string, string> { ["GroupNames"] = "[\"Shelf\"]", ["GroupFieldNames"] = "[\"code.keyword\"]", ["Price"] = "10" }
            }
        });
        // Here the Price=10 property narrows the results to QF-001 and QF-004. Group names come
        // back under their own key without _count, and both group lists are passed as JSON arrays
        // inside strings.
        Assert.Equal(new Dictionary<string, int> { ["A-1"] = 2 }, files["ExtraData"]!["Shelf"]!.ToObject<Dictionary<string, int>>());
        Assert.Equal(new Dictionary<string, int> { ["QF-001"] = 1, ["QF-004"] = 1 }, files["ExtraData"]!["code.keyword_count"]!.ToObject<Dictionary<string, int>>());
    }
}
