/*
 * Declares asynchronous variant operations, each keyed by an application id and the acting user
 * and each resolving to a collection of full node responses. SaveAsync is overloaded, the second
 * form also taking a set of serial-issue ids.
 */
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Models;
using FMSModels = GALREVAN.FileManagementService.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.Variant
{
    public interface INodeVariantService
    {
        Task<IEnumerable<FMSModels.NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, Guid variantId, SerialIssueRequestModel serialIssueRequestModel, RequestUser actor);
        Task<IEnumerable<FMSModels.NodeFullResponseModel>> SaveAsync(Guid applicationId, VariantRequestModel variantModel, RequestUser actor);
        Task<IEnumerable<FMSModels.NodeFullResponseModel>> DeleteAsync(Guid applicationId, IEnumerable<Guid> variantIds, RequestUser actor);
        Task<IEnumerable<FMSModels.NodeFullResponseModel>> SaveAsync(Guid applicationId, VariantRequestModel variantModel, IEnumerable<Guid> serialIssueIds, RequestUser actor);
    }
}
