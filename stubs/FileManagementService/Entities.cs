// Stand-in for the GALREVAN FileManagementService platform module (not the real one): nodes, their metadata rows, files.
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Framework.Entities.Metadata;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Entities
{
    /// <summary>
    /// A node of the platform's tree (catalogue record, copy, serial issue, folder …), one row of
    /// [dbo].[VirtualFolders]. Its metadata lives in [dbo].[MetadataEntities]: MetadataObj as rows
    /// with IsMetadataContent = 0, MetadataContentObj as rows with IsMetadataContent = 1. A null
    /// list on save leaves the stored rows of that kind as they are; an empty list clears them.
    /// </summary>
    [Table("VirtualFolders")]
    public class NodeEntity : BaseEntity
    {
        public Guid ApplicationId { get; set; }
        public string? Type { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public Guid? ParentId { get; set; }
        public string? Description { get; set; }
        public int SortOrder { get; set; }
        public int? Status { get; set; }
        public string? Content { get; set; }
        public string? ImageUrl { get; set; }
        public string? MappedId { get; set; }
        public string? MappedPath { get; set; }
        public string? MetaContentType { get; set; }
        public bool IsPublish { get; set; }
        public DateTime? PublishOnDate { get; set; }
        public DateTime? PublishStartDate { get; set; }
        public DateTime? PublishEndDate { get; set; }
        [Column("NodeType")]
        public NodeTypeEnum? NodeTypeObj { get; set; }
        public Guid? OwnerId { get; set; }
        public Guid? ObjectId { get; set; }
        public string? ObjectType { get; set; }
        public string? RelatedObjectIds { get; set; }
        public string? LabelsJson { get; set; }
        public bool IsSearchable { get; set; }
        public Guid? RelatedFileId { get; set; }
        public string? FileMetadata { get; set; }
        public string? CompleteCode { get; set; }
        public string? CompleteName { get; set; }
        public string? CompletePath { get; set; }
        public bool IsDeleted { get; set; }
        public string? WorkflowState { get; set; }
        public string? WorkflowStatus { get; set; }
        public string? LanguageCode { get; set; }
        public string? Keywords { get; set; }
        public Guid? RelatedBaseCategory { get; set; }
        public Guid? RelatedFondId { get; set; }
        public Guid? RelatedArchiveTypeId { get; set; }
        public Guid? RelatedRecordCollectionId { get; set; }
        public Guid? RelatedRecordId { get; set; }
        public Guid? RelatedProjectId { get; set; }
        public Guid? RelatedTaskId { get; set; }
        public Guid? RelatedRespartnerId { get; set; }
        public string? RelatedObject1 { get; set; }
        public string? RelatedObject1Type { get; set; }
        public string? RelatedObject2 { get; set; }
        public string? RelatedObject2Type { get; set; }
        public string? RelatedObjsJson { get; set; }

        /// <summary>Status as the platform's status enum (the Status column).</summary>
        [NotMapped]
        public StatusEnum StatusObj
        {
            get => (StatusEnum)(Status ?? 0);
            set => Status = (int)value;
        }

        [NotMapped]
        public List<MetaField>? MetadataObj { get; set; }

        [NotMapped]
        public List<MetaField>? MetadataContentObj { get; set; }

        /// <summary>MetadataObj as JSON (left out of serialized nodes, which carry the list).</summary>
        [NotMapped, System.Text.Json.Serialization.JsonIgnore, Newtonsoft.Json.JsonIgnore]
        public string? MetadataJson
        {
            get => MetadataObj == null ? null : JsonSerializer.Serialize(MetadataObj);
            set => MetadataObj = string.IsNullOrWhiteSpace(value) ? null : JsonSerializer.Deserialize<List<MetaField>>(value);
        }

        /// <summary>MetadataContentObj as JSON (left out of serialized nodes, which carry the list).</summary>
        [NotMapped, System.Text.Json.Serialization.JsonIgnore, Newtonsoft.Json.JsonIgnore]
        public string? MetadataContentJson
        {
            get => MetadataContentObj == null ? null : JsonSerializer.Serialize(MetadataContentObj);
            set => MetadataContentObj = string.IsNullOrWhiteSpace(value) ? null : JsonSerializer.Deserialize<List<MetaField>>(value);
        }

        /// <summary>Labels, stored as JSON in LabelsJson.</summary>
        [NotMapped]
        public List<string>? LabelsObjs { get; set; }

        /// <summary>File facts of a file node, stored as JSON in FileMetadata.</summary>
        [NotMapped]
        public FileMetadata? FileMetadataObject { get; set; }

        /// <summary>Access list, stored in [dbo].[ACLItems].</summary>
        [NotMapped]
        public ACLObject? ACLObject { get; set; }
    }

    /// <summary>One metadata field of a node, one row of [dbo].[MetadataEntities].</summary>
    [Table("MetadataEntities")]
    [Index(nameof(NodeId))]
    public class MetadataEntity
    {
        public Guid Id { get; set; }
        public Guid NodeId { get; set; }
        public Guid? ApplicationId { get; set; }
        public string? MetaFieldName { get; set; }
        public string? StringValue { get; set; }
        public string? FieldValueTexts { get; set; }
        public int FieldType { get; set; }
        public bool IsCultureSpecific { get; set; }
        public bool? IsMetadataContent { get; set; }
        public bool AllowNulls { get; set; }
        public bool AllowSearch { get; set; }
        public bool AllowToModify { get; set; }
        public bool AllowToView { get; set; }
        public bool IsMultipleLanguage { get; set; }
        public int Sort { get; set; }
        /// <summary>Place of the field in its list (null for rows written by SQL, which sort first).</summary>
        public int? Position { get; set; }
        public Guid? MetaFieldId { get; set; }
        public Guid? ParentId { get; set; }
        public string? DisplayName { get; set; }
        public string? FieldDisplayName { get; set; }
        public string? FieldValueType { get; set; }
        public string? PrefixValue { get; set; }
        public string? SuffixValue { get; set; }
        /// <summary>FieldSelectionValues as JSON.</summary>
        public string? FieldSelectionValues { get; set; }
    }

    /// <summary>One entry of a node's access list, one row of [dbo].[ACLItems].</summary>
    [Table("ACLItems")]
    [Index(nameof(NodeId))]
    public class ACLItemEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid NodeId { get; set; }
        public string? ObjectId { get; set; }
        public string? ObjectName { get; set; }
        public string? ObjectCode { get; set; }
        public AccessType AccessType { get; set; }
        public ObjectType ObjectType { get; set; }
    }

    /// <summary>A stored file, one row of [dbo].[Files]; its bytes are on disk (see FileSettings).</summary>
    [Table("Files")]
    public class FileEntity : BaseEntity
    {
        public Guid ApplicationId { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? OwnerId { get; set; }
        public string? Name { get; set; }
        public bool IsPublish { get; set; }
        public bool IsDeleted { get; set; }
        /// <summary>FileMetadataObject as JSON.</summary>
        public string? FileMetadata { get; set; }

        [NotMapped]
        public FileMetadata? FileMetadataObject { get; set; }
    }

    /// <summary>Facts about a stored file.</summary>
    public class FileMetadata
    {
        public string? FileName { get; set; }
        public string? FileType { get; set; }
        public long FileSize { get; set; }
        public string? Type { get; set; }
        public string? AbsoluteUri { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Entities.Enums
{
    public enum NodeTypeEnum
    {
        Folder = 0,
        File = 1,
    }
}
