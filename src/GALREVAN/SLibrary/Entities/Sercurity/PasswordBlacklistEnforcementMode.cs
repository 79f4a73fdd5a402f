namespace GALREVAN.SLibrary.Entities.Sercurity;

/// <summary>
/// How a password found in the blacklist is treated. Stored as its number.
/// </summary>
public enum PasswordBlacklistEnforcementMode
{
    None = 0,
    ExactOnly = 1,
    WarningOnly = 2,
    Reject = 3
}
