// Stand-in for the GALREVAN Identity platform module (not the real one): the user service, two-factor codes and request-user helpers.
using System.Security.Cryptography;
using GALREVAN.Framework.ApiUtils.Responses;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.Framework.OneTimePassword;
using GALREVAN.Identity._2FA;
using GALREVAN.Identity.Authentication.Models;
using GALREVAN.Identity.Business.AspNetUserLogins;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.Business.Services.Results;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities;
using GALREVAN.Identity.Models.UserModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace GALREVAN.Identity.Business
{
    public interface IUserService
    {
        Task<IdmUser?> FindAsync(Guid applicationId, Guid id);

        Task<IdmUser?> FindByUsernameAsync(Guid applicationId, string username);

        Task<List<IdmUser>> ListAsync(Guid applicationId, UserQueryModel query);

        Task<IdmUser> CreateAsync(Guid applicationId, UserCreateModel model, RequestUser actor);

        Task<IdmUser?> ChangePasswordAsync(Guid applicationId, IdmUser user, string password, RequestUser actor);

        /// <summary>Checks the password against the stored salted hash; counts nothing.</summary>
        Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, string username, string password);

        Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, Guid userId, string password);

        /// <summary>Counts one failed access: FailedPassCount + 1 and LastFailedPassTime now.</summary>
        Task UpdateUserFailedAccessAsync(Guid applicationId, Guid userId);

        /// <summary>Sets the stored FailedPassCount of the user (of user.ApplicationId) back to 0.</summary>
        Task ResetUserFailedAccessCountAsync(IdmUser user);

        /// <summary>Checks a two-factor code of the user.</summary>
        Task<bool> VerifyTwoFactorCodeAsync(Guid applicationId, IdmUser user, string code, string? provider);
    }

    public class UserService : IUserService
    {
        private readonly IUserRepository _userRepository;
        private readonly IUserMapRoleService _userMapRoleService;
        private readonly IAspNetUserLoginRepository _aspNetUserLoginRepository;
        private readonly ITwoFactorAuthenticationResolver _twoFactorAuthenticationResolver;
        private readonly IEnumerable<IUserBeforeSaveInterceptor> _userBeforeSaveInterceptors;
        private readonly IEnumerable<IUserAfterSavedInterceptor> _userAfterSavedInterceptors;
        private readonly ILogger<UserService> _logger;
        private readonly ILoggingService? _loggingService;

        public UserService(IUserRepository userRepository, IUserMapRoleService userMapRoleService, IUserAppService userAppService,
            IAspNetUserLoginRepository aspNetUserLoginRepository, ITwoFactorAuthenticationResolver twoFactorAuthenticationResolver,
            IEnumerable<IUserBeforeSaveInterceptor> userBeforeSaveInterceptors, IEnumerable<IUserAfterDeletedInterceptor> userAfterDeletedInterceptors,
            IEnumerable<IUserAfterSavedInterceptor> userAfterSavedInterceptors, IConfiguration configuration, ILogger<UserService> logger,
            ILoggingService? loggingService = null)
        {
            _userRepository = userRepository;
            _userMapRoleService = userMapRoleService;
            _aspNetUserLoginRepository = aspNetUserLoginRepository;
            _twoFactorAuthenticationResolver = twoFactorAuthenticationResolver;
            _userBeforeSaveInterceptors = userBeforeSaveInterceptors;
            _userAfterSavedInterceptors = userAfterSavedInterceptors;
            _logger = logger;
            _loggingService = loggingService;
        }

        public virtual Task<IdmUser?> FindAsync(Guid applicationId, Guid id) => _userRepository.FindAsync(applicationId, id);

        public virtual Task<IdmUser?> FindByUsernameAsync(Guid applicationId, string username) =>
            _userRepository.FindByUsernameAsync(applicationId, username);

        public virtual Task<List<IdmUser>> ListAsync(Guid applicationId, UserQueryModel query) => _userRepository.ListAsync(applicationId, query);

        /// <summary>True when no user of the application has that e-mail (ignoring case).</summary>
        public virtual async Task<bool> IsEmailAvailability(Guid applicationId, string email) =>
            await _userRepository.FindByEmailAsync(applicationId, email) == null;

        /// <summary>True when no user of the application has that user name (ignoring case).</summary>
        public virtual async Task<bool> IsUsernameAvailability(Guid applicationId, string username) =>
            await _userRepository.FindByUsernameAsync(applicationId, username) == null;

        public virtual async Task<IdmUser> CreateAsync(Guid applicationId, UserCreateModel model, RequestUser actor)
        {
            if (string.IsNullOrWhiteSpace(model.UserName)) throw new ArgumentException("UserNameIsEmpty");
            if (string.IsNullOrWhiteSpace(model.Password)) throw new ArgumentException("Password is required.");
            if (!string.IsNullOrEmpty(model.Email))
            {
                if (!StringUtils.IsValidEmail(model.Email)) throw new ArgumentException("EmailIsNotValid");
                if (!await IsEmailAvailability(applicationId, model.Email)) throw new ArgumentException("EmailUsed");
            }
            if (!await IsUsernameAvailability(applicationId, model.UserName)) throw new ArgumentException("UsernameUsed");

            var user = model.AutoMap<UserCreateModel, IdmUser>();
            user.ApplicationId = applicationId;
            user.UserProfile = model.UserProfile == null ? null : JsonConvert.SerializeObject(model.UserProfile);
            user.UserProfile2 = model.UserProfile2 == null ? null : JsonConvert.SerializeObject(model.UserProfile2);
            user.PasswordSalt = Utils.PasswordCreateSalt();
            user.Password = Utils.PasswordGenerateHmac(model.Password, user.PasswordSalt);
            if (user.TwoFactorEnabled && string.IsNullOrEmpty(user.TwoFactorSecret))
                user.TwoFactorSecret = TimeBasedOneTimePassword.GenerateSecretKey();
            user.LastChangePassword = DateTime.UtcNow;

            foreach (var interceptor in _userBeforeSaveInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(null, user);
            user = await _userRepository.SaveAsync(applicationId, user, actor.UserId);

            if (model.ListRoleIds is { Count: > 0 })
                await _userMapRoleService.AddRolesToUserAsync(applicationId, user.Id, model.ListRoleIds, actor);
            var login = model.UserExternalLogin;
            if (!string.IsNullOrEmpty(login?.LoginProvider) && !string.IsNullOrEmpty(login.ProviderKey))
                await _aspNetUserLoginRepository.SaveAsync(new AspNetUserLogin
                {
                    LoginProvider = login.LoginProvider, ProviderKey = login.ProviderKey,
                    ProviderDisplayName = login.ProviderDisplayName, UserId = user.Id,
                }, actor.UserId);

            foreach (var interceptor in _userAfterSavedInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(applicationId, null, user, actor);
            await AuditAsync(applicationId, actor, ActionEvent.Create, user, $"CreateUser[{user.UserName}]");
            return user;
        }

        public virtual async Task<IdmUser?> ChangePasswordAsync(Guid applicationId, IdmUser user, string password, RequestUser actor)
        {
            if (string.IsNullOrEmpty(password)) throw new ArgumentException("Password is required.");
            user.PasswordSalt = Utils.PasswordCreateSalt();
            user.Password = Utils.PasswordGenerateHmac(password, user.PasswordSalt);
            user.LastChangePassword = DateTime.UtcNow;
            user.ForceChangePassword = false;
            var saved = await _userRepository.SaveAsync(applicationId, user, actor.UserId);
            foreach (var interceptor in _userAfterSavedInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(applicationId, saved, "ChangePassword", actor);
            await AuditAsync(applicationId, actor, ActionEvent.Update, saved, $"ChangePassword[{saved.UserName}]");
            return saved;
        }

        public virtual async Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, string username, string password) =>
            Verify(await _userRepository.FindByUsernameAsync(applicationId, username), password);

        public virtual async Task<VerifyPasswordResult> VerifyPasswordAsync(Guid applicationId, Guid userId, string password) =>
            Verify(await _userRepository.FindAsync(applicationId, userId), password);

        public virtual async Task UpdateUserFailedAccessAsync(Guid applicationId, Guid userId)
        {
            var user = await _userRepository.FindAsync(applicationId, userId);
            if (user == null) return;
            user.FailedPassCount++;
            user.LastFailedPassTime = DateTime.UtcNow;
            await _userRepository.SaveAsync(applicationId, user, userId);
            _logger.LogInformation("Failed access {Count} of user {UserName} in application {ApplicationId}.", user.FailedPassCount, user.UserName, applicationId);
        }

        public virtual async Task ResetUserFailedAccessCountAsync(IdmUser user)
        {
            user.FailedPassCount = 0;
            var stored = await _userRepository.FindAsync(user.ApplicationId, user.Id);
            if (stored == null || stored.FailedPassCount == 0) return;
            stored.FailedPassCount = 0;
            await _userRepository.SaveAsync(stored.ApplicationId, stored, stored.Id);
        }

        public virtual Task<bool> VerifyTwoFactorCodeAsync(Guid applicationId, IdmUser user, string code, string? provider) =>
            Task.FromResult(_twoFactorAuthenticationResolver.ValidateCode(user, code, provider ?? user.TwoFactorRefProvider));

        private static VerifyPasswordResult Verify(IdmUser? user, string password)
        {
            if (user == null) return new VerifyPasswordResult { Status = VerifyPasswordStatusEnum.UserNotFound };
            var hash = Utils.PasswordGenerateHmac(password ?? string.Empty, user.PasswordSalt);
            var matches = user.Password != null && CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(hash), System.Text.Encoding.UTF8.GetBytes(user.Password));
            var status = !matches ? VerifyPasswordStatusEnum.WrongPasswordParentLocked
                : user.IsActive == false ? VerifyPasswordStatusEnum.UserInactive
                : VerifyPasswordStatusEnum.Success;
            return new VerifyPasswordResult { IdmUser = user, Status = status, UserId = user.Id };
        }

        private Task AuditAsync(Guid applicationId, RequestUser actor, ActionEvent action, IdmUser user, string message) =>
            _loggingService == null ? Task.CompletedTask
                : _loggingService.TrackEventAsync(applicationId, actor, functionRefCode: "Identity", action: action,
                    entityCode: nameof(IdmUser), entityId: user.Id.ToString(), message: message);
    }
}

