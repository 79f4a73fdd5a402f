/*
 * Tests of the copies (variants) of catalogue records, on one HostFixture shared by the class.
 * Each test first makes a warehouse and a record through CatalogueHelpers. It then creates copies
 * through IVariantService or IVariantBatchService and checks the stored copies, the record they
 * change and the search index. Copy codes are the prefix followed by numberNext, numberNext+1 and
 * so on, padded with zeros to the padding width. Results of searches and of background work are
 * polled with HostFixture.EventuallyAsync until a condition holds. Each test uses its own prefix
 * and warehouse, because the data stays between tests.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Catalogue;

/// <summary>Copies (ĐKCB) of catalogue records: creation, batch creation, the copy search index (CAT1-CAT3).</summary>
public class CopyTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public CopyTests(HostFixture host) => _host = host;

    private object App => _host.ApplicationId;

    /// <summary>
    /// Variant search with allowNodeStoreFallback set to false. The callers poll it until the
    /// copies they expect appear or disappear.
    /// </summary>
    private Task<JToken> SearchAsync(HttpClient client, object query) =>
        _host.OkAsync(client, "IVariantService", "Filter", new { applicationId = App, queryModel = query, allowNodeStoreFallback = false });

    [Fact]
    public async Task CopiesCreatedUnderARecordAreStoredFoundAndListedInTheRecordHoldings()
    {
        var client = await _host.ClientForAsync();
        var warehouse = await _host.WarehouseAsync("Kho CP1");
        var record = await _host.RecordAsync(client, "CP1-REC", "Copies of a record");
        var recordId = (Guid)record["Id"]!;

        // numberNext 7 with count 2 and padding 4 gives CPA0007 and CPA0008, in that order.
        var copies = await _host.CopiesAsync(client, recordId, warehouse, "CPA", 7, 2);
        Assert.Equal(new[] { "CPA0007", "CPA0008" }, copies.Select(x => x["Code"]!.ToString()));
        Assert.All(copies, x => Assert.Equal(recordId, (Guid)x["ParentId"]!));

        // The code is sent in lower case and the copy is still found, so the lookup ignores case.
        var found = await _host.OkAsync(client, "IVariantService", "FindByCode", new { applicationId = App, code = "cpa0008" });
        Assert.Equal("Copies of a record", found["Name"]!.ToString());
        // The copy's 952b field holds the warehouse id. FieldValueTexts shows it resolved to the
        // warehouse name.
        Assert.Contains(found["MetadataObj"]!, f => f["FieldName"]!.ToString() == "952b" && f["FieldValueTexts"]!.ToString() == "Kho CP1");

        var stored = await _host.OkAsync(client, "IFilenetRecordService", "GetById", new { applicationId = App, id = recordId });
        var holdings = stored["MetadataContentObj"]!.First(f => f["FieldName"]!.ToString() == "852j")["FieldValues"]!.ToString();
        // Creating copies writes their codes into the record's 852j field. The test expects this
        // exact text, including the leading space and the trailing semicolon.
        Assert.Equal(" CPA0007,CPA0008;", holdings);

        // The record listing's warehouse summary (search engine on) counts the indexed copies per warehouse.
        var summary = await HostFixture.EventuallyAsync(async () =>
        {
            using var scope = _host.Scope();
            // The summary is keyed by record id. The polling condition waits until both copies are
            // counted across all warehouses.
            var summaries = await scope.ServiceProvider.GetRequiredService<ILibrarySearchService>().GetCatalogWarehouseSummaryAsync(_host.ApplicationId, new[] { recordId });
            return summaries[recordId];
        }, x => x.Sum(w => w.TotalCount) == 2);
        Assert.Equal(warehouse.ToString(), summary.Single().WarehouseId);
        Assert.Equal("Kho CP1", summary.Single().WarehouseName);
        // Both new copies count as available.
        Assert.Equal(2, summary.Single().AvailableCount);
    }

    [Fact]
    public async Task SavedCopyIsFoundByCopySearchAndListedUnderItsRecordOnly()
    {
        var client = await _host.ClientForAsync();
        var warehouse = await _host.WarehouseAsync("Kho CP2");
        var first = (Guid)(await _host.RecordAsync(client, "CP2-REC1", "First record"))["Id"]!;
        var second = (Guid)(await _host.RecordAsync(client, "CP2-REC2", "Second record"))["Id"]!;
        await _host.CopiesAsync(client, first, warehouse, "CPB", 1, 2);
        await _host.CopiesAsync(client, second, warehouse, "CPC", 1, 1);

        var byCode = await HostFixture.EventuallyAsync(() => SearchAsync(client, new { code = "CPB0002" }),
            x => x["Content"]!.Any());
        Assert.Equal("CPB0002", byCode["Content"]!.Single()["Code"]!.ToString());

        // The parentId filter is polled until at least the two CPB copies show up. CPC0001 belongs
        // to the second record and must not be among them.
        var byRecord = await HostFixture.EventuallyAsync(() => SearchAsync(client, new { parentId = first }),
            x => x["Content"]!.Count() >= 2);
        Assert.Equal(new[] { "CPB0001", "CPB0002" }, byRecord["Content"]!.Select(x => x["Code"]!.ToString()).OrderBy(x => x));

        using (var scope = _host.Scope())
        {
            // Reads the raw index document of one copy, to check the fields the index stores
            // beside the code.
            var document = (await scope.ServiceProvider.GetRequiredService<ILibrarySearchService>().FilterAsync(
                new LibrarySearchDocumentQueryModel { ApplicationId = _host.ApplicationId, ObjectType = "variant", Code = "CPB0002" })).Content.Single();
            Assert.Equal("CPB", document.Metadata["CodePrefix"].ToString());
            // The suffix is stored as the number without its padding: CPB0002 gives CodePrefix
            // "CPB" and CodeSuffix "2".
            Assert.Equal("2", document.Metadata["CodeSuffix"].ToString());
            Assert.Equal("Kho CP2", document.Metadata["852b"].ToString());
            Assert.Equal(first.ToString(), document.AdditionProperties["ParentId"].ToString());
        }

        var copyId = (Guid)byCode["Content"]!.Single()["Id"]!;
        await _host.OkAsync(client, "IVariantService", "Delete", new { applicationId = App, ids = new[] { copyId } });
        // After the delete, the search is polled until CPB0002 no longer appears.
        var afterDelete = await HostFixture.EventuallyAsync(() => SearchAsync(client, new { code = "CPB0002" }),
            x => !x["Content"]!.Any());
        Assert.Empty(afterDelete["Content"]!);
    }

    [Fact]
    public async Task BatchCreatesTheCopiesOfEveryRowInTheBackground()
    {
        var client = await _host.ClientForAsync();
        var warehouse = await _host.WarehouseAsync("Kho CP3");
        var recordId = (Guid)(await _host.RecordAsync(client, "CP3-REC", "Batch record"))["Id"]!;

        var started = await _host.OkAsync(client, "IVariantBatchService", "StartBatch", new
        {
            applicationId = App,
            request = new
            {
                parentId = recordId, catalogTitle = "Batch record",
                rows = new[] { new { warehouseId = warehouse, warehouseName = "Kho CP3", prefix = "CPT", numberNext = 5, padding = 3, recordNumber = 3 } }
            }
        });
        // The call returns at once with Total equal to the sum of the rows' recordNumber, here 3.
        Assert.Equal(3, (int)started["Total"]!);

        // Polls GetBatch until the status is one of the three end states, so that a failed batch
        // ends the wait too. The next line then requires "Completed".
        var batch = await HostFixture.EventuallyAsync(
            () => _host.OkAsync(client, "IVariantBatchService", "GetBatch", new { applicationId = App, batchId = (Guid)started["Id"]! }),
            x => x["Status"]!.ToString() is "Completed" or "Failed" or "CompletedWithError");
        Assert.Equal("Completed", batch["Status"]!.ToString());
        Assert.Equal(3, (int)batch["Success"]!);
        // numberNext 5, padding 3 and three copies give CPT005, CPT006 and CPT007. CPT007 is the
        // last copy of the batch.
        var copy = await _host.OkAsync(client, "IVariantService", "FindByCode", new { applicationId = App, code = "CPT007" });
        Assert.Equal(recordId, (Guid)copy["ParentId"]!);
    }

    [Fact]
    public async Task CopyForSerialIssuesIsMadeInTheBackgroundAndTakesTheIssues()
    {
        var client = await _host.ClientForAsync();
        var warehouse = await _host.WarehouseAsync("Kho CP4");
        var recordId = (Guid)(await _host.RecordAsync(client, "CP4-REC", "Serial record"))["Id"]!;
        // Two published issues whose parent is the record; the copy request below names them
        // instead of a parent.
        var issues = await SerialIssuesAsync(recordId, "CP4-ISSUE-1", "CP4-ISSUE-2");

        var queued = await _host.OkAsync(client, "IVariantService", "CreateForSerialIssues", new Dictionary<string, object>
        {
            ["applicationId"] = App,
            ["model"] = new Dictionary<string, object>
            {
                ["prefix"] = "CPS", ["numberNext"] = 1, ["padding"] = 2, ["recordNumber"] = 1, ["serialIssueIds"] = issues,
                ["952b"] = warehouse.ToString()
            }
        });
        // The immediate result is empty; the copy appears only after the background work has run.
        Assert.Empty(queued);

        // Polls until every issue has left the record as its parent, which marks the background
        // work as done.
        var moved = await HostFixture.EventuallyAsync(() => IssuesAsync(issues), x => x.All(i => i.ParentId != recordId));
        var copy = await _host.OkAsync(client, "IVariantService", "FindByCode", new { applicationId = App, code = "CPS01" });
        // The request carried no parentId, yet the copy ends up under the record the issues
        // belonged to.
        Assert.Equal(recordId, (Guid)copy["ParentId"]!);
        Assert.All(moved, x => Assert.Equal((Guid)copy["Id"]!, x.ParentId));
        // The moved issues are expected to have status 0; these are the drafts the comment below
        // refers to.
        Assert.All(moved, x => Assert.Equal(0, x.Status));

        // PatchUpdateInfo takes published issues only: the moved ones are drafts now.
        var patched = await _host.OkAsync(client, "IVariantService", "PatchUpdateInfo",
            new { applicationId = App, variantId = (Guid)copy["Id"]!, model = new { serialIssueIds = issues } });
        Assert.Empty(patched);
        // A third published issue, still under the record, which PatchUpdateInfo is expected to
        // take.
        var third = await SerialIssuesAsync(recordId, "CP4-ISSUE-3");
        patched = await _host.OkAsync(client, "IVariantService", "PatchUpdateInfo",
            new { applicationId = App, variantId = (Guid)copy["Id"]!, model = new { serialIssueIds = third } });
        // PatchUpdateInfo returns the issue it moved, and that issue now has the copy as its
        // parent.
        Assert.Equal((Guid)copy["Id"]!, (Guid)patched.Single()["ParentId"]!);
    }

    [Fact]
    public async Task CopyCreationRefusesTakenCodesTooManyCopiesAndUnknownWarehouses()
    {
        var client = await _host.ClientForAsync();
        var warehouse = await _host.WarehouseAsync("Kho CP5");
        var recordId = (Guid)(await _host.RecordAsync(client, "CP5-REC", "Rules record"))["Id"]!;
        // CPR0010 is the only copy that should exist under the record; the last assertion checks
        // that the refused calls below added nothing.
        await _host.CopiesAsync(client, recordId, warehouse, "CPR", 10, 1);

        object Request(int numberNext, int count, Guid warehouseId) => new Dictionary<string, object>
        {
            ["applicationId"] = App,
            ["model"] = new Dictionary<string, object>
            {
                ["parentId"] = recordId, ["prefix"] = "CPR", ["numberNext"] = numberNext, ["padding"] = 4, ["recordNumber"] = count,
                ["952b"] = warehouseId.ToString()
            }
        };
        // numberNext 9 with two copies asks for CPR0009 and CPR0010, and CPR0010 is taken.
        Assert.Equal("CodeExists", await _host.FailsAsync(client, "IVariantService", "Create", Request(9, 2, warehouse)));
        // 51 copies exceed the limit the error code names; CPR0100 onward are free, so the count
        // alone is refused.
        Assert.Equal("QuantityLessThan50", await _host.FailsAsync(client, "IVariantService", "Create", Request(100, 51, warehouse)));
        // A random warehouse id does not match any stock location.
        Assert.Equal("VariantWarehouseNotFound", await _host.FailsAsync(client, "IVariantService", "Create", Request(100, 1, Guid.NewGuid())));
        // The batch is checked across its rows before anything is stored: row one asks for CPR0019
        // and CPR0020, and row two asks for CPR0020 again. The message starts with the first
        // duplicate code.
        Assert.StartsWith("Mã ĐKCB bị trùng trong danh sách yêu cầu: CPR0020", await _host.FailsAsync(client, "IVariantBatchService", "StartBatch", new
        {
            applicationId = App,
            request = new
            {
                parentId = recordId,
                rows = new[]
                {
                    new { warehouseId = warehouse, prefix = "CPR", numberNext = 19, padding = 4, recordNumber = 2 },
                    new { warehouseId = warehouse, prefix = "CPR", numberNext = 20, padding = 4, recordNumber = 1 }
                }
            }
        }));

        // Polls until the record's copies are listed. Single() then proves that none of the
        // refused requests stored a copy.
        var stored = await HostFixture.EventuallyAsync(() => SearchAsync(client, new { parentId = recordId }), x => x["Content"]!.Any());
        Assert.Equal("CPR0010", stored["Content"]!.Single()["Code"]!.ToString());
    }

    /// <summary>Published serial issues of a record (as the serial order service leaves them), stored through the node service.</summary>
    private async Task<Guid[]> SerialIssuesAsync(Guid recordId, params string[] codes)
    {
        // Saves the issues as Publish nodes with the record as parent and a TypeNewspaper field
        // holding the record id. The RequestUser has a random id.
        using var scope = _host.Scope();
        var nodes = scope.ServiceProvider.GetRequiredService<INodeService>();
        var saved = await nodes.SaveAsync(_host.ApplicationId, codes.Select(code => new NodeEntity
        {
            Type = "serial-issue", Code = code, Name = code, ParentId = recordId, StatusObj = StatusEnum.Publish,
            MetadataObj = new List<MetaField> { new("TypeNewspaper", recordId.ToString()) }
        }), false, new RequestUser { UserId = Guid.NewGuid() });
        return saved.Select(x => x.Id).ToArray();
    }

    private async Task<List<NodeEntity>> IssuesAsync(IEnumerable<Guid> ids)
    {
        // Every call opens a new scope, so each poll in the serial-issue test reads the nodes
        // again through a new INodeService.
        using var scope = _host.Scope();
        return (await scope.ServiceProvider.GetRequiredService<INodeService>().ListByIdsAsync(_host.ApplicationId, ids)).ToList();
    }
}
