/*
 * List paging and filters; the service clamps Page and Size before querying.
 */
namespace GALREVAN.SLibrary.Business.UserCardGroup.Models;

public sealed class UserCardGroupQueryModel
{
    public int Page { get; set; } = 1;
    public int Size { get; set; } = 20;
    public string? SearchKeyword { get; set; }
    public bool? IsActive { get; set; }
}
