using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// A book collection (personal or shared) that catalogue records are linked to through
/// CollectionsMapNodes. Type holds the number of a CollectionType as text.
/// </summary>
[Table("Collections")]
public class CollectionEntity : BaseEntity
{
    public Guid ApplicationId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? ImageUrl { get; set; }
    public string? Type { get; set; }
    public string? Description { get; set; }
    public int NumberOfItems { get; set; }
    public bool IsNewBookCollection { get; set; }
    public bool IsActive { get; set; } = true;
    public bool IsDeleted { get; set; }
    public int SortOrder { get; set; }
    public string? MetadataContent { get; set; }

    /// <summary>
    /// The stored form of MetadataObj.
    /// </summary>
    public string? MetadataJson { get; set; }

    /// <summary>
    /// The metadata fields, read from and written to MetadataJson; assign a whole list to change
    /// them.
    /// </summary>
    [NotMapped]
    public List<MetaField>? MetadataObj
    {
        get => string.IsNullOrWhiteSpace(MetadataJson) ? null : JsonSerializer.Deserialize<List<MetaField>>(MetadataJson);
        set => MetadataJson = value == null ? null : JsonSerializer.Serialize(value);
    }
}

public enum CollectionType
{
    Personal = 1
}
