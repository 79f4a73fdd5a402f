/*
 * Locks the accounts of one application that have been inactive longer than a configured number of
 * days. ExecuteAsync reads two system parameters and stops, with a log entry, when the feature is
 * off or a parameter is missing or malformed. Otherwise it lists active, non-deleted users and
 * picks those whose last activity is on or before the cutoff and who are not super users. It marks
 * each of them inactive with a lock reason in its metadata, then saves them in one call as the
 * internal system user. Every early exit returns normally and is reported only through the logger.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.SLibrary.Business.SercurityServices.InactiveAccountMng
{
    public class InactiveAccountScanJob : IInactiveAccountScanJob
    {
        private readonly IUserRepository _userRepository;
        private readonly ISysParamRepository _sysParamRepository;
        private readonly ILogger<InactiveAccountScanJob> _logger;

        public InactiveAccountScanJob(
            IUserRepository userRepository,
            ISysParamRepository sysParamRepository,
            ILogger<InactiveAccountScanJob> logger)
        {
            _userRepository = userRepository;
            _sysParamRepository = sysParamRepository;
            _logger = logger;
        }

        public async Task ExecuteAsync(Guid applicationId)
        {
            // Captured once, so the inactivity cutoff and the reported duration share the same
            // start time.
            DateTime startedAt = DateTime.UtcNow;

            _logger.LogInformation(
                "Starting inactive account scan for ApplicationId {ApplicationId}.",
                applicationId
            );

            // The enable flag is read first, so a disabled feature never triggers the second
            // parameter lookup or the user query.
            var enableLockSysParam = await _sysParamRepository.FindByKeyAsync(
                applicationId,
                "ENABLE_INACTIVE_ACCOUNT_LOCK"
            );

            if (enableLockSysParam == null)
            {
                _logger.LogError(
                    "Required SysParam {SysParamKey} was not found for ApplicationId {ApplicationId}.",
                    "ENABLE_INACTIVE_ACCOUNT_LOCK",
                    applicationId
                );

                return;
            }

            bool isInactiveAccountLockEnabled;

            // bool.TryParse accepts "true" or "false" in any letter case; values such as "1" or
            // "yes" fail and are logged as invalid configuration.
            if (
                !bool.TryParse(
                    enableLockSysParam.Value,
                    out isInactiveAccountLockEnabled
                )
            )
            {
                _logger.LogError(
                    "Invalid inactive account lock configuration for ApplicationId {ApplicationId}. Value: {Value}.",
                    applicationId,
                    enableLockSysParam.Value
                );

                return;
            }

            if (!isInactiveAccountLockEnabled)
            {
                _logger.LogInformation(
                    "Inactive account lock is disabled for ApplicationId {ApplicationId}. Skipping scan.",
                    applicationId
                );

                return;
            }

            var maximumInactiveDaysSysParam = await _sysParamRepository.FindByKeyAsync(
                applicationId,
                "MAXIMUM_INACTIVE_DAYS"
            );

            if (maximumInactiveDaysSysParam == null)
            {
                _logger.LogError(
                    "Required SysParam {SysParamKey} was not found for ApplicationId {ApplicationId}.",
                    "MAXIMUM_INACTIVE_DAYS",
                    applicationId
                );

                return;
            }

            // Zero and negative values are rejected along with unparsable text, because a
            // non-positive day count would put the cutoff at or after the start time and select
            // almost every user.
            if (
                !int.TryParse(
                    maximumInactiveDaysSysParam.Value,
                    out int maximumInactiveDays
                )
                || maximumInactiveDays <= 0
            )
            {
                _logger.LogError(
                    "Invalid maximum inactive days configuration for ApplicationId {ApplicationId}. Value: {Value}.",
                    applicationId,
                    maximumInactiveDaysSysParam.Value
                );

                return;
            }

            // With MAXIMUM_INACTIVE_DAYS set to 90, the cutoff is 90 days before startedAt. A user
            // whose LastActivityDate equals the cutoff exactly is still locked, because the filter
            // below uses <=.
            DateTime inactiveCutoff = startedAt.AddDays(-maximumInactiveDays);

            // The activity and super-user filters run in memory after this list returns.
            var activeUsers = await _userRepository.ListAsync(
                applicationId,
                new UserQueryModel
                {
                    ApplicationId = applicationId,
                    IsActive = true,
                    IsDeleted = false,
                }
            );

            // Users with no LastActivityDate are never selected, and a null IsSuperUser counts as
            // false, so only users explicitly flagged as super users are spared.
            List<Identity.DB.Entities.IdmUser> targetUsers = activeUsers
                .Where(user =>
                    user.LastActivityDate.HasValue
                    && user.LastActivityDate.Value <= inactiveCutoff
                    && !user.IsSuperUser.GetValueOrDefault()
                )
                .ToList();

            if (targetUsers.Count == 0)
            {
                _logger.LogInformation(
                    "No inactive accounts found for ApplicationId {ApplicationId}.",
                    applicationId
                );

                return;
            }

            // Each target is changed in memory only; nothing reaches storage until the single
            // SaveAsync below.
            foreach (var user in targetUsers)
            {
                user.IsActive = false;
                // Creates the metadata list when it is absent, so the helper always gets a
                // non-null collection to add the LockReason entry to.
                user.MetadataContentObjs ??=
                    new List<Framework.Entities.Metadata.MetadataValue>();
                GALREVAN.SLibrary.Business.Helper.MetadataFieldHelper.UpdateOrInsertMetadata(
                    user.MetadataContentObjs,
                    "LockReason",
                    "Account locked due to inactive policy",
                    GALREVAN.Framework.Entities.Metadata.Enums.MetafieldTypeEnum.TextBox
                );
            }

            // The save is attributed to the internal system user constant, not to any user of the
            // application.
            var savedUsers = await _userRepository.SaveAsync(
                applicationId,
                targetUsers,
                Framework.Constants.Constants.UserConstants.InternalSystemUserId
            );

            // A null result from SaveAsync counts as zero saved users.
            int lockedUserCount = savedUsers?.Count() ?? 0;

            // A count mismatch is logged as an error, and the completion log is skipped.
            if (lockedUserCount != targetUsers.Count)
            {
                _logger.LogError(
                    "Failed to lock all inactive accounts for ApplicationId {ApplicationId}. TargetCount: {TargetCount}, LockedCount: {LockedCount}.",
                    applicationId,
                    targetUsers.Count,
                    lockedUserCount
                );

                return;
            }

            _logger.LogInformation(
                "Inactive account scan completed for ApplicationId {ApplicationId}. InactiveDays: {InactiveDays}, LockedCount: {LockedCount}, DurationMs: {DurationMs}.",
                applicationId,
                maximumInactiveDays,
                lockedUserCount,
                (DateTime.UtcNow - startedAt).TotalMilliseconds
            );
        }
    }
}
