using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// The policy is passed in explicitly instead of being loaded here.
/// </summary>
public interface IPasswordContentValidator
{
    /// <summary>
    /// Xác thực nội dung mật khẩu theo chính sách mật khẩu.
    /// </summary>
    Task<PasswordPolicyValidationResult> ValidateAsync(
        PasswordPolicy policy,
        PasswordContentValidationContext context,
        CancellationToken cancellationToken = default);
}
