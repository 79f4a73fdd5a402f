/*
 * Stable string codes for password policy violations, each prefixed with PASSWORD_. Six cover
 * length and character-class rules, and two cover blacklist hits, one for a warning and one for a
 * rejection. The rest cover a missing policy, a missing password, reuse of a previous password,
 * and a minimum age between changes.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.Const;

public static class PasswordPolicyViolationCodes
{
    public const string MinimumLengthNotMet = "PASSWORD_MINIMUM_LENGTH_NOT_MET";

    public const string MaximumLengthExceeded = "PASSWORD_MAXIMUM_LENGTH_EXCEEDED";

    public const string UppercaseRequired = "PASSWORD_UPPERCASE_REQUIRED";

    public const string LowercaseRequired = "PASSWORD_LOWERCASE_REQUIRED";

    public const string DigitRequired = "PASSWORD_DIGIT_REQUIRED";

    public const string SpecialCharacterRequired = "PASSWORD_SPECIAL_CHARACTER_REQUIRED";

    public const string BlacklistedPasswordWarning = "PASSWORD_BLACKLISTED_WARNING";

    public const string BlacklistedPasswordRejected = "PASSWORD_BLACKLISTED_REJECTED";

    public const string PolicyNotConfigured = "PASSWORD_POLICY_NOT_CONFIGURED";

    public const string PasswordRequired = "PASSWORD_REQUIRED";

    public const string PasswordPreviouslyUsed = "PASSWORD_PREVIOUSLY_USED";

    public const string MinimumPasswordAgeNotMet = "PASSWORD_MINIMUM_AGE_NOT_MET";
}
