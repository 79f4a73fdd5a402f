/*
 * Blocks deletion of a node while anything sits beneath it by throwing InvalidOperationException
 * with the message FolderContainsDkcb. It first asks the node repository whether child nodes
 * exist, then queries the file repository for files whose parent is the node, so both kinds of
 * children are checked before deletion goes ahead.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.Node.Interceptors;

public class NodeBeforeDeletedInterceptorExtend: INodeBeforeDeletedInterceptor
{
    private readonly INodeRepository _nodeRepository;
    private readonly IFileRepository _fileRepository;

    public NodeBeforeDeletedInterceptorExtend(INodeRepository nodeRepository, IFileRepository fileRepository)
    {
        _nodeRepository = nodeRepository;
        _fileRepository = fileRepository;
    }

    public int Order { get; set; }
    public async Task Intercept(Guid applicationId, NodeEntity node, RequestUser actor)
    {
        var isContainsChild = await _nodeRepository.ContainsChild(applicationId, node.Id);

        if (isContainsChild)
        {
            throw new InvalidOperationException("FolderContainsDkcb");
        }

        // A page size of 1 suffices because only whether any file exists matters.
        var fileQuery = new FileQueryModel()
        {
            PageSize = 1,
            ParentId = node.Id,
        };

        var firstChildDkcb = await _fileRepository.GetAllAsync(applicationId, fileQuery);

        // Either a non-zero total or a returned item counts as a child, so deletion stops even if
        // the repository reports only one of them.
        if (firstChildDkcb.TotalRecords != 0 || firstChildDkcb.Content.Any())
        {
            throw new InvalidOperationException("FolderContainsDkcb");
        }
    }
}
