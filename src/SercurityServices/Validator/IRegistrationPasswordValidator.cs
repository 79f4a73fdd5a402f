using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// This validator is for the initial password of a newly created user.
/// </summary>
public interface IRegistrationPasswordValidator
{
    /// <summary>
    /// Xác thực mật khẩu ban đầu của người dùng mới tạo.
    /// </summary>
    Task<PasswordPolicyValidationResult> ValidateAsync(
        RegistrationPasswordValidationContext context,
        CancellationToken cancellationToken = default);
}
