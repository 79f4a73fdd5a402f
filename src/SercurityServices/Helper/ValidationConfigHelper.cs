/*
 * Checks a password policy request for inconsistent or negative values before it is saved. It
 * collects every problem instead of stopping at the first, and returns them as one message joined
 * by a comma and a space.
 */
using GALREVAN.SLibrary.Business.SercurityServices.Model;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.Helper;

/// <summary>
/// IsValid is true only when ErrorMessage is empty.
/// </summary>
public sealed record PasswordPolicyValidationMessage(
    bool IsValid,
    string ErrorMessage
);

public static class ValidaConfigurationHelper
{
    public static PasswordPolicyValidationMessage ValidateConfiguration(
        PasswordPolicyRequestModel request
    )
    {
        // A null request yields a single fixed error rather than throwing.
        if (request is null)
        {
            return new PasswordPolicyValidationMessage(
                false,
                "Dữ liệu cấu hình chính sách mật khẩu không được để trống."
            );
        }

        var errors = new List<string>();

        // Compared only when both lengths are set; equal lengths are allowed.
        if (
            request.MaximumLength.HasValue
            && request.MinimumLength.HasValue
            && request.MaximumLength < request.MinimumLength
        )
        {
            errors.Add("Độ dài tối đa không được nhỏ hơn độ dài tối thiểu.");
        }

        // The `is < 0` patterns never match null, so unset limits pass every sign check.
        if (request.ExpirationDays is < 0)
        {
            errors.Add("Số ngày hết hạn không được là số âm.");
        }

        // Rejects numeric values cast into the enum that name no declared member.
        if (
            !Enum.IsDefined(
                typeof(PasswordBlacklistEnforcementMode),
                request.BlacklistEnforcementMode
            )
        )
        {
            errors.Add("Chế độ kiểm tra blacklist không hợp lệ.");
        }

        // A null character set passes. Only a non-null set made entirely of whitespace is refused,
        // and only when special characters are required.
        if (
            request.RequireSpecialCharacter
            && request.SpecialCharactersForComposition is not null
            && string.IsNullOrWhiteSpace(
                request.SpecialCharactersForComposition
            )
        )
        {
            errors.Add(
                "Danh sách ký tự đặc biệt không được chỉ chứa khoảng trắng."
            );
        }

        if (request.MinimumPasswordAgeHours is < 0)
        {
            errors.Add(
                "Số giờ tối thiểu phải chờ giữa 2 lần đổi mật khẩu liên tiếp của cùng một người dùng không được là số âm."
            );
        }

        if (request.ExpirationWarningDays is < 0)
        {
            errors.Add("Số ngày cảnh báo hết hạn không được là số âm.");
        }

        if (request.MaxFailedLoginAttempts is < 0)
        {
            errors.Add("Số lần đăng nhập sai tối đa không được là số âm.");
        }

        if (request.LockoutDurationMinutes is < 0)
        {
            errors.Add("Thời gian khóa tài khoản không được là số âm.");
        }

        // A lockout duration needs lockout to be on: LockoutDurationMinutes 30 with
        // MaxFailedLoginAttempts null or 0 adds this error, while 30 with 5 passes.
        if (
            request.LockoutDurationMinutes > 0
            && request.MaxFailedLoginAttempts is null or 0
        )
        {
            errors.Add(
                "Không được cấu hình thời gian khóa tài khoản khi chức năng khóa tài khoản đang tắt."
            );
        }

        if (request.MaxAutoUnlockCount is < 0)
        {
            errors.Add(
                "Số lần tự động mở khóa tối đa không được là số âm."
            );
        }

        return errors.Count > 0
            ? new PasswordPolicyValidationMessage(
                false,
                string.Join(", ", errors)
            )
            : new PasswordPolicyValidationMessage(true, string.Empty);
    }
}
