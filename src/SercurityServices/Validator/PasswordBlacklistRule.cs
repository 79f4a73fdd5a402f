using GALREVAN.SLibrary.Business.SercurityServices.PasswordBlacklists;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.Entities.Sercurity;
using System.Security.Cryptography;
using System.Text;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// Check plaintext password hash against password blacklist repository.
/// The password hash must not be logged.
/// </summary>
public class PasswordBlacklistRule : IPasswordContentRule
{
    private readonly IPasswordBlacklistRepository _repository;

    /// <summary>
    /// Khởi tạo rule bằng repository blacklist.
    /// </summary>
    /// <param name="repository">Repository tra cứu PasswordBlacklist theo ApplicationId và TokenHash.</param>
    public PasswordBlacklistRule(IPasswordBlacklistRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Độ ưu tiên đánh giá; nhỏ hơn chạy trước.
    /// </summary>
    public int Order => 300;

    /// <summary>
    /// Check blacklist by SHA-256 fingerprint. BlacklistEnforcementMode NONE returns Success without DB.
    /// </summary>
    /// <param name="policy">Effective policy đã resolve default.</param>
    /// <param name="context">Input validation, gồm plaintext password cần kiểm tra.</param>
    /// <param name="cancellationToken">Token hủy nếu caller cần dừng thao tác.</param>
    /// <returns>Result chứa các violation theo rule; password hợp lệ trả Success rỗng.</returns>
    /// <example>
    /// <code>
    /// var rule = new PasswordBlacklistRule(repository);
    /// var result = await rule.ValidateAsync(policy, new PasswordContentValidationContext { Password = "P@ssword123!" });
    /// </code>
    /// </example>
    /// <exception cref="InvalidOperationException">Throw nếu BlacklistEnforcementMode không hợp lệ.</exception>
    public async Task<PasswordPolicyValidationResult> ValidateAsync(
        PasswordPolicy policy,
        PasswordContentValidationContext context,
        CancellationToken cancellationToken = default)
    {
        // This rule does not check cancellation up front. The token is only observed by the
        // repository call.
        var result = PasswordPolicyValidationResult.Success();
        // Mode None returns before hashing, so no database lookup happens.
        if (policy.BlacklistEnforcementMode == PasswordBlacklistEnforcementMode.None)
        {
            return result;
        }

        // Lookup is by exact SHA-256 of the UTF-8 bytes, Base64-encoded. Blacklist entries must be
        // stored the same way, and a match is case- and whitespace-sensitive.
        byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(context.Password));
        string tokenHash = Convert.ToBase64String(hashBytes);
        // Entries are scoped per application via policy.ApplicationId.
        bool isBlacklisted = await _repository.ExistsExactAsync(policy.ApplicationId, tokenHash, cancellationToken);
        if (!isBlacklisted)
        {
            return result;
        }

        switch (policy.BlacklistEnforcementMode)
        {
            // WarningOnly adds a Warning-severity violation, so how it affects IsValid depends on
            // how the result treats severities.
            case PasswordBlacklistEnforcementMode.WarningOnly:
                result.Add(PasswordPolicyViolationFactory.Create(
                    "PASSWORD_BLACKLISTED_WARNING",
                    severity: PasswordPolicyViolationSeverity.Warning));
                break;
            case PasswordBlacklistEnforcementMode.ExactOnly:
            case PasswordBlacklistEnforcementMode.Reject:
                result.Add(PasswordPolicyViolationFactory.Create("PASSWORD_BLACKLISTED_REJECTED"));
                break;
            // Unknown modes only throw when the password is actually blacklisted. Otherwise an
            // earlier return hides them.
            default:
                throw new InvalidOperationException($"BlacklistEnforcementMode không hợp lệ: {policy.BlacklistEnforcementMode}.");
        }

        return result;
    }
}
