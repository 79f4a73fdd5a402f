// Stand-in for the GALREVAN Identity platform module (not the real one): plain sign-in with a password and a JWT signed with a key from configuration.
using System.Security.Claims;
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Authentication.Extensions;
using GALREVAN.Identity.Authentication.Interceptors;
using GALREVAN.Identity.Authentication.Models;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.Authentication;
using GALREVAN.Identity.Business.Helpers;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.Business.Services.UserPrivilegeCheck;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace GALREVAN.Identity.Business.Authentication
{
    /// <summary>The claim types of the tokens the stand-in issues.</summary>
    public static class IdentityClaimTypes
    {
        public const string UserId = "sub";
        public const string UserName = "name";
        public const string FullName = "fullName";
        public const string ApplicationId = "appId";
        public const string Role = "role";
        public const string Right = "right";
        public const string IsSuperUser = "isSuperUser";
        public const string GroupType = "groupType";
        public const string UserType = "userType";
        public const string SessionId = "sid";
    }

    /// <summary>Reads the signed-in user of a request from its claims.</summary>
    public interface IUserClaimsProvider
    {
        /// <summary>The request user, or null when the request is not signed in.</summary>
        RequestUser? GetRequestUserInfo(HttpContext context);
    }

    public class UserClaimsProvider : IUserClaimsProvider
    {
        public RequestUser? GetRequestUserInfo(HttpContext context)
        {
            var principal = context?.User;
            if (principal?.Identity?.IsAuthenticated != true) return null;
            string? First(params string[] types) =>
                types.Select(t => principal.FindFirst(t)?.Value).FirstOrDefault(v => !string.IsNullOrEmpty(v));
            List<string> All(params string[] types) =>
                principal.Claims.Where(c => types.Contains(c.Type)).Select(c => c.Value).Distinct().ToList();

            // Claim names as issued, or as a handler that maps inbound claims renames them.
            if (!Guid.TryParse(First(IdentityClaimTypes.UserId, ClaimTypes.NameIdentifier), out var userId)) return null;
            Guid.TryParse(First(IdentityClaimTypes.ApplicationId), out var applicationId);
            return new RequestUser
            {
                UserId = userId,
                ApplicationId = applicationId,
                UserName = First(IdentityClaimTypes.UserName, ClaimTypes.Name),
                FullName = First(IdentityClaimTypes.FullName),
                IsSuperUser = bool.TryParse(First(IdentityClaimTypes.IsSuperUser), out var isSuperUser) && isSuperUser,
                ListRoles = All(IdentityClaimTypes.Role, ClaimTypes.Role),
                ListRights = All(IdentityClaimTypes.Right),
                GroupType = First(IdentityClaimTypes.GroupType),
                UserType = First(IdentityClaimTypes.UserType),
            };
        }
    }

    /// <summary>Signs tokens.</summary>
    public interface IUserTokenProvider
    {
        string GenerateToken(IEnumerable<Claim> claims, DateTime expiresAtUtc);
    }

    /// <summary>A JWT (HS256) with the AuthenticationSettings key, issuer and audience.</summary>
    public class JwtUserTokenProvider : IUserTokenProvider
    {
        private readonly AuthenticationSettings _settings;

        public JwtUserTokenProvider(AuthenticationSettings settings) => _settings = settings;

        public string GenerateToken(IEnumerable<Claim> claims, DateTime expiresAtUtc)
        {
            var now = DateTime.UtcNow;
            return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Issuer = _settings.Issuer,
                Audience = _settings.Audience,
                IssuedAt = now,
                NotBefore = now,
                Expires = expiresAtUtc,
                SigningCredentials = new SigningCredentials(IdentityStandIn.SigningKey(_settings), SecurityAlgorithms.HmacSha256),
            });
        }
    }

    public interface IAuthenticationResponseService
    {
        /// <summary>
        /// The token and login data of the user for user.ApplicationId, with the custom claims
        /// added (e.g. "sid"); null when the user may not use that application.
        /// </summary>
        Task<LoginResponseModel?> BuildTokenModel(IdmUser user, bool isRememberMe, Dictionary<string, string>? customClaims = null);
    }

    public class AuthenticationResponseService : IAuthenticationResponseService
    {
        private readonly IUserAppService _userAppService;
        private readonly IRoleService _roleService;
        private readonly IRightService _rightService;
        private readonly IUserTokenProvider _tokenProvider;
        private readonly AuthenticationSettings _settings;

        public AuthenticationResponseService(IUserAppService userAppService, IRoleService roleService, IRightService rightService,
            IUserTokenProvider tokenProvider, AuthenticationSettings settings)
        {
            _userAppService = userAppService;
            _roleService = roleService;
            _rightService = rightService;
            _tokenProvider = tokenProvider;
            _settings = settings;
        }

        public async Task<LoginResponseModel?> BuildTokenModel(IdmUser user, bool isRememberMe, Dictionary<string, string>? customClaims = null)
        {
            var applicationId = user.ApplicationId;
            if (!await _userAppService.HasAccessAsync(applicationId, user.Id)) return null;
            var roles = await _roleService.GetRoleCodesOfUserAsync(applicationId, user.Id);
            var rights = await _rightService.GetRightCodesOfUserAsync(applicationId, user.Id);

            var claims = new List<Claim>
            {
                new(IdentityClaimTypes.UserId, user.Id.ToString()),
                new(IdentityClaimTypes.UserName, user.UserName),
                new(IdentityClaimTypes.FullName, user.Name ?? user.UserName),
                new(IdentityClaimTypes.ApplicationId, applicationId.ToString()),
                new(IdentityClaimTypes.IsSuperUser, (user.IsSuperUser == true).ToString().ToLowerInvariant()),
                new(IdentityClaimTypes.UserType, ((int)user.TypeObj).ToString()),
                new(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
            };
            if (!string.IsNullOrEmpty(user.GroupType)) claims.Add(new Claim(IdentityClaimTypes.GroupType, user.GroupType));
            claims.AddRange(roles.Select(x => new Claim(IdentityClaimTypes.Role, x)));
            claims.AddRange(rights.Select(x => new Claim(IdentityClaimTypes.Right, x)));
            foreach (var (type, value) in customClaims ?? new Dictionary<string, string>())
            {
                claims.RemoveAll(c => c.Type == type);
                claims.Add(new Claim(type, value));
            }

            var lifetime = TimeSpan.FromMinutes(isRememberMe ? _settings.RememberMeTokenLifetimeMinutes : _settings.TokenLifetimeMinutes);
            var expiresAt = DateTime.UtcNow.Add(lifetime);
            return new LoginResponseModel
            {
                AccessToken = _tokenProvider.GenerateToken(claims, expiresAt),
                ExpiresIn = (int)lifetime.TotalSeconds,
                ExpiresAt = expiresAt,
                UserId = user.Id,
                ApplicationId = applicationId,
                UserName = user.UserName,
                FullName = user.Name,
                IsSuperUser = user.IsSuperUser == true,
                Roles = roles,
                Rights = rights,
            };
        }
    }
}

