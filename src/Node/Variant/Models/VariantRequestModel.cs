/*
 * Request model for variants. It holds an optional parent, prefix and suffix, numbering values
 * (next, increment, record number, padding), a TypeNewPaper id, a created-date range and optional
 * serial issue ids. Any extra JSON properties are collected into Fields.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALREVAN.SLibrary.Business.Node.Variant.Models
{
    public class VariantRequestModel
    {
        public Guid? ParentId { get; set; }
        public string? Prefix { get; set; }
        public string? Suffix { get; set; }
        public int NumberNext { get; set; }
        public int NumberIncrement { get; set; } = 1;
        public int RecordNumber { get; set; } = 1;
        public int Padding { get; set; }
        public Guid? TypeNewPaper { get; set; }
        public DateTime? CreatedOnDateFrom { get; set; }
        public DateTime? CreatedOnDateTo { get; set; }
        public List<Guid>? SerialIssueIds { get; set; }
        /// <summary>
        /// With JsonExtensionData, JSON properties that match no named member are placed in Fields.
        /// On serialization, its entries are written back as top-level properties.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
