// Stand-in for the GALREVAN Identity platform module (not the real one): request, response and query models.
using GALREVAN.Identity.Business.Services.UserPrivilegeCheck;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities.Enums;

namespace GALREVAN.Identity.Models
{
    public class LoginRequestModel
    {
        /// <summary>The application's id as text; when blank or not a Guid, ApplicationCode names it.</summary>
        public string? ApplicationId { get; set; }
        public string? ApplicationCode { get; set; }
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        /// <summary>The user types allowed to sign in here; null allows every type.</summary>
        public List<UserTypeEnum>? TypeObjs { get; set; }
        public string? OTP { get; set; }
        public string? TwoFactorProvider { get; set; }
        public bool RememberMe { get; set; }
    }

    /// <summary>What a successful sign-in returns: the bearer token and who it is for.</summary>
    public class LoginResponseModel
    {
        public string AccessToken { get; set; } = string.Empty;
        public string TokenType { get; set; } = "Bearer";
        public int ExpiresIn { get; set; }
        public DateTime ExpiresAt { get; set; }
        public Guid UserId { get; set; }
        public Guid ApplicationId { get; set; }
        public string? UserName { get; set; }
        public string? FullName { get; set; }
        public bool IsSuperUser { get; set; }
        public List<string> Roles { get; set; } = new();
        public List<string> Rights { get; set; } = new();
        public UserPrivilegeResultModel? UserPrivilegeResult { get; set; }
    }

    /// <summary>The caller as an identity-aware proxy passes it.</summary>
    public class IapUserIdentity
    {
        public Guid UserId { get; set; }
        public string? UserName { get; set; }
        public string? FullName { get; set; }
    }
}

namespace GALREVAN.Identity.Models.UserModels
{
    public class UserBaseModel
    {
        public Guid Id { get; set; }
        public string? Name { get; set; }
        public string UserName { get; set; } = string.Empty;
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public UserTypeEnum TypeObj { get; set; }
        public bool? IsActive { get; set; } = true;
        public bool? IsSuperUser { get; set; }
        public Guid? GroupId { get; set; }
        public string? GroupName { get; set; }
        public string? GroupType { get; set; }
    }

    public class UserCreateModel : UserBaseModel
    {
        /// <summary>Plain text; stored only as its salted hash.</summary>
        public string? Password { get; set; }
        public object? UserProfile { get; set; }
        public object? UserProfile2 { get; set; }
        public List<string>? LabelsObjs { get; set; }
        public bool TwoFactorEnabled { get; set; }
        public string? TwoFactorRefProvider { get; set; }
        public List<Guid>? ListRoleIds { get; set; }
        public UserExternalLoginModel? UserExternalLogin { get; set; }
    }

    public class UserExternalLoginModel
    {
        public string? LoginProvider { get; set; }
        public string? ProviderKey { get; set; }
        public string? ProviderDisplayName { get; set; }
    }

    /// <summary>Filters of a user list; PageSize null lists every match.</summary>
    public class UserQueryModel
    {
        public Guid? ApplicationId { get; set; }
        public bool? IsActive { get; set; }
        /// <summary>Null or false lists the users not deleted; true lists the deleted ones.</summary>
        public bool? IsDeleted { get; set; }
        public List<UserTypeEnum>? UserTypes { get; set; }
        public DateTime? CreatedOnDateFrom { get; set; }
        public DateTime? CreatedOnDateTo { get; set; }
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
    }
}

namespace GALREVAN.Identity.Business.Services.Results
{
    public enum VerifyPasswordStatusEnum
    {
        Success = 0,
        UserNotFound = 1,
        /// <summary>The password is right but the account is not active.</summary>
        UserInactive = 2,
        /// <summary>
        /// The password does not match a known user's hash. Counting the failed attempt and any
        /// lockout is left to the caller (the sign-in), which is why UserId is set.
        /// </summary>
        WrongPasswordParentLocked = 3,
    }

    public class VerifyPasswordResult
    {
        public IdmUser? IdmUser { get; set; }
        public VerifyPasswordStatusEnum Status { get; set; }
        public Guid? UserId { get; set; }
    }
}

namespace GALREVAN.Identity.Business.Services.UserPrivilegeCheck
{
    public enum UserPrivilegeResultStatusEnum
    {
        Success = 0,
        /// <summary>A check refuses the sign-in; Message says why.</summary>
        Failed = 1,
    }

    public class UserPrivilegeResultModel
    {
        public UserPrivilegeResultStatusEnum Status { get; set; } = UserPrivilegeResultStatusEnum.Success;
        public string? Message { get; set; }
    }

    /// <summary>A check the sign-in runs on the user before a token is issued; it writes its verdict into result.</summary>
    public interface IUserPrivilegeCheck
    {
        Task PrivilegeCheck(Guid applicationId, IdmUser? user, UserPrivilegeResultModel result);
    }
}

namespace GALREVAN.Identity.Authentication.Models
{
    public enum SignInStatus
    {
        Success,
        IncorrectPassword,
        LockedOut,
        RequiresTwoFactor,
        NotAllowed,
    }
}

namespace GALREVAN.Identity.Configs
{
    /// <summary>The "AppSettings" section: the platform application this host serves.</summary>
    public class AppSettings
    {
        public const string SectionName = "AppSettings";

        public Guid? ApplicationId { get; set; }
        public string? ApplicationName { get; set; }
    }
}
