/*
 * Immutable record pairing a validity flag with an error message, compared by value.
 */
using S_ERP.SLibrary.Entities.Security;

namespace GALREVAN.SLibrary.Business.SercurityServices.Helper
{
    public sealed record PasswordPolicyValidationResult(bool IsValid, string ErrorMessage);
}
