// Stand-in for the GALREVAN FileManagementService platform module (not the real one): the node save/delete hooks the node service runs in their Order.
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>Runs before a node is stored; oldNodeEntity is null for a new node.</summary>
    public interface INodeBeforeSavedInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor);
    }

    /// <summary>Runs after a node is stored, with the node as stored; oldNodeEntity is null for a new node.</summary>
    public interface INodeAfterSavedInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor);
    }
}

namespace GALREVAN.FileManagementService.Business.Nodes.Interceptors
{
    /// <summary>Runs before a node is deleted; throwing stops the delete.</summary>
    public interface INodeBeforeDeletedInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, NodeEntity node, RequestUser actor);
    }

    /// <summary>Runs after a node is deleted.</summary>
    public interface INodeAfterDeletedInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, NodeEntity deletedNode, RequestUser actor);
    }
}
