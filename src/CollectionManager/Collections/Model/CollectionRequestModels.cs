/*
 * Client-writable collection fields shared by create and update requests; the two subclasses add
 * nothing and only tell the operations apart in method signatures. The attribute limits apply to
 * raw values, while the service rechecks code and name lengths after trimming, and IsActive
 * defaults to true.
 */
using GALREVAN.Framework.Entities.Metadata;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;

public abstract class CollectionRequestModel
{
  [Required]
  [MaxLength(50)]
  public string Code { get; set; } = string.Empty;

  [Required]
  [MaxLength(255)]
  public string Name { get; set; } = string.Empty;
  public string? ImageUrl { get; set; }
  public bool IsNewBookCollection { get; set; } = false;
  public string? Description { get; set; }
  public string? Type { get; set; }
  public bool IsActive { get; set; } = true;
  public int SortOrder { get; set; }
  public string? MetadataContent { get; set; }
  public List<MetaField>? MetadataObj { get; set; }
}

public sealed class CollectionCreateRequestModel : CollectionRequestModel { }

public sealed class CollectionUpdateRequestModel : CollectionRequestModel { }
