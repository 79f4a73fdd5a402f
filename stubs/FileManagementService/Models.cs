// Stand-in for the GALREVAN FileManagementService platform module (not the real one): node and file query models, the node response.
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Enums;
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.FileManagementService.Models
{
    /// <summary>Filters shared by node listings and node searches. Lists that are null or empty filter nothing.</summary>
    public class NodeBaseQueryModel : PaginationRequest
    {
        public Guid? Id { get; set; }
        public IEnumerable<Guid>? ListId { get; set; }
        public Guid? ParentId { get; set; }
        public Guid? OwnerId { get; set; }
        public List<string>? Types { get; set; }
        public List<string>? Labels { get; set; }
        public string? MinimumShouldMatch { get; set; }
        public List<string>? WorkflowState { get; set; }
        public bool IncludeFile { get; set; }
        public bool? IsPublish { get; set; }
        public bool? IsSearchable { get; set; }
        public List<string>? RelatedRoles { get; set; }
        public List<MetadataFilterQuery>? MetaDataQueries { get; set; }
        public DateTime? CreatedOnDateFrom { get; set; }
        public DateTime? CreatedOnDateTo { get; set; }
        public DateTime? LastModifiedDateFrom { get; set; }
        public DateTime? LastModifiedDateTo { get; set; }
        public DateTime? PublishDateFrom { get; set; }
        public DateTime? PublishDateTo { get; set; }
        public string? RawQueryES { get; set; }
    }

    /// <summary>
    /// A node listing: by type, codes, name, status, text, metadata filters. CurrentPage and
    /// PageSize start unset: a listing (ListAllAsync) pages only when PageSize is given, a paged
    /// read (GetAllAsync) defaults to page 1 of 20.
    /// </summary>
    public class NodeQueryModel : NodeBaseQueryModel
    {
        public NodeQueryModel()
        {
            CurrentPage = null;
            PageSize = null;
        }

        public Guid? ApplicationId { get; set; }
        public string? Type { get; set; }
        public IEnumerable<string>? Codes { get; set; }
        public string? Name { get; set; }
        public StatusEnum? Status { get; set; }
        /// <summary>Every term must appear in the code, the name or a metadata value.</summary>
        public List<string>? ListTextSearch { get; set; }
    }

    /// <summary>A search-engine query over node documents.</summary>
    public class FileSearchQueryModel : NodeBaseQueryModel
    {
        public Guid ApplicationId { get; set; }
        public string? Type { get; set; }
        public List<string>? ListTextSearch { get; set; }
        public Dictionary<string, string>? Property { get; set; }
    }

    /// <summary>A listing of stored files.</summary>
    public class FileQueryModel
    {
        public Guid? ParentId { get; set; }
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
    }

    /// <summary>A node as the node service returns it: the stored node with its metadata.</summary>
    public class NodeFullResponseModel : NodeEntity
    {
    }
}
