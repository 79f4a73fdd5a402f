/*
 * Holds the composition, expiry, history, blacklist and lockout rules of one application as
 * nullable numbers and flags.
 */
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities;

namespace GALREVAN.SLibrary.Entities.Sercurity;

/// <summary>
/// The password policy of one application. Null limits mean the rule is not applied.
/// </summary>
[Table("PasswordPolicies")]
public class PasswordPolicy : BaseEntity
{
    public Guid ApplicationId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;

    public int? MinimumLength { get; set; }
    public int? MaximumLength { get; set; }

    public bool RequireUppercase { get; set; }
    public bool RequireLowercase { get; set; }
    public bool RequireDigit { get; set; }
    public bool RequireSpecialCharacter { get; set; }
    public string? SpecialCharactersForComposition { get; set; }

    public int? ExpirationDays { get; set; }
    public bool EnablePasswordHistoryCheck { get; set; }
    /// <summary>
    /// A non-nullable enum, so a policy that never sets it gets None, value 0.
    /// </summary>
    public PasswordBlacklistEnforcementMode BlacklistEnforcementMode { get; set; }
    public bool MustChangeOnFirstLogin { get; set; }
    public bool MustChangeAfterReset { get; set; }
    public string? Description { get; set; }

    /// <summary>
    /// This limit is in hours, while the expiry and warning limits are in days and the lockout is
    /// in minutes, as the property names give.
    /// </summary>
    public int? MinimumPasswordAgeHours { get; set; }
    public int? ExpirationWarningDays { get; set; }
    public int? MaxFailedLoginAttempts { get; set; }
    public int? LockoutDurationMinutes { get; set; }
    /// <summary>
    /// AllowAutoUnlock and MaxAutoUnlockCount are separate properties; the count is nullable and
    /// nothing here ties it to the flag.
    /// </summary>
    public bool AllowAutoUnlock { get; set; }
    public int? MaxAutoUnlockCount { get; set; }
}
