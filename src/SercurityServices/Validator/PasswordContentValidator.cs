using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.Entities.Sercurity;
using System.Linq;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// Bộ xác thực nội dung mật khẩu chạy lần lượt các rule theo thứ tự Order ổn định.
/// Không có constructor fallback hardcode rule; caller phải truyền danh sách rule tường minh.
/// </summary>
public class PasswordContentValidator : IPasswordContentValidator
{
    private readonly IReadOnlyList<IPasswordContentRule> _rules;

    /// <summary>
    /// Khởi tạo validator từ bất kỳ danh sách rule nào.
    /// </summary>
    /// <param name="rules">Danh sách content rule. Các rule có Order nhỏ hơn chạy trước.</param>
    public PasswordContentValidator(IEnumerable<IPasswordContentRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        // Rules are sorted once at construction. OrderBy is stable, so rules with equal Order keep
        // the order they were supplied in.
        _rules = rules.OrderBy(x => x.Order).ToArray();
    }

    /// <summary>
    /// Kiểm tra password theo policy và trả aggregate result thay vì thrown business exception.
    /// Password null hoặc empty trả ngay PASSWORD_REQUIRED mà không chạy rule nào.
    /// </summary>
    /// <param name="policy">Effective policy đã resolve default.</param>
    /// <param name="context">Input validation, gồm plaintext password cần kiểm tra.</param>
    /// <param name="cancellationToken">Token hủy nếu caller cần dừng thao tác.</param>
    /// <returns>Kết quả valid nếu tất cả rule thỏa; invalid nếu một hoặc nhiều rule bị vi phạm.</returns>
    /// <example>
    /// <code>
    /// var rules = new IPasswordContentRule[]
    /// {
    ///     new PasswordLengthRule(),
    ///     new PasswordCompositionRule()
    /// };
    /// var validator = new PasswordContentValidator(rules);
    /// </code>
    /// </example>
    public async Task<PasswordPolicyValidationResult> ValidateAsync(
        PasswordPolicy policy,
        PasswordContentValidationContext context,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(policy);
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        var result = PasswordPolicyValidationResult.Success();
        // An empty password short-circuits with a single PASSWORD_REQUIRED. No rule ever sees a
        // null or empty Password, which the rules rely on when reading Password.Length.
        if (string.IsNullOrEmpty(context.Password))
        {
            result.Add(PasswordPolicyViolationFactory.Create("PASSWORD_REQUIRED"));
            return result;
        }

        // Every rule runs even after failures, and violations are merged so the caller sees all
        // problems at once. Rules run sequentially, never in parallel.
        foreach (IPasswordContentRule rule in _rules)
        {
            PasswordPolicyValidationResult ruleResult = await rule.ValidateAsync(policy, context, cancellationToken);
            result.Merge(ruleResult);
        }

        return result;
    }
}
