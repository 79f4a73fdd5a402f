using System;
using System.Collections.Generic;
using System.Text.Json;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;

public class FilenetRecordQueryModel : LibrarySearchDocumentQueryModel
{
    /// <summary>
    /// Setting this asks for per-warehouse counts in the response.
    /// </summary>
    public bool IncludeWarehouseSummary { get; set; }
    
    public List<string> ListTextSearch { get; set; }

    public Guid? RelatedArchiveTypeId { get; set; }

    public Guid? RecordCollectionId { get; set; }

    public string CatalogStatus { get; set; }

    public bool? IsDigitized { get; set; }

    /// <summary>
    /// FromCode and ToCode form a range, as CreatedOnDateFrom and CreatedOnDateTo (of the base)
    /// do; either end may be left null.
    /// </summary>
    public string FromCode { get; set; }

    public string ToCode { get; set; }

    /// <summary>
    /// Extra property filters given as name and value pairs.
    /// </summary>
    public Dictionary<string, string> Properties { get; set; }

    public string MetaContentType { get; set; }
}
