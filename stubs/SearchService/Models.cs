// Stand-in for the GALREVAN SearchService platform module (not the real one): the search document and the search query model.
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.SearchService.Entities
{
    /// <summary>
    /// One indexed object. NEST writes the properties camelCased (id, applicationId, title, code,
    /// objectType, searchKeyword, additionProperties, metadata …) and the dictionary keys as they are.
    /// </summary>
    public class SearchDocumentResponseModel
    {
        public string Id { get; set; } = string.Empty;
        public string ApplicationId { get; set; } = string.Empty;
        public string? Title { get; set; }
        public string? Code { get; set; }
        public string? Description { get; set; }
        public string? ImageUrl { get; set; }
        public string? ObjectType { get; set; }
        public string? OriginalType { get; set; }
        public string? ObjectGetterService { get; set; }
        public string? SearchKeyword { get; set; }
        public string? OwnerId { get; set; }
        public List<string>? ParentIds { get; set; }
        public List<string>? LabelsObjs { get; set; }
        public ACLObject? ACLObject { get; set; }
        public Dictionary<string, object> Metadata { get; set; } = new();
        public Dictionary<string, object> AdditionProperties { get; set; } = new();
    }
}

namespace GALREVAN.SearchService.Business
{
    /// <summary>A search over the documents of one application (and object type, when given).</summary>
    public class SearchDocumentQueryModel : PaginationRequest
    {
        public Guid? ApplicationId { get; set; }
        public Guid? Id { get; set; }
        public string? ObjectType { get; set; }
        public string? OriginalType { get; set; }
        public string? Title { get; set; }
        /// <summary>minimum_should_match of the title match and the label filter ("75%", "2").</summary>
        public string? MinimumShouldMatch { get; set; }
        public List<string>? ListTextSearch { get; set; }
        public List<string>? Labels { get; set; }
        public List<MetadataFilterQuery>? MetaDataQueries { get; set; }
        /// <summary>Fuzzy filters: a document matches when any of them matches.</summary>
        public List<SearchFieldFilter>? FieldFilters { get; set; }
        /// <summary>Exact filters: a document matches when all of them match.</summary>
        public List<SearchFieldFilter>? RequiredFieldFilters { get; set; }
        /// <summary>Addition properties to count the values of (terms aggregations on their .keyword).</summary>
        public List<string>? GroupNames { get; set; }
        /// <summary>Document fields to count the values of (terms aggregations on the field as given).</summary>
        public List<string>? GroupFieldNames { get; set; }
        public bool? IsHightLight { get; set; }
    }

    public class SearchFieldFilter
    {
        public string FieldName { get; set; } = string.Empty;
        public string? FilterValue { get; set; }
        /// <summary>Percentage of the value's terms that must match (match queries only).</summary>
        public double MinimumShouldMatch { get; set; } = 100;
    }
}
