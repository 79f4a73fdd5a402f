// Stand-in for the GALREVAN SearchService platform module (not the real one): node documents (the default NodeEntity converter) and the node search query of the FileManagementService's search helper.
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Entities;
using GALREVAN.SearchService.Entities.Extensions;
using Nest;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SearchService.Entities.Extensions
{
    public static class SearchDocumentExtensions
    {
        /// <summary>Metadata fields as document fields: FieldName → FieldValues (blank names and values left out, the first of a name kept).</summary>
        public static Dictionary<string, object> ToSearchFields(this IEnumerable<MetadataValue>? fields)
        {
            var result = new Dictionary<string, object>();
            foreach (var field in fields ?? [])
            {
                if (string.IsNullOrWhiteSpace(field.FieldName) || string.IsNullOrWhiteSpace(field.FieldValues)) continue;
                result.TryAdd(field.FieldName, field.FieldValues);
            }
            return result;
        }

        /// <summary>Sets a document property unless the value is null.</summary>
        public static void SetIfNotNull(this Dictionary<string, object> properties, string key, object? value)
        {
            if (value != null) properties[key] = value;
        }

        /// <summary>A value read back from a document (a dictionary, list or primitive) as T.</summary>
        public static T? As<T>(this Dictionary<string, object>? values, string key) =>
            values != null && values.TryGetValue(key, out var value) && value != null ? JToken.FromObject(value).ToObject<T>() : default;
    }
}

namespace GALREVAN.SearchService.Business
{
    /// <summary>
    /// A node's document: its object type is the node type, its title the name; additionProperties hold the
    /// node's own fields (Type, Code, Name, ParentId, Status, IsPublish, IsSearchable, IsDeleted, NodeTypeObj,
    /// OwnerId, dates, WorkflowState …) and then its metadata fields by name; metadata holds the metadata fields
    /// by name and the MetadataObj / MetadataContentObj lists themselves.
    /// </summary>
    public class NodeSearchDocumentConverter : ISearchDocumentConverter<NodeEntity>
    {
        public Task<SearchDocumentResponseModel> ConvertFromObject(NodeEntity node)
        {
            var metadataFields = (node.MetadataObj ?? []).Concat(node.MetadataContentObj ?? []).ToList();
            var properties = new Dictionary<string, object>();
            properties.SetIfNotNull("Type", node.Type);
            properties.SetIfNotNull("Code", node.Code);
            properties.SetIfNotNull("Name", node.Name);
            properties.SetIfNotNull("ParentId", node.ParentId?.ToString());
            properties.SetIfNotNull("Status", node.Status);
            properties["IsPublish"] = node.IsPublish;
            properties["IsSearchable"] = node.IsSearchable;
            properties["IsDeleted"] = node.IsDeleted;
            properties.SetIfNotNull("NodeTypeObj", node.NodeTypeObj?.ToString());
            properties.SetIfNotNull("OwnerId", node.OwnerId?.ToString());
            properties.SetIfNotNull("CreatedByUserId", node.CreatedByUserId?.ToString());
            properties.SetIfNotNull("LastModifiedByUserId", node.LastModifiedByUserId?.ToString());
            properties.SetIfNotNull("CreatedOnDate", node.CreatedOnDate);
            properties.SetIfNotNull("LastModifiedOnDate", node.LastModifiedOnDate);
            properties.SetIfNotNull("PublishStartDate", node.PublishStartDate);
            properties.SetIfNotNull("PublishEndDate", node.PublishEndDate);
            properties.SetIfNotNull("WorkflowState", node.WorkflowState);
            properties.SetIfNotNull("MetaContentType", node.MetaContentType);
            properties.SetIfNotNull("RelatedArchiveTypeId", node.RelatedArchiveTypeId?.ToString());
            properties.SetIfNotNull("RecordCollectionId", node.RelatedRecordCollectionId?.ToString());
            foreach (var (name, value) in metadataFields.ToSearchFields()) properties.TryAdd(name, value);

            var metadata = metadataFields.ToSearchFields();
            if (node.MetadataObj != null) metadata["MetadataObj"] = node.MetadataObj;
            if (node.MetadataContentObj != null) metadata["MetadataContentObj"] = node.MetadataContentObj;

            var keyword = new[] { node.Code, node.Name, node.Keywords }
                .Concat(metadataFields.Select(f => string.IsNullOrWhiteSpace(f.FieldValueTexts) ? f.FieldValues : f.FieldValueTexts))
                .Where(v => !string.IsNullOrWhiteSpace(v))
                .Distinct();
            return Task.FromResult(new SearchDocumentResponseModel
            {
                Id = node.Id.ToString(),
                ApplicationId = node.ApplicationId.ToString(),
                Title = node.Name,
                Code = node.Code,
                Description = node.Description,
                ImageUrl = node.ImageUrl,
                ObjectType = node.Type,
                OriginalType = nameof(NodeEntity),
                ObjectGetterService = typeof(NodeEntity).FullName,
                SearchKeyword = string.Join(' ', keyword),
                OwnerId = node.OwnerId?.ToString(),
                ParentIds = node.ParentId is { } parent ? [parent.ToString()] : null,
                LabelsObjs = node.LabelsObjs,
                ACLObject = node.ACLObject,
                AdditionProperties = properties,
                Metadata = metadata
            });
        }

