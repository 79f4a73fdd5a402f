/*
 * Defines the request and response shapes for password policies by deriving them from the
 * PasswordPolicy entity, so both carry exactly the entity's fields. The base and request types add
 * nothing. The response type adds only a constructor that copies a stored policy field by field,
 * including the identity and audit fields, so a new object is returned instead of the entity
 * instance.
 */
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.Model
{
    /// <summary>
    /// Taken by the create and apply methods of PasswordPolicyHelper, so any instance of a derived
    /// model can be passed there.
    /// </summary>
    public class PasswordPolicyBaseModel : PasswordPolicy
    {
    }

    public class PasswordPolicyRequestModel : PasswordPolicyBaseModel
    {
    }

    public class PasswordPolicyResponseModel : PasswordPolicyBaseModel
    {
        /// <summary>
        /// A property added to PasswordPolicy needs a matching line here, or responses will return
        /// it at its default value.
        /// </summary>
        public PasswordPolicyResponseModel(PasswordPolicy policy)
        {
            ArgumentNullException.ThrowIfNull(policy);

            Id = policy.Id;
            ApplicationId = policy.ApplicationId;
            Code = policy.Code;
            Name = policy.Name;
            MinimumLength = policy.MinimumLength;
            MaximumLength = policy.MaximumLength;
            RequireUppercase = policy.RequireUppercase;
            RequireLowercase = policy.RequireLowercase;
            RequireDigit = policy.RequireDigit;
            RequireSpecialCharacter = policy.RequireSpecialCharacter;
            SpecialCharactersForComposition = policy.SpecialCharactersForComposition;
            ExpirationDays = policy.ExpirationDays;
            EnablePasswordHistoryCheck = policy.EnablePasswordHistoryCheck;
            BlacklistEnforcementMode = policy.BlacklistEnforcementMode;
            MustChangeOnFirstLogin = policy.MustChangeOnFirstLogin;
            MustChangeAfterReset = policy.MustChangeAfterReset;
            Description = policy.Description;
            MinimumPasswordAgeHours = policy.MinimumPasswordAgeHours;
            ExpirationWarningDays = policy.ExpirationWarningDays;
            MaxFailedLoginAttempts = policy.MaxFailedLoginAttempts;
            LockoutDurationMinutes = policy.LockoutDurationMinutes;
            AllowAutoUnlock = policy.AllowAutoUnlock;
            MaxAutoUnlockCount = policy.MaxAutoUnlockCount;
            CreatedOnDate = policy.CreatedOnDate;
            CreatedByUserId = policy.CreatedByUserId;
            LastModifiedOnDate = policy.LastModifiedOnDate;
            LastModifiedByUserId = policy.LastModifiedByUserId;
        }
    }
}
