/*
 * Runs the node save and delete pipeline through the host, both over HTTP with a signed-in client
 * and by resolving services such as INodeService and INodeRepository from a fresh scope. Each test
 * uses codes with its own prefix (NP1 to NP4) because the class fixture shares one host and
 * database across all tests of the class. The tests check audit lines, codes and creation dates
 * kept on update, case-insensitive code uniqueness, the child-node guards on delete, and the sync
 * of nodes and meta classes between two applications.
 */
using GALREVAN.ApplicationMng.Business;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Business;
using GALREVAN.NodeMng.Business;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Catalogue;

/// <summary>The node save/delete pipeline as the library joins it: interceptors, repositories, code uniqueness, sync (CAT4, CAT5, CAT14, CAT15).</summary>
public class NodePipelineTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public NodePipelineTests(HostFixture host) => _host = host;

    /// <summary>
    /// Typed as object so it can go straight into the anonymous request bodies sent over HTTP.
    /// </summary>
    private object App => _host.ApplicationId;
    /// <summary>
    /// Static, so every test in the class uses the same randomly generated user id. It is passed as
    /// the acting user to direct service saves, to the application save and to both sync calls.
    /// </summary>
    private static readonly RequestUser Actor = new() { UserId = Guid.NewGuid(), UserName = "tester" };

    /// <summary>
    /// Saves a node through INodeService in a fresh scope, without going through HTTP. This lets a
    /// test target any application id, including one it created itself, and get the stored entity
    /// back.
    /// </summary>
    private async Task<NodeEntity> SaveNodeAsync(Guid applicationId, NodeEntity node)
    {
        using var scope = _host.Scope();
        var saved = await scope.ServiceProvider.GetRequiredService<INodeService>().SaveAsync(applicationId, node, false, false, Actor);
        return saved;
    }

    [Fact]
    public async Task SavesAndDeletesAreAuditedCopyCodesStayAndARecordWithCopiesIsNotDeleted()
    {
        var client = await _host.ClientForAsync();
        var audit = _host.CaptureAudit();
        var warehouse = await _host.WarehouseAsync("Kho NP1");
        var recordId = (Guid)(await _host.RecordAsync(client, "NP1-REC", "Pipeline record"))["Id"]!;
        Assert.Contains(audit.Lines, x => x.Contains("Thêm mới biểu ghi thành công [MFN]: NP1-REC"));
        // Single() asserts that exactly one copy was created. The later assertion shows its
        // generated code is NPA0001.
        var copy = (await _host.CopiesAsync(client, recordId, warehouse, "NPA", 1, 1)).Single();

        var node = await _host.OkAsync(client, "INodeService", "Find", new { applicationId = App, id = (Guid)copy["Id"]! });
        // The code sent here is ignored. The update keeps NPA0001, while the description change is
        // stored.
        node["Code"] = "NPA-CHANGED";
        node["Description"] = "edited";
        var edited = await _host.OkAsync(client, "INodeService", "Save",
            new { applicationId = App, nodeEntity = node, getAncestors = false, createNewWorkContentVersion = false });
        Assert.Equal("NPA0001", edited["Code"]!.ToString());
        Assert.Equal("edited", edited["Description"]!.ToString());
        Assert.Contains(audit.Lines, x => x.Contains("Cập nhật ĐKCB thành công [ĐKCB]: NPA0001"));

        // The record cannot be deleted while it has a copy, so the copy is deleted through
        // IVariantService first and the second record delete then succeeds.
        Assert.Equal("FolderContainsDkcb", await _host.FailsAsync(client, "IFilenetRecordService", "Delete", new { applicationId = App, ids = new[] { recordId } }));
        await _host.OkAsync(client, "IVariantService", "Delete", new { applicationId = App, ids = new[] { (Guid)copy["Id"]! } });
        await _host.OkAsync(client, "IFilenetRecordService", "Delete", new { applicationId = App, ids = new[] { recordId } });
        Assert.Contains(audit.Lines, x => x.Contains("Xóa thành công biểu ghi [MFN]: NP1-REC"));
    }

    [Fact]
    public async Task LibraryRepositoriesKeepUnsentCodesAndDatesListFoldersFlatAndRefuseIssuesUnderCopies()
    {
        // The extra NP2-OTHER folder gives the flat listing a node outside the parent, so
        // filtering by ParentId must leave only the child.
        var folder = await SaveNodeAsync(_host.ApplicationId, new NodeEntity { Type = "folder", Code = "NP2-F", Name = "Folder" });
        var child = await SaveNodeAsync(_host.ApplicationId, new NodeEntity { Type = "variant", Code = "NP2-C", Name = "Child", ParentId = folder.Id });
        await SaveNodeAsync(_host.ApplicationId, new NodeEntity { Type = "folder", Code = "NP2-OTHER", Name = "Elsewhere" });

        // An update that sends no code or creation date keeps the stored ones.
        var renamed = await SaveNodeAsync(_host.ApplicationId, new NodeEntity { Id = folder.Id, Type = "folder", Name = "Renamed" });
        Assert.Equal("NP2-F", renamed.Code);
        Assert.Equal(folder.CreatedOnDate, renamed.CreatedOnDate);
        using var scope = _host.Scope();
        var repository = scope.ServiceProvider.GetRequiredService<INodeRepository>();
        // The child's CompleteName follows the parent's current name, "Renamed/Child", and not the
        // name the parent had when the child was saved.
        Assert.Equal("Renamed/Child", (await repository.FindAsync(_host.ApplicationId, child.Id))!.CompleteName);

        var flat = await scope.ServiceProvider.GetRequiredService<IFlatNodeRepository>().ListAllAsync(_host.ApplicationId, new NodeQueryModel { ParentId = folder.Id });
        Assert.Equal("NP2-C", flat.Single().Code);

        // With no children, ContainsChild returns false. Once a serial-issue sits under the
        // variant, it throws InvalidOperationException carrying "FolderContainsApdk" instead of
        // returning true.
        Assert.False(await repository.ContainsChild(_host.ApplicationId, "variant", child.Id));
        await SaveNodeAsync(_host.ApplicationId, new NodeEntity { Type = "serial-issue", Code = "NP2-I", Name = "Issue", ParentId = child.Id });
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => repository.ContainsChild(_host.ApplicationId, "variant", child.Id));
        Assert.Equal("FolderContainsApdk", error.Message);
    }

    [Fact]
    public async Task NodeCodesAreUniqueWhateverTheirCase()
    {
        var client = await _host.ClientForAsync();
        var first = await _host.RecordAsync(client, "NP3-REC", "First");
        // "np3-rec" differs from the existing "NP3-REC" only in case and is still refused with
        // NodeCodeExist.
        Assert.Equal("NodeCodeExist", await _host.FailsAsync(client, "IFilenetRecordService", "Save",
            new { applicationId = App, model = new { code = "np3-rec", metadataContentObj = new[] { new { fieldName = "245a", fieldValues = "Second" } } } }));

        // Saving the same record with its own code passes, so the uniqueness check does not count
        // the record being updated. Its CreatedOnDate also stays unchanged.
        var updated = await _host.OkAsync(client, "IFilenetRecordService", "Save", new
        {
            applicationId = App,
            model = new { id = (Guid)first["Id"]!, code = "NP3-REC", metadataContentObj = new[] { new { fieldName = "245a", fieldValues = "First, revised" } } }
        });
        Assert.Equal("First, revised", updated["Title"]!.ToString());
        Assert.Equal((DateTime)first["CreatedOnDate"]!, (DateTime)updated["CreatedOnDate"]!);
    }

    [Fact]
    public async Task SyncTagsSharedRecordsWithTheirApplicationsAndAddsMissingMetaFields()
    {
        var client = await _host.ClientForAsync();
        var other = Guid.NewGuid();
        using (var scope = _host.Scope())
        {
            // Creates a second application so the sync has a target to copy into.
            await scope.ServiceProvider.GetRequiredService<IApplicationRepository>().SaveAsync(new SystemApplication { Id = other, Code = "np4-branch", Name = "Branch" }, Actor.UserId);
            var metaClasses = scope.ServiceProvider.GetRequiredService<IMetaClassService>();
            // The host's "np4-book" has 245a and NP4-EXTRA. The target's "NP4-BOOK" differs in
            // code case and has only 245A. "np4-only-here" exists only in the host. This is the
            // setup the meta class assertions at the end rely on.
            await metaClasses.SaveAsync(_host.ApplicationId, new MetaClass { Code = "np4-book", MetaFields = new() { new("245a"), new("NP4-EXTRA") } });
            await metaClasses.SaveAsync(_host.ApplicationId, new MetaClass { Code = "np4-only-here", MetaFields = new() { new("x") } });
            await metaClasses.SaveAsync(other, new MetaClass { Code = "NP4-BOOK", MetaFields = new() { new("245A") } });
        }
        await _host.RecordAsync(client, "NP4-REC", "Shared record");
        // The target's node "np4-rec" matches the host record "NP4-REC" only when codes are
        // compared without regard to case.
        var copy = await SaveNodeAsync(other, new NodeEntity { Type = "filenet-record", Code = "np4-rec", Name = "Shared record" });

        // Nodes are synced first, then meta classes. Both run over HTTP with the host application
        // as the source.
        await _host.OkAsync(client, "INodeSyncService", "SyncNodes", new { appIdFrom = App, appIdTo = other, actorId = Actor.UserId });
        await _host.OkAsync(client, "IMetaClassSyncService", "SyncMetaClass", new { appIdFrom = App, appIdTo = other, actorId = Actor.UserId });

        using (var scope = _host.Scope())
        {
            var synced = await scope.ServiceProvider.GetRequiredService<INodeService>().FindAsync(other, copy.Id);
            var applications = synced!.MetadataObj!.Single(x => x.FieldName == "Applications").FieldValues!;
            // The Applications field holds a JSON array of application ids. Both sides are sorted
            // so the assertion does not depend on the order the sync writes them in.
            Assert.Equal(new[] { _host.ApplicationId, other }.OrderBy(x => x), JArray.Parse(applications).Select(x => (Guid)x).OrderBy(x => x));

            var metaClasses = scope.ServiceProvider.GetRequiredService<IMetaClassService>();
            var target = await metaClasses.FindByCodeAsync(other, "np4-book");
            // The existing 245A keeps its stored case and is not duplicated as 245a, while the
            // missing NP4-EXTRA is appended. Meta classes absent from the target, such as
            // np4-only-here, are not created by the sync.
            Assert.Equal(new[] { "245A", "NP4-EXTRA" }, target!.MetaFields!.Select(x => x.FieldName));
            Assert.Null(await metaClasses.FindByCodeAsync(other, "np4-only-here"));
        }
    }
}
