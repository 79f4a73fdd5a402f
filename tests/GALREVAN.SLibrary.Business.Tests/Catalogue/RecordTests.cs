/*
 * Exercises catalogue records over HTTP and through services resolved from a scope. A record is
 * saved, read, text-searched and deleted. Its entry in the search index is waited on and filtered
 * by creation date. Search profiles are created, listed and deleted, and each change is written
 * into the "marc21-mapping" meta class. The last test reindexes directly to show that the mapped
 * field feeds the indexed Title.
 */
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Business;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Interceptors;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.SLibrary.Business.SearchServices;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Catalogue;

/// <summary>Catalogue records, their search index and search profiles (CAT6-CAT8).</summary>
public class RecordTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public RecordTests(HostFixture host) => _host = host;

    /// <summary>
    /// Typed as object so it fits the anonymous request bodies.
    /// </summary>
    private object App => _host.ApplicationId;

    [Fact]
    public async Task RecordIsSavedReadListedAndDeleted()
    {
        var client = await _host.ClientForAsync();
        var saved = await _host.OkAsync(client, "IFilenetRecordService", "Save", new
        {
            applicationId = App, model = new { code = "RC1-REC", catalogRecord = new Dictionary<string, string> { ["245a"] = "Sông núi", ["100a"] = "Nguyễn Trãi" } }
        });
        var id = (Guid)saved["Id"]!;

        var read = await _host.OkAsync(client, "IFilenetRecordService", "GetById", new { applicationId = App, id });
        Assert.Equal("Sông núi", read["Title"]!.ToString());
        Assert.Equal("Nguyễn Trãi", read["Authors"]!.Single().ToString());

        var listed = await _host.OkAsync(client, "IFilenetRecordService", "Filter",
            new { applicationId = App, queryModel = new { listTextSearch = new[] { "nguyễn trãi" } } });
        Assert.Equal(id, (Guid)listed["Content"]!.Single()["Id"]!);

        // Delete returns the removed nodes, so the caller gets back the deleted record's code.
        var deleted = await _host.OkAsync(client, "IFilenetRecordService", "Delete", new { applicationId = App, ids = new[] { id } });
        Assert.Equal("RC1-REC", deleted.Single()["Code"]!.ToString());
        Assert.Equal("NodeNotFound", await _host.FailsAsync(client, "IFilenetRecordService", "GetById", new { applicationId = App, id }));
    }

    [Fact]
    public async Task SavedRecordIsIndexedFoundByDateAndLeavesTheIndexWhenDeleted()
    {
        var client = await _host.ClientForAsync();
        var id = (Guid)(await _host.RecordAsync(client, "RC2-REC", "Indexed record"))["Id"]!;

        // Indexing happens after the save returns, so the search is repeated until it finds
        // something. EventuallyAsync returns the last answer even when the wait runs out, and the
        // assertion that follows then reports the failure.
        var found = await HostFixture.EventuallyAsync(() => _host.SearchRecordsAsync(new FilenetRecordQueryModel { Code = "RC2-REC" }), x => x.Count > 0);
        Assert.Equal("RC2-REC", found.Single());
        // CreatedOnDateFrom a day back includes the record just created, and a day ahead excludes
        // it.
        Assert.Single(await _host.SearchRecordsAsync(new FilenetRecordQueryModel { Code = "RC2-REC", CreatedOnDateFrom = DateTime.UtcNow.AddDays(-1) }));
        Assert.Empty(await _host.SearchRecordsAsync(new FilenetRecordQueryModel { Code = "RC2-REC", CreatedOnDateFrom = DateTime.UtcNow.AddDays(1) }));

        await _host.OkAsync(client, "IFilenetRecordService", "Delete", new { applicationId = App, ids = new[] { id } });
        // Removal from the index is asynchronous as well, so the test waits for an empty answer.
        var gone = await HostFixture.EventuallyAsync(() => _host.SearchRecordsAsync(new FilenetRecordQueryModel { Code = "RC2-REC" }), x => x.Count == 0);
        Assert.Empty(gone);
    }

    [Fact]
    public async Task SearchProfilesAreFieldsOfTheMarcMappingAndReindexTheRecords()
    {
        var client = await _host.ClientForAsync();
        using (var scope = _host.Scope())
            await scope.ServiceProvider.GetRequiredService<IMetaClassService>().SaveAsync(_host.ApplicationId, new MetaClass
            {
                Code = "marc21-mapping", Name = "MARC 21",
                MetaFields = new List<MetaField> { new("Title") { AllowSearch = true, SortOrder = 2, FieldSelectionValues = new() { new() { Key = "k", Value = "245a" } } } }
            });

        // A null profileCode creates a new profile. The code comes back as the upper-cased field
        // name, "AUTHOR".
        var saved = await _host.OkAsync(client, "IFilenetRecordSearchProfileService", "Save", new
        {
            applicationId = App, profileCode = (string?)null,
            model = new { fieldName = "Author", displayName = "Tác giả", sortOrder = 1, marcFields = new[] { "100a", "100A", " " } }
        });
        Assert.Equal("AUTHOR", saved["Code"]!.ToString());

        var listed = await _host.OkAsync(client, "IFilenetRecordSearchProfileService", "List", new { applicationId = App });
        Assert.Equal(new[] { "AUTHOR", "TITLE" }, listed.Select(x => x["Code"]!.ToString()));
        using (var scope = _host.Scope())
        {
            var mapping = await scope.ServiceProvider.GetRequiredService<IMetaClassService>().FindByCodeAsync(_host.ApplicationId, "marc21-mapping");
            // Profiles are stored as fields of the mapping meta class, so the new Author field
            // appears there with its MARC subfields.
            Assert.Equal(new[] { "100a" }, mapping!.MetaFields!.Single(x => x.FieldName == "Author").FieldSelectionValues!.Select(x => x.Value));
        }

        // Deleting with "author" in lower case removes the "AUTHOR" profile. A second delete then
        // fails with the not-found message.
        await _host.OkAsync(client, "IFilenetRecordSearchProfileService", "Delete", new { applicationId = App, profileCode = "author" });
        listed = await _host.OkAsync(client, "IFilenetRecordSearchProfileService", "List", new { applicationId = App });
        Assert.Equal("TITLE", listed.Single()["Code"]!.ToString());
        Assert.Equal("Catalog search profile was not found.",
            await _host.FailsAsync(client, "IFilenetRecordSearchProfileService", "Delete", new { applicationId = App, profileCode = "author" }));

        // The reindex the profile change queued indexes records by the mapping: "Title" from 245a.
        var id = (Guid)(await _host.RecordAsync(client, "RC3-REC", "Mapped title"))["Id"]!;
        using (var scope = _host.Scope())
            await scope.ServiceProvider.GetRequiredService<FilenetRecordSearchIndexJob>().ReindexAsync(_host.ApplicationId, 1);
        using (var scope = _host.Scope())
        {
            var result = await scope.ServiceProvider.GetRequiredService<ILibrarySearchService>().FilterAsync(
                new FilenetRecordQueryModel { ApplicationId = _host.ApplicationId, ObjectType = "filenet-record", Code = "RC3-REC" });
            Assert.Equal("Mapped title", result.Content.Single().Title);
        }
    }
}
