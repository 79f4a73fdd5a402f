/*
 * Service built from a map-nodes repository, a library search service and a node service, with a
 * string constant for a record type.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.SLibrary.Business.SearchServices;

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes;

public sealed class BookCollectionRecordFilterService(
    IBookCollectionsMapNodesRepository repository,
    ILibrarySearchService librarySearchService,
    INodeService nodeService)
{
  private const string FilenetRecordType = "filenet-record";

}
