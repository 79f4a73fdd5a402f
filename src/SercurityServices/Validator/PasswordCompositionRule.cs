using GALREVAN.SLibrary.Business.SercurityServices.Helper;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// Áp dụng rule thành phần mật khẩu: chữ hoa, chữ thường, số và ký tự đặc biệt.
/// </summary>
public class PasswordCompositionRule : IPasswordContentRule
{
    /// <summary>
    /// Độ ưu tiên đánh giá; nhỏ hơn chạy trước.
    /// </summary>
    public int Order => 200;

    /// <summary>
    /// Kiểm tra thành phần bắt buộc theo cờ policy, đồng thời cho phép custom special character set.
    /// </summary>
    /// <param name="policy">Effective policy đã resolve default; policy.SpecialCharactersForComposition là tập ký tự đặc biệt.</param>
    /// <param name="context">Input validation, gồm plaintext password cần kiểm tra.</param>
    /// <param name="cancellationToken">Token hủy nếu caller cần dừng thao tác.</param>
    /// <returns>Result chứa các violation theo rule; password hợp lệ trả Success rỗng.</returns>
    /// <example>
    /// <code>
    /// var result = await rule.ValidateAsync(new PasswordPolicy { SpecialCharactersForComposition = "!?" }, context);
    /// </code>
    /// </example>
    public Task<PasswordPolicyValidationResult> ValidateAsync(
        PasswordPolicy policy,
        PasswordContentValidationContext context,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var result = PasswordPolicyValidationResult.Success();

        // Each requirement is checked separately, so a password missing three classes receives
        // three violations, not one.
        if (policy.RequireUppercase && !context.Password.HasUppercase())
        {
            result.Add(PasswordPolicyViolationFactory.Create("PASSWORD_UPPERCASE_REQUIRED"));
        }

        if (policy.RequireLowercase && !context.Password.HasLowercase())
        {
            result.Add(PasswordPolicyViolationFactory.Create("PASSWORD_LOWERCASE_REQUIRED"));
        }

        if (policy.RequireDigit && !context.Password.HasDigit())
        {
            result.Add(PasswordPolicyViolationFactory.Create("PASSWORD_DIGIT_REQUIRED"));
        }

        // The special-character check uses the policy's own set, so which characters count depends
        // on SpecialCharactersForComposition; with none (null), ASCII punctuation counts.
        if (policy.RequireSpecialCharacter && !context.Password.HasSpecialChar(policy.SpecialCharactersForComposition ?? "!\"#$%&'()*+,-./:;<=>?@[\\]^_`{|}~"))
        {
            result.Add(PasswordPolicyViolationFactory.Create("PASSWORD_SPECIAL_CHARACTER_REQUIRED"));
        }

        return Task.FromResult(result);
    }
}
