/*
 * Data shapes for creating variants in batches. The request holds a parent id, a catalog title, a
 * serial-issue flag with optional issue ids, shared metadata, and one row per warehouse with its
 * own numbering settings and metadata. The response record reports a batch's status, its total,
 * success and failure counts, a checkpoint, an optional error, and its created and completed
 * dates.
 */
using System;
using System.Collections.Generic;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.SLibrary.Business.Node.Variant.Models
{
  public class VariantBatchRequestModel
  {
      public Guid ParentId { get; set; }
      public string CatalogTitle { get; set; }

      public bool IsSerialIssue { get; set; }
      public List<Guid> SerialIssueIds { get; set; }
      /// <summary>
      /// Rows defaults to an empty list, so a request with no rows still has a list. SerialIssueIds
      /// and MetadataObj have no default and may be null.
      /// </summary>
      public List<VariantBatchRowModel> Rows { get; set; } = new();
      public List<MetaField> MetadataObj { get; set; }
  }

  public class VariantBatchRowModel
  {
      	public Guid WarehouseId { get; set; }
      	public string WarehouseCode { get; set; }
      	public string WarehouseName { get; set; } = string.Empty;
      	public string Prefix { get; set; } = string.Empty;
      	/// <summary>
      	/// Row defaults are NumberNext 0, NumberIncrement 1, Padding 6 and RecordNumber 1, unless
      	/// the request supplies other values.
      	/// </summary>
      	public int NumberNext { get; set; } = 0;
      	public int NumberIncrement { get; set; } = 1;
      	public int Padding { get; set; } = 6;
      	public int RecordNumber { get; set; } = 1;
		public List<MetaField> MetadataObj { get; set; }
  }
  
  public record VariantBatchResponse(
      Guid Id,
      Guid ParentId,
      string CatalogTitle,
      string Status,
      int Total,
      int Success,
      int Failed,
      int Checkpoint,
      string? Error,
      DateTime CreatedDate,
      DateTime? CompletedDate);
}
