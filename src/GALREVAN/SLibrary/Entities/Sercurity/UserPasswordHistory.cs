using System.ComponentModel.DataAnnotations.Schema;

namespace GALREVAN.SLibrary.Entities.Sercurity;

/// <summary>
/// One earlier password of a user, with why it was changed.
/// </summary>
[Table("UserPasswordHistories")]
public class UserPasswordHistory
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid UserId { get; set; }
    public string PasswordHash { get; set; } = string.Empty;
    public string? PasswordSalt { get; set; }
    public string ChangedReason { get; set; } = string.Empty;
    public Guid CreatedByUserId { get; set; }
    public DateTime CreatedOnDate { get; set; }
}
