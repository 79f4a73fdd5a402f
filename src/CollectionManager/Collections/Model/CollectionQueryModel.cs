/*
 * Filter criteria for collection queries, passed to the repository's FilterAsync together with the
 * paging fields inherited from PaginationRequest. IsGetItems is the only filter with a default,
 * true.
 */
using GALREVAN.Framework.Common;

namespace GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;

public sealed class CollectionQueryModel : PaginationRequest
{
  public Guid? Id { get; set; }
  public List<Guid>? ListId { get; set; }
  public string? SearchKeyword { get; set; }
  public string? Type { get; set; }
  public string? Code { get; set; }
  public List<string>? Codes { get; set; }
  public bool? IsActive { get; set; }
  public bool? IsNewBookCollection { get; set; }
  public bool? IsGetItems { get; set; } = true;
}
