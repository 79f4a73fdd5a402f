/*
 * Copies cross-application membership onto nodes. It pages through the "filenet-record" nodes of
 * the source application and looks for a node with the same code in the target application. When
 * that code exists in two or more applications, it records their ids in the target node's
 * "Applications" metadata field and saves the node. GetNodeApplicationIds checks every listed
 * application for the code, and ConvertToApplications merges the result into the metadata as a
 * JSON array of Guids. One query object carries the paging state through the count and every page
 * request.
 */
using GALREVAN.ApplicationMng.Business;
using GALREVAN.ApplicationMng.Business.Models;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using System.Text.Json;

namespace GALREVAN.SLibrary.Business;

public class NodeSyncService : INodeSyncService
{
    private readonly INodeRepository _nodeRepository;
    private readonly IApplicationRepository _applicationRepository;

    public NodeSyncService(INodeRepository nodeRepository, IApplicationRepository applicationRepository)
    {
        _nodeRepository = nodeRepository;
        _applicationRepository = applicationRepository;
    }

    public async Task SyncNodes(Guid appIdFrom, Guid appIdTo, Guid actorId)
    {
        var query = new NodeQueryModel
        {
            CurrentPage = 1,
            PageSize = 20,
            Type = "filenet-record"
        };

        // The count uses the same filter as the page listing, so the page total matches what
        // ListAllAsync returns: 45 records at 20 per page gives ceil(2.25) = 3 pages.
        var totalRecords = await _nodeRepository.GetCountAsync(appIdFrom, query);

        var totalPages =
            (int)Math.Ceiling(totalRecords / (double)query.PageSize!.Value);

        // No matching records gives zero pages, so the method returns before it loads any
        // applications.
        if (totalPages <= 0)
        {
            return;
        }

        // All applications are loaded once, up to 9999, and the same list is reused for every node
        // on every page.
        var applications = await _applicationRepository.ListAsync(new ApplicationQueryModel() { CurrentPage = 1, PageSize = 9999 });
        IEnumerable<Guid> applicationIds = applications?.Select(x => x.Id);


        var currentPage = 1;

        while (currentPage <= totalPages)
        {
            // The try covers a whole page. An exception is logged and skips the rest of that page,
            // saves already made stay in place, and the loop goes on to the next page.
            try
            {
                query.CurrentPage = currentPage;

                var nodeEntities = await _nodeRepository.ListAllAsync(appIdFrom, query);

                foreach (var model in nodeEntities)
                {
                    var exist = await _nodeRepository
                        .FindByCodeAsync(appIdTo, model.Code);

                    // Nodes whose code has no match in the target application are skipped, and
                    // nothing is created there.
                    if (exist is not null)
                    {

                        IEnumerable<Guid> nodeApplicationIds = await GetNodeApplicationIds(exist.Code, applicationIds);
                        // Fewer than two applications holding the code leaves no shared membership
                        // to record, so the node is not saved.
                        if (nodeApplicationIds.Count() >= 2)
                        {
                            // The result is assigned back because ConvertToApplications builds a
                            // new list when the metadata is null.
                            exist.MetadataObj = ConvertToApplications(exist.MetadataObj, nodeApplicationIds);

                            await _nodeRepository.SaveAsync(appIdTo, exist, actorId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, $"ApplicationFrom: {appIdFrom} | ApplicationTo: {appIdTo}");
            }

            currentPage++;
        }
    }

    /// <summary>
    /// Makes one lookup per application, in list order, and keeps each application that has a node
    /// with this code. With N applications this is N queries for every matched node.
    /// </summary>
    private async Task<IEnumerable<Guid>> GetNodeApplicationIds(string code, IEnumerable<Guid> applicationIds)
    {
        var result = new List<Guid>();
        foreach (var applicationId in applicationIds)
        {
            var exit = await _nodeRepository.FindByCodeAsync(applicationId, code);
            if (exit is not null)
            {
                result.Add(applicationId);
            }
        }
        return result;
    }

    private List<MetaField> ConvertToApplications(List<MetaField> metaFields, IEnumerable<Guid> applicationIds)
    {

        if (metaFields is null)
        {
            metaFields = new List<MetaField>();
        }

        var appKey = metaFields.FirstOrDefault(x => x.FieldName == "Applications");

        if (appKey is not null)
        {
            // Existing ids keep their order and new ones are appended, so a stored [A] merged with
            // [A, B] becomes [A, B] with no duplicates.
            var existIds = JsonSerializer.Deserialize<List<Guid>>(appKey.FieldValues);

            foreach (var appId in applicationIds)
            {
                if (!existIds.Any(x => x == appId))
                {
                    existIds.Add(appId);
                }
            }
            appKey.FieldValues = JsonSerializer.Serialize(existIds);
        }
        else
        {
            // A new field stores the ids exactly as given, in the order GetNodeApplicationIds
            // found them.
            metaFields.Add(new MetaField()
            {
                FieldName = "Applications",
                FieldValues = JsonSerializer.Serialize(applicationIds),
                FieldType = MetafieldTypeEnum.Guid
            });
        }

        return metaFields;
    }
}
