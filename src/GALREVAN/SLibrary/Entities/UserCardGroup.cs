using System.ComponentModel.DataAnnotations.Schema;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// A named group of reader cards; its members are kept in UserCardGroupMembers.
/// </summary>
[Table("UserCardGroups")]
public class UserCardGroup
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedOnDate { get; set; }
    public DateTime? UpdatedOnDate { get; set; }

    public ICollection<UserCardGroupMember> Members { get; set; } = new List<UserCardGroupMember>();
}
