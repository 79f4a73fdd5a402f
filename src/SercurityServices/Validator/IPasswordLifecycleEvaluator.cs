using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// This runs during login.
/// </summary>
public interface IPasswordLifecycleEvaluator
{
    /// <summary>
    /// Đánh giá trạng thái vòng đời mật khẩu của người dùng trong quá trình đăng nhập.
    /// </summary>
    Task<PasswordLifecycleResult> EvaluateAsync(
        PasswordLifecycleEvaluationContext context,
        CancellationToken cancellationToken = default);
}
