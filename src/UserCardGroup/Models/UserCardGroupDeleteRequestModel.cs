/*
 * Delete request body carrying one to 1000 group IDs, enforced by annotations.
 */
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.SLibrary.Business.UserCardGroup.Models;

public sealed class UserCardGroupDeleteRequestModel
{
    [Required, MinLength(1), MaxLength(1000)] public List<Guid> Ids { get; set; } = [];
}
