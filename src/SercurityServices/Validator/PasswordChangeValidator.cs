/*
 * Checks a proposed new password against the password policy for a change request and returns all
 * violations found, not just the first. Content rules always run through the content validator.
 * Then, if a password was given, the reuse check and the minimum-age check each run when the
 * policy enables it and the change reason calls for it. Findings from all steps are merged into
 * one result.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using GALREVAN.SLibrary.Business.SercurityServices.UserPasswordHistories;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator
{
    public class PasswordChangeValidator : IPasswordChangeValidator
    {
        private readonly IPasswordPolicyService _passwordPolicyService;
        private readonly IPasswordContentValidator _contentValidator;
        private readonly IUserPasswordHistoryService _passwordHistoryService;

        public PasswordChangeValidator(
            IPasswordPolicyService passwordPolicyService,
            IPasswordContentValidator contentValidator,
            IUserPasswordHistoryService passwordHistoryService)
        {
            _passwordPolicyService = passwordPolicyService;
            _contentValidator = contentValidator;
            _passwordHistoryService = passwordHistoryService;
        }

        /// <summary>
        /// Throws on a null context. Violations are returned in the result rather than thrown,
        /// except for an unknown reason, which throws only when the matching policy setting is on,
        /// because each reason switch is reached only after its setting passes.
        /// </summary>
        public async Task<PasswordPolicyValidationResult> ValidateAsync(
            PasswordChangeValidationContext context,
            CancellationToken cancellationToken = default)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            cancellationToken.ThrowIfCancellationRequested();

            // The policy is looked up for ActorId, not UserId, so a change made by someone else is
            // judged by the policy resolved for that actor.
            var policy = await _passwordPolicyService.GetAsync(
                context.ApplicationId,
                context.ActorId,
                cancellationToken);

            PasswordPolicyValidationResult contentResult = await _contentValidator.ValidateAsync(
                policy,
                new PasswordContentValidationContext
                {
                    Password = context.NewPassword,
                    UserName = context.UserName,
                    Email = context.Email
                },
                cancellationToken);

            // Starts from a success result and merges the content findings so the later checks can
            // add to the same result.
            PasswordPolicyValidationResult result = PasswordPolicyValidationResult.Success();
            result.Merge(contentResult);

            // History and age checks need a password to compare, so an empty one stops after the
            // content findings.
            if (string.IsNullOrEmpty(context.NewPassword))
            {
                return result;
            }

            if (policy.EnablePasswordHistoryCheck && ShouldValidateHistory(context))
            {
                // The same constant 3 is passed to the history lookup and reported as historyCount
                // in the violation, so the two must change together.
                var isPreviouslyUsed = await _passwordHistoryService.IsPasswordPreviouslyUsedAsync(
                    context.ApplicationId,
                    context.UserId,
                    context.NewPassword,
                    3,
                    cancellationToken);

                if (isPreviouslyUsed)
                {
                    result.Add(PasswordPolicyViolationFactory.Create(
                        "PASSWORD_PREVIOUSLY_USED",
                        new Dictionary<string, object>
                        {
                            ["historyCount"] = 3
                        },
                        PasswordPolicyViolationSeverity.Error));
                }
            }

            // The property pattern is false for null or zero, so an unset minimum age skips the
            // check.
            if (policy.MinimumPasswordAgeHours is > 0 &&
                ShouldValidateMinimumAge(context.Reason))
            {
                var satisfiesMinimumAge = await _passwordHistoryService.IsMinimumAgeSatisfiedAsync(
                    context.ApplicationId,
                    context.UserId,
                    policy.MinimumPasswordAgeHours.Value,
                    context.RequestedAt,
                    cancellationToken);

                if (!satisfiesMinimumAge)
                {
                    result.Add(PasswordPolicyViolationFactory.Create(
                        "PASSWORD_MINIMUM_AGE_NOT_MET",
                        new Dictionary<string, object>
                        {
                            ["minimumAgeHours"] = policy.MinimumPasswordAgeHours.Value
                        },
                        PasswordPolicyViolationSeverity.Error));
                }
            }

            return result;
        }

        /// <summary>
        /// History is checked for every known reason, but an administrator reset counts only when
        /// the actor resets their own password. Any other enum value throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static bool ShouldValidateHistory(PasswordChangeValidationContext context)
        {
            return context.Reason switch
            {
                PasswordChangeReason.UserChange => true,
                PasswordChangeReason.PasswordExpired => true,
                PasswordChangeReason.ForgotPassword => true,
                PasswordChangeReason.FirstLogin => true,
                PasswordChangeReason.AdministratorReset
                    => context.ActorId == context.UserId,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(context.Reason),
                    context.Reason,
                    "PasswordChangeReason không hợp lệ.")
            };
        }

        /// <summary>
        /// Minimum age applies only to user-initiated changes and expiry. First login,
        /// administrator reset and forgotten password may change the password at once.
        /// </summary>
        private static bool ShouldValidateMinimumAge(PasswordChangeReason reason)
        {
            return reason switch
            {
                PasswordChangeReason.UserChange => true,
                PasswordChangeReason.PasswordExpired => true,
                PasswordChangeReason.FirstLogin => false,
                PasswordChangeReason.AdministratorReset => false,
                PasswordChangeReason.ForgotPassword => false,
                _ => throw new ArgumentOutOfRangeException(
                    nameof(reason),
                    reason,
                    "PasswordChangeReason không hợp lệ.")
            };
        }
    }
}
