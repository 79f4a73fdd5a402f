/*
 * Extends the node service so that a node's Code is unique within an application. SaveAsync looks
 * up any existing node with the same code through the repository and rejects the save if that node
 * is a different one. Otherwise it delegates to the base save.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Metadata.Common.Validators;

namespace GALREVAN.SLibrary.Business;

public class SLibraryNodeService : NodeService
{
    /// <summary>
    /// This is the same repository passed to the base constructor; it is used here for the code
    /// lookup.
    /// </summary>
    private readonly INodeRepository _nodeRepository;

    public SLibraryNodeService(FileSettings fileSettings, INodeRepository nodeRepository,
        IWorkContentService workContentService, IFileRepository fileRepository,
        IPermissionValidatorResolver permissionValidatorResolver, IMetadataValidator metadataValidator,
        IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors,
        IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors,
        IEnumerable<INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors,
        IEnumerable<INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors):base(fileSettings,nodeRepository,workContentService,fileRepository,permissionValidatorResolver,metadataValidator, nodeBeforeSavedInterceptors, nodeAfterSavedInterceptors, nodeAfterDeletedInterceptors, nodeBeforeDeletedInterceptors)
    {
        _nodeRepository = nodeRepository;
    }


    // thêm mới/ cập nhật thông tin nodeEntity
    public override async Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity,
        bool getAncestors, bool createNewWorkContentVersion, RequestUser actor)
    {
        // A null or empty Code skips the check, so any number of nodes may have no code. A match
        // with the same Id is the node being updated and is allowed. Any other match throws
        // ArgumentException "NodeCodeExist" before the base save runs.
        if (!string.IsNullOrEmpty(nodeEntity.Code))
        {
            var matchingNode = await _nodeRepository.FindByCodeAsync(applicationId, nodeEntity.Code);
            if (matchingNode != null && matchingNode.Id != nodeEntity.Id)
            {
                throw new ArgumentException("NodeCodeExist");
            }
        }
        
        return await base.SaveAsync(applicationId, nodeEntity, false, createNewWorkContentVersion, actor);
    }
}
