/*
 * Applies password reuse and minimum-age rules on top of the history repository, and records new
 * history rows. The reuse check loads the latest historyCount rows and recomputes an HMAC of the
 * candidate with each row's stored salt. It then compares the result to the stored hash in fixed
 * time. The age check reads only the newest row. It treats CreatedOnDate as UTC, which matches the
 * DateTime.UtcNow written by RecordAsync.
 */
using System.Security.Cryptography;
using System.Text;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserPasswordHistories;

public class UserPasswordHistoryService : IUserPasswordHistoryService
{
    private readonly IUserPasswordHistoryRepository _repository;

    public UserPasswordHistoryService(IUserPasswordHistoryRepository repository)
    {
        _repository = repository;
    }

    public async Task<bool> IsPasswordPreviouslyUsedAsync(
        Guid applicationId,
        Guid userId,
        string candidatePassword,
        int historyCount,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrEmpty(candidatePassword);

        // A zero or negative historyCount turns the reuse check off. This also keeps negative
        // values away from the repository, which would throw on them.
        if (historyCount <= 0)
        {
            return false;
        }

        var histories = await _repository.GetLatestAsync(applicationId, userId, historyCount, cancellationToken);
        // Any stops at the first stored row that matches, so older rows are not hashed once a
        // match is found.
        return histories.Any(history => IsSamePassword(candidatePassword, history));
    }

    public async Task<bool> IsMinimumAgeSatisfiedAsync(
        Guid applicationId,
        Guid userId,
        int minimumAgeHours,
        DateTimeOffset evaluatedAt,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A zero or negative minimum age turns the rule off.
        if (minimumAgeHours <= 0)
        {
            return true;
        }

        var latest = await _repository.GetLatestAsync(applicationId, userId, cancellationToken);
        // A user with no history row, such as one who has never changed a password, passes the
        // check.
        if (latest?.CreatedOnDate is not { } createdOnDate)
        {
            return true;
        }

        // Without SpecifyKind, an Unspecified value would take the local offset. For example, a
        // row created at 10:00 UTC with minimumAgeHours 24 passes from 10:00 UTC the next day,
        // inclusive.
        var createdOn = new DateTimeOffset(DateTime.SpecifyKind(createdOnDate, DateTimeKind.Utc));
        return evaluatedAt >= createdOn.AddHours(minimumAgeHours);
    }

    public async Task RecordAsync(
        Guid applicationId,
        Guid userId,
        string passwordHash,
        string? passwordSalt,
        Guid actorId,
        PasswordChangeReason reason,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentException.ThrowIfNullOrEmpty(passwordHash);

        // The reason is stored as the enum member's name string.
        var history = new UserPasswordHistory
        {
            Id = Guid.NewGuid(),
            ApplicationId = applicationId,
            UserId = userId,
            PasswordHash = passwordHash,
            PasswordSalt = passwordSalt,
            ChangedReason = reason.ToString(),
            CreatedByUserId = actorId,
            CreatedOnDate = DateTime.UtcNow
        };

        await _repository.AddAsync(history, cancellationToken);
    }

    private static bool IsSamePassword(string candidatePassword, UserPasswordHistory history)
    {
        // Rows without a salt or hash can never count as a reuse match.
        if (string.IsNullOrEmpty(history.PasswordSalt) || string.IsNullOrEmpty(history.PasswordHash))
        {
            return false;
        }

        var expectedHash = Utils.PasswordGenerateHmac(candidatePassword, history.PasswordSalt);
        // Both hashes are compared as UTF-8 bytes in fixed time, and strings of different lengths
        // compare as unequal.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(expectedHash),
            Encoding.UTF8.GetBytes(history.PasswordHash));
    }
}
