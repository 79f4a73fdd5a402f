using Microsoft.Extensions.Logging;
using GALREVAN.SLibrary.Business.SercurityServices.Model;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using System.Linq;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

/// <summary>
/// Validate plaintext register_password using the effective password policy as the single source of truth.
/// </summary>
public class RegistrationPasswordValidator : IRegistrationPasswordValidator
{
    private readonly IPasswordPolicyService _passwordPolicyService;
    private readonly IPasswordContentValidator _contentValidator;
    private readonly ILogger<RegistrationPasswordValidator> _logger;

    /// <summary>
    /// Khởi tạo bằng các dependency lõi.
    /// </summary>
    /// <param name="passwordPolicyService">Service lấy hoặc tạo mặc định effective policy dạng response model.</param>
    /// <param name="contentValidator">Validator tổng hợp, tự chạy content rules theo policy.Order.</param>
    /// <param name="logger">Logger ghi cảnh báo khi password không hợp lệ.</param>
    public RegistrationPasswordValidator(
        IPasswordPolicyService passwordPolicyService,
        IPasswordContentValidator contentValidator,
        ILogger<RegistrationPasswordValidator> logger)
    {
        _passwordPolicyService = passwordPolicyService;
        _contentValidator = contentValidator;
        _logger = logger;
    }

    /// <summary>
    /// Constructor tiện dụng dùng bộ rule mặc định gồm độ dài và thành phần mật khẩu.
    /// Phù hợp với unit test dựng thẳng bằng tay.
    /// </summary>
    /// <param name="passwordPolicyService">Service lấy effective policy.</param>
    /// <param name="logger">Logger ghi cảnh báo khi password không hợp lệ.</param>
    public RegistrationPasswordValidator(IPasswordPolicyService passwordPolicyService, ILogger<RegistrationPasswordValidator> logger)
        : this(
            passwordPolicyService,
            new PasswordContentValidator(new IPasswordContentRule[]
            {
                new PasswordLengthRule(),
                new PasswordCompositionRule()
            }),
            logger)
    {
    }

    /// <summary>
    /// Lấy policy đã resolve default rồi chạy content rules.
    /// Password null/empty vẫn đi qua service và content validator để luôn trả violation thay vì throw.
    /// </summary>
    /// <param name="context">Context validate, gồm applicationId, actorId, username/email và password plaintext.</param>
    /// <param name="cancellationToken">Token hủy nếu caller cần dừng thao tác.</param>
    /// <returns>Kết quả valid/invalid, không throw bussiness exception khi password sai policy.</returns>
    public async Task<PasswordPolicyValidationResult> ValidateAsync(
        RegistrationPasswordValidationContext context,
        CancellationToken cancellationToken = default)
    {
        // Only a null context throws. A null or empty password is left for the content validator
        // to report as a violation.
        ArgumentNullException.ThrowIfNull(context);
        cancellationToken.ThrowIfCancellationRequested();

        // A missing ActorId is passed as Guid.Empty, because the policy service takes a
        // non-nullable actor id.
        PasswordPolicyResponseModel policy = await _passwordPolicyService.GetAsync(
            context.ApplicationId,
            context.ActorId ?? Guid.Empty,
            cancellationToken);

        // Only the password, username and email go to the rules. Application and actor ids stay
        // out of the content context.
        PasswordPolicyValidationResult result = await _contentValidator.ValidateAsync(
            policy,
            new PasswordContentValidationContext
            {
                Password = context.Password,
                UserName = context.UserName,
                Email = context.Email
            },
            cancellationToken);

        // Only violation codes are logged, never the password, so the log carries no secret.
        if (!result.IsValid)
        {
            // Violation codes are materialised to an array so the structured logger records their
            // values rather than a lazy query.
            _logger.LogWarning(
                "Registration password validation failed for application {ApplicationId}. Violations: {ViolationCodes}",
                context.ApplicationId,
                result.Violations.Select(x => x.Code).ToArray());
        }

        // The result is returned rather than thrown, so callers decide how to surface violations.
        return result;
    }
}
