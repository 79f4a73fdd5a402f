/*
 * Declares how a node's collection links are matched to a desired set. SynchronizeAsync receives
 * the whole NodeEntity and the target collection references, while RemoveAllAsync takes only the
 * node id and no desired set.
 */
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Synchronizer
{
    public interface IRecordCollectionSynchronizer
    {
        Task SynchronizeAsync(
            Guid applicationId,
            NodeEntity node,
            IEnumerable<FilenetRecordCollectionReferenceModel> desiredCollections,
            RequestUser actor);

        Task RemoveAllAsync(
            Guid applicationId,
            Guid nodeId,
            RequestUser actor);
    }
}