namespace GALREVAN.Identity.Authentication
{
    /// <summary>
    /// Sign-in with user name and password: the application from the request, the before
    /// interceptors, the password against the stored hash (a wrong one counted as a failed
    /// access), the user types allowed, the two-factor code, the privilege checks, the token, the
    /// after interceptors. No external identity provider stands behind it.
    /// </summary>
    public class SignInManager
    {
        private readonly IUserClaimsProvider _userClaimsProvider;
        private readonly IUserService _userService;
        private readonly IApplicationService _applicationService;
        private readonly IAuthenticationResponseService _authenticationResponseService;
        private readonly IEnumerable<IUserBeforeSignInInterceptor> _userBeforeSignInInterceptors;
        private readonly IEnumerable<IUserAfterSignInInterceptor> _userAfterSignInInterceptors;
        private readonly IEnumerable<IUserPrivilegeCheck> _userPrivilegeChecks;
        private readonly IHttpContextAccessor _contextAccessor;
        private readonly ILogger<SignInManager> _logger;

        public SignInManager(IUserClaimsProvider userClaimsProvider, IUserService userService, IRoleService roleService, IRightService rightService,
            IApplicationService applicationService, IUserAppService userAppService, IAuthenticationResponseService authenticationResponseService,
            IUserTokenProvider userTokenProvider, IEnumerable<IUserBeforeSignInInterceptor> userBeforeSignInInterceptors,
            IEnumerable<IUserAfterSignInInterceptor> userAfterSignInInterceptors, IEnumerable<IUserPrivilegeCheck> userPrivilegeChecks,
            IHttpContextAccessor contextAccessor, ILogger<SignInManager> logger)
        {
            _userClaimsProvider = userClaimsProvider;
            _userService = userService;
            _applicationService = applicationService;
            _authenticationResponseService = authenticationResponseService;
            _userBeforeSignInInterceptors = userBeforeSignInInterceptors;
            _userAfterSignInInterceptors = userAfterSignInInterceptors;
            _userPrivilegeChecks = userPrivilegeChecks;
            _contextAccessor = contextAccessor;
            _logger = logger;
        }

        /// <summary>The current request.</summary>
        public HttpContext? Context => _contextAccessor.HttpContext;

