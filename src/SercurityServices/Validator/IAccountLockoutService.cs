/*
 * Declares per-user account lockout handling: read the status, record a failed attempt, reset
 * failures, try an automatic unlock, and unlock by an actor. Time-dependent calls take the
 * evaluation or attempt time as a DateTimeOffset argument. Reset and manual unlock return no
 * status.
 */
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

public interface IAccountLockoutService
{
    Task<AccountLockoutStatus> GetStatusAsync(
        Guid applicationId,
        Guid userId,
        DateTimeOffset evaluatedAt,
        CancellationToken cancellationToken = default);

    Task<AccountLockoutStatus> RecordFailedAttemptAsync(
        Guid applicationId,
        Guid userId,
        DateTimeOffset attemptedAt,
        CancellationToken cancellationToken = default);

    Task ResetFailedAttemptsAsync(
        Guid applicationId,
        Guid userId,
        CancellationToken cancellationToken = default);

    Task<AccountLockoutStatus> TryAutoUnlockAsync(
        Guid applicationId,
        Guid userId,
        DateTimeOffset evaluatedAt,
        CancellationToken cancellationToken = default);

    Task UnlockAsync(
        Guid applicationId,
        Guid userId,
        Guid actorId,
        CancellationToken cancellationToken = default);
}
