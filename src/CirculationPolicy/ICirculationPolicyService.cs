/*
 * Service contract for circulation policies. Lists, reads, creates, updates and deletes policies
 * within one application.
 */
using GALREVAN.SLibrary.Business.CirculationPolicy.Models;

namespace GALREVAN.SLibrary.Business.CirculationPolicy;

public interface ICirculationPolicyService
{
    Task<CirculationPolicyListResponseModel> ListAsync(Guid applicationId, CirculationPolicyQueryModel query);
    Task<CirculationPolicyResponseModel> GetByIdAsync(Guid applicationId, Guid id);
    Task<CirculationPolicyResponseModel> CreateAsync(Guid applicationId, CirculationPolicyRequestModel model);
    /// <summary>
    /// Takes both the id and the same request model used by CreateAsync.
    /// </summary>
    Task<CirculationPolicyResponseModel> UpdateAsync(Guid applicationId, Guid id, CirculationPolicyRequestModel model);
    Task DeleteAsync(Guid applicationId, Guid id);
}
