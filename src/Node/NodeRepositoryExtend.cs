/*
 * Saves node entities and checks for existing children, on top of the direct-query node
 * repository. SaveAsync walks the incoming nodes. It loads each node that has a known Id,
 * untracked, from the application's database, then either copies the incoming values onto that
 * stored row or fills in defaults and adds the node as new. One SaveChangesAsync after the loop
 * writes every change, followed by ACL and metadata saves and cache invalidation for the saved
 * nodes. ContainsChild turns a non-zero child count into an exception.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.DB;
using Microsoft.EntityFrameworkCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
namespace GALREVAN.SLibrary.Business.Node
{
    public class NodeRepositoryExtend : DirectQueryNodeRepository, INodeRepository
    {
        private readonly IACLItemRepository _aclItemRepository;
        private readonly IFileRepository _fileRepository;
        private readonly IMetadataRepository _metadataRepository;
        private readonly INodeCacheKeyBuilder _nodeCacheKeyBuilder;

        /// <summary>
        /// Only fileRepository is stored here without being passed to the base constructor; the
        /// other dependencies go to the base repository and are also kept in this class's own
        /// fields.
        /// </summary>
        public NodeRepositoryExtend(IFileRepository fileRepository, FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver, ICacheService cacheService, INodeCacheKeyBuilder nodeCacheKeyBuilder, IMetadataFactory metadataFactory, IACLItemRepository aclItemRepository, IMetadataRepository metadataRepository) : base(dbContext, dbConnectionStringResolver, cacheService, nodeCacheKeyBuilder, metadataFactory, aclItemRepository, metadataRepository)
        {
            _aclItemRepository = aclItemRepository;
            _metadataRepository = metadataRepository;
            _fileRepository = fileRepository;
            _nodeCacheKeyBuilder = nodeCacheKeyBuilder;
        }

        /// <summary>
        /// Check and throw invalid exception if the current variant or serial is already existing any child.
        /// </summary>
        /// <param name="applicationId"></param>
        /// <param name="type"></param>
        /// <param name="parentNodeId"></param>
        /// <returns></returns>
        /// <exception cref="InvalidOperationException"></exception>
        public override async Task<bool> ContainsChild(Guid applicationId, string type, Guid parentNodeId)
        {
            var query = new NodeQueryModel();

            // A variant is checked against its serial-issue children, not against children of type
            // variant; any other type is checked against children of that same type.
            if (type == "variant")
                query = new NodeQueryModel
                {
                    ApplicationId = applicationId,
                    ParentId = parentNodeId,
                    Type = "serial-issue"
                };
            else
            {
                query = new NodeQueryModel
                {
                    ApplicationId = applicationId,
                    ParentId = parentNodeId,
                    Type = type
                };
            }

            // Counts matching nodes under parentNodeId within the application; a single match is
            // enough to fail.
            var hasApdk = await GetCountAsync(applicationId, query) > 0;

            if (hasApdk)
                throw new InvalidOperationException("FolderContainsApdk");

            // Because a positive count throws, this line is reached only with false.
            return hasApdk;
        }

        public override async Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool loopUpdateCompletePath,
            bool refreshCache, Guid? actorId)
        {
            var reorder = false;
            var updated = new List<NodeEntity>();
            NodeEntity exist = null;

            // Each node becomes either an update of a stored row or an insert; a node whose
            // non-empty Id is not found in the database is inserted with that Id kept.
            foreach (var node in nodes)
            {
                // Reset so that a node never reuses the row loaded for the previous one.
                exist = null;
                GetDefaultNodeType(node);

                if (node.Id == Guid.Empty)
                {
                    // An empty Id means a new node, and the Guid is assigned here so the node
                    // carries its Id before SaveChangesAsync.
                    node.Id = Guid.NewGuid();
                }
                else
                {
                    // The context must point at this application's database before the lookup.
                    ChangeDatabase(applicationId);
                    
                    // AsNoTracking returns a detached copy, which is why Update is called on it
                    // explicitly later instead of relying on change tracking.
                    exist = await _dbContext.NodeEntities.AsNoTracking().FirstOrDefaultAsync(x=>x.Id == node.Id);
                }
                node.ApplicationId = applicationId;
                // Runs on the incoming node before the branch, so whatever it changes on node is
                // what gets copied onto the stored row or inserted.
                BuildNodeCode(node);
                
                if (exist != null)
                {
                    var updateMapInfo = false;
                    exist.ApplicationId = applicationId;
                    exist.LanguageCode = node.LanguageCode;
                    exist.NodeTypeObj = node.NodeTypeObj;
                    exist.StatusObj = node.StatusObj;
                    exist.Type = node.Type;
                    exist.Description = node.Description;

                    exist.SortOrder = node.SortOrder;
                    // FillCompletePathInfo runs after this copy when parent, name or code changed,
                    // so anything it writes to the row wins over these incoming values.
                    exist.CompletePath = node.CompletePath;
                    exist.CompleteCode = node.CompleteCode;
                    exist.CompleteName = node.CompleteName;
                    exist.ImageUrl = node.ImageUrl;
                    exist.MappedId = node.MappedId;
                    exist.MappedPath = node.MappedPath;
                    exist.Keywords = node.Keywords;

                    // Parent, name and code are overwritten only when the incoming value is
                    // present and different; a null ParentId, Name or Code keeps the stored one,
                    // and any real change sets both reorder and updateMapInfo.
                    if (node.ParentId.HasValue && node.ParentId != exist.ParentId)
                    {
                        exist.ParentId = node.ParentId;
                        reorder = true;
                        updateMapInfo = true;
                    }

                    if (node.Name != null && !node.Name.Equals(exist.Name))
                    {
                        exist.Name = node.Name;
                        reorder = true;
                        updateMapInfo = true;
                    }

                    if (node.Code != null && !node.Code.Equals(exist.Code))
                    {
                        exist.Code = node.Code;
                        reorder = true;
                        updateMapInfo = true;
                    }

                    if (updateMapInfo)
                    {
                        // Called only after ParentId, Name and Code are settled, so it works from
                        // the new parent, name and code.
                        await FillCompletePathInfo(applicationId, exist);
                    }

                    exist.ObjectId = node.ObjectId;
                    exist.ObjectType = node.ObjectType;
                    exist.MetaContentType = node.MetaContentType;
                    exist.MetadataJson = node.MetadataJson;
                    exist.OwnerId = node.OwnerId;
                    // An update that clears OwnerId falls back to the acting user; if actorId is
                    // also null, OwnerId stays null.
                    if (!exist.OwnerId.HasValue)
                    {
                        exist.OwnerId = actorId;
                    }
                    exist.IsDeleted = node.IsDeleted;
                    exist.IsPublish = node.IsPublish;
                    exist.PublishOnDate = node.PublishOnDate;
                    exist.PublishStartDate = node.PublishStartDate;
                    exist.PublishEndDate = node.PublishEndDate;
                    exist.IsSearchable = node.IsSearchable;

                    // An update without CreatedOnDate keeps the stored creation date.
                    exist.CreatedOnDate = node.CreatedOnDate ?? exist.CreatedOnDate;

                    exist.RelatedBaseCategory = node.RelatedBaseCategory;
                    exist.RelatedFondId = node.RelatedFondId;
                    exist.RelatedArchiveTypeId = node.RelatedArchiveTypeId;
                    exist.RelatedRecordCollectionId = node.RelatedRecordCollectionId;
                    exist.RelatedRecordId = node.RelatedRecordId;
                    exist.RelatedProjectId = node.RelatedProjectId;
                    exist.RelatedTaskId = node.RelatedTaskId;
                    exist.RelatedRespartnerId = node.RelatedRespartnerId;
                    exist.RelatedObject1 = node.RelatedObject1;
                    exist.RelatedObject1Type = node.RelatedObject1Type;
                    exist.RelatedObject2 = node.RelatedObject2;
                    exist.RelatedObject2Type = node.RelatedObject2Type;
                    exist.RelatedFileId = node.RelatedFileId;
                    exist.RelatedObjectIds = node.RelatedObjectIds;
                    exist.RelatedObjsJson = node.RelatedObjsJson;
                    exist.WorkflowStatus = node.WorkflowStatus;
                    exist.WorkflowState = node.WorkflowState;
                    exist.Content = node.Content;
                    exist.MetadataObj = node.MetadataObj;
                    exist.FileMetadataObject = node.FileMetadataObject;
                    exist.MetadataContentObj = node.MetadataContentObj;
                    exist.LabelsObjs = node.LabelsObjs;

                    exist.ACLObject = node.ACLObject;


                    // Without an actor the previous LastModifiedByUserId is kept, while
                    // LastModifiedOnDate below is refreshed on every update.
                    if (actorId.HasValue)
                    {
                        exist.LastModifiedByUserId = actorId;
                    }

                    exist.LastModifiedOnDate = DateTime.UtcNow; // force updated time
                    
                    // Update attaches the detached copy as modified, so all columns are written,
                    // not only those that changed.
                    _dbContext.NodeEntities.Update(exist);

                    // Children are queued for a path update only when the caller allows it through
                    // loopUpdateCompletePath and reorder is set.
                    if (reorder && loopUpdateCompletePath)
                    {
                        await UpdateChildrenCompletePathJobQueue(applicationId, actorId, exist);
                    }
                    updated.Add(exist);
                }
                else
                {
                    // On insert the incoming node object itself is added to the context and
                    // returned in the result.
                    exist = node;
                    exist.Code = node.Code;
                    exist.OwnerId = exist.OwnerId ?? actorId;

                    await FillCompletePathInfo(applicationId, exist);

                    if (actorId.HasValue)
                    {
                        exist.CreatedByUserId = actorId;
                    }

                    // Any value whose Year is 1900 or less, including an unset default DateTime,
                    // counts as missing and becomes the current UTC time; a value in 1901 is kept.
                    exist.CreatedOnDate = node.CreatedOnDate.HasValue && node.CreatedOnDate.Value.Year > 1900
                        ? (DateTime?)node.CreatedOnDate
                        : DateTime.UtcNow;

                    exist.LastModifiedOnDate = node.LastModifiedOnDate.HasValue && node.LastModifiedOnDate.Value.Year > 1900
                        ? (DateTime?)node.LastModifiedOnDate
                        : DateTime.UtcNow;

                    if (actorId.HasValue)
                    {
                        exist.LastModifiedByUserId = actorId;
                    }

                    _dbContext.NodeEntities.Add(exist);

                    updated.Add(exist);

                    reorder = true;
                }
                exist = null;
            }
            // Pointed at the application's database again because, when every node was new, the
            // loop never called ChangeDatabase.
            ChangeDatabase(applicationId);
            // One SaveChangesAsync persists all inserts and updates of this call together; the ACL
            // and metadata saves below run only after it succeeds.
            await _dbContext.SaveChangesAsync();

            // Both receive the full list of saved entities, including inserted nodes with their
            // newly assigned Ids.
            await SaveAclObjectAsync(applicationId, updated);
            await SaveAllMetadataAsync(applicationId, updated);

            // refreshCache adds an application-wide invalidation; the per-type and per-id
            // invalidations below run for every saved node whatever its value.
            if (refreshCache)
                await InvalidCache(applicationId);

            foreach (var item in updated)
            {
                exist = item;
                await InvalidCache(applicationId, exist.Type);
                await InvalidCache(applicationId, exist.Id);
            }
            
            return updated;
        }
    }
}
