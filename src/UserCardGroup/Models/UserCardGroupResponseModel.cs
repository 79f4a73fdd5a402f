/*
 * Reader group responses: a summary whose ReaderCount the service fills with the member count, a
 * detail form adding the members' card IDs in ascending order, and a list wrapper pairing
 * summaries with TotalRecords.
 */
namespace GALREVAN.SLibrary.Business.UserCardGroup.Models;

public class UserCardGroupResponseModel
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public bool IsActive { get; set; }
    public int ReaderCount { get; set; }
    public DateTime CreatedOnDate { get; set; }
    public DateTime? UpdatedOnDate { get; set; }
}

public sealed class UserCardGroupDetailResponseModel : UserCardGroupResponseModel
{
    public IReadOnlyCollection<Guid> UserCardIds { get; set; } = [];
}

public sealed class UserCardGroupListResponseModel
{
    public int TotalRecords { get; set; }
    public IReadOnlyCollection<UserCardGroupResponseModel> Data { get; set; } = [];
}
