/*
 * Outcome of a password lifecycle evaluation: expiry state, warning flag, remaining days and the
 * change requirement.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

public sealed record PasswordLifecycleResult
{
    public bool IsExpired { get; init; }
    public bool ShouldWarnExpiration { get; init; }
    public int? RemainingDays { get; init; }
    public PasswordChangeRequirement ChangeRequirement { get; init; }

    /// <summary>
    /// Computed from ChangeRequirement, so it can never disagree with it.
    /// </summary>
    public bool MustChangePassword
        => ChangeRequirement != PasswordChangeRequirement.None;
}
