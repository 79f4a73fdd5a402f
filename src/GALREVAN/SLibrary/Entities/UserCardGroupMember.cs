using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// One reader card in a group; a card is in a group at most once.
/// </summary>
[Table("UserCardGroupMembers")]
[PrimaryKey(nameof(UserCardGroupId), nameof(UserCardId))]
public class UserCardGroupMember
{
    public Guid ApplicationId { get; set; }
    public Guid UserCardGroupId { get; set; }
    public Guid UserCardId { get; set; }
    public DateTime CreatedOnDate { get; set; }
}