        /// <summary>
        /// A ResponseObject&lt;LoginResponseModel&gt; on success; otherwise a Forbidden response
        /// named by SignInStatus (IncorrectPassword, LockedOut, RequiresTwoFactor, NotAllowed),
        /// "ApplicationNotFound", "InvalidOtp", "NoRight" or a privilege check's message.
        /// </summary>
        public virtual async Task<Response> SignInAsync(Guid? applicationId, LoginRequestModel model, string ipAddress, string userAgent, string device)
        {
            var appId = Guid.TryParse(model.ApplicationId, out var parsed) ? parsed : applicationId ?? Guid.Empty;
            if (appId == Guid.Empty && !string.IsNullOrWhiteSpace(model.ApplicationCode))
                appId = (await _applicationService.FindByCodeAsync(model.ApplicationCode))?.Id ?? Guid.Empty;
            if (appId == Guid.Empty) return ResponseUtils.CreateResponseError(Code.Forbidden, "ApplicationNotFound");

            foreach (var interceptor in _userBeforeSignInInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(appId);

            var verification = await _userService.VerifyPasswordAsync(appId, model.Username, model.Password);
            var user = verification.IdmUser;
            var refusal = verification.Status switch
            {
                VerifyPasswordStatusEnum.Success when user != null && model.TypeObjs != null
                    && !model.TypeObjs.Contains(user.TypeObj) && user.IsSuperUser != true => SignInStatus.NotAllowed,
                VerifyPasswordStatusEnum.Success => (SignInStatus?)null,
                VerifyPasswordStatusEnum.UserInactive => SignInStatus.LockedOut,
                _ => SignInStatus.IncorrectPassword,
            };
            if (refusal == null && user!.TwoFactorEnabled)
            {
                var otpResponse = await OtpHelper.ValidateOtp(appId, _userService, user, model.OTP ?? string.Empty, model.TwoFactorProvider);
                if (otpResponse != null)
                {
                    await AfterSignInAsync(appId, user, ipAddress, userAgent, device, true);
                    return otpResponse;
                }
            }
            if (refusal != null)
            {
                if (verification.Status == VerifyPasswordStatusEnum.WrongPasswordParentLocked && verification.UserId.HasValue)
                    await _userService.UpdateUserFailedAccessAsync(appId, verification.UserId.Value);
                await AfterSignInAsync(appId, user, ipAddress, userAgent, device, true);
                return ResponseUtils.CreateResponseError(Code.Forbidden, refusal.Value.ToString());
            }

            var privilege = new UserPrivilegeResultModel();
            foreach (var check in _userPrivilegeChecks)
                await check.PrivilegeCheck(appId, user, privilege);
            if (privilege.Status != UserPrivilegeResultStatusEnum.Success)
            {
                await AfterSignInAsync(appId, user, ipAddress, userAgent, device, true);
                return ResponseUtils.CreateResponseError(Code.Forbidden, privilege.Message ?? nameof(SignInStatus.NotAllowed));
            }

            user!.ApplicationId = appId;
            var token = await _authenticationResponseService.BuildTokenModel(user, model.RememberMe);
            if (token == null)
            {
                await AfterSignInAsync(appId, user, ipAddress, userAgent, device, true);
                return ResponseUtils.CreateResponseError(Code.Forbidden, "NoRight");
            }
            await _userService.ResetUserFailedAccessCountAsync(user);
            privilege.Message ??= "LoginSuccess";
            token.UserPrivilegeResult = privilege;
            await AfterSignInAsync(appId, user, ipAddress, userAgent, device, false);
            return new ResponseObject<LoginResponseModel>(token);
        }

        /// <summary>Bearer tokens live with the client, so nothing is held here to end; the sign-out is logged.</summary>
        public virtual Task SignOutAsync()
        {
            LogSignOut();
            return Task.CompletedTask;
        }

        /// <summary>Signs the current request out of each of the given authentication schemes.</summary>
        public virtual async Task SignOutAsync(IEnumerable<string> authenticationSchemes)
        {
            if (Context == null) return;
            foreach (var scheme in authenticationSchemes)
                await Context.SignOutAsync(scheme);
            LogSignOut();
        }

        private void LogSignOut()
        {
            var user = Context == null ? null : _userClaimsProvider.GetRequestUserInfo(Context);
            _logger.LogInformation("User {UserId} of application {ApplicationId} signed out.", user?.UserId, user?.ApplicationId);
        }

        private async Task AfterSignInAsync(Guid applicationId, IdmUser? user, string ipAddress, string userAgent, string device, bool isLoginFailed)
        {
            foreach (var interceptor in _userAfterSignInInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(applicationId, user!, ipAddress, userAgent, device, isLoginFailed);
        }
    }
}
