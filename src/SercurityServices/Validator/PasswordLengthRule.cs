using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// Áp dụng rule độ dài mật khẩu từ effective policy.
/// </summary>
public class PasswordLengthRule : IPasswordContentRule
{
    /// <summary>
    /// Độ ưu tiên đánh giá; nhỏ hơn chạy trước.
    /// </summary>
    public int Order => 100;

    /// <summary>
    /// Kiểm tra minimum/maximum length. Không truy cập DB; dùng dictionary cho parameter message runtime.
    /// </summary>
    /// <param name="policy">Effective policy đã resolve default.</param>
    /// <param name="context">Input validation, gồm plaintext password cần kiểm tra.</param>
    /// <param name="cancellationToken">Token hủy nếu caller cần dừng thao tác.</param>
    /// <returns>Result chứa các violation theo rule; password hợp lệ trả Success rỗng.</returns>
    /// <example>
    /// <code>
    /// var rule = new PasswordLengthRule();
    /// var result = await rule.ValidateAsync(policy, context);
    /// foreach (var violation in result.Violations)
    /// {
    ///     Console.WriteLine($"{violation.Code}: {string.Join(",", violation.Parameters.Keys)}");
    /// }
    /// </code>
    /// </example>
    public Task<PasswordPolicyValidationResult> ValidateAsync(
        PasswordPolicy policy,
        PasswordContentValidationContext context,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = PasswordPolicyValidationResult.Success();

        // A null MinimumLength means no lower bound. Length counts UTF-16 chars, so a surrogate
        // pair counts as 2.
        if (policy.MinimumLength is { } minimumLength && context.Password.Length < minimumLength)
        {
            // The bound goes into the parameters so the message can show it. For example, with
            // minimumLength 8, "abc" fails with minimumLength = 8.
            result.Add(PasswordPolicyViolationFactory.Create(
                "PASSWORD_MINIMUM_LENGTH_NOT_MET",
                new Dictionary<string, object?> { ["minimumLength"] = minimumLength }));
        }

        // Both checks run independently, so with inconsistent bounds (min greater than max) one
        // password can get both violations.
        if (policy.MaximumLength is { } maximumLength && context.Password.Length > maximumLength)
        {
            result.Add(PasswordPolicyViolationFactory.Create(
                "PASSWORD_MAXIMUM_LENGTH_EXCEEDED",
                new Dictionary<string, object?> { ["maximumLength"] = maximumLength }));
        }

        return Task.FromResult(result);
    }
}
