using GALREVAN.SearchService.Business;
using System.ComponentModel.DataAnnotations;

namespace GALREVAN.SLibrary.Common.SearchServices.QueryModels
{
    public class LibrarySearchDocumentQueryModel : SearchDocumentQueryModel
    {
        public string? Code { get; set; }
        public string? Name { get; set; }
        public Guid? ParentId { get; set; }
        public DateTime? CreatedOnDateFrom { get; set; }
        public DateTime? CreatedOnDateTo { get; set; }
        public QueryFilter? Filters { get; set; }
    }

    /// <summary>
    /// Top level of the filter tree: conditions combine by CombineOperator, each condition combines
    /// its field filters, and each field filter combines its comparisons.
    /// </summary>
    public class QueryFilter
    {
        /// <summary>
        /// Kết hợp giữa các FilterCondition với nhau
        /// </summary>
        public LogicalOperator CombineOperator { get; set; } = LogicalOperator.And;
        /// <summary>
        /// Lists start empty rather than null, so callers can add items without a null check.
        /// </summary>
        public List<FilterCondition> Conditions { get; set; } = new();
        /// <summary>
        /// Lets a long read (such as the variant report) stop between pages; not part of the filter.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public CancellationToken CancellationToken { get; set; }
    }

    public class FilterCondition
    {
        /// <summary>
        /// Kết hợp giữa các FieldFilter với nhau
        /// </summary>
        public LogicalOperator CombineOperator { get; set; } = LogicalOperator.And;
        public List<FieldFilter> Filters { get; set; } = new();
    }

    public class FieldFilter
    {
        /// <summary>
        /// Required rejects a missing name when the model is validated; the empty-string default
        /// does not satisfy it.
        /// </summary>
        [Required]
        public string FieldName { get; set; } = string.Empty;
        /// <summary>
        /// Kết hợp giữa các CompareModel với nhau
        /// </summary>
        public LogicalOperator CombineOperator { get; set; } = LogicalOperator.And;
        public List<CompareModel> Comparisons { get; set; } = new();
    }

    public class CompareModel
    {
        /// <summary>
        /// Value is always a string; DataType says how it should be read when compared.
        /// </summary>
        [Required]
        public string Value { get; set; } = string.Empty;
        public CompareOperator Operator { get; set; } = CompareOperator.Equal;
        public FilterDataType DataType { get; set; } = FilterDataType.String;
    }
}
