/*
 * Checks for an exact blacklist match by password fingerprint, per application.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.PasswordBlacklists;

public interface IPasswordBlacklistRepository
{
    Task<bool> ExistsExactAsync(
        Guid applicationId,
        string passwordFingerprint,
        CancellationToken cancellationToken = default);
}
