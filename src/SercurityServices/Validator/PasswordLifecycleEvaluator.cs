/*
 * Decides whether a user must change their password, using the application's policy, the user's
 * latest password history and reset and login flags in user metadata. EvaluateAsync checks the
 * cases in a fixed order and returns on the first that applies: an administrator reset, then a
 * first-login change, then age-based expiry with an optional warning window. Missing data, such as
 * no policy or no change timestamp, is logged and ends as no requirement rather than an exception.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.SLibrary.Business.SercurityServices.UserPasswordHistories;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// Evaluate password age and first-login lifecycle requirement from user metadata and latest password history.
/// </summary>
public class PasswordLifecycleEvaluator : IPasswordLifecycleEvaluator
{
    /// <summary>
    /// Metadata keys on the user; each flag counts as set only when the value's string form equals
    /// "true" ignoring case, so a missing key, other text or null metadata reads as false.
    /// </summary>
    private const string AdminResetMetadataKey = "IsAdminResetPassword";
    private const string HasLoginAfterCreateMetadataKey = "HasLoginAfterCreate";
    private const string HasLoginAfterResetMetadataKey = "HasLoginAfterReset";

    private readonly IPasswordPolicyRepository _passwordPolicyRepository;
    private readonly IUserPasswordHistoryRepository _userPasswordHistoryRepository;
    private readonly ILogger<PasswordLifecycleEvaluator> _logger;

    public PasswordLifecycleEvaluator(
        IPasswordPolicyRepository passwordPolicyRepository,
        IUserPasswordHistoryRepository userPasswordHistoryRepository,
        ILogger<PasswordLifecycleEvaluator> logger)
    {
        _passwordPolicyRepository = passwordPolicyRepository;
        _userPasswordHistoryRepository = userPasswordHistoryRepository;
        _logger = logger;
    }

    public async Task<PasswordLifecycleResult> EvaluateAsync(
        PasswordLifecycleEvaluationContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(context);
        ArgumentNullException.ThrowIfNull(context.User);
        cancellationToken.ThrowIfCancellationRequested();

        // The policy is fetched on every call, keyed by application and actor; a null policy is
        // logged and yields no requirement.
        PasswordPolicy? policy = await _passwordPolicyRepository.GetByApplicationIdAsync(
            context.ApplicationId,
            context.ActorId,
            cancellationToken);
        if (policy is null)
        {
            _logger.LogWarning(
                "Password policy is enabled but no policy was found for application {ApplicationId}.",
                context.ApplicationId);
            return NoRequirement();
        }

        UserPasswordHistory? latestPasswordHistory = await _userPasswordHistoryRepository.GetLatestAsync(
            context.ApplicationId,
            context.User.Id,
            cancellationToken);

        bool isAdminResetPassword = string.Equals(
            context.User.MetadataContentObjs?.GetMetadataValue(AdminResetMetadataKey)?.ToString(),
            "true",
            StringComparison.OrdinalIgnoreCase);
        bool hasLoginAfterCreate = string.Equals(
            context.User.MetadataContentObjs?.GetMetadataValue(HasLoginAfterCreateMetadataKey)?.ToString(),
            "true",
            StringComparison.OrdinalIgnoreCase);
        bool hasLoginAfterReset = string.Equals(
            context.User.MetadataContentObjs?.GetMetadataValue(HasLoginAfterResetMetadataKey)?.ToString(),
            "true",
            StringComparison.OrdinalIgnoreCase);

        // A user counts as having used the password when the after-create flag is set or any
        // last-login date exists.
        bool hasUsedPasswordBefore = hasLoginAfterCreate || context.User.LastLoginDate.HasValue;
        // An admin reset is recognized from the metadata flag or from the latest history reason,
        // matched case-insensitively against the AdministratorReset enum name or the literal
        // "AdminReset".
        bool wasResetByAdmin = isAdminResetPassword
            || string.Equals(latestPasswordHistory?.ChangedReason, PasswordChangeReason.AdministratorReset.ToString(), StringComparison.OrdinalIgnoreCase)
            || string.Equals(latestPasswordHistory?.ChangedReason, "AdminReset", StringComparison.OrdinalIgnoreCase);
        bool isFirstLoginChange = string.Equals(latestPasswordHistory?.ChangedReason, PasswordChangeReason.FirstLogin.ToString(), StringComparison.OrdinalIgnoreCase);
        // This branch returns before the first-login and expiry checks, so a forced admin-reset
        // user never gets an expiry result; the requirement is raised only when HasLoginAfterReset
        // is true, otherwise the result is no requirement.
        if (policy.MustChangeAfterReset
            && context.User.ForceChangePassword
            && (isAdminResetPassword || wasResetByAdmin))
        {
            return hasLoginAfterReset
                ? Required(PasswordChangeRequirement.AdministratorReset)
                : NoRequirement();
        }

        // A first-login change needs all four conditions, including that the latest history reason
        // is FirstLogin.
        if (policy.MustChangeOnFirstLogin
            && hasUsedPasswordBefore
            && context.User.ForceChangePassword
            && isFirstLoginChange)
        {
            return Required(PasswordChangeRequirement.FirstLogin);
        }

        // Null, zero or negative ExpirationDays turns expiry off.
        if (!policy.ExpirationDays.HasValue || policy.ExpirationDays.Value <= 0)
        {
            return NoRequirement();
        }

        // The user's own LastChangePassword wins; the history record's creation time is the
        // fallback, and with neither the case is logged and gives no requirement.
        DateTime? lastPasswordChangeAt = context.User.LastChangePassword ?? latestPasswordHistory?.CreatedOnDate;
        if (!lastPasswordChangeAt.HasValue)
        {
            _logger.LogWarning(
                "Cannot evaluate password expiration because user {UserId} has no password change timestamp.",
                context.User.Id);
            return NoRequirement();
        }

        // The stored time is taken as UTC: SpecifyKind relabels it without converting.
        var lastPasswordChangedAtUtc = new DateTimeOffset(DateTime.SpecifyKind(lastPasswordChangeAt.Value, DateTimeKind.Utc));
        DateTimeOffset expiresAt = lastPasswordChangedAtUtc.AddDays(policy.ExpirationDays.Value);

        // Reaching the expiry instant exactly already counts as expired, with RemainingDays 0.
        if (context.EvaluatedAt >= expiresAt)
        {
            return new PasswordLifecycleResult
            {
                IsExpired = true,
                ShouldWarnExpiration = false,
                RemainingDays = 0,
                ChangeRequirement = PasswordChangeRequirement.PasswordExpired
            };
        }

        // Partial days round up: with 90 expiration days, 87.7 days after the change 2.3 days
        // remain, giving 3.
        int remainingDays = Math.Max(0, (int)Math.Ceiling((expiresAt - context.EvaluatedAt).TotalDays));
        // With ExpirationWarningDays 7 in that example, warning starts at day 83, so day 87.7
        // warns; null or non-positive warning days never warn.
        bool shouldWarn = policy.ExpirationWarningDays.HasValue
            && policy.ExpirationWarningDays.Value > 0
            && context.EvaluatedAt >= expiresAt.AddDays(-policy.ExpirationWarningDays.Value);

        return new PasswordLifecycleResult
        {
            IsExpired = false,
            ShouldWarnExpiration = shouldWarn,
            RemainingDays = remainingDays,
            ChangeRequirement = PasswordChangeRequirement.None
        };
    }

    /// <summary>
    /// RemainingDays is null and IsExpired false unless the requirement is PasswordExpired;
    /// EvaluateAsync builds its expired result inline instead.
    /// </summary>
    private static PasswordLifecycleResult Required(PasswordChangeRequirement requirement)
    {
        return new PasswordLifecycleResult
        {
            IsExpired = requirement == PasswordChangeRequirement.PasswordExpired,
            ShouldWarnExpiration = false,
            RemainingDays = requirement == PasswordChangeRequirement.PasswordExpired ? 0 : null,
            ChangeRequirement = requirement
        };
    }

    private static PasswordLifecycleResult NoRequirement()
    {
        return new PasswordLifecycleResult
        {
            IsExpired = false,
            ShouldWarnExpiration = false,
            RemainingDays = null,
            ChangeRequirement = PasswordChangeRequirement.None
        };
    }
}
