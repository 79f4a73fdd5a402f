using GALREVAN.Metadata.Models;
using GALREVAN.Metadata.Models.MetaClasses;
using GALREVAN.Metadata.Business;
using GALREVAN.Framework.Entities.Metadata;
#pragma warning disable CS1591

namespace GALREVAN.SLibrary.Business;

public partial class MetaClassSyncService : IMetaClassSyncService
{
    private readonly IMetaClassService _metaClassService;

    public MetaClassSyncService(IMetaClassService metaClassService)
    {
        _metaClassService = metaClassService;
    }

    /// <summary>
    /// Walks the meta classes of appIdFrom in pages of 20 and, for each whose code also exists in
    /// appIdTo, adds to that copy the fields it lacks (matched by field name). Nothing is created;
    /// only existing target meta classes are updated, as NodeSyncService does for nodes.
    /// </summary>
    public async Task SyncMetaClass(Guid appIdFrom, Guid appIdTo, Guid actorId)
    {
        var query = new MetaClassQueryModel { CurrentPage = 1, PageSize = 20 };

        while (true)
        {
            var metaClasses = await _metaClassService.ListAllAsync(appIdFrom, query);
            if (metaClasses.Count == 0) return;

            // A failure on one page is logged and the loop moves to the next page, so later pages
            // still sync and the method does not throw.
            try
            {
                foreach (var model in metaClasses.Where(x => !string.IsNullOrWhiteSpace(x.Code)))
                {
                    var exist = await _metaClassService.FindByCodeAsync(appIdTo, model.Code!);
                    if (exist is null) continue;

                    exist.MetaFields ??= new List<MetaField>();
                    var missing = (model.MetaFields ?? new List<MetaField>())
                        .Where(f => !exist.MetaFields.Any(x => string.Equals(x.FieldName, f.FieldName, StringComparison.OrdinalIgnoreCase)))
                        .ToList();
                    if (missing.Count == 0) continue;

                    exist.MetaFields.AddRange(missing);
                    exist.UpdateTracking(actorId);
                    await _metaClassService.SaveAsync(appIdTo, exist);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"ApplicationFrom: {appIdFrom} | ApplicationTo: {appIdTo}");
            }

            query.CurrentPage++;
        }
    }
}
