using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// Links a node (a catalogue record) to a collection at a position; the collection's code is
/// copied here.
/// </summary>
[Table("CollectionsMapNodes")]
public class CollectionsMapNodesEntity : BaseEntity
{
    public Guid ApplicationId { get; set; }
    public Guid CollectionId { get; set; }
    public string CollectionCode { get; set; } = string.Empty;
    public Guid NodeId { get; set; }
    public int SortOrder { get; set; }
}