namespace GALREVAN.Identity._2FA
{
    /// <summary>Checks a user's two-factor code for a provider.</summary>
    public interface ITwoFactorAuthenticationResolver
    {
        bool ValidateCode(IdmUser user, string code, string? provider);
    }

    /// <summary>
    /// Authenticator-app codes (RFC 6238: HMAC-SHA1, 30-second steps, 6 digits, one step either
    /// side) against the user's Base32 TwoFactorSecret, whatever the provider is named: no other
    /// channel (mail, SMS) can be had here.
    /// </summary>
    public class TotpTwoFactorAuthenticationResolver : ITwoFactorAuthenticationResolver
    {
        public bool ValidateCode(IdmUser user, string code, string? provider)
        {
            if (string.IsNullOrWhiteSpace(code) || string.IsNullOrWhiteSpace(user.TwoFactorSecret)) return false;
            var key = Base32Decode(user.TwoFactorSecret);
            var step = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30;
            for (var offset = -1; offset <= 1; offset++)
                if (ComputeCode(key, step + offset) == code.Trim()) return true;
            return false;
        }

        public static string ComputeCode(byte[] key, long step)
        {
            var counter = BitConverter.GetBytes(step);
            if (BitConverter.IsLittleEndian) Array.Reverse(counter);
            var hash = HMACSHA1.HashData(key, counter);
            var offset = hash[^1] & 0x0F;
            var binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
            return (binary % 1_000_000).ToString("D6");
        }

