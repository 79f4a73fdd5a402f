/*
 * Request and response shapes for card templates. A request carries default dimensions of 85.6 by
 * 54 millimetres when none are sent.
 */
using System.ComponentModel.DataAnnotations;
namespace GALREVAN.SLibrary.Business.CardTemplate.Models;
/// <summary>
/// Name starts as null, and the service rejects it when it is null or blank. DesignJson must hold a
/// JSON object.
/// </summary>
public sealed class CardTemplateRequestModel { public string Name { get; set; } = null!; public decimal WidthMm { get; set; } = 85.6m; public decimal HeightMm { get; set; } = 54m; public string? DesignJson { get; set; } public string? BackDesignJson { get; set; } public string? ThumbnailUrl { get; set; } }
public sealed class CardTemplateResponseModel { public Guid TemplateId { get; set; } public string Name { get; set; } = string.Empty; public decimal WidthMm { get; set; } public decimal HeightMm { get; set; } public string DesignJson { get; set; } = string.Empty; public string? BackDesignJson { get; set; } public string? ThumbnailUrl { get; set; } public int Version { get; set; } public CardTemplateStatus Status { get; set; } public DateTime? PublishedOnDate { get; set; } }
