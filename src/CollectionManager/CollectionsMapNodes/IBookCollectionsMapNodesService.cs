/*
 * Declares how nodes are linked to collections and read back, with every call scoped by an
 * application id. The two add methods differ in direction: one node into many collections, or many
 * nodes into one collection. Both adds and the removal take the acting RequestUser and return a
 * CollectionNodesMutationResponseModel, while the reads return Pagination pages of
 * FilenetRecordResponseModel.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Model;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes
{
    public interface IBookCollectionsMapNodesService
    {
        Task<CollectionNodesMutationResponseModel> AddNodeToCollectionsAsync(
            Guid applicationId,
            List<Guid> collectionIds,
            Guid nodeId,
            RequestUser actor);

        Task<CollectionNodesMutationResponseModel> AddNodesToCollectionAsync(
            Guid applicationId,
            Guid collectionId,
            List<Guid> nodeIds,
            RequestUser actor);

        Task<CollectionNodesMutationResponseModel> RemoveNodesFromCollectionAsync(
            Guid applicationId,
            Guid collectionId,
            List<Guid> nodeIds,
            RequestUser actor);

        Task<Pagination<FilenetRecordResponseModel>> GetNodesByCollectionAsync(
            Guid applicationId,
            Guid collectionId,
            CollectionsMapNodesQueryModel queryModel);

        /// <summary>
        /// Overload that finds the collection by a string code instead of its Guid, with the same
        /// query model and paged result.
        /// </summary>
        Task<Pagination<FilenetRecordResponseModel>> GetNodesByCollectionAsync(
            Guid applicationId,
            string collectionCode,
            CollectionsMapNodesQueryModel queryModel);
    }
}
