using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities;

namespace GALREVAN.SLibrary.Entities.Sercurity;

/// <summary>
/// A signed-in session of a user on one user agent; it ends when it expires or is closed.
/// </summary>
[Table("UserSessions")]
public class UserSession : BaseEntity
{
    public Guid ApplicationId { get; set; }
    public Guid UserId { get; set; }

    [MaxLength(512)]
    public string? UserAgent { get; set; }

    public DateTimeOffset ExpiresAt { get; set; }
    public bool IsActive { get; set; }
}