        public Task<NodeEntity> ConvertToObject(SearchDocumentResponseModel document)
        {
            var properties = document.AdditionProperties;
            var node = new NodeEntity
            {
                Id = Guid.TryParse(document.Id, out var id) ? id : Guid.Empty,
                ApplicationId = Guid.TryParse(document.ApplicationId, out var app) ? app : Guid.Empty,
                Type = document.ObjectType,
                Code = document.Code,
                Name = document.Title,
                Description = document.Description,
                ImageUrl = document.ImageUrl,
                ParentId = properties.As<Guid?>("ParentId"),
                Status = properties.As<int?>("Status"),
                IsPublish = properties.As<bool>("IsPublish"),
                IsSearchable = properties.As<bool>("IsSearchable"),
                IsDeleted = properties.As<bool>("IsDeleted"),
                NodeTypeObj = Enum.TryParse<NodeTypeEnum>(properties.As<string>("NodeTypeObj"), out var nodeType) ? nodeType : null,
                OwnerId = Guid.TryParse(document.OwnerId, out var owner) ? owner : null,
                CreatedByUserId = properties.As<Guid?>("CreatedByUserId"),
                LastModifiedByUserId = properties.As<Guid?>("LastModifiedByUserId"),
                CreatedOnDate = properties.As<DateTime?>("CreatedOnDate"),
                LastModifiedOnDate = properties.As<DateTime?>("LastModifiedOnDate"),
                PublishStartDate = properties.As<DateTime?>("PublishStartDate"),
                PublishEndDate = properties.As<DateTime?>("PublishEndDate"),
                WorkflowState = properties.As<string>("WorkflowState"),
                MetaContentType = properties.As<string>("MetaContentType"),
                RelatedArchiveTypeId = properties.As<Guid?>("RelatedArchiveTypeId"),
                RelatedRecordCollectionId = properties.As<Guid?>("RecordCollectionId"),
                LabelsObjs = document.LabelsObjs,
                ACLObject = document.ACLObject,
                MetadataObj = document.Metadata.As<List<MetaField>>("MetadataObj"),
                MetadataContentObj = document.Metadata.As<List<MetaField>>("MetadataContentObj")
            };
            return Task.FromResult(node);
        }
    }
}

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeEsQueryHepper
    {
        /// <summary>The filters of a node search, all required, on the node documents of the application.</summary>
        QueryContainer BuildSimpleNodeQuery(FileSearchQueryModel query, Guid applicationId);
    }

    /// <summary>Builds node searches on the documents NodeSearchDocumentConverter writes.</summary>
    public class NodeEsQueryHelper : INodeEsQueryHepper
    {
        private readonly IEsQueryHelper _queryHelper;

        public NodeEsQueryHelper(IEsQueryHelper queryHelper) => _queryHelper = queryHelper;

        public QueryContainer BuildSimpleNodeQuery(FileSearchQueryModel query, Guid applicationId)
        {
            QueryContainer filter = new TermQuery { Field = "applicationId.keyword", Value = applicationId.ToString() };
            if (!string.IsNullOrWhiteSpace(query.Type))
                filter &= new TermQuery { Field = "additionProperties.Type.keyword", Value = query.Type };
            if (query.Id is { } id)
                filter &= new TermQuery { Field = "id.keyword", Value = id.ToString() };
            if (query.ListId?.Any() == true)
                filter &= _queryHelper.BuildListSearchQuery(query.ListId, x => x.Id.Suffix("keyword"));
            if (query.ParentId is { } parent)
                filter &= new TermQuery { Field = "additionProperties.ParentId.keyword", Value = parent.ToString() };
            if (query.OwnerId is { } owner)
                filter &= new TermQuery { Field = "ownerId.keyword", Value = owner.ToString() };
            if (query.Types?.Count > 0)
                filter &= _queryHelper.BuildListSearchQuery(query.Types, x => x.AdditionProperties.Suffix("Type").Suffix("keyword"));
            if (query.Labels?.Count > 0)
                filter &= _queryHelper.BuildLabelsSearchQuery(query.Labels, query.MinimumShouldMatch);
            if (query.WorkflowState?.Count > 0)
                filter &= _queryHelper.BuildListSearchQuery(query.WorkflowState, x => x.AdditionProperties.Suffix("WorkflowState").Suffix("keyword"));
            if (!query.IncludeFile)
                filter &= !new TermQuery { Field = "additionProperties.NodeTypeObj.keyword", Value = NodeTypeEnum.File.ToString() };
            if (query.IsPublish is { } isPublish)
                filter &= new TermQuery { Field = "additionProperties.IsPublish", Value = isPublish };
            if (query.IsSearchable is { } isSearchable)
                filter &= new TermQuery { Field = "additionProperties.IsSearchable", Value = isSearchable };
            if (query.RelatedRoles?.Count > 0)
            {
                filter &= new BoolQuery
                {
                    Should = query.RelatedRoles.Select(r => (QueryContainer)new MatchPhraseQuery { Field = "additionProperties.RelatedRoleCode", Query = r }).ToList(),
                    MinimumShouldMatch = 1
                };
            }
            if (query.MetaDataQueries?.Count > 0)
                filter &= _queryHelper.BuildMetadataSearch(query, query.MinimumShouldMatch);
            if (query.CreatedOnDateFrom != null || query.CreatedOnDateTo != null)
                filter &= new DateRangeQuery { Field = "additionProperties.CreatedOnDate", GreaterThanOrEqualTo = query.CreatedOnDateFrom, LessThanOrEqualTo = query.CreatedOnDateTo };
            if (query.LastModifiedDateFrom != null || query.LastModifiedDateTo != null)
                filter &= new DateRangeQuery { Field = "additionProperties.LastModifiedOnDate", GreaterThanOrEqualTo = query.LastModifiedDateFrom, LessThanOrEqualTo = query.LastModifiedDateTo };
            // A node is published in the window when its publishing period overlaps it.
            if (query.PublishDateFrom != null)
                filter &= new DateRangeQuery { Field = "additionProperties.PublishEndDate", GreaterThanOrEqualTo = query.PublishDateFrom }
                          || !new ExistsQuery { Field = "additionProperties.PublishEndDate" };
            if (query.PublishDateTo != null)
                filter &= new DateRangeQuery { Field = "additionProperties.PublishStartDate", LessThanOrEqualTo = query.PublishDateTo };
            if (!string.IsNullOrWhiteSpace(query.FullTextSearch))
                filter &= _queryHelper.BuildFullTextSearchQuery(query.FullTextSearch);
            if (!string.IsNullOrWhiteSpace(query.RawQueryES))
                filter &= new RawQuery(query.RawQueryES);
            return filter;
        }
    }
}
