/*
 * Output shapes for filenet records: the full record view, per-warehouse copy counts and a
 * search-profile entry. ObjectType is not serialized. Authors and CatalogRecord start empty rather
 * than null. The default CatalogRecord is case-insensitive, but unlike the request model, an
 * assigned dictionary keeps its own comparer.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;

public class FilenetRecordResponseModel
{
    public Guid Id { get; set; }

    public Guid? ParentId { get; set; }

    public string Code { get; set; }

    public string Title { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string ImageUrl { get; set; }

    [JsonIgnore] public string ObjectType { get; set; }

    public string MetaContentType { get; set; }

    public bool? IsPublish { get; set; }

    public DateTime? CreatedOnDate { get; set; }

    public DateTime? LastModifiedOnDate { get; set; }

    public Guid? OrganizationId { get; set; }

    public Guid? RelatedArchiveTypeId { get; set; }

    public Guid? RecordCollectionId { get; set; }

    public List<FilenetRecordCollectionReferenceModel> RecordCollectionExtras { get; set; }

    public int? RecordNumber { get; set; }

    public string PairNumber { get; set; }

    public DateTime? CreateTime { get; set; }

    public bool? IsDigitized { get; set; }

    public List<string> Authors { get; set; } = new();

    public string CatalogStatus { get; set; }

    /// <summary>
    /// Holds one entry per warehouse with total, available and borrowed counts.
    /// </summary>
    public List<FilenetRecordWarehouseSummary> WarehouseSummary { get; set; }

    public List<MetaField> MetadataContentObj { get; set; }

    /// <summary>
    /// Case-insensitive only while this default dictionary is in place.
    /// </summary>
    public Dictionary<string, JsonElement> CatalogRecord { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public sealed class FilenetRecordWarehouseSummary
{
    public string WarehouseId { get; set; }

    public string WarehouseName { get; set; }

    public string WarehouseCode { get; set; }

    public long TotalCount { get; set; }

    public long AvailableCount { get; set; }

    public long BorrowedCount { get; set; }
}

/// <summary>
/// Code and FieldName default to empty strings, while DisplayName may stay null.
/// </summary>
public sealed class FilenetRecordSearchProfileResponseModel
{
    public string DisplayName { get; set; }

    public int SortOrder { get; set; }

    public string Code { get; set; } = string.Empty;

    public string FieldName { get; set; } = string.Empty;
}
