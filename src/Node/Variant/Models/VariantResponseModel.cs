/*
 * Response shape for a variant node. It carries the node's identity, parent, code, name,
 * description, image, object and content types, publish and search flags, created and modified
 * dates, numeric status, and both metadata lists.
 */
using GALREVAN.Framework.Entities.Metadata;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALREVAN.SLibrary.Business.Node.Variant.Models
{
    public class VariantResponseModel
    {
        public Guid Id { get; set; }
        public Guid? ParentId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string ObjectType { get; set; }
        public string MetaContentType { get; set; }
        public bool? IsPublish { get; set; }
        public bool? IsSearchable { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
        public int? Status { get; set; }
        public List<MetaField> MetadataContentObj { get; set; }
        public List<MetaField> MetadataObj { get; set; }
        /// <summary>
        /// JSON properties that match no member are kept here and written back out as top-level
        /// properties, so they survive a round trip.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> Fields { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    }
}
