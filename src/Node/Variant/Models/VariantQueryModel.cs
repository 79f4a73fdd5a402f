using System;
using System.Collections.Generic;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;

namespace GALREVAN.SLibrary.Business.Node.Variant.Models
{
    /// <summary>
    /// Filter and paging input for listing copies; CurrentPage starts at one, not zero.
    /// </summary>
    public class VariantQueryModel
    {
        public string? Sort { get; set; }
        /// <summary>
        /// Phân trang: trang hiện tại (1-based)
        /// </summary>
        public int CurrentPage { get; set; } = 1;
        public List<string> ListTextSearch { get; set; }
        public string? Code { get; set; }
        public Guid? ParentId { get; set; }
        public DateTime? CreatedOnDateFrom { get; set; }
        public DateTime? CreatedOnDateTo { get; set; }

        /// <summary>
        /// Phân trang: kích thước trang
        /// </summary>
        public int PageSize { get; set; } = 20;
        /// <summary>
        /// Thuộc tính backend
        /// </summary>
        public Dictionary<string, string>? Properties { get; set; }

        /// <summary>
        /// Bộ lọc metadata phụ
        /// </summary>
        public List<MetadataFilterQuery>? MetaDataQueries { get; set; }
        /// <summary>
        /// Structured filter passed on to the search query models alongside the simpler fields
        /// above.
        /// </summary>
        public QueryFilter Filters { get; set; }
    }
}
