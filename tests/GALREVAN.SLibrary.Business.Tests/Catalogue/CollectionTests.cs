/*
 * Tests of book collections and of the URLs records, collection nodes and categories are filed
 * under, run against one HostFixture shared by all tests of the class. Most calls go to services
 * named by string through the fixture's HTTP client: OkAsync yields the JSON result, and
 * FailsAsync the error text the assertions compare. A few checks resolve services directly in a
 * scope from _host.Scope(). The host and its data stay alive across the tests, so each test uses
 * its own codes; filters by code and Single() calls then see only that test's rows.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.UrlMng.Business;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Catalogue;

/// <summary>Book collections, their hooks and membership, and the URL generators (CAT9-CAT11).</summary>
public class CollectionTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public CollectionTests(HostFixture host) => _host = host;

    private object App => _host.ApplicationId;

    /// <summary>
    /// Always sends type "2"; CollectionCodesAreTrimmedUniqueAndFollowedByTheMembershipRows shows
    /// that type "9" is refused, so a new collection type would have to be accepted by the service
    /// before this helper could use it.
    /// </summary>
    private Task<JToken> CreateAsync(HttpClient client, string code, string name) =>
        _host.OkAsync(client, "IBookCollectionsService", "Create", new { applicationId = App, request = new { code, name, type = "2" } });

    /// <summary>
    /// Each call opens its own scope and looks up the URL stored for the object type and the id as
    /// a string. It returns null when FindByObjectAsync finds nothing, which the reader-type check
    /// in the URL generator test relies on.
    /// </summary>
    private async Task<string?> UrlAsync(string objectType, Guid id)
    {
        using var scope = _host.Scope();
        return (await scope.ServiceProvider.GetRequiredService<IUrlMngService>().FindByObjectAsync(_host.ApplicationId, objectType, id.ToString()))?.Uri;
    }

    /// <summary>
    /// Follows one collection from create through update to delete, checking the stored URL, the
    /// listing and the audit lines after each step.
    /// </summary>
    [Fact]
    public async Task CollectionIsCreatedWithItsUrlUpdatedAndDeletedWithAnAuditEntry()
    {
        var client = await _host.ClientForAsync();
        // Only lines written after this call are captured. The provider stays on the host's logger
        // factory, so later tests of the class also feed it.
        var audit = _host.CaptureAudit();
        var created = await CreateAsync(client, "CL1", "Sách quý hiếm");
        var id = (Guid)created["Id"]!;
        // The URL is made from the name, not the code: "Sách quý hiếm" loses its diacritics, is
        // lower-cased and gets hyphens for spaces, giving "sach-quy-hiem" under /thu-vien/.
        Assert.Equal("/thu-vien/sach-quy-hiem.html", await UrlAsync("CollectionEntity", id));

        var updated = await _host.OkAsync(client, "IBookCollectionsService", "Update",
            new { applicationId = App, id, request = new { code = "CL1", name = "Sách cổ", type = "2", sortOrder = 3 } });
        Assert.Equal(3, (int)updated["SortOrder"]!);
        // Single() requires exactly one audit line for this rename. The line must contain the old
        // name the way System.Text.Json serialises it by default: in quotes, with the accented
        // letters escaped.
        Assert.Contains(System.Text.Json.JsonSerializer.Serialize("Sách quý hiếm"), audit.Lines.Single(x => x.Contains("Cập nhật bộ sưu tập sách Sách cổ thành công: CL1")));
        // Renaming moves the URL as well: "Sách cổ" now gives "/thu-vien/sach-co.html".
        Assert.Equal("/thu-vien/sach-co.html", await UrlAsync("CollectionEntity", id));
        var listed = await _host.OkAsync(client, "IBookCollectionsService", "Filter", new { applicationId = App, queryModel = new { code = "CL1" } });
        Assert.Equal("Sách cổ", listed["Content"]!.Single()["Name"]!.ToString());

        await _host.OkAsync(client, "IBookCollectionsService", "Delete", new { applicationId = App, id });
        Assert.Contains(audit.Lines, x => x.Contains("Xóa bộ sưu tập sách Sách cổ thành công: CL1"));
        // After the delete, GetById fails with this message instead of returning the collection.
        Assert.Equal("Collection was not found.", await _host.FailsAsync(client, "IBookCollectionsService", "GetById", new { applicationId = App, id }));
    }

    [Fact]
    public async Task RecordAddedToACollectionIsListedInItReadAsItsMemberAndFiledUnderItsUrl()
    {
        var client = await _host.ClientForAsync();
        var collectionId = (Guid)(await CreateAsync(client, "CL2", "Văn học"))["Id"]!;
        var recordId = (Guid)(await _host.RecordAsync(client, "CL2-REC", "Truyện Kiều"))["Id"]!;
        // Before the record joins a collection, its URL sits directly under the library root and
        // is built from its lower-cased code.
        Assert.Equal("/thu-vien/cl2-rec.html", await UrlAsync("NodeTypeFilenetRecord", recordId));
        // The test waits until the record search finds the new record before it changes the
        // record's membership.
        await HostFixture.EventuallyAsync(() => _host.SearchRecordsAsync(new FilenetRecordQueryModel { Code = "CL2-REC" }), x => x.Count > 0);

        // One known record id and one random id are sent. Only the known id comes back in
        // ProcessedNodeIds, so an unknown id is left out and the call still succeeds.
        var added = await _host.OkAsync(client, "IBookCollectionsMapNodesService", "AddNodesToCollection",
            new { applicationId = App, collectionId, nodeIds = new[] { recordId, Guid.NewGuid() } });
        Assert.Equal(recordId, (Guid)added["ProcessedNodeIds"]!.Single());

        // This call finds the collection by collectionCode; the later calls use collectionId. The
        // test expects both lookups to work.
        var members = await _host.OkAsync(client, "IBookCollectionsMapNodesService", "GetNodesByCollection",
            new { applicationId = App, collectionCode = "CL2", queryModel = new { } });
        Assert.Equal(collectionId, (Guid)members["Content"]!.Single()["RecordCollectionId"]!);
        var filtered = await _host.OkAsync(client, "IFilenetRecordService", "Filter",
            new { applicationId = App, queryModel = new { recordCollectionId = collectionId } });
        Assert.Equal(recordId, (Guid)filtered["Content"]!.Single()["Id"]!);
        Assert.Equal(collectionId, (Guid)filtered["Content"]!.Single()["RecordCollectionId"]!);
        var collection = await _host.OkAsync(client, "IBookCollectionsService", "Filter", new { applicationId = App, queryModel = new { code = "CL2" } });
        Assert.Equal(1, (int)collection["Content"]!.Single()["NumberOfItems"]!);
        // As a member, the record's URL is nested under the collection code:
        // "/thu-vien/cl2/cl2-rec.html".
        Assert.Equal("/thu-vien/cl2/cl2-rec.html", await UrlAsync("NodeTypeFilenetRecord", recordId));
        Assert.Equal(["CL2-REC"], await HostFixture.EventuallyAsync(() => _host.SearchRecordsAsync(new FilenetRecordQueryModel { RecordCollectionId = collectionId }), x => x.Count > 0));

        var secondId = (Guid)(await _host.RecordAsync(client, "CL2-REC2", "Lục Vân Tiên"))["Id"]!;
        await _host.OkAsync(client, "IBookCollectionsMapNodesService", "AddNodesToCollection",
            new { applicationId = App, collectionId, nodeIds = new[] { secondId } });
        // Page 2 with a page size of 1, out of two members, is expected to hold the record that
        // was added second.
        var page2 = await _host.OkAsync(client, "IBookCollectionsMapNodesService", "GetNodesByCollection",
            new { applicationId = App, collectionId, queryModel = new { currentPage = 2, pageSize = 1 } });
        Assert.Equal(2, (int)page2["TotalRecords"]!);
        Assert.Equal(secondId, (Guid)page2["Content"]!.Single()["Id"]!);

        // Removing both members empties the collection and clears the record's
        // RecordCollectionExtras. It also moves the URL back to the root form it had before the
        // record joined.
        await _host.OkAsync(client, "IBookCollectionsMapNodesService", "RemoveNodesFromCollection",
            new { applicationId = App, collectionId, nodeIds = new[] { recordId, secondId } });
        members = await _host.OkAsync(client, "IBookCollectionsMapNodesService", "GetNodesByCollection",
            new { applicationId = App, collectionId, queryModel = new { } });
        Assert.Empty(members["Content"]!);
        var record = await _host.OkAsync(client, "IFilenetRecordService", "GetById", new { applicationId = App, id = recordId });
        Assert.Empty(record["RecordCollectionExtras"]!);
        Assert.Equal("/thu-vien/cl2-rec.html", await UrlAsync("NodeTypeFilenetRecord", recordId));
    }

    /// <summary>
    /// Calls the NodeEntity URL generator directly, then saves two categories and checks which of
    /// them get a URL.
    /// </summary>
    [Fact]
    public async Task UrlGeneratorsFileRecordsCollectionNodesAndArchiveTypesUnderTheLibraryRoot()
    {
        using var scope = _host.Scope();
        var nodes = scope.ServiceProvider.GetRequiredService<IUrlGenerator<NodeEntity>>();
        // "AB 12" is lower-cased and its space becomes a hyphen, giving ab-12.
        Assert.Equal("/thu-vien/ab-12.html", nodes.GenerateUri("NodeTypeFilenetRecord", new NodeEntity { Type = "filenet-record", Code = "AB 12" }));
        // A collection node's URL is its code as a slug plus six digits, so the test matches a
        // pattern instead of an exact string.
        Assert.Matches(@"^/thu-vien/tap-san-\d{6}\.html$", nodes.GenerateUri("NodeTypeFilenetRecordCollection", new NodeEntity { Type = "filenet-record-collection", Code = "Tập san" }));
        // A node reached through the "NodeEntity" object type is not placed under /thu-vien.
        Assert.Equal("/folder-1.html", nodes.GenerateUri("NodeEntity", new NodeEntity { Type = "folder", Code = "folder-1" }));

        var client = await _host.ClientForAsync();
        var archiveType = await _host.OkAsync(client, "IBaseCategoryService", "Save", new { applicationId = App, category = new { type = "filenet-archive-type", code = "Sach Quy" } });
        var readerType = await _host.OkAsync(client, "IBaseCategoryService", "Save", new { applicationId = App, category = new { type = "reader-type", code = "Sach Quy" } });
        Assert.Equal("/thu-vien/sach-quy.html", await UrlAsync("BaseCategoryEntity", (Guid)archiveType["Id"]!));
        // Both categories share the code "Sach Quy", but only the filenet-archive-type one gets a
        // URL; for the reader-type category UrlAsync returns null.
        Assert.Null(await UrlAsync("BaseCategoryEntity", (Guid)readerType["Id"]!));
    }

    [Fact]
    public async Task CollectionCodesAreTrimmedUniqueAndFollowedByTheMembershipRows()
    {
        var client = await _host.ClientForAsync();
        // The code is sent with spaces around it; the create at the next step finds it by "CL4-A",
        // which shows the stored code was trimmed.
        var first = (Guid)(await CreateAsync(client, " CL4-A ", "First"))["Id"]!;
        var second = (Guid)(await CreateAsync(client, "CL4-B", "Second"))["Id"]!;

        // A create with a code in use saves onto that collection instead of adding a second one.
        var again = await CreateAsync(client, "CL4-A", "First again");
        Assert.Equal(first, (Guid)again["Id"]!);
        // Update, unlike Create, refuses a code that another collection already has.
        Assert.Equal("A collection with the same code already exists.", await _host.FailsAsync(client, "IBookCollectionsService", "Update",
            new { applicationId = App, id = second, request = new { code = "CL4-A", name = "Second", type = "2" } }));
        Assert.Equal("Collection type is invalid. (Parameter 'request')", await _host.FailsAsync(client, "IBookCollectionsService", "Create",
            new { applicationId = App, request = new { code = "CL4-C", name = "Third", type = "9" } }));

        var recordId = (Guid)(await _host.RecordAsync(client, "CL4-REC", "Member"))["Id"]!;
        // One call puts the record into both collections.
        await _host.OkAsync(client, "IBookCollectionsMapNodesService", "AddNodeToCollections",
            new { applicationId = App, collectionIds = new[] { first, second }, nodeId = recordId });
        await _host.OkAsync(client, "IBookCollectionsService", "Update",
            new { applicationId = App, id = first, request = new { code = "CL4-Z", name = "First", type = "2" } });
        using var scope = _host.Scope();
        var rows = await scope.ServiceProvider.GetRequiredService<IBookCollectionsMapNodesRepository>().FindByNodeIdForUpdateAsync(_host.ApplicationId, recordId);
        // Renaming the first collection's code to CL4-Z rewrites the CollectionCode of its
        // membership rows. The codes are sorted because the order of the repository's rows is not
        // part of the check.
        Assert.Equal(new[] { "CL4-B", "CL4-Z" }, rows.Select(x => x.CollectionCode).OrderBy(x => x));
    }
}
