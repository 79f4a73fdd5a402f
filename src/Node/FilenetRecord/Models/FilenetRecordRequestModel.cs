/*
 * Carries client input for a filenet record. System.Text.Json skips Id, ObjectType and
 * MetaContentType, so those are set in code. CatalogRecord always holds its entries under a
 * case-insensitive key comparer. FilenetRecordCollectionReferenceModel names a record collection
 * by id, code and name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;

public class FilenetRecordRequestModel
{
    [JsonIgnore] public Guid? Id { get; set; }

    public Guid? ParentId { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }

    public string Description { get; set; }

    public string ImageUrl { get; set; }

    [JsonIgnore] public string ObjectType { get; set; }

    [JsonIgnore] public string MetaContentType { get; set; }

    public bool? IsPublish { get; set; }

    public bool? IsSearchable { get; set; }

    public DateTime? CreatedOnDate { get; set; }

    public Guid? OrganizationId { get; set; }

    public Guid? RelatedArchiveTypeId { get; set; }

    public Guid? RecordCollectionId { get; set; }

    public List<FilenetRecordCollectionReferenceModel> RecordCollectionExtras { get; set; }

    public int? RecordNumber { get; set; }

    public string PairNumber { get; set; }

    public DateTime? CreateTime { get; set; }

    public bool? IsDigitized { get; set; }

    public string CatalogStatus { get; set; }

    public List<MetaField> MetadataContentObj { get; set; }

    /// <summary>
    /// The setter rewraps any assigned dictionary, so "title" and "Title" find the same entry;
    /// assigning null stores null.
    /// </summary>
    public Dictionary<string, JsonElement> CatalogRecord
    {
        get => _catalogRecord;
        set => _catalogRecord = ToCaseInsensitive(value);
    }

    /// <summary>
    /// Starts empty rather than null, so reads work before any value is assigned.
    /// </summary>
    private Dictionary<string, JsonElement> _catalogRecord = new(StringComparer.OrdinalIgnoreCase);

    private static Dictionary<string, JsonElement> ToCaseInsensitive(Dictionary<string, JsonElement> source)
    {
        // A dictionary already using OrdinalIgnoreCase is kept as the same instance; any other is
        // copied. When source keys differ only in case, the one enumerated last wins.
        if (source == null || source.Comparer == StringComparer.OrdinalIgnoreCase)
            return source;
        var result = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in source)
            result[pair.Key] = pair.Value;
        return result;
    }
}

public class FilenetRecordCollectionReferenceModel
{
    public Guid Id { get; set; }

    public string Code { get; set; }

    public string Name { get; set; }
}
