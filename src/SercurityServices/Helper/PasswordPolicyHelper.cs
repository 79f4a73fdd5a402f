/*
 * Builds and updates PasswordPolicy entities for one application. CreatePasswordPolicy maps a
 * request onto a new entity, and CreateDefaultPasswordPolicy produces the fixed built-in rules.
 * ApplyDefaultPolicy and ApplyConfiguration overwrite an entity the caller has already loaded,
 * changing it in place and stamping the modification audit fields. Request text goes through the
 * same trimming and fallback rules on both the create and update paths, so a code or name comes
 * out the same whichever path saved it. None of these methods touches storage; the caller persists
 * the returned or changed entity.
 */
using GALREVAN.Framework.Constants;
using GALREVAN.SLibrary.Business.SercurityServices.Model;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.Helper
{
    public static class PasswordPolicyHelper
    {
        /// <summary>
        /// Maps a request onto a new entity with a fresh Id. Beyond the null check and the two id
        /// checks nothing is validated here, so ranges and cross-field rules such as those in
        /// ValidateConfiguration must be checked before this call.
        /// </summary>
        public static PasswordPolicy CreatePasswordPolicy(
            PasswordPolicyBaseModel request,
            Guid applicationId,
            Guid currentUserId
        )
        {
            // A null request throws before any id is checked, so the caller sees
            // ArgumentNullException first.
            ArgumentNullException.ThrowIfNull(request);

            // Guid.Empty is refused for both ids with an ArgumentException that names the
            // parameter, matching what EnsureValidId does in the other methods.
            if (applicationId == Guid.Empty)
            {
                throw new ArgumentException(
                    "ApplicationId không được là Guid.Empty.",
                    nameof(applicationId)
                );
            }

            if (currentUserId == Guid.Empty)
            {
                throw new ArgumentException(
                    "CurrentUserId không được là Guid.Empty.",
                    nameof(currentUserId)
                );
            }

            // A blank or whitespace Code or Name falls back to the built-in default; otherwise the
            // value is trimmed, so "  ADMIN " is stored as "ADMIN" and "   " becomes
            // DEFAULT_PASSWORD_POLICY. The two free-text fields go through
            // NormalizeNullableString, and every numeric and flag field is copied as given.
            var policy = new PasswordPolicy
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,

                Code = string.IsNullOrWhiteSpace(request.Code)
                    ? "DEFAULT_PASSWORD_POLICY"
                    : request.Code.Trim(),

                Name = string.IsNullOrWhiteSpace(request.Name)
                    ? "Chính sách mật khẩu mặc định"
                    : request.Name.Trim(),

                MinimumLength = request.MinimumLength,
                MaximumLength = request.MaximumLength,
                RequireUppercase = request.RequireUppercase,
                RequireLowercase = request.RequireLowercase,
                RequireDigit = request.RequireDigit,
                RequireSpecialCharacter = request.RequireSpecialCharacter,
                SpecialCharactersForComposition = NormalizeNullableString(
                    request.SpecialCharactersForComposition
                ),
                ExpirationDays = request.ExpirationDays,
                EnablePasswordHistoryCheck = request.EnablePasswordHistoryCheck,
                BlacklistEnforcementMode = request.BlacklistEnforcementMode,
                MustChangeOnFirstLogin = request.MustChangeOnFirstLogin,
                MustChangeAfterReset = request.MustChangeAfterReset,
                Description = NormalizeNullableString(request.Description),
                MinimumPasswordAgeHours = request.MinimumPasswordAgeHours,
                ExpirationWarningDays = request.ExpirationWarningDays,
                MaxFailedLoginAttempts = request.MaxFailedLoginAttempts,
                LockoutDurationMinutes = request.LockoutDurationMinutes,
                AllowAutoUnlock = request.AllowAutoUnlock,
                MaxAutoUnlockCount = request.MaxAutoUnlockCount,
            };

            return policy;
        }

        /// <summary>
        /// Produces the built-in policy: length 8 to 128, all four character classes required,
        /// 90-day expiry, history check on, exact-match blacklist, and a forced change on first
        /// login and after reset. The age, warning, lockout and auto-unlock limits are left unset.
        /// Creation time is stamped in UTC along with the creator id, and the modification fields
        /// stay null.
        /// </summary>
        public static PasswordPolicy CreateDefaultPasswordPolicy(
            Guid applicationId,
            Guid currentUserId
        )
        {
            EnsureValidId(applicationId, nameof(applicationId));
            EnsureValidId(currentUserId, nameof(currentUserId));

            return new PasswordPolicy
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,

                Code = "DEFAULT_PASSWORD_POLICY",
                Name = "Chính sách mật khẩu mặc định",

                MinimumLength = 8,
                MaximumLength = 128,
                RequireUppercase = true,
                RequireLowercase = true,
                RequireDigit = true,
                RequireSpecialCharacter = true,
                SpecialCharactersForComposition = null,

                ExpirationDays = 90,
                EnablePasswordHistoryCheck = true,
                BlacklistEnforcementMode =
                    PasswordBlacklistEnforcementMode.ExactOnly,
                MustChangeOnFirstLogin = true,
                MustChangeAfterReset = true,

                Description = "Chính sách mật khẩu mặc định của hệ thống.",
                MinimumPasswordAgeHours = null,
                ExpirationWarningDays = null,
                MaxFailedLoginAttempts = null,
                LockoutDurationMinutes = null,
                AllowAutoUnlock = false,
                MaxAutoUnlockCount = null,

                CreatedOnDate = DateTime.UtcNow,
                CreatedByUserId = currentUserId,
                LastModifiedOnDate = null,
                LastModifiedByUserId = null,
            };
        }

        /// <summary>
        /// Resets an existing entity to the rule fields of defaultPolicy, such as one from
        /// CreateDefaultPasswordPolicy. The Id, ApplicationId and creation audit fields of
        /// existingPolicy are left as they were, so the row keeps its identity and only its rules
        /// and modification stamp change.
        /// </summary>
        public static void ApplyDefaultPolicy(
            PasswordPolicy existingPolicy,
            PasswordPolicy defaultPolicy,
            Guid actorId
        )
        {
            ArgumentNullException.ThrowIfNull(existingPolicy);
            ArgumentNullException.ThrowIfNull(defaultPolicy);

            // This check uses the same Guid.Empty rule as EnsureValidId. It runs before any field
            // is written, so a bad actor id leaves existingPolicy unchanged.
            if (actorId == Guid.Empty)
            {
                throw new ArgumentException(
                    "ActorId không được là Guid.Empty.",
                    nameof(actorId)
                );
            }

            // Values are copied from defaultPolicy as they are, with no trimming or fallback,
            // unlike ApplyConfiguration.
            existingPolicy.Code = defaultPolicy.Code;
            existingPolicy.Name = defaultPolicy.Name;
            existingPolicy.MinimumLength = defaultPolicy.MinimumLength;
            existingPolicy.MaximumLength = defaultPolicy.MaximumLength;
            existingPolicy.RequireUppercase = defaultPolicy.RequireUppercase;
            existingPolicy.RequireLowercase = defaultPolicy.RequireLowercase;
            existingPolicy.RequireDigit = defaultPolicy.RequireDigit;
            existingPolicy.RequireSpecialCharacter =
                defaultPolicy.RequireSpecialCharacter;
            existingPolicy.SpecialCharactersForComposition =
                defaultPolicy.SpecialCharactersForComposition;
            existingPolicy.ExpirationDays = defaultPolicy.ExpirationDays;
            existingPolicy.EnablePasswordHistoryCheck =
                defaultPolicy.EnablePasswordHistoryCheck;
            existingPolicy.BlacklistEnforcementMode =
                defaultPolicy.BlacklistEnforcementMode;
            existingPolicy.MustChangeOnFirstLogin =
                defaultPolicy.MustChangeOnFirstLogin;
            existingPolicy.MustChangeAfterReset =
                defaultPolicy.MustChangeAfterReset;
            existingPolicy.Description = defaultPolicy.Description;
            existingPolicy.MinimumPasswordAgeHours =
                defaultPolicy.MinimumPasswordAgeHours;
            existingPolicy.ExpirationWarningDays =
                defaultPolicy.ExpirationWarningDays;
            existingPolicy.MaxFailedLoginAttempts =
                defaultPolicy.MaxFailedLoginAttempts;
            existingPolicy.LockoutDurationMinutes =
                defaultPolicy.LockoutDurationMinutes;
            existingPolicy.AllowAutoUnlock = defaultPolicy.AllowAutoUnlock;
            existingPolicy.MaxAutoUnlockCount =
                defaultPolicy.MaxAutoUnlockCount;

            // The modification stamp is written after all rule fields, in UTC.
            existingPolicy.LastModifiedOnDate = DateTime.UtcNow;
            existingPolicy.LastModifiedByUserId = actorId;
        }

        /// <summary>
        /// Overwrites an existing entity from a request by the same mapping CreatePasswordPolicy
        /// uses. Every field is assigned unconditionally, so a null in the request clears the
        /// stored value rather than keeping it; a request with ExpirationDays null, for example,
        /// removes an existing 90-day expiry.
        /// </summary>
        public static void ApplyConfiguration(
            PasswordPolicy existingPolicy,
            PasswordPolicyBaseModel request,
            Guid actorId
        )
        {
            ArgumentNullException.ThrowIfNull(existingPolicy);
            ArgumentNullException.ThrowIfNull(request);
            // All three checks run before the first assignment, so a failed call leaves
            // existingPolicy untouched.
            EnsureValidId(actorId, nameof(actorId));

            // These are the same blank-to-default and trim rules as CreatePasswordPolicy. Keep the
            // two in step, or the same request would store different codes on create and on
            // update.
            existingPolicy.Code = string.IsNullOrWhiteSpace(request.Code)
                ? "DEFAULT_PASSWORD_POLICY"
                : request.Code.Trim();

            existingPolicy.Name = string.IsNullOrWhiteSpace(request.Name)
                ? "Chính sách mật khẩu mặc định"
                : request.Name.Trim();

            existingPolicy.MinimumLength = request.MinimumLength;
            existingPolicy.MaximumLength = request.MaximumLength;
            existingPolicy.RequireUppercase = request.RequireUppercase;
            existingPolicy.RequireLowercase = request.RequireLowercase;
            existingPolicy.RequireDigit = request.RequireDigit;
            existingPolicy.RequireSpecialCharacter =
                request.RequireSpecialCharacter;
            existingPolicy.SpecialCharactersForComposition =
                NormalizeNullableString(
                    request.SpecialCharactersForComposition
                );
            existingPolicy.ExpirationDays = request.ExpirationDays;
            existingPolicy.EnablePasswordHistoryCheck =
                request.EnablePasswordHistoryCheck;
            existingPolicy.BlacklistEnforcementMode =
                request.BlacklistEnforcementMode;
            existingPolicy.MustChangeOnFirstLogin =
                request.MustChangeOnFirstLogin;
            existingPolicy.MustChangeAfterReset = request.MustChangeAfterReset;
            existingPolicy.Description = NormalizeNullableString(
                request.Description
            );
            existingPolicy.MinimumPasswordAgeHours =
                request.MinimumPasswordAgeHours;
            existingPolicy.ExpirationWarningDays =
                request.ExpirationWarningDays;
            existingPolicy.MaxFailedLoginAttempts =
                request.MaxFailedLoginAttempts;
            existingPolicy.LockoutDurationMinutes =
                request.LockoutDurationMinutes;
            existingPolicy.AllowAutoUnlock = request.AllowAutoUnlock;
            existingPolicy.MaxAutoUnlockCount = request.MaxAutoUnlockCount;

            existingPolicy.LastModifiedOnDate = DateTime.UtcNow;
            existingPolicy.LastModifiedByUserId = actorId;
        }

        /// <summary>
        /// Throws ArgumentException for Guid.Empty, with the parameter name both in the message and
        /// as ParamName.
        /// </summary>
        private static void EnsureValidId(Guid value, string parameterName)
        {
            if (value == Guid.Empty)
            {
                throw new ArgumentException(
                    $"{parameterName} không được là Guid.Empty.",
                    parameterName
                );
            }
        }

        /// <summary>
        /// Turns null, empty or whitespace-only text into null and trims everything else, so "  !@#
        /// " is stored as "!@#" and "   " as null. This keeps blank optional text from being saved
        /// as an empty string.
        /// </summary>
        private static string? NormalizeNullableString(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}
