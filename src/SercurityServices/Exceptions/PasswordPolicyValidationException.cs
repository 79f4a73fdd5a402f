/*
 * Exception that carries the PasswordPolicyValidationResult of a failed password check, so a
 * caller that catches it can read the detailed outcome. The message text is fixed, and a null
 * result is refused.
 */
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

namespace GALREVAN.SLibrary.Business.SercurityServices.Exceptions
{
    public sealed class PasswordPolicyValidationException : Exception
    {
        public PasswordPolicyValidationResult ValidationResult { get; }

        public PasswordPolicyValidationException(
            PasswordPolicyValidationResult validationResult
        )
            : base("Password does not satisfy the configured policy.")
        {
            ArgumentNullException.ThrowIfNull(validationResult);
            ValidationResult = validationResult;
        }
    }
}
