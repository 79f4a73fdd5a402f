/*
 * Overrides the sign-in manager's password sign-in and sign-out with account lockout, a password
 * lifecycle policy, first-login and after-reset metadata flags, and server-side session tracking.
 * SignInAsync resolves the application id, checks lockout and the password, optionally an OTP,
 * then updates and saves the user before running privilege checks and interceptors. Any failure is
 * held back behind a blocked flag so the after-sign-in interceptors still see the attempt before
 * the error is returned. BuildSigninResponse issues the token and, when a working time is
 * configured, a session whose id travels in the "sid" claim. The sign-out overrides later read
 * that claim back to end the session.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.Identity.Authentication;
using GALREVAN.Identity.Authentication.Extensions;
using GALREVAN.Identity.Authentication.Interceptors;
using GALREVAN.Identity.Authentication.Models;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.Authentication;
using GALREVAN.Identity.Business.Helpers;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.Business.Services.UserPrivilegeCheck;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;
using GALREVAN.SLibrary.Business.Helper;
using GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;
using GALREVAN.SLibrary.Business.SercurityServices.Validator;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using System.Security.Claims;

namespace GALREVAN.SLibrary.Business.SercurityServices.SignInOverride
{
    public class SignInManagerOverride : SignInManager
    {
        private readonly IAccountLockoutService _accountLockoutService;
        private readonly IConfiguration _configuration;
        private readonly IEnumerable<IUserBeforeSignInInterceptor> _userBeforeSignInInterceptors;
        private readonly IEnumerable<IUserPrivilegeCheck> _userPrivilegeChecks;
        private readonly IUserClaimsProvider _userClaimsProvider;
        private readonly IApplicationService _applicationService;
        private readonly IEnumerable<IUserAfterSignInInterceptor> _userAfterSignInInterceptors;
        private readonly IUserService _userService;
        private readonly IUserRepository _userRepository;
        private readonly ISysParamRepository _sysParamRepository;
        private readonly IPasswordLifecycleEvaluator _passwordLifecycleEvaluator;
        private readonly ILogger<SignInManager> _logger;
        private readonly IAuthenticationResponseService _authenticationResponseService;
        private readonly IUserSessionService _userSessionService;

        /// <summary>
        /// The base class receives the shared services. This class keeps its own copies plus the
        /// lockout, configuration, repository, lifecycle and session services, and throws
        /// ArgumentNullException for any null one.
        /// </summary>
        public SignInManagerOverride(IUserClaimsProvider userClaimsProvider,
            IUserService userService, IRoleService roleService, IRightService rightService,
            IApplicationService applicationService,
            IUserAppService userManageAppService, IAuthenticationResponseService authenticationResponseService, IUserTokenProvider userTokenProvider,
            IEnumerable<IUserBeforeSignInInterceptor> userBeforeSignInInterceptors,
            IEnumerable<IUserAfterSignInInterceptor> userAfterSignInInterceptors,
            IEnumerable<IUserPrivilegeCheck> userPrivilegeChecks,
            IHttpContextAccessor contextAccessor,
            ILogger<SignInManager> logger, IAccountLockoutService accountLockoutService, IConfiguration configuration,
            ISysParamRepository sysParamRepository, IUserRepository userRepository, IPasswordLifecycleEvaluator passwordLifecycleEvaluator,
            IUserSessionService userSessionService
            ) : base(userClaimsProvider, userService, roleService, rightService, applicationService, userManageAppService, authenticationResponseService, userTokenProvider, userBeforeSignInInterceptors, userAfterSignInInterceptors, userPrivilegeChecks, contextAccessor, logger)
        {
            _userClaimsProvider = userClaimsProvider ?? throw new ArgumentNullException(nameof(userClaimsProvider));
            _userService = userService ?? throw new ArgumentNullException(nameof(userService));
            _applicationService = applicationService ?? throw new ArgumentNullException(nameof(applicationService));
            _userBeforeSignInInterceptors = userBeforeSignInInterceptors ?? throw new ArgumentNullException(nameof(userBeforeSignInInterceptors));
            _userAfterSignInInterceptors = userAfterSignInInterceptors ?? throw new ArgumentNullException(nameof(userAfterSignInInterceptors));
            _userPrivilegeChecks = userPrivilegeChecks ?? throw new ArgumentNullException(nameof(userPrivilegeChecks));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _accountLockoutService = accountLockoutService ?? throw new ArgumentNullException(nameof(accountLockoutService));
            _sysParamRepository = sysParamRepository ?? throw new ArgumentNullException(nameof(sysParamRepository));
            _userRepository = userRepository ?? throw new ArgumentNullException(nameof(userRepository));
            _passwordLifecycleEvaluator = passwordLifecycleEvaluator ?? throw new ArgumentNullException(nameof(passwordLifecycleEvaluator));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _authenticationResponseService = authenticationResponseService ?? throw new ArgumentNullException(nameof(authenticationResponseService));
            _userSessionService = userSessionService ?? throw new ArgumentNullException(nameof(userSessionService));
        }

        /// <summary>
        /// Ending the session and stamping the logout date read the current principal from Context,
        /// so they run before the base sign-out. Both helpers log and swallow their own errors, so
        /// sign-out still reaches the base call.
        /// </summary>
        public override async Task SignOutAsync()
        {
            await EndCurrentSessionAsync();
            await UpdateLastLogoutDateAsync();
            await base.SignOutAsync();
        }

        public override async Task SignOutAsync(IEnumerable<string> authenticationSchemes)
        {
            await EndCurrentSessionAsync();
            await UpdateLastLogoutDateAsync();
            await base.SignOutAsync(authenticationSchemes);
        }

        /// <summary>
        /// Returns a Forbidden "IncorrectPassword" error for every credential failure, with lockout
        /// flags added when the account is locked or inactive, so callers cannot tell a wrong
        /// password from an unknown user by the message.
        /// </summary>
        public override async Task<Response> SignInAsync(Guid? applicationId, LoginRequestModel model, string ipAddress, string userAgent, string device)
        {
            // The parameter is only a fallback: a parseable model.ApplicationId wins over it.
            var appId = applicationId ?? Guid.Empty;
            var resolveBlockedByApplicationStatus = false;
            var resolvePasswordStatusNoLongerEnabled = false;

            // Guid.TryParse writes Guid.Empty into appId when it fails, so a non-blank but invalid
            // model.ApplicationId discards the parameter. Only a matching ApplicationCode then
            // supplies an id.
            if (string.IsNullOrWhiteSpace(model.ApplicationId) || !Guid.TryParse(model.ApplicationId, out appId))
            {
                if (!string.IsNullOrWhiteSpace(model.ApplicationCode))
                {
                    var application = await _applicationService.FindByCodeAsync(model.ApplicationCode);
                    if (application != null)
                    {
                        appId = application.Id;
                    }
                    else
                    {
                        // An unknown application code does not return here: the attempt carries on
                        // against the current appId and ends with the generic IncorrectPassword
                        // error.
                        resolveBlockedByApplicationStatus = true;
                    }
                }
            }

            // The password policy is a per-application system parameter. Only the text "true",
            // compared case-insensitively, enables it, and a missing parameter leaves it off.
            var passwordPolicyActiveStatusParam = await _sysParamRepository.FindByKeyAsync(appId, "galrevan-AdminSetting-PasswordPolicyActiveStatus");
            var passwordPolicyActiveStatusEnabled = false;
            if (passwordPolicyActiveStatusParam != null)
            {
                var paramValue = passwordPolicyActiveStatusParam?.Value;
                passwordPolicyActiveStatusEnabled = string.Equals(paramValue, "true", StringComparison.OrdinalIgnoreCase);
            }

            // These interceptors run for every attempt that gets this far, even when the
            // application could not be resolved.
            foreach (var interceptor in _userBeforeSignInInterceptors)
            {
                await interceptor.Intercept(appId);
            }

            var user = await _userService.FindByUsernameAsync(appId, model.Username);
            // Only with the policy on and a known user: an expired lock is lifted first. If the
            // account is still locked, the lockout response returns before the password is
            // checked, so no further failed attempt is recorded.
            if (user != null && passwordPolicyActiveStatusEnabled)
            {
                var now = DateTimeOffset.UtcNow;
                var autoUnlock = await _accountLockoutService.TryAutoUnlockAsync(appId, user.Id, now);
                
                if (autoUnlock.IsLocked)
                {
                    return CreateLockoutResponse();
                }
            }

            // A null verification result ends the attempt at once, skipping the privilege checks
            // and after-sign-in interceptors that other failures still reach.
            var passwordVerification = await _userService.VerifyPasswordAsync(appId, model.Username, model.Password);
            if (passwordVerification is null)
            {
                resolveBlockedByApplicationStatus = true;
                return ResponseUtils.CreateResponseError(Code.Forbidden, "IncorrectPassword");
            }

            var idmUser = passwordVerification.IdmUser;

            // The attempt fails if no user came back, if the status is not Success, or if the
            // caller limited the allowed TypeObjs and the user's type is outside them. Super users
            // are exempt from the type filter. For example, TypeObjs {1} and a user of type 2 fail
            // unless IsSuperUser is true.
            if (idmUser == null
                || (model.TypeObjs != null && !model.TypeObjs.Contains(idmUser.TypeObj) && idmUser.IsSuperUser != true)
                || passwordVerification.Status != VerifyPasswordStatusEnum.Success)
            {
                // Only a WrongPasswordParentLocked status that carries a user id counts as a
                // failed attempt.
                if (passwordVerification.Status == VerifyPasswordStatusEnum.WrongPasswordParentLocked
                    && passwordVerification.UserId.HasValue)
                {
                    // With the policy on, the lockout service counts the attempt and may lock the
                    // account, which turns the final error into the lockout response. With it off,
                    // only the user service's failed-access counter is updated.
                    if (passwordPolicyActiveStatusEnabled)
                    {
                        var accountLockoutStatus = await _accountLockoutService.RecordFailedAttemptAsync(appId, passwordVerification.UserId.Value, DateTimeOffset.UtcNow);
                        if (accountLockoutStatus.IsLocked)
                        {
                            resolvePasswordStatusNoLongerEnabled = true;
                        }
                    }
                    else
                    {
                        await _userService.UpdateUserFailedAccessAsync(appId, passwordVerification.UserId.Value);
                    }
                }

                // An inactive account also gets the lockout-shaped response rather than the plain
                // password error.
                if (idmUser != null && idmUser.IsActive == false)
                {
                    resolvePasswordStatusNoLongerEnabled = true;
                }

                resolveBlockedByApplicationStatus = true;
            }

            // The OTP check runs only after the credentials passed. Any non-null response from it
            // ends the sign-in and is returned unchanged.
            if (idmUser != null && !resolveBlockedByApplicationStatus && idmUser.TwoFactorEnabled)
            {
                var otpResponse = await OtpHelper.ValidateOtp(appId, _userService, idmUser, model.OTP!, model.TwoFactorProvider);
                if (otpResponse != null)
                {
                    return otpResponse;
                }
            }

            PasswordLifecycleResult? passwordLifecycleResult = null;
            // From here on, the user is known and the credentials passed, so the user record is
            // updated for a successful login.
            if (idmUser != null && !resolveBlockedByApplicationStatus)
            {
                if (passwordPolicyActiveStatusEnabled)
                {
                    passwordLifecycleResult = await _passwordLifecycleEvaluator.EvaluateAsync(
                        new PasswordLifecycleEvaluationContext
                        {
                            ApplicationId = appId,
                            User = idmUser,
                            ActorId = idmUser.Id,
                            EvaluatedAt = DateTimeOffset.UtcNow
                        });
                    // A required password change does not block sign-in. The flag is persisted
                    // below and the lifecycle result goes back in the response.
                    if (passwordLifecycleResult != null && passwordLifecycleResult.MustChangePassword)
                    {
                        // Sign-in continues: the force-change flag is saved below and the result
                        // is returned to the client in the response.
                        _logger.LogInformation("Password must be changed.");
                    }
                }

                var currentDateTime = DateTime.UtcNow;
                idmUser.LastActivityDate = currentDateTime;
                idmUser.LastLoginDate = currentDateTime;

                // The IsAdminResetPassword metadata is read before the list is created or
                // modified. It counts only when its text equals "true", ignoring case.
                var isAdminResetPasswordValueStr = idmUser.MetadataContentObjs?.GetMetadataValue("IsAdminResetPassword")?.ToString();
                var isAdminResetPassword = string.Equals(isAdminResetPasswordValueStr, "true", StringComparison.OrdinalIgnoreCase);

                // UpdateOrInsertMetadata needs a list, so a null metadata collection is replaced
                // with an empty one first.
                idmUser.MetadataContentObjs ??= new List<MetadataValue>();
                MetadataFieldHelper.UpdateOrInsertMetadata(idmUser.MetadataContentObjs, "HasLoginAfterCreate", "true", MetafieldTypeEnum.Boolean);

                if (isAdminResetPassword)
                {
                    MetadataFieldHelper.UpdateOrInsertMetadata(idmUser.MetadataContentObjs, "HasLoginAfterReset", "true", MetafieldTypeEnum.Boolean);
                }

                // Force-change is sticky: an existing true stays true, and the lifecycle result
                // can only turn it on, never off.
                idmUser.ForceChangePassword = idmUser.ForceChangePassword || (passwordLifecycleResult?.MustChangePassword ?? false);
                // idmUser is replaced by the saved instance, which is the one later passed to the
                // checks, interceptors and response builder.
                idmUser = await _userRepository.SaveAsync(appId, idmUser, idmUser.Id);

                // Failed attempts are cleared only after the user is saved, and only when the
                // policy is on. BuildSigninResponse separately resets the user service's counter.
                if (passwordPolicyActiveStatusEnabled)
                {
                    await _accountLockoutService.ResetFailedAttemptsAsync(appId, idmUser.Id);
                }
            }

            // Privilege checks fill one shared result object in registration order. They run for
            // failed attempts too, where idmUser may be null.
            var userPrivilegeResult = new UserPrivilegeResultModel();
            foreach (var userPrivilegeCheck in _userPrivilegeChecks)
            {
                await userPrivilegeCheck.PrivilegeCheck(appId, idmUser, userPrivilegeResult);
            }

            // The blocked flag lets these interceptors tell a failed attempt from a successful
            // one, since both reach this point.
            foreach (var interceptor in _userAfterSignInInterceptors)
            {
                await interceptor.Intercept(appId, idmUser, ipAddress, userAgent, device, resolveBlockedByApplicationStatus);
            }

            // Both outcomes are Forbidden with the same message. Only the lockout data list tells
            // them apart.
            if (resolveBlockedByApplicationStatus)
            {
                if (resolvePasswordStatusNoLongerEnabled)
                {
                    return CreateLockoutResponse();
                }

                return ResponseUtils.CreateResponseError(Code.Forbidden, "IncorrectPassword");
            }

            // idmUser cannot be null here, because a null user always sets the blocked flag above.
            var response = await BuildSigninResponse(
                appId,
                idmUser!,
                ipAddress,
                userAgent,
                device,
                model.RememberMe,
                userPrivilegeResult,
                passwordLifecycleResult
            );

            return response;
        }

        /// <summary>
        /// The same locked state is sent under four key spellings, so clients reading any one of
        /// them see it.
        /// </summary>
        private static Response CreateLockoutResponse()
        {
            return ResponseUtils.CreateResponseError(Code.Forbidden, "IncorrectPassword", new List<Dictionary<string, string>>
            {
                new Dictionary<string, string>
                {
                    ["isAccountLocked"] = "true",
                    ["accountLocked"] = "true",
                    ["AccountLocked"] = "true",
                    ["lockout"] = "true",
                }
            });
        }

        /// <summary>
        /// Returns a NoRight error when no token model can be built. Otherwise it returns the
        /// mapped token response with the privilege and lifecycle results and, when session
        /// tracking is configured, the created session.
        /// </summary>
        public async Task<Response> BuildSigninResponse(Guid applicationId, IdmUser user, string ipAddress,
            string userAgent, string device, bool isRememberMe, UserPrivilegeResultModel? userPrivilegeResult, PasswordLifecycleResult? passwordLifecycleResult)
        {
            userPrivilegeResult ??= new UserPrivilegeResultModel();
            user.ApplicationId = applicationId;
            var workingTimeMinutes = await _userSessionService.GetWorkingTimeMinutesAsync(applicationId);
            // Session tracking is enabled by the working time alone. Once it is set, the warning
            // time is mandatory, and a missing value throws instead of issuing a token.
            var expirationWarningTimeMinutes = workingTimeMinutes == null ? null : await _userSessionService.GetExpirationWarningTimeMinutesAsync(applicationId);
            if (workingTimeMinutes != null && expirationWarningTimeMinutes is null)
            {
                throw new InvalidOperationException("Missing SESSION_EXPIRATION_WARNING_TIME_MINUTES.");
            }

            // The new session id is embedded in the token as the "sid" claim. The same id is
            // stored by CreateAsync below, and EndCurrentSessionAsync later reads it back to end
            // the session.
            var sessionId = workingTimeMinutes == null ? (Guid?)null : Guid.NewGuid();
            var customClaims = sessionId == null ? null : new Dictionary<string, string>
            {
                ["sid"] = sessionId.Value.ToString(),
            };

            var res = await _authenticationResponseService.BuildTokenModel(user, isRememberMe, customClaims);
            if (res == null)
            {
                return ResponseUtils.CreateResponseError(Code.Forbidden, "NoRight");
            }

            var requestUser = RequestUserUtils.CreateRequestUser(applicationId, user.Id, user.UserName);
            requestUser.GroupType = user.GroupType;
            // UserType carries the numeric enum value as text, for example a Type whose underlying
            // value is 2 becomes "2", and it is empty when Type is null.
            requestUser.UserType = user.Type == null ? string.Empty : ((int)user.Type).ToString();

            // Only a Success status resets the failed-access count and sets the message. Any other
            // status keeps whatever the privilege checks wrote.
            if (userPrivilegeResult.Status == UserPrivilegeResultStatusEnum.Success)
            {
                await _userService.ResetUserFailedAccessCountAsync(user);
                userPrivilegeResult.Message = "LoginSuccess";
            }

            var response = new LoginExtendResponseModel();
            // The mapped copy of the token model replaces the freshly constructed instance.
            response = AutoMapperUtils.AutoMap<LoginResponseModel, LoginExtendResponseModel>(res);

            response.UserPrivilegeResult = userPrivilegeResult;
            response.PasswordLifecycleResult = passwordLifecycleResult;

            // The session is stored only after the token with its "sid" claim was built
            // successfully.
            if (sessionId != null && workingTimeMinutes != null)
            {
                response.Session = await _userSessionService.CreateAsync(applicationId, user.Id, userAgent, sessionId.Value, workingTimeMinutes.Value, expirationWarningTimeMinutes!.Value);
            }

            return new ResponseObject<LoginExtendResponseModel>(response);
        }

        /// <summary>
        /// Ends the session named by the "sid" claim. It does nothing for an anonymous request, a
        /// missing request user, or a claim that is absent or not a Guid.
        /// </summary>
        private async Task EndCurrentSessionAsync()
        {
            try
            {
                if (Context?.User?.Identity?.IsAuthenticated != true)
                {
                    return;
                }

                var requestUser = _userClaimsProvider.GetRequestUserInfo(Context);
                var sessionIdStr = Context.User.FindFirst("sid")?.Value;
                if (requestUser == null || !Guid.TryParse(sessionIdStr, out var sessionId))
                {
                    return;
                }

                await _userSessionService.EndAsync(requestUser.ApplicationId, requestUser.UserId, sessionId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to end user session before signing out.");
            }
        }

        /// <summary>
        /// Stamps the logout time on the stored user record. It skips anonymous requests, empty
        /// application or user ids, and users that are not found.
        /// </summary>
        private async Task UpdateLastLogoutDateAsync()
        {
            try
            {
                if (Context?.User?.Identity?.IsAuthenticated != true)
                {
                    return;
                }

                var actor = _userClaimsProvider.GetRequestUserInfo(Context);
                if (actor == null || actor.ApplicationId == Guid.Empty || actor.UserId == Guid.Empty)
                {
                    return;
                }

                var user = await _userRepository.FindAsync(actor.ApplicationId, actor.UserId);
                if (user == null)
                {
                    return;
                }

                user.LastLogoutDate = DateTime.UtcNow;
                // The signed-in user is passed as the actor saving their own record.
                await _userRepository.SaveAsync(actor.ApplicationId, user, actor.UserId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Unable to update LastLogoutDate before signing out.");
            }
        }
    }
}
