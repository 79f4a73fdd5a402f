/*
 * Declares password history rules and recording. It checks whether a candidate password was used
 * before, bounded by a history count, and whether a minimum age in hours holds at a given
 * evaluation time. It also records a new hash and salt together with the actor and a
 * PasswordChangeReason.
 */
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserPasswordHistories;

public interface IUserPasswordHistoryService
{
    Task<bool> IsPasswordPreviouslyUsedAsync(
        Guid applicationId,
        Guid userId,
        string candidatePassword,
        int historyCount,
        CancellationToken cancellationToken = default);

    Task<bool> IsMinimumAgeSatisfiedAsync(
        Guid applicationId,
        Guid userId,
        int minimumAgeHours,
        DateTimeOffset evaluatedAt,
        CancellationToken cancellationToken = default);

    Task RecordAsync(
        Guid applicationId,
        Guid userId,
        string passwordHash,
        string passwordSalt,
        Guid actorId,
        PasswordChangeReason reason,
        CancellationToken cancellationToken = default);
}
