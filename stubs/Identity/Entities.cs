// Stand-in for the GALREVAN Identity platform module (not the real one): users, external logins, roles and rights.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Identity.Entities.Enums;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.Identity.DB.Entities
{
    /// <summary>
    /// A user account of one application. Metadata and labels are stored as JSON
    /// (MetadataContent, Labels) and read into MetadataContentObjs and LabelsObjs by the repository.
    /// </summary>
    [Table("IdmUsers")]
    public class IdmUser : BaseEntity
    {
        public Guid ApplicationId { get; set; }
        [MaxLength(256)]
        public string UserName { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }

        /// <summary>HMAC-SHA256 of the password keyed with PasswordSalt (Framework Utils.PasswordGenerateHmac).</summary>
        public string? Password { get; set; }
        public string? PasswordSalt { get; set; }

        public bool? IsActive { get; set; }
        public bool? IsSuperUser { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>The user type as stored; TypeObj is the same value as UserTypeEnum.</summary>
        public int? Type { get; set; }

        [NotMapped]
        public UserTypeEnum TypeObj
        {
            get => (UserTypeEnum)(Type ?? 0);
            set => Type = (int)value;
        }

        public Guid? GroupId { get; set; }
        public string? GroupName { get; set; }
        public string? GroupType { get; set; }

        public bool TwoFactorEnabled { get; set; }
        public string? TwoFactorSecret { get; set; }
        public string? TwoFactorRefProvider { get; set; }

        public DateTime? LastActivityDate { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public DateTime? LastLogoutDate { get; set; }
        public DateTime? LastChangePassword { get; set; }
        public DateTime? LastFailedPassTime { get; set; }
        public int FailedPassCount { get; set; }
        public bool ForceChangePassword { get; set; }

        /// <summary>Profile JSON as given at creation.</summary>
        public string? UserProfile { get; set; }
        public string? UserProfile2 { get; set; }

        public string? MetadataContent { get; set; }

        [NotMapped]
        public List<MetadataValue>? MetadataContentObjs { get; set; }

        public string? Labels { get; set; }

        [NotMapped]
        public List<string>? LabelsObjs { get; set; }
    }

    /// <summary>A role or right of one application, identified by its code.</summary>
    public abstract class IdmCodedEntity : BaseEntity
    {
        public Guid ApplicationId { get; set; }
        public string Code { get; set; } = string.Empty;
        public string? Name { get; set; }
        /// <summary>The item as imported, JSON.</summary>
        public string? Content { get; set; }
    }

    /// <summary>A role of one application; its rights are the IdmRoleMapRights rows.</summary>
    [Table("IdmRoles")]
    public class IdmRole : IdmCodedEntity
    {
    }

    /// <summary>A right (permission code) of one application.</summary>
    [Table("IdmRights")]
    public class IdmRight : IdmCodedEntity
    {
    }

    [Table("IdmUserMapRoles")]
    public class IdmUserMapRole
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid UserId { get; set; }
        public Guid RoleId { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
    }

    /// <summary>A right a role grants, by the right's code (so roles may be imported before or after their rights).</summary>
    [Table("IdmRoleMapRights")]
    public class IdmRoleMapRight
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid RoleId { get; set; }
        public string RightCode { get; set; } = string.Empty;
    }
}

namespace GALREVAN.Identity.Entities
{
    /// <summary>A user's login at an external provider (the AspNetUserLogins table).</summary>
    [Table("AspNetUserLogins")]
    [PrimaryKey(nameof(LoginProvider), nameof(ProviderKey))]
    public class AspNetUserLogin
    {
        [MaxLength(128)]
        public string LoginProvider { get; set; } = string.Empty;
        [MaxLength(128)]
        public string ProviderKey { get; set; } = string.Empty;
        public string? ProviderDisplayName { get; set; }
        public Guid UserId { get; set; }
    }
}

namespace GALREVAN.Identity.Entities.Enums
{
    public enum UserTypeEnum
    {
        User = 0,
        ReaderUser = 1,
    }
}
