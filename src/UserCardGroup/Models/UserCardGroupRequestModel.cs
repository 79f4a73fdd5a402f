/*
 * Create and update body for a reader group; on update a null UserCardIds keeps the current
 * members, while an empty list removes them all.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.SLibrary.Business.UserCardGroup.Models;

public sealed class UserCardGroupRequestModel
{
    [Required, MaxLength(100)] public string Code { get; set; } = string.Empty;
    [Required, MaxLength(250)] public string Name { get; set; } = string.Empty;
    [MaxLength(1000)] public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public List<Guid>? UserCardIds { get; set; }
}
