/*
 * Body for adding or removing group members: one to 1000 reader card IDs.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.SLibrary.Business.UserCardGroup.Models;

public sealed class UserCardGroupMembersRequestModel
{
    [Required, MinLength(1), MaxLength(1000)]
    public List<Guid> UserCardIds { get; set; } = [];
}
