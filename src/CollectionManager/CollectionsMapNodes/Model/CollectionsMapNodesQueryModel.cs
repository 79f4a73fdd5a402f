/*
 * A pagination request for listing collection-to-node mappings, adding nothing beyond what it
 * inherits from PaginationRequest.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Model
{
    public sealed class CollectionsMapNodesQueryModel : PaginationRequest
    {
        public CollectionsMapNodesQueryModel() { }
    }
}
