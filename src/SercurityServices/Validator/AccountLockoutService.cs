/*
 * Tracks failed sign-in attempts per user against the password policy and decides whether the
 * account is locked, until when, and whether only an administrator can release it. Every method
 * works on the same user fields: the active flag, the failed count, the last failure time and an
 * AutoUnlockCount metadata value. RecordFailedAttemptAsync raises the count and deactivates the
 * user at the limit. TryAutoUnlockAsync reactivates the user after the lockout window and raises
 * AutoUnlockCount, while UnlockAsync and ResetFailedAttemptsAsync clear state. GetStatusAsync only
 * reads and never saves.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.SLibrary.Business.Helper;
using GALREVAN.SLibrary.Business.SercurityServices.Model;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator
{
    public class AccountLockoutService : IAccountLockoutService
    {
        private readonly IPasswordPolicyService _passwordPolicy;
        private const string InvalidConfigurationMessage = "Có lỗi xảy ra, vui lòng liên hệ QTHT.";
        private readonly ILogger<AccountLockoutService> _logger;
        private readonly IUserRepository _userRepository;

        public AccountLockoutService(
            IPasswordPolicyService passwordPolicy,
            ILogger<AccountLockoutService> logger,
            IUserRepository userRepository)
        {
            _passwordPolicy = passwordPolicy;
            _logger = logger;
            _userRepository = userRepository;
        }

        /// <summary>
        /// Computes the lockout state at evaluatedAt without changing the user. The checks run in
        /// order and the first match returns. Throws InvalidOperationException when the user is
        /// missing.
        /// </summary>
        public async Task<AccountLockoutStatus> GetStatusAsync(
            Guid applicationId,
            Guid userId,
            DateTimeOffset evaluatedAt,
            CancellationToken cancellationToken = default)
        {
            // The policy is resolved per application and user before the user is loaded, and a
            // null policy throws ArgumentNullException.
            PasswordPolicyResponseModel policy = await _passwordPolicy.GetAsync(applicationId, userId, cancellationToken);
            ArgumentNullException.ThrowIfNull(policy);
            IdmUser user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null)
            {
                throw new InvalidOperationException("User not found.");
            }

            // An inactive user is reported as needing an administrator, whatever the failed count
            // or time. RecordFailedAttemptAsync deactivates the user when the limit is reached, so
            // an account it locked returns here rather than reaching the lockout-window checks
            // below.
            if (!user.IsActive.GetValueOrDefault())
            {
                return new AccountLockoutStatus
                {
                    IsLocked = true,
                    FailedAttemptCount = user.FailedPassCount,
                    LockedUntil = null,
                    RequiresAdministratorUnlock = true
                };
            }

            var failedAttemptCount = user.FailedPassCount;
            // Once the failed count reaches the policy limit, the outcome depends on the lockout
            // window and the auto-unlock rules below. A limit of zero or null turns lockout off.
            if (policy.MaxFailedLoginAttempts.GetValueOrDefault() <= 0 ||
                failedAttemptCount < policy.MaxFailedLoginAttempts)
            {
                return new AccountLockoutStatus
                {
                    IsLocked = false,
                    FailedAttemptCount = failedAttemptCount,
                    LockedUntil = null,
                    RequiresAdministratorUnlock = false
                };
            }

            // At or over the limit with no recorded failure time, no window can be computed, so
            // release is left to an administrator.
            if (!user.LastFailedPassTime.HasValue)
            {
                return new AccountLockoutStatus
                {
                    IsLocked = true,
                    FailedAttemptCount = failedAttemptCount,
                    LockedUntil = null,
                    RequiresAdministratorUnlock = true
                };
            }

            // SpecifyKind marks the stored time as UTC, matching how RecordFailedAttemptAsync
            // writes it. Without it, an Unspecified value would be given the machine's local
            // offset. Example: a failure at 10:00 UTC with a 15-minute duration gives lockedUntil
            // 10:15 UTC, so evaluatedAt 10:10 is still locked and 10:15 is not.
            var lastFailedAt = new DateTimeOffset(
                DateTime.SpecifyKind(user.LastFailedPassTime.Value, DateTimeKind.Utc));
            // A null duration counts as zero, which makes lockedUntil equal the failure time, so
            // the window has passed for any evaluatedAt at or after it.
            var lockedUntil = lastFailedAt.AddMinutes(policy.LockoutDurationMinutes.GetValueOrDefault());
            if (evaluatedAt < lockedUntil)
            {
                return new AccountLockoutStatus
                {
                    IsLocked = true,
                    FailedAttemptCount = failedAttemptCount,
                    LockedUntil = lockedUntil,
                    RequiresAdministratorUnlock = false
                };
            }

            // Time-window elapsed; auto-unlock execution is delegated to a dedicated step.
            if (!policy.AllowAutoUnlock)
            {
                return new AccountLockoutStatus
                {
                    IsLocked = true,
                    FailedAttemptCount = failedAttemptCount,
                    LockedUntil = null,
                    RequiresAdministratorUnlock = true
                };
            }

            // A missing or non-numeric AutoUnlockCount counts as zero.
            var autoUnlockCount = int.TryParse(
                user.MetadataContentObjs.GetMetadataValue("AutoUnlockCount")?.ToString(),
                out var parsedAutoUnlockCount)
                ? parsedAutoUnlockCount
                : 0;
            // Here a null or zero MaxAutoUnlockCount is met by any count, so the account needs an
            // administrator, while TryAutoUnlockAsync treats zero as no cap. Example: a cap of 3
            // with 2 earlier auto-unlocks falls through to the unlocked result.
            if (autoUnlockCount >= policy.MaxAutoUnlockCount.GetValueOrDefault())
            {
                return new AccountLockoutStatus
                {
                    IsLocked = true,
                    FailedAttemptCount = failedAttemptCount,
                    LockedUntil = null,
                    RequiresAdministratorUnlock = true
                };
            }

            // Reports the account as releasable with a zero count, but the stored count and flag
            // stay as they are until TryAutoUnlockAsync saves them.
            return new AccountLockoutStatus
            {
                IsLocked = false,
                FailedAttemptCount = 0,
                LockedUntil = null,
                RequiresAdministratorUnlock = false
            };
        }

        /// <summary>
        /// Increments the failed count, stamps the failure time, applies the lockout rules when the
        /// limit is reached, and saves the user. The returned status carries the decisions made
        /// here.
        /// </summary>
        public async Task<AccountLockoutStatus> RecordFailedAttemptAsync(
            Guid applicationId,
            Guid userId,
            DateTimeOffset attemptedAt,
            CancellationToken cancellationToken = default)
        {
            PasswordPolicyResponseModel policy = await _passwordPolicy.GetAsync(applicationId, userId, cancellationToken);
            ArgumentNullException.ThrowIfNull(policy);
            cancellationToken.ThrowIfCancellationRequested();

            IdmUser user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null)
            {
                throw new InvalidOperationException("User not found.");
            }

            // An already inactive user is not counted again. Nothing is saved and an administrator
            // unlock is reported.
            if (!user.IsActive.GetValueOrDefault())
            {
                return new AccountLockoutStatus
                {
                    IsLocked = true,
                    FailedAttemptCount = user.FailedPassCount,
                    LockedUntil = null,
                    RequiresAdministratorUnlock = true
                };
            }

            // Example: with a limit of 5 and four stored failures, this attempt makes five, which
            // meets the limit and locks the account.
            var nextFailedAttemptCount = user.FailedPassCount + 1;
            user.FailedPassCount = nextFailedAttemptCount;
            // Stored as a UTC DateTime so the readers can tag it back as UTC.
            user.LastFailedPassTime = attemptedAt.UtcDateTime;

            var isLocked = false;
            var requiresAdministratorUnlock = false;
            DateTimeOffset? lockedUntil = null;

            // A null limit compares false, so null and zero both turn lockout off and the attempt
            // is only counted.
            if (policy.MaxFailedLoginAttempts > 0 &&
                nextFailedAttemptCount >= policy.MaxFailedLoginAttempts)
            {
                isLocked = true;

                if (!policy.AllowAutoUnlock)
                {
                    requiresAdministratorUnlock = true;
                }
                else
                {
                    var autoUnlockCount = int.TryParse(
                        user.MetadataContentObjs?.GetMetadataValue("AutoUnlockCount")?.ToString(),
                        out var parsedAutoUnlockCount)
                        ? parsedAutoUnlockCount
                        : 0;
                    // A null or zero MaxAutoUnlockCount compares false here and so sets no cap on
                    // auto-unlocks.
                    if (policy.MaxAutoUnlockCount > 0 &&
                        autoUnlockCount >= policy.MaxAutoUnlockCount)
                    {
                        requiresAdministratorUnlock = true;
                    }
                    else if (policy.LockoutDurationMinutes.GetValueOrDefault() <= 0)
                    {
                        // Without a positive duration there is no window to wait out, so only an
                        // administrator can release the account.
                        requiresAdministratorUnlock = true;
                    }
                    else
                    {
                        // Example: attemptedAt 10:00 UTC with a 30-minute duration gives
                        // lockedUntil 10:30 UTC. Value is non-null because the previous branch
                        // caught null.
                        lockedUntil = attemptedAt.AddMinutes(policy.LockoutDurationMinutes.Value);
                    }
                }

                // Every lock path deactivates the user, and TryAutoUnlockAsync or UnlockAsync sets
                // the flag back.
                user.IsActive = false;
            }

            // The user whose attempt failed is passed as the actor for the save.
            var requestUser = RequestUserUtils.CreateRequestUser(applicationId, userId);
            // The returned count comes from the record the repository hands back, not from the
            // local increment.
            IdmUser savedUser = await _userRepository.SaveAsync(applicationId, user, requestUser.UserId);

            return new AccountLockoutStatus
            {
                IsLocked = isLocked,
                FailedAttemptCount = savedUser.FailedPassCount,
                LockedUntil = lockedUntil,
                RequiresAdministratorUnlock = requiresAdministratorUnlock
            };
        }

        /// <summary>
        /// Clears the failed count and time only. It leaves the active flag and AutoUnlockCount
        /// untouched, so a deactivated account stays deactivated.
        /// </summary>
        public async Task ResetFailedAttemptsAsync(
            Guid applicationId,
            Guid userId,
            CancellationToken cancellationToken = default)
        {
            IdmUser user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null)
            {
                throw new InvalidOperationException("User not found.");
            }

            // Skips the save when there is nothing to clear.
            if (user.FailedPassCount <= 0 && !user.LastFailedPassTime.HasValue)
            {
                return;
            }

            user.FailedPassCount = 0;
            user.LastFailedPassTime = null;
            await _userRepository.SaveAsync(applicationId, user, userId);
        }

        /// <summary>
        /// Reactivates a locked user once the lockout window has passed and the auto-unlock cap
        /// allows it, saving the cleared state and the raised AutoUnlockCount. Every other outcome
        /// returns without saving.
        /// </summary>
        public async Task<AccountLockoutStatus> TryAutoUnlockAsync(
            Guid applicationId,
            Guid userId,
            DateTimeOffset evaluatedAt,
            CancellationToken cancellationToken = default)
        {
            PasswordPolicyResponseModel policy = await _passwordPolicy.GetAsync(applicationId, userId, cancellationToken);
            ArgumentNullException.ThrowIfNull(policy);

            IdmUser user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null)
            {
                throw new InvalidOperationException("User not found.");
            }

            cancellationToken.ThrowIfCancellationRequested();

            var failedAttemptCount = user.FailedPassCount;
            // Here the active flag, not the count, decides whether the user is reported as locked.
            var isLocked = !user.IsActive.GetValueOrDefault();
            // Below the limit or with lockout off, there is nothing to auto-unlock, and an
            // inactive user is reported as needing an administrator.
            if (policy.MaxFailedLoginAttempts.GetValueOrDefault() <= 0 ||
                failedAttemptCount < policy.MaxFailedLoginAttempts)
            {
                return new AccountLockoutStatus
                {
                    IsLocked = isLocked,
                    FailedAttemptCount = failedAttemptCount,
                    LockedUntil = null,
                    RequiresAdministratorUnlock = isLocked
                };
            }

            if (!policy.AllowAutoUnlock)
            {
                return new AccountLockoutStatus
                {
                    IsLocked = true,
                    FailedAttemptCount = failedAttemptCount,
                    LockedUntil = null,
                    RequiresAdministratorUnlock = true
                };
            }

            // Without a positive duration or a recorded failure time, the window cannot be
            // computed, so auto-unlock is not possible.
            if (policy.LockoutDurationMinutes.GetValueOrDefault() <= 0 || !user.LastFailedPassTime.HasValue)
            {
                return new AccountLockoutStatus
                {
                    IsLocked = true,
                    FailedAttemptCount = failedAttemptCount,
                    LockedUntil = null,
                    RequiresAdministratorUnlock = true
                };
            }

            var lastFailedAt = new DateTimeOffset(
                DateTime.SpecifyKind(user.LastFailedPassTime.Value, DateTimeKind.Utc));
            var lockedUntil = lastFailedAt.AddMinutes(policy.LockoutDurationMinutes.Value);
            // Still inside the window, the user is locked with the release time, and no
            // administrator is needed yet.
            if (evaluatedAt < lockedUntil)
            {
                return new AccountLockoutStatus
                {
                    IsLocked = true,
                    FailedAttemptCount = failedAttemptCount,
                    LockedUntil = lockedUntil,
                    RequiresAdministratorUnlock = false
                };
            }

            var autoUnlockCount = int.TryParse(
                user.MetadataContentObjs?.GetMetadataValue("AutoUnlockCount")?.ToString(),
                out var parsedAutoUnlockCount)
                ? parsedAutoUnlockCount
                : 0;
            // A zero or null MaxAutoUnlockCount means no cap. Example: a cap of 3 with a stored
            // count of 3 requires an administrator, while a count of 2 proceeds and is raised to
            // 3.
            if (policy.MaxAutoUnlockCount > 0 && autoUnlockCount >= policy.MaxAutoUnlockCount)
            {
                return new AccountLockoutStatus
                {
                    IsLocked = true,
                    FailedAttemptCount = failedAttemptCount,
                    LockedUntil = null,
                    RequiresAdministratorUnlock = true
                };
            }

            // The list is created when absent so the upsert has somewhere to write the new count.
            user.MetadataContentObjs ??= new List<Framework.Entities.Metadata.MetadataValue>();
            MetadataFieldHelper.UpdateOrInsertMetadata(
                user.MetadataContentObjs,
                "AutoUnlockCount",
                (autoUnlockCount + 1).ToString(),
                MetafieldTypeEnum.Int);
            // Clearing the count and time together means a later GetStatusAsync sees the account
            // as below the limit.
            user.IsActive = true;
            user.FailedPassCount = 0;
            user.LastFailedPassTime = null;

            await _userRepository.SaveAsync(applicationId, user, userId);
            return new AccountLockoutStatus
            {
                IsLocked = false,
                FailedAttemptCount = 0,
                LockedUntil = null,
                RequiresAdministratorUnlock = false
            };
        }

        /// <summary>
        /// Manual release by actorId: it clears lockout state and resets AutoUnlockCount to zero so
        /// the auto-unlock cap starts over, saving with actorId as the acting user.
        /// </summary>
        public async Task UnlockAsync(
            Guid applicationId,
            Guid userId,
            Guid actorId,
            CancellationToken cancellationToken = default)
        {
            // All three ids must be non-empty, and these checks run before any lookup.
            if (applicationId == Guid.Empty)
            {
                throw new ArgumentException("ApplicationId is required.", nameof(applicationId));
            }

            if (userId == Guid.Empty)
            {
                throw new ArgumentException("UserId is required.", nameof(userId));
            }

            if (actorId == Guid.Empty)
            {
                throw new ArgumentException("ActorId is required.", nameof(actorId));
            }

            IdmUser user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null)
            {
                throw new InvalidOperationException("User not found.");
            }

            var requestUser = RequestUserUtils.CreateRequestUser(applicationId, actorId);

            var autoUnlockCount = int.TryParse(
                user.MetadataContentObjs?.GetMetadataValue("AutoUnlockCount")?.ToString(),
                out var parsedAutoUnlockCount)
                ? parsedAutoUnlockCount
                : 0;
            // Returns without saving when the user is active and every lockout field, including
            // AutoUnlockCount, is already clear.
            if (user.IsActive == true && user.FailedPassCount <= 0 &&
                user.LastFailedPassTime == null && autoUnlockCount <= 0)
            {
                return;
            }

            user.MetadataContentObjs ??= new List<Framework.Entities.Metadata.MetadataValue>();
            MetadataFieldHelper.UpdateOrInsertMetadata(
                user.MetadataContentObjs,
                "AutoUnlockCount",
                "0",
                MetafieldTypeEnum.Int);
            user.IsActive = true;
            user.FailedPassCount = 0;
            user.LastFailedPassTime = null;

            await _userRepository.SaveAsync(applicationId, user, requestUser.UserId);
        }
    }
}
