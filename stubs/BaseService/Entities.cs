// Stand-in for the GALREVAN BaseService platform module (not the real one): the contact (ResPartner) and sequence entities.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using Newtonsoft.Json;

namespace GALREVAN.BaseService.Entities
{
    /// <summary>
    /// A contact of the application: a reader card is one of Type "user-card". Table and columns as
    /// the product's T-SQL names them ([dbo].[ResPartner]: Id, Code, Name, ApplicationId, IsDeleted, UserId).
    /// </summary>
    [Table("ResPartner")]
    public class ResPartnerEntity : BaseEntity
    {
        private string? _metadataJson;
        private List<MetaField>? _metadataObjs;

        public Guid ApplicationId { get; set; }
        public string? Type { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public Guid? UserId { get; set; }
        public string? Email { get; set; }
        public string? PhoneNumber { get; set; }
        public string? ImageUrl { get; set; }
        public string? Description { get; set; }
        public string? Street { get; set; }
        public string? Street2 { get; set; }
        /// <summary>The card's expiry date.</summary>
        public DateTime? Date { get; set; }
        public bool IsDeleted { get; set; }

        /// <summary>The metadata fields as JSON; always the serialised form of MetadataContentObjs.</summary>
        public string? MetadataContent
        {
            get => _metadataObjs == null ? _metadataJson : MetadataJson.Serialize(_metadataObjs);
            set
            {
                _metadataJson = value;
                _metadataObjs = null;
            }
        }

        /// <summary>The parsed metadata fields; changes to the list show in MetadataContent.</summary>
        [NotMapped]
        public List<MetaField> MetadataContentObjs
        {
            get => _metadataObjs ??= MetadataJson.Parse(_metadataJson);
            set => _metadataObjs = value ?? new List<MetaField>();
        }
    }

    /// <summary>A numbering sequence of one application: Prefix + NumberNext padded to Padding digits.</summary>
    [Table("Sequence")]
    public class Sequence : BaseEntity
    {
        public Guid ApplicationId { get; set; }
        [Required]
        public string Code { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? Prefix { get; set; }
        public int Padding { get; set; }
        public long NumberNext { get; set; } = 1;
        public int NumberIncrement { get; set; } = 1;
        public string? Implementation { get; set; } = "standard";
        public bool IsActive { get; set; } = true;
    }

    /// <summary>JSON form of an entity's metadata fields (MetadataContent).</summary>
    internal static class MetadataJson
    {
        private static readonly JsonSerializerSettings Settings = new() { NullValueHandling = NullValueHandling.Ignore };

        public static List<MetaField> Parse(string? json) =>
            string.IsNullOrWhiteSpace(json) ? new List<MetaField>() : JsonConvert.DeserializeObject<List<MetaField>>(json, Settings) ?? new List<MetaField>();

        public static string Serialize(List<MetaField> fields) => JsonConvert.SerializeObject(fields, Settings);
    }
}
