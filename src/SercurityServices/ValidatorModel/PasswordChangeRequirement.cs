namespace GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

/// <summary>
/// Đại diện cho yêu cầu đổi mật khẩu của người dùng.
/// </summary>
public enum PasswordChangeRequirement
{
    /// <summary>
    /// None means no change is required.
    /// </summary>
    None = 0,

    /// <summary>
    /// Người dùng phải đổi mật khẩu do đăng nhập lần đầu.
    /// </summary>
    FirstLogin = 1,

    /// <summary>
    /// Người dùng phải đổi mật khẩu do quản trị viên cập nhật mật khẩu sau thời điểm đăng nhập lần cuối.
    /// </summary>
    AdministratorReset = 2,

    /// <summary>
    /// Người dùng phải đổi mật khẩu do mật khẩu đã hết thời hạn sử dụng.
    /// </summary>
    PasswordExpired = 3
}
