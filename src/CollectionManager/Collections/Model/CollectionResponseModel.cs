/*
 * Flat view of a stored collection returned by every service method that yields one, filled field
 * by field by CollectionMapper.ToResponse. Besides the writable fields it carries the ID,
 * application, item count and the created and last-modified audit values, which are nullable.
 */
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;

public sealed class CollectionResponseModel
{
  public Guid Id { get; set; }
  public Guid ApplicationId { get; set; }
  public string Code { get; set; } = string.Empty;
  public string Name { get; set; } = string.Empty;
  public string? ImageUrl { get; set; }
  public int NumberOfItems { get; set; }
  public bool IsNewBookCollection { get; set; } = false;
  public string? Description { get; set; }
  public string? Type { get; set; }
  public bool IsActive { get; set; }
  public int SortOrder { get; set; }
  public string? MetadataContent { get; set; }
  public List<MetaField>? MetadataObj { get; set; }
  public Guid? CreatedByUserId { get; set; }
  public DateTime? CreatedOnDate { get; set; }
  public Guid? LastModifiedByUserId { get; set; }
  public DateTime? LastModifiedOnDate { get; set; }
}
