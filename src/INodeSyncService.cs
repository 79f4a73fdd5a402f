using GALREVAN.Framework.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business;

/// <summary>
/// Takes source and target application ids and the acting user's id.
/// </summary>
public interface INodeSyncService
{
    Task SyncNodes(Guid appIdFrom, Guid appIdTo, Guid actorId);
}
