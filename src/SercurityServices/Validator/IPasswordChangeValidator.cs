using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// This validator is for a user who has already logged in successfully.
/// </summary>
public interface IPasswordChangeValidator
{
    /// <summary>
    /// Xác thực mật khẩu mới mà người dùng đã đăng nhập thành công muốn đổi.
    /// </summary>
    Task<PasswordPolicyValidationResult> ValidateAsync(
        PasswordChangeValidationContext context,
        CancellationToken cancellationToken = default);
}
