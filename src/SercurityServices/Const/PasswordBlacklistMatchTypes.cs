/*
 * String names for password blacklist match kinds: exact, login-name containment, sequence.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.Const;

public static class PasswordBlacklistMatchTypes
{
    public const string Exact = "Exact";
    public const string ContainsLoginName = "ContainsLoginName";
    public const string Sequence = "Sequence";
}
