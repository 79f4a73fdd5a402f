/*
 * After a node is saved, this sends "filenet-record" and "filenet-record-collection" nodes through
 * the shared URL logic in BaseUrlInterceptor. That logic uses the URL generator and URL management
 * service passed to the base. Each of the two types gets its own ObjectType. Nodes of any other
 * type pass through without any URL work.
 */
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.UrlMng.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.Node.Interceptors
{
    public class CreateUrlNodeAfterSavedInterceptor : BaseUrlInterceptor<NodeEntity>, INodeAfterSavedInterceptor
    {
        public int Order { get; set; } = 1;

        public CreateUrlNodeAfterSavedInterceptor(IUrlGenerator<NodeEntity> urlGenerator, IUrlMngService urlMngService) : base(urlGenerator, urlMngService)
        {
            // This default lasts only until the first forwarded node, because Intercept overwrites
            // ObjectType for each matching node.
            ObjectType = nameof(NodeEntity);
        }

        public override async Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor)
        {
            switch (updatedNodeEntity.Type)
            {
                case "filenet-record":
                    // ObjectType is assigned before the base call, and nothing resets it
                    // afterwards, so the field keeps the last assigned value.
                    ObjectType = "NodeTypeFilenetRecord";
                    await base.Intercept(applicationId, oldNodeEntity, updatedNodeEntity, actor);
                    break;
                case "filenet-record-collection":
                    ObjectType = "NodeTypeFilenetRecordCollection";
                    await base.Intercept(applicationId, oldNodeEntity, updatedNodeEntity, actor);
                    break;
                default:
                    break;
            }
        }
    }
}
