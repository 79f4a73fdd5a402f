/*
 * Runs before a node is saved and, for an updated node whose Type is exactly "variant", copies the
 * stored Code onto the incoming node, so the save keeps the old code.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using System;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.Node.Interceptors
{
    public class CheckCodeExistNodeBeforeSavedInterceptor : INodeBeforeSavedInterceptor
    {
        public Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor)
        {
            // The match on "variant" is case-sensitive. When oldNodeEntity is null, the incoming
            // code is left unchanged.
            if (updatedNodeEntity.Type == "variant" && oldNodeEntity != null)
            {
                updatedNodeEntity.Code = oldNodeEntity.Code;
            }

            return Task.CompletedTask;
        }

        public int Order { get; set; } = 1;
    }
}
