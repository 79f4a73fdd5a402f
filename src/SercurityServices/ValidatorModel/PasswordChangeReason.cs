namespace GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

/// <summary>
/// Đại diện cho lý do đổi mật khẩu của người dùng.
/// </summary>
public enum PasswordChangeReason
{
    /// <summary>
    /// The numbering starts at 1, so 0 is not a valid reason.
    /// </summary>
    UserChange = 1,
    FirstLogin = 2,
    PasswordExpired = 3,
    AdministratorReset = 4,
    ForgotPassword = 5
}
