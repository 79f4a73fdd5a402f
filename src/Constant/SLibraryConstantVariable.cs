/*
 * Holds the system-parameter key strings used for password policy, session working and warning
 * times, and locking inactive accounts.
 */
namespace GALREVAN.SLibrary.Business.Constant
{
    public static class SLibraryConstantVariable
    {
        /// <summary>
        /// Uses a mixed-case, prefixed form, unlike the upper-case keys below, so copy it exactly
        /// rather than deriving it from them.
        /// </summary>
        public const string PasswordPolicySysparamKey = "galrevan-AdminSetting-PasswordPolicyActiveStatus";
        public const string SessionWorkingTimeMinutesSysParamKey = "SESSION_WORKING_TIME_MINUTES";
        public const string SessionExpirationWarningTimeMinutesSysParamKey = "SESSION_EXPIRATION_WARNING_TIME_MINUTES";
        public const string SessionExpirationWarningVisibleSysParamKey = "SESSION_EXPIRATION_WARNING_VISIBLE";
        public const string EnableInactiveAccountLockSysParamKey = "ENABLE_INACTIVE_ACCOUNT_LOCK";
        public const string MaximumInactiveDaysSysParamKey = "MAXIMUM_INACTIVE_DAYS";
    }
}
