/*
 * String labels for password change reasons. Several differ from the PasswordChangeReason enum
 * names, such as Expired versus PasswordExpired.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.Const;

public static class PasswordChangedReasons
{
    public const string FirstLogin = "FirstLogin";
    public const string Expired = "Expired";
    public const string UserChange = "UserChange";
    public const string AdminReset = "AdminReset";
    public const string ForgotPassword = "ForgotPassword";
}
