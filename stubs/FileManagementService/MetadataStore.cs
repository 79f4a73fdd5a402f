// Stand-in for the GALREVAN FileManagementService platform module (not the real one): node metadata rows, access lists, cache keys.
using System.Text.Json;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Entities;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business.ModelFactories.Metadata
{
    /// <summary>Turns metadata fields into [dbo].[MetadataEntities] rows and back.</summary>
    public interface IMetadataFactory
    {
        MetadataEntity ToEntity(Guid applicationId, Guid nodeId, MetaField field, bool isMetadataContent, int position);

        MetaField ToMetaField(MetadataEntity entity);
    }

    public class MetadataFactory : IMetadataFactory
    {
        public MetadataEntity ToEntity(Guid applicationId, Guid nodeId, MetaField field, bool isMetadataContent, int position) => new()
        {
            Id = Guid.NewGuid(),
            NodeId = nodeId,
            ApplicationId = applicationId,
            MetaFieldName = field.FieldName,
            StringValue = field.FieldValues,
            FieldValueTexts = field.FieldValueTexts,
            FieldType = (int)field.FieldType,
            IsMetadataContent = isMetadataContent,
            AllowNulls = field.AllowNulls,
            AllowSearch = field.AllowSearch,
            AllowToModify = field.AllowToModify,
            AllowToView = field.AllowToView,
            Sort = field.SortOrder,
            Position = position,
            MetaFieldId = field.Id == Guid.Empty ? null : field.Id,
            ParentId = field.ParentId,
            DisplayName = field.DisplayName,
            FieldDisplayName = field.FieldDisplayName,
            FieldValueType = field.FieldValueType,
            PrefixValue = field.PrefixValue,
            SuffixValue = field.SuffixValue,
            FieldSelectionValues = field.FieldSelectionValues == null ? null : JsonSerializer.Serialize(field.FieldSelectionValues),
        };

        public MetaField ToMetaField(MetadataEntity entity) => new()
        {
            Id = entity.MetaFieldId ?? entity.Id,
            FieldName = entity.MetaFieldName ?? string.Empty,
            FieldValues = entity.StringValue,
            FieldValueTexts = entity.FieldValueTexts,
            FieldType = (MetafieldTypeEnum)entity.FieldType,
            AllowNulls = entity.AllowNulls,
            AllowSearch = entity.AllowSearch,
            AllowToModify = entity.AllowToModify,
            AllowToView = entity.AllowToView,
            SortOrder = entity.Sort,
            ParentId = entity.ParentId,
            DisplayName = entity.DisplayName,
            FieldDisplayName = entity.FieldDisplayName,
            FieldValueType = entity.FieldValueType,
            PrefixValue = entity.PrefixValue,
            SuffixValue = entity.SuffixValue,
            FieldSelectionValues = string.IsNullOrWhiteSpace(entity.FieldSelectionValues)
                ? null
                : JsonSerializer.Deserialize<List<MetaKeyValue>>(entity.FieldSelectionValues),
        };
    }
}

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>The metadata rows of nodes.</summary>
    public interface IMetadataRepository
    {
        /// <summary>The rows of the nodes, in list order (rows written by SQL last).</summary>
        Task<List<MetadataEntity>> ListByNodeIdsAsync(IEnumerable<Guid> nodeIds);

        /// <summary>Replaces a node's rows of one kind (metadata or metadata content) by the fields; saved by the caller's SaveChanges.</summary>
        Task ReplaceAsync(Guid applicationId, Guid nodeId, IEnumerable<MetaField> fields, bool isMetadataContent);
    }

    public class MetadataRepository : IMetadataRepository
    {
        private readonly FileMngDataContext _dbContext;
        private readonly IMetadataFactory _metadataFactory;

        public MetadataRepository(FileMngDataContext dbContext, IMetadataFactory metadataFactory)
        {
            _dbContext = dbContext;
            _metadataFactory = metadataFactory;
        }

        public async Task<List<MetadataEntity>> ListByNodeIdsAsync(IEnumerable<Guid> nodeIds)
        {
            var ids = nodeIds.Distinct().ToList();
            var rows = await _dbContext.MetadataEntities.AsNoTracking().Where(x => ids.Contains(x.NodeId)).ToListAsync();
            return rows.OrderBy(x => x.Position ?? int.MaxValue).ThenBy(x => x.Sort).ToList();
        }

        public async Task ReplaceAsync(Guid applicationId, Guid nodeId, IEnumerable<MetaField> fields, bool isMetadataContent)
        {
            await _dbContext.MetadataEntities
                .Where(x => x.NodeId == nodeId && (isMetadataContent ? x.IsMetadataContent == true : x.IsMetadataContent != true))
                .ExecuteDeleteAsync();
            _dbContext.MetadataEntities.AddRange(fields.Select((field, index) =>
                _metadataFactory.ToEntity(applicationId, nodeId, field, isMetadataContent, index)));
        }
    }

    /// <summary>The access lists of nodes.</summary>
    public interface IACLItemRepository
    {
        Task<Dictionary<Guid, ACLObject>> ListByNodeIdsAsync(IEnumerable<Guid> nodeIds);

        /// <summary>Replaces a node's access list; saved by the caller's SaveChanges.</summary>
        Task ReplaceAsync(Guid applicationId, Guid nodeId, ACLObject aclObject);
    }

    public class ACLItemRepository : IACLItemRepository
    {
        private readonly FileMngDataContext _dbContext;

        public ACLItemRepository(FileMngDataContext dbContext) => _dbContext = dbContext;

        public async Task<Dictionary<Guid, ACLObject>> ListByNodeIdsAsync(IEnumerable<Guid> nodeIds)
        {
            var ids = nodeIds.Distinct().ToList();
            var rows = await _dbContext.ACLItems.AsNoTracking().Where(x => ids.Contains(x.NodeId)).ToListAsync();
            return rows.GroupBy(x => x.NodeId).ToDictionary(g => g.Key, g => new ACLObject
            {
                ObjectId = g.Key.ToString(),
                ACLItems = g.Select(x => new ACLItem
                {
                    ObjectId = x.ObjectId,
                    ObjectName = x.ObjectName,
                    ObjectCode = x.ObjectCode,
                    AccessType = x.AccessType,
                    ObjectType = x.ObjectType,
                }).ToList(),
            });
        }

        public async Task ReplaceAsync(Guid applicationId, Guid nodeId, ACLObject aclObject)
        {
            await _dbContext.ACLItems.Where(x => x.NodeId == nodeId).ExecuteDeleteAsync();
            _dbContext.ACLItems.AddRange((aclObject.ACLItems ?? new List<ACLItem>()).Select(x => new ACLItemEntity
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                NodeId = nodeId,
                ObjectId = x.ObjectId,
                ObjectName = x.ObjectName,
                ObjectCode = x.ObjectCode,
                AccessType = x.AccessType,
                ObjectType = x.ObjectType,
            }));
        }
    }
}

namespace GALREVAN.FileManagementService.Common
{
    /// <summary>The cache keys under which node reads of an application, a type or one node are kept.</summary>
    public interface INodeCacheKeyBuilder
    {
        string BuildKey(Guid applicationId);

        string BuildKey(Guid applicationId, string type);

        string BuildKey(Guid applicationId, Guid nodeId);
    }

    public class NodeCacheKeyBuilder : INodeCacheKeyBuilder
    {
        public string BuildKey(Guid applicationId) => $"filemng:nodes:{applicationId:N}";

        public string BuildKey(Guid applicationId, string type) => $"filemng:nodes:{applicationId:N}:type:{type.ToLowerInvariant()}";

        public string BuildKey(Guid applicationId, Guid nodeId) => $"filemng:nodes:{applicationId:N}:id:{nodeId:N}";
    }
}
