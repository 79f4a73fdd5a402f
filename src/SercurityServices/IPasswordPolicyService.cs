/*
 * Declares reading, saving and restoring the default password policy for an application, each
 * returning a PasswordPolicyResponseModel. Every call takes the actor id, and restoring also takes
 * a rowVersion string from the caller.
 */
using GALREVAN.SLibrary.Business.SercurityServices.Model;

namespace GALREVAN.SLibrary.Business.SercurityServices;

public interface IPasswordPolicyService
{
    Task<PasswordPolicyResponseModel> GetAsync(
        Guid applicationId,
        Guid actorId,
        CancellationToken cancellationToken = default);

    Task<PasswordPolicyResponseModel> SaveAsync(
        Guid applicationId,
        Guid actorId,
        PasswordPolicyRequestModel request,
        CancellationToken cancellationToken = default);

    Task<PasswordPolicyResponseModel> RestoreDefaultAsync(
        Guid applicationId,
        Guid actorId,
        string rowVersion,
        CancellationToken cancellationToken = default);
}