        public static byte[] Base32Decode(string text)
        {
            const string alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
            var bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (var c in text.Trim().TrimEnd('=').ToUpperInvariant())
            {
                var value = alphabet.IndexOf(c);
                if (value < 0) continue;
                buffer = (buffer << 5) | value;
                bits += 5;
                if (bits >= 8)
                {
                    bytes.Add((byte)(buffer >> (bits - 8)));
                    bits -= 8;
                }
            }
            return bytes.ToArray();
        }
    }
}

namespace GALREVAN.Identity.Business.Helpers
{
    public static class OtpHelper
    {
        /// <summary>
        /// Null when the code is right. Otherwise the refusal to return: RequiresTwoFactor when no
        /// code came, InvalidOtp (and one more failed access counted) when it is wrong.
        /// </summary>
        public static async Task<Response?> ValidateOtp(Guid applicationId, IUserService userService, IdmUser user, string otp, string? twoFactorProvider)
        {
            if (string.IsNullOrWhiteSpace(otp))
                return ResponseUtils.CreateResponseError(Code.Forbidden, nameof(SignInStatus.RequiresTwoFactor));
            if (await userService.VerifyTwoFactorCodeAsync(applicationId, user, otp, twoFactorProvider)) return null;
            await userService.UpdateUserFailedAccessAsync(applicationId, user.Id);
            return ResponseUtils.CreateResponseError(Code.Forbidden, "InvalidOtp");
        }
    }
}

namespace GALREVAN.Identity.Common
{
    public static class RequestUserUtils
    {
        /// <summary>A request user for work done in the name of a user (or of a system user id).</summary>
        public static RequestUser CreateRequestUser(Guid applicationId, Guid userId, string? userName = null) =>
            new() { ApplicationId = applicationId, UserId = userId, UserName = userName };
    }
}
