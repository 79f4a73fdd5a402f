// Stand-in for the GALREVAN FileManagementService platform module (not the real one): the node service and its save/delete pipeline.
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Common.Validators;
using Mapster;

namespace GALREVAN.FileManagementService.Business
{
    public interface INodeService
    {
        Task<NodeFullResponseModel?> FindAsync(Guid applicationId, Guid id, bool getAncestors = false);

        Task<NodeFullResponseModel?> FindByCodeAsync(Guid applicationId, string code);

        Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);

        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query);

        Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query);

        Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, bool getAncestors, bool createNewWorkContentVersion, RequestUser actor);

        Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities, bool getAncestors, RequestUser actor);

        Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities, bool getAncestors, bool createNewWorkContentVersion, RequestUser actor);

        /// <summary>Applies to each stored node only what is sent: the non-null fields and the metadata fields listed.</summary>
        Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities, bool getAncestors, RequestUser actor);

        /// <summary>Deletes a node of that type (a blank type matches any); throws "NodeNotFound" when there is none.</summary>
        Task<NodeEntity> DeleteAsync(Guid applicationId, string type, Guid id, RequestUser actor);
    }

    /// <summary>
    /// Stores nodes through INodeRepository. A save runs every registered
    /// INodeBeforeSavedInterceptor (with the stored node, or null, and the node to save), stores
    /// the nodes, then runs every INodeAfterSavedInterceptor with the node as stored; a delete runs
    /// the INodeBeforeDeletedInterceptors, marks the node deleted, then runs the
    /// INodeAfterDeletedInterceptors. Interceptors run in their Order (registration order among
    /// equals). There are no ancestors or work-content versions here, so getAncestors and
    /// createNewWorkContentVersion change nothing.
    /// </summary>
    public class NodeService : INodeService
    {
        protected readonly FileSettings _fileSettings;
        protected readonly INodeRepository _repository;
        protected readonly IFileRepository _files;
        protected readonly IMetadataValidator _metadataValidator;
        private readonly List<INodeBeforeSavedInterceptor> _beforeSaved;
        private readonly List<INodeAfterSavedInterceptor> _afterSaved;
        private readonly List<INodeAfterDeletedInterceptor> _afterDeleted;
        private readonly List<INodeBeforeDeletedInterceptor> _beforeDeleted;

        public NodeService(FileSettings fileSettings, INodeRepository nodeRepository, IWorkContentService workContentService,
            IFileRepository fileRepository, IPermissionValidatorResolver permissionValidatorResolver, IMetadataValidator metadataValidator,
            IEnumerable<INodeBeforeSavedInterceptor> nodeBeforeSavedInterceptors,
            IEnumerable<INodeAfterSavedInterceptor> nodeAfterSavedInterceptors,
            IEnumerable<INodeAfterDeletedInterceptor> nodeAfterDeletedInterceptors,
            IEnumerable<INodeBeforeDeletedInterceptor> nodeBeforeDeletedInterceptors)
        {
            _fileSettings = fileSettings;
            _repository = nodeRepository;
            _files = fileRepository;
            _metadataValidator = metadataValidator;
            _beforeSaved = nodeBeforeSavedInterceptors.OrderBy(x => x.Order).ToList();
            _afterSaved = nodeAfterSavedInterceptors.OrderBy(x => x.Order).ToList();
            _afterDeleted = nodeAfterDeletedInterceptors.OrderBy(x => x.Order).ToList();
            _beforeDeleted = nodeBeforeDeletedInterceptors.OrderBy(x => x.Order).ToList();
        }

        public virtual async Task<NodeFullResponseModel?> FindAsync(Guid applicationId, Guid id, bool getAncestors = false) =>
            ToResponse(await _repository.FindAsync(applicationId, id));

        public virtual async Task<NodeFullResponseModel?> FindByCodeAsync(Guid applicationId, string code) =>
            ToResponse(await _repository.FindByCodeAsync(applicationId, code));

        public virtual Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids) =>
            _repository.ListByIdsAsync(applicationId, ids);

        public virtual Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query) =>
            _repository.ListAllAsync(applicationId, query);

        public virtual Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query) =>
            _repository.GetAllAsync(applicationId, query);

        public virtual async Task<NodeFullResponseModel> SaveAsync(Guid applicationId, NodeEntity nodeEntity, bool getAncestors,
            bool createNewWorkContentVersion, RequestUser actor) =>
            (await SaveManyAsync(applicationId, new[] { nodeEntity }, actor)).First();

        public virtual Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities,
            bool getAncestors, RequestUser actor) =>
            SaveManyAsync(applicationId, nodeEntities, actor);

        public virtual Task<IEnumerable<NodeFullResponseModel>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities,
            bool getAncestors, bool createNewWorkContentVersion, RequestUser actor) =>
            SaveManyAsync(applicationId, nodeEntities, actor);

        public virtual async Task<IEnumerable<NodeFullResponseModel>> PatchUpdateInfoAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities,
            bool getAncestors, RequestUser actor)
        {
            var patched = new List<NodeEntity>();
            foreach (var patch in nodeEntities)
            {
                var node = await _repository.FindAsync(applicationId, patch.Id) ?? throw new InvalidOperationException("NodeNotFound");
                node.ParentId = patch.ParentId ?? node.ParentId;
                node.Type = patch.Type ?? node.Type;
                node.Code = patch.Code ?? node.Code;
                node.Name = patch.Name ?? node.Name;
                node.Description = patch.Description ?? node.Description;
                node.ImageUrl = patch.ImageUrl ?? node.ImageUrl;
                node.Status = patch.Status ?? node.Status;
                node.ObjectId = patch.ObjectId ?? node.ObjectId;
                node.ObjectType = patch.ObjectType ?? node.ObjectType;
                node.MetaContentType = patch.MetaContentType ?? node.MetaContentType;
                node.WorkflowState = patch.WorkflowState ?? node.WorkflowState;
                node.RelatedArchiveTypeId = patch.RelatedArchiveTypeId ?? node.RelatedArchiveTypeId;
                node.RelatedRecordCollectionId = patch.RelatedRecordCollectionId ?? node.RelatedRecordCollectionId;
                MergeFields(node.MetadataObj!, patch.MetadataObj);
                MergeFields(node.MetadataContentObj!, patch.MetadataContentObj);
                patched.Add(node);
            }
            return await SaveManyAsync(applicationId, patched, actor);
        }

        public virtual async Task<NodeEntity> DeleteAsync(Guid applicationId, string type, Guid id, RequestUser actor)
        {
            var node = await _repository.FindAsync(applicationId, id);
            if (node == null || (!string.IsNullOrWhiteSpace(type) && !string.Equals(node.Type, type, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException("NodeNotFound");
            foreach (var interceptor in _beforeDeleted) await interceptor.Intercept(applicationId, node, actor);
            var deleted = await _repository.DeleteAsync(applicationId, id, actor?.UserId) ?? throw new InvalidOperationException("NodeNotFound");
            deleted.IsDeleted = true;
            foreach (var interceptor in _afterDeleted) await interceptor.Intercept(applicationId, deleted, actor!);
            return deleted;
        }

        /// <summary>Runs the before-saved hooks per node, stores the nodes in one go, then runs the after-saved hooks on each stored node.</summary>
        protected virtual async Task<IEnumerable<NodeFullResponseModel>> SaveManyAsync(Guid applicationId, IEnumerable<NodeEntity> nodeEntities, RequestUser actor)
        {
            var nodes = nodeEntities.ToList();
            var olds = new List<NodeEntity?>();
            foreach (var node in nodes)
            {
                _metadataValidator.Validate(node.MetadataObj);
                _metadataValidator.Validate(node.MetadataContentObj);
                var old = node.Id == Guid.Empty ? null : await _repository.FindAsync(applicationId, node.Id);
                node.ApplicationId = applicationId;
                foreach (var interceptor in _beforeSaved) await interceptor.Intercept(applicationId, old!, node, actor);
                olds.Add(old);
            }

            var saved = (await _repository.SaveAsync(applicationId, nodes, true, true, actor?.UserId)).ToList();
            var stored = (await _repository.ListByIdsAsync(applicationId, saved.Select(x => x.Id))).ToDictionary(x => x.Id);
            var results = new List<NodeFullResponseModel>();
            for (var i = 0; i < saved.Count; i++)
            {
                var node = stored.GetValueOrDefault(saved[i].Id) ?? saved[i];
                foreach (var interceptor in _afterSaved) await interceptor.Intercept(applicationId, olds[i]!, node, actor!);
                results.Add(ToResponse(node)!);
            }
            return results;
        }

        protected static NodeFullResponseModel? ToResponse(NodeEntity? node) => node?.Adapt<NodeFullResponseModel>();

        /// <summary>Sets each sent field's value on the stored field of that name (case-insensitive), adding the missing ones.</summary>
        private static void MergeFields(List<GALREVAN.Framework.Entities.Metadata.MetaField> stored, List<GALREVAN.Framework.Entities.Metadata.MetaField>? sent)
        {
            foreach (var field in sent ?? new List<GALREVAN.Framework.Entities.Metadata.MetaField>())
            {
                var index = stored.FindIndex(x => string.Equals(x.FieldName, field.FieldName, StringComparison.OrdinalIgnoreCase));
                if (index < 0) stored.Add(field);
                else stored[index] = field;
            }
        }
    }

    /// <summary>Versions of a node's work content. The stand-in keeps none (no caller asks for one).</summary>
    public interface IWorkContentService
    {
    }

    public class WorkContentService : IWorkContentService
    {
    }

    /// <summary>
    /// The file settings: StoragePath (config "FileSettings:StoragePath", default App_Data/files
    /// under the content root) holds uploaded files, served under BaseUrl ("FileSettings:BaseUrl",
    /// default "/files").
    /// </summary>
    public class FileSettings
    {
        public string? StoragePath { get; set; }
        public string? BaseUrl { get; set; }
    }
}

namespace GALREVAN.FileManagementService.Business.Permissions
{
    /// <summary>Picks the permission validator of a node type. The stand-in checks no node permissions.</summary>
    public interface IPermissionValidatorResolver
    {
    }

    public class PermissionValidatorResolver : IPermissionValidatorResolver
    {
    }
}
