using System;

namespace GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

/// <summary>
/// Describes the current lockout condition for a user account.
/// </summary>
public sealed record AccountLockoutStatus
{
    /// <summary>
    /// Indicates whether the account is currently locked.
    /// </summary>
    public bool IsLocked { get; init; }

    /// <summary>
    /// Returns the number of consecutive failed login attempts recorded.
    /// </summary>
    public int FailedAttemptCount { get; init; }

    /// <summary>
    /// Identifies the timestamp until which the account will remain locked.
    /// </summary>
    public DateTimeOffset? LockedUntil { get; init; }

    /// <summary>
    /// Indicates whether administrative intervention is required to unlock the account.
    /// </summary>
    public bool RequiresAdministratorUnlock { get; init; }
}
