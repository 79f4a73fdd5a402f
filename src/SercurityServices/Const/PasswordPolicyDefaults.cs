namespace GALREVAN.SLibrary.Business.SercurityServices.Const;

/// <summary>
/// These values are used when a configured value is invalid.
/// </summary>
public static class PasswordPolicyDefaults
{
    /// <summary>
    /// Mã định danh máy của chính sách mật khẩu mặc định.
    /// </summary>
    public const string Code = "DEFAULT_PASSWORD_POLICY";

    /// <summary>
    /// Tên hiển thị của chính sách mật khẩu mặc định.
    /// </summary>
    public const string Name = "Chính sách mật khẩu mặc định";

    /// <summary>
    /// Giá trị tối thiểu của độ dài mật khẩu khi giá trị cấu hình không hợp lệ.
    /// </summary>
    public const int MinimumLength = 8;

    /// <summary>
    /// Giá trị tối đa của độ dài mật khẩu khi giá trị cấu hình không hợp lệ.
    /// </summary>
    public const int MaximumLength = 128;

    /// <summary>
    /// Số ngày sử dụng tối đa của mật khẩu khi giá trị cấu hình không hợp lệ.
    /// </summary>
    public const int ExpirationDays = 90;

    /// <summary>
    /// Số lần mật khẩu trước không được dùng lại khi giá trị cấu hình không hợp lệ.
    /// </summary>
    public const int PasswordHistoryCount = 3;

    /// <summary>
    /// Mô tả hiển thị của chính sách mật khẩu mặc định.
    /// </summary>
    public const string Description = "Chính sách mật khẩu mặc định của hệ thống.";
}
