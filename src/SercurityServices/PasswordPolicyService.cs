/*
 * Serves an application's password policy and the changes made to it, keeping at most one stored
 * policy per application through the repository. Reads fall back to a built-in default when
 * nothing is stored, and do not persist it. Saves validate the request first, then insert or
 * update depending on whether a policy already exists. Restore resets the stored policy to the
 * default values, creating it when absent. PasswordPolicyHelper builds and copies policy values,
 * and the repository handles persistence.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.SLibrary.Business.SercurityServices.Helper;
using GALREVAN.SLibrary.Business.SercurityServices.Model;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices;

/// <summary>
/// PasswordPolicy service implementation.
/// </summary>
public class PasswordPolicyService : IPasswordPolicyService
{
    /// <summary>
    /// This single generic message goes to callers for every validation failure; the detailed
    /// errors appear only in the log.
    /// </summary>
    private const string InvalidConfigurationMessage = "Có lỗi xảy ra, vui lòng liên hệ QTHT.";

    private readonly IPasswordPolicyRepository _passwordPolicyRepository;
    private readonly ILogger<PasswordPolicyService> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="PasswordPolicyService"/> class.
    /// </summary>
    public PasswordPolicyService(
        IPasswordPolicyRepository passwordPolicyRepository,
        IConfiguration configuration,
        ILogger<PasswordPolicyService> logger)
    {
        _passwordPolicyRepository = passwordPolicyRepository;
        _logger = logger;
    }

    /// <inheritdoc/>
    public async Task<PasswordPolicyResponseModel> GetAsync(
        Guid applicationId,
        Guid actorId,
        CancellationToken cancellationToken = default)
    {
        // A missing policy is not an error here: the caller gets default values, but no row is
        // written.
        var passwordPolicy = await _passwordPolicyRepository.GetByApplicationIdAsync(applicationId, actorId, cancellationToken);

        if (passwordPolicy is null)
        {
            passwordPolicy = PasswordPolicyHelper.CreateDefaultPasswordPolicy(applicationId, actorId);
        }

        return new PasswordPolicyResponseModel(passwordPolicy);
    }

    /// <inheritdoc/>
    public async Task<PasswordPolicyResponseModel> SaveAsync(
        Guid applicationId,
        Guid actorId,
        PasswordPolicyRequestModel request,
        CancellationToken cancellationToken = default)
    {
        // Validation runs before any database access, so an invalid request never touches storage.
        var result = ValidaConfigurationHelper.ValidateConfiguration(request);

        if (!result.IsValid)
        {
            // Avoid logging sensitive data
            _logger.LogWarning(
                "Password policy validation failed for ApplicationId {ApplicationId}, ActorId {ActorId}. Errors: {ValidationErrors}",
                applicationId, actorId, result.ErrorMessage);

            // ArgumentException carries only the generic message, so callers cannot see which rule
            // failed.
            throw new ArgumentException(InvalidConfigurationMessage);
        }

        // Whether a policy already exists decides between insert and in-place update.
        var existing = await _passwordPolicyRepository.GetByApplicationIdAsync(applicationId, actorId, cancellationToken);

        if (existing is null)
        {
            // A first save builds a new entity from the request; AddAsync then sets its Id,
            // application and tracking fields and saves it.
            var policy = PasswordPolicyHelper.CreatePasswordPolicy(request, applicationId, actorId);
            await _passwordPolicyRepository.AddAsync(applicationId, policy, actorId, cancellationToken);

            return new PasswordPolicyResponseModel(policy);
        }

        // Request values are copied onto the tracked entity, so its Id and creation tracking are
        // kept.
        PasswordPolicyHelper.ApplyConfiguration(existing, request, actorId);
        _passwordPolicyRepository.Update(existing, actorId);

        // The response is built from the entity after Update has saved it.
        return new PasswordPolicyResponseModel(existing);
    }

    /// <inheritdoc/>
    public async Task<PasswordPolicyResponseModel> RestoreDefaultAsync(
        Guid applicationId,
        Guid actorId,
        string rowVersion,
        CancellationToken cancellationToken)
    {
        // Unlike GetAsync, restore persists the default when nothing is stored.
        var passwordPolicy = await _passwordPolicyRepository.GetByApplicationIdAsync(applicationId, actorId, cancellationToken);

        if (passwordPolicy is null)
        {
            var newPolicy = PasswordPolicyHelper.CreateDefaultPasswordPolicy(applicationId, actorId);
            await _passwordPolicyRepository.AddAsync(applicationId, newPolicy, actorId, cancellationToken);

            return new PasswordPolicyResponseModel(newPolicy);
        }

        // A throwaway default policy supplies the values to copy; it is never saved itself.
        var defaultPolicy = PasswordPolicyHelper.CreateDefaultPasswordPolicy(applicationId, actorId);
        // Defaults are copied onto the existing row rather than replacing it, so the row's
        // identity and creation tracking survive.
        PasswordPolicyHelper.ApplyDefaultPolicy(passwordPolicy, defaultPolicy, actorId);
        _passwordPolicyRepository.Update(passwordPolicy, actorId);

        return new PasswordPolicyResponseModel(passwordPolicy);
    }
}
