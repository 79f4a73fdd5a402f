/*
 * After a node is saved or deleted, this keeps its record-collection membership in step through
 * the injected synchronizer, acting only on "filenet-record" nodes: a save passes the saved node's
 * collection references to SynchronizeAsync, and a delete removes every membership by node id.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Helper;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Synchronizer;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord.Interceptors;

public sealed class RecordCollectionMembershipInterceptor : INodeAfterSavedInterceptor, INodeAfterDeletedInterceptor
{
    public int Order { get; set; } = 20;

    private readonly IRecordCollectionSynchronizer _synchronizer;

    public RecordCollectionMembershipInterceptor(IRecordCollectionSynchronizer synchronizer)
    {
        _synchronizer = synchronizer;
    }

    public async Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor)
    {
        if (!IsFilenetRecord(updatedNodeEntity))
        {
            return;
        }

        // References come from the updated node, not the old one, so membership follows the state
        // just saved.
        var references = RecordCollectionExtrasMetadataHelper.Get(updatedNodeEntity);
        await _synchronizer.SynchronizeAsync(applicationId, updatedNodeEntity, references, actor);
    }

    public async Task Intercept(Guid applicationId, NodeEntity deletedNode, RequestUser actor)
    {
        if (!IsFilenetRecord(deletedNode))
        {
            return;
        }

        // Only the id is needed here, since every membership of the deleted node is dropped.
        await _synchronizer.RemoveAllAsync(applicationId, deletedNode.Id, actor);
    }

    /// <summary>
    /// Null, an empty Guid id, or any other type gives false; the type match ignores case, so
    /// "FileNet-Record" also passes.
    /// </summary>
    private static bool IsFilenetRecord(NodeEntity? node)
    {
        return node is not null
            && node.Id != Guid.Empty
            && string.Equals(node.Type, "filenet-record", StringComparison.OrdinalIgnoreCase);
    }
}
