using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.Business.CardTemplate.Models;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// A reader-card layout: front and back designs as JSON, the card size in millimetres, and a
/// version that rises each time a draft is published.
/// </summary>
[Table("CardTemplates")]
public class CardTemplate
{
    [Key]
    public Guid TemplateId { get; set; }

    public Guid ApplicationId { get; set; }
    public string Name { get; set; } = string.Empty;

    [Precision(10, 2)]
    public decimal WidthMm { get; set; }

    [Precision(10, 2)]
    public decimal HeightMm { get; set; }

    public string DesignJson { get; set; } = string.Empty;
    public string? BackDesignJson { get; set; }
    public string? ThumbnailUrl { get; set; }
    public int Version { get; set; }
    public CardTemplateStatus Status { get; set; }
    public DateTime? PublishedOnDate { get; set; }
}
