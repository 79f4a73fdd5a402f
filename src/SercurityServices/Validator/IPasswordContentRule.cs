using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// Đại diện cho một rule validate nội dung mật khẩu.
/// </summary>
public interface IPasswordContentRule
{
    /// <summary>
    /// Thứ tự thực thi của rule.
    /// Giá trị nhỏ hơn sẽ được chạy trước.
    /// </summary>
    int Order { get; }

    /// <summary>
    /// Thực thi rule validate nội dung mật khẩu.
    /// </summary>
    Task<PasswordPolicyValidationResult> ValidateAsync(
        PasswordPolicy policy,
        PasswordContentValidationContext context,
        CancellationToken cancellationToken = default);
}
