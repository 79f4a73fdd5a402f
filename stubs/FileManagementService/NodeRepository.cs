// Stand-in for the GALREVAN FileManagementService platform module (not the real one): the node repository over [dbo].[VirtualFolders] and [dbo].[MetadataEntities].
using System.Data.Common;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Entities.Enums;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Models.Query;
using Mapster;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    /// <summary>Stored nodes with their metadata; deleted nodes (IsDeleted) are never returned.</summary>
    public interface INodeRepository
    {
        Task<NodeEntity?> FindAsync(Guid applicationId, Guid id);

        /// <summary>The node with that code (compared case-insensitively).</summary>
        Task<NodeEntity?> FindByCodeAsync(Guid applicationId, string code);

        Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>Every matching node, or one page of them when the query gives a PageSize.</summary>
        Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query);

        /// <summary>One page of the matching nodes (page 1 of 20 unless the query says otherwise).</summary>
        Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query);

        Task<int> GetCountAsync(Guid applicationId, NodeQueryModel query);

        /// <summary>Whether the node has any child.</summary>
        Task<bool> ContainsChild(Guid applicationId, Guid parentNodeId);

        /// <summary>Whether the node has a child of that type.</summary>
        Task<bool> ContainsChild(Guid applicationId, string type, Guid parentNodeId);

        Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, Guid? actorId);

        /// <summary>Inserts new nodes (empty or unknown Id) and updates stored ones, with their metadata and access lists.</summary>
        Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes, bool loopUpdateCompletePath, bool refreshCache, Guid? actorId);

        /// <summary>Marks the node deleted; returns it as it was, or null when there is none.</summary>
        Task<NodeEntity?> DeleteAsync(Guid applicationId, Guid id, Guid? actorId);

        Task InvalidCache(Guid applicationId);

        Task InvalidCache(Guid applicationId, string type);

        Task InvalidCache(Guid applicationId, Guid nodeId);
    }

    /// <summary>
    /// Lists nodes with SQL conditions built by <see cref="BuildQueryExpression"/> (derived
    /// repositories add their own), then filters metadata in memory. Types and codes compare
    /// case-insensitively. Nodes are read from the database on every call (so raw-SQL updates
    /// are seen at once); InvalidCache clears the cache keys a cached read would live under.
    /// </summary>
    public class DirectQueryNodeRepository : INodeRepository
    {
        private const string DefaultSort = "-CreatedOnDate,Code";

        protected readonly FileMngDataContext _dbContext;
        private readonly ICacheService _cache;
        private readonly INodeCacheKeyBuilder _cacheKeys;
        private readonly IMetadataFactory _metadataFactoryBase;
        private readonly IACLItemRepository _aclItems;
        private readonly IMetadataRepository _metadataRows;

        public DirectQueryNodeRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver,
            ICacheService cacheService, INodeCacheKeyBuilder nodeCacheKeyBuilder, IMetadataFactory metadataFactory,
            IACLItemRepository aclItemRepository, IMetadataRepository metadataRepository)
        {
            _dbContext = dbContext;
            _cache = cacheService;
            _cacheKeys = nodeCacheKeyBuilder;
            _metadataFactoryBase = metadataFactory;
            _aclItems = aclItemRepository;
            _metadataRows = metadataRepository;
        }

        public virtual async Task<NodeEntity?> FindAsync(Guid applicationId, Guid id)
        {
            var node = await _dbContext.NodeEntities.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId && !x.IsDeleted);
            if (node != null) await LoadDetailsAsync(new List<NodeEntity> { node });
            return node;
        }

        public virtual async Task<NodeEntity?> FindByCodeAsync(Guid applicationId, string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return null;
            var lowered = code.Trim().ToLower();
            var node = await _dbContext.NodeEntities.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && !x.IsDeleted && x.Code != null && x.Code.ToLower() == lowered)
                .OrderBy(x => x.CreatedOnDate)
                .FirstOrDefaultAsync();
            if (node != null) await LoadDetailsAsync(new List<NodeEntity> { node });
            return node;
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var idList = ids.Distinct().ToList();
            var nodes = await _dbContext.NodeEntities.AsNoTracking()
                .Where(x => idList.Contains(x.Id) && x.ApplicationId == applicationId && !x.IsDeleted)
                .ToListAsync();
            await LoadDetailsAsync(nodes);
            return nodes;
        }

        public virtual async Task<IEnumerable<NodeEntity>> ListAllAsync(Guid applicationId, NodeQueryModel query) =>
            query.PageSize.HasValue
                ? (await ReadAsync(applicationId, query, Math.Max(query.CurrentPage ?? 1, 1), Math.Max(query.PageSize.Value, 1))).Items
                : (await ReadAsync(applicationId, query, null, null)).Items;

        public virtual async Task<Pagination<NodeEntity>> GetAllAsync(Guid applicationId, NodeQueryModel query)
        {
            var page = Math.Max(query.CurrentPage ?? 1, 1);
            var size = Math.Max(query.PageSize ?? 20, 1);
            var (items, total) = await ReadAsync(applicationId, query, page, size);
            return new Pagination<NodeEntity>(items, total, page, size);
        }

        public virtual async Task<int> GetCountAsync(Guid applicationId, NodeQueryModel query)
        {
            if (!HasMetadataFilters(query)) return await QueryNodes(applicationId, query).CountAsync();
            return (await ReadAsync(applicationId, query, null, null)).Items.Count;
        }

        public virtual Task<bool> ContainsChild(Guid applicationId, Guid parentNodeId) =>
            _dbContext.NodeEntities.AnyAsync(x => x.ApplicationId == applicationId && x.ParentId == parentNodeId && !x.IsDeleted);

        public virtual Task<bool> ContainsChild(Guid applicationId, string type, Guid parentNodeId)
        {
            var lowered = type.ToLower();
            return _dbContext.NodeEntities.AnyAsync(x => x.ApplicationId == applicationId && x.ParentId == parentNodeId
                && !x.IsDeleted && x.Type != null && x.Type.ToLower() == lowered);
        }

        public virtual async Task<NodeEntity> SaveAsync(Guid applicationId, NodeEntity node, Guid? actorId) =>
            (await SaveAsync(applicationId, new[] { node }, true, true, actorId)).First();

        public virtual async Task<IEnumerable<NodeEntity>> SaveAsync(Guid applicationId, IEnumerable<NodeEntity> nodes,
            bool loopUpdateCompletePath, bool refreshCache, Guid? actorId)
        {
            var now = DateTime.UtcNow;
            var saved = new List<NodeEntity>();
            foreach (var input in nodes)
            {
                // The context maps NodeEntity itself, so a response model is copied into one.
                var node = input.GetType() == typeof(NodeEntity) ? input : input.Adapt<NodeEntity>();
                GetDefaultNodeType(node);
                node.ApplicationId = applicationId;
                BuildNodeCode(node);
                var exist = node.Id == Guid.Empty
                    ? null
                    : await _dbContext.NodeEntities.AsNoTracking().FirstOrDefaultAsync(x => x.Id == node.Id);
                if (node.Id == Guid.Empty) node.Id = Guid.NewGuid();
                node.LastModifiedOnDate = now;
                if (actorId.HasValue) node.LastModifiedByUserId = actorId;

                if (exist == null)
                {
                    node.CreatedOnDate = node.CreatedOnDate is { Year: > 1900 } ? node.CreatedOnDate : now;
                    node.CreatedByUserId ??= actorId;
                    node.OwnerId ??= actorId;
                    await FillCompletePathInfo(applicationId, node);
                    _dbContext.NodeEntities.Add(node);
                }
                else
                {
                    node.CreatedOnDate ??= exist.CreatedOnDate;
                    node.CreatedByUserId ??= exist.CreatedByUserId;
                    node.OwnerId ??= exist.OwnerId ?? actorId;
                    var pathChanged = node.ParentId != exist.ParentId || node.Code != exist.Code || node.Name != exist.Name;
                    await FillCompletePathInfo(applicationId, node);
                    _dbContext.NodeEntities.Update(node);
                    if (pathChanged && loopUpdateCompletePath)
                        await UpdateChildrenCompletePathJobQueue(applicationId, actorId, node);
                }
                saved.Add(node);
            }

            await _dbContext.SaveChangesAsync();
            await SaveAclObjectAsync(applicationId, saved);
            await SaveAllMetadataAsync(applicationId, saved);

            if (refreshCache) await InvalidCache(applicationId);
            foreach (var node in saved)
            {
                if (node.Type != null) await InvalidCache(applicationId, node.Type);
                await InvalidCache(applicationId, node.Id);
            }
            return saved;
        }

        public virtual async Task<NodeEntity?> DeleteAsync(Guid applicationId, Guid id, Guid? actorId)
        {
            var node = await FindAsync(applicationId, id);
            if (node == null) return null;
            var now = DateTime.UtcNow;
            await _dbContext.NodeEntities.Where(x => x.Id == id).ExecuteUpdateAsync(s => s
                .SetProperty(x => x.IsDeleted, true)
                .SetProperty(x => x.LastModifiedOnDate, now)
                .SetProperty(x => x.LastModifiedByUserId, actorId ?? node.LastModifiedByUserId));
            if (node.Type != null) await InvalidCache(applicationId, node.Type);
            await InvalidCache(applicationId, id);
            return node;
        }

        public virtual Task InvalidCache(Guid applicationId) => _cache.Remove(_cacheKeys.BuildKey(applicationId));

        public virtual Task InvalidCache(Guid applicationId, string type) => _cache.Remove(_cacheKeys.BuildKey(applicationId, type));

        public virtual Task InvalidCache(Guid applicationId, Guid nodeId) => _cache.Remove(_cacheKeys.BuildKey(applicationId, nodeId));

        /// <summary>
        /// The SQL condition of a listing, with its parameters (named with '@') added to
        /// conditionParameters. Derived repositories append their own conditions.
        /// </summary>
        protected virtual string BuildQueryExpression(IEnumerable<Guid> applicationIds, NodeBaseQueryModel query,
            Dictionary<string, object> conditionParameters)
        {
            var p = conditionParameters;
            var parts = new List<string>
            {
                $"[ApplicationId] IN ({AddList(p, "@ApplicationId", applicationIds.Cast<object>())})",
                "[IsDeleted] = 0",
            };
            if (query.Id.HasValue) parts.Add(Add(p, "[Id] = @Id", "@Id", query.Id.Value));
            var ids = query.ListId?.ToList();
            if (ids is { Count: > 0 }) parts.Add($"[Id] IN ({AddList(p, "@ListId", ids.Cast<object>())})");
            if (query.ParentId.HasValue && query.ParentId != Guid.Empty) parts.Add(Add(p, "[ParentId] = @ParentId", "@ParentId", query.ParentId.Value));
            if (query.OwnerId.HasValue) parts.Add(Add(p, "[OwnerId] = @OwnerId", "@OwnerId", query.OwnerId.Value));
            if (query.Types is { Count: > 0 })
                parts.Add($"LOWER([Type]) IN ({AddList(p, "@Types", query.Types.Select(x => (object)x.Trim().ToLower()))})");
            if (query.IsPublish.HasValue) parts.Add(Add(p, "[IsPublish] = @IsPublish", "@IsPublish", query.IsPublish.Value));
            if (query.IsSearchable.HasValue) parts.Add(Add(p, "[IsSearchable] = @IsSearchable", "@IsSearchable", query.IsSearchable.Value));
            if (query.CreatedOnDateFrom.HasValue) parts.Add(Add(p, "[CreatedOnDate] >= @CreatedOnDateFrom", "@CreatedOnDateFrom", query.CreatedOnDateFrom.Value));
            if (query.CreatedOnDateTo.HasValue) parts.Add(Add(p, "[CreatedOnDate] <= @CreatedOnDateTo", "@CreatedOnDateTo", query.CreatedOnDateTo.Value));
            if (query.LastModifiedDateFrom.HasValue) parts.Add(Add(p, "[LastModifiedOnDate] >= @LastModifiedDateFrom", "@LastModifiedDateFrom", query.LastModifiedDateFrom.Value));
            if (query.LastModifiedDateTo.HasValue) parts.Add(Add(p, "[LastModifiedOnDate] <= @LastModifiedDateTo", "@LastModifiedDateTo", query.LastModifiedDateTo.Value));

            if (query is NodeQueryModel nodeQuery)
            {
                if (!string.IsNullOrWhiteSpace(nodeQuery.Type)) parts.Add(Add(p, "LOWER([Type]) = @Type", "@Type", nodeQuery.Type.Trim().ToLower()));
                var codes = nodeQuery.Codes?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => (object)x.Trim().ToLower()).ToList();
                if (codes is { Count: > 0 }) parts.Add($"LOWER([Code]) IN ({AddList(p, "@Codes", codes)})");
                if (!string.IsNullOrWhiteSpace(nodeQuery.Name)) parts.Add(Add(p, "LOWER([Name]) LIKE @Name", "@Name", $"%{nodeQuery.Name.Trim().ToLower()}%"));
                if (nodeQuery.Status.HasValue) parts.Add(Add(p, "[Status] = @Status", "@Status", (int)nodeQuery.Status.Value));
                var terms = nodeQuery.ListTextSearch?.Where(x => !string.IsNullOrWhiteSpace(x)).ToList() ?? new List<string>();
                for (var i = 0; i < terms.Count; i++)
                {
                    var name = $"@Text{i}";
                    p[name] = $"%{terms[i].Trim().ToLower()}%";
                    parts.Add($"(LOWER([Code]) LIKE {name} OR LOWER([Name]) LIKE {name} OR EXISTS (SELECT 1 FROM [MetadataEntities] me " +
                        $"WHERE me.[NodeId] = [VirtualFolders].[Id] AND (LOWER(me.[StringValue]) LIKE {name} OR LOWER(me.[FieldValueTexts]) LIKE {name})))");
                }
            }
            return string.Join(" AND ", parts);
        }

        /// <summary>The node type defaults to a folder.</summary>
        protected virtual void GetDefaultNodeType(NodeEntity node) => node.NodeTypeObj ??= NodeTypeEnum.Folder;

        /// <summary>
        /// Points the context at the application's database. Every application shares one
        /// database here, so there is nothing to switch.
        /// </summary>
        protected virtual void ChangeDatabase(Guid applicationId) { }

        /// <summary>Codes are stored trimmed; a blank code is stored as null.</summary>
        protected virtual void BuildNodeCode(NodeEntity node) =>
            node.Code = string.IsNullOrWhiteSpace(node.Code) ? null : node.Code.Trim();

        /// <summary>Sets CompletePath (ids), CompleteCode and CompleteName from the parent's, joined by '/'.</summary>
        protected virtual async Task FillCompletePathInfo(Guid applicationId, NodeEntity node)
        {
            NodeEntity? parent = null;
            if (node.ParentId is Guid parentId && parentId != Guid.Empty)
                parent = _dbContext.NodeEntities.Local.FirstOrDefault(x => x.Id == parentId)
                    ?? await _dbContext.NodeEntities.AsNoTracking().FirstOrDefaultAsync(x => x.Id == parentId);
            node.CompletePath = JoinPath(parent?.CompletePath, node.Id.ToString());
            node.CompleteCode = JoinPath(parent?.CompleteCode, node.Code);
            node.CompleteName = JoinPath(parent?.CompleteName, node.Name);
        }

        /// <summary>Rewrites the complete paths of the node's descendants (at once, not through a job queue).</summary>
        protected virtual async Task UpdateChildrenCompletePathJobQueue(Guid applicationId, Guid? actorId, NodeEntity node)
        {
            var seen = new HashSet<Guid> { node.Id };
            var pending = new Queue<NodeEntity>();
            pending.Enqueue(node);
            while (pending.TryDequeue(out var parent))
            {
                var children = await _dbContext.NodeEntities.AsNoTracking()
                    .Where(x => x.ParentId == parent.Id && x.ApplicationId == applicationId).ToListAsync();
                foreach (var child in children.Where(x => seen.Add(x.Id)))
                {
                    var path = JoinPath(parent.CompletePath, child.Id.ToString());
                    var code = JoinPath(parent.CompleteCode, child.Code);
                    var name = JoinPath(parent.CompleteName, child.Name);
                    await _dbContext.NodeEntities.Where(x => x.Id == child.Id).ExecuteUpdateAsync(s => s
                        .SetProperty(x => x.CompletePath, path)
                        .SetProperty(x => x.CompleteCode, code)
                        .SetProperty(x => x.CompleteName, name)
                        .SetProperty(x => x.LastModifiedByUserId, actorId ?? child.LastModifiedByUserId));
                    child.CompletePath = path;
                    child.CompleteCode = code;
                    child.CompleteName = name;
                    pending.Enqueue(child);
                }
            }
        }

        /// <summary>Stores the access lists of the nodes that carry one.</summary>
        protected virtual async Task SaveAclObjectAsync(Guid applicationId, IEnumerable<NodeEntity> nodes)
        {
            var withAcl = nodes.Where(x => x.ACLObject != null).ToList();
            foreach (var node in withAcl) await _aclItems.ReplaceAsync(applicationId, node.Id, node.ACLObject!);
            if (withAcl.Count > 0) await _dbContext.SaveChangesAsync();
        }

        /// <summary>
        /// Stores the metadata rows of the nodes: MetadataObj and MetadataContentObj each replace the
        /// rows of their kind when not null. The context then forgets the saved entities, so a
        /// later save in the same scope starts clean.
        /// </summary>
        protected virtual async Task SaveAllMetadataAsync(Guid applicationId, IEnumerable<NodeEntity> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.MetadataObj != null) await _metadataRows.ReplaceAsync(applicationId, node.Id, node.MetadataObj, false);
                if (node.MetadataContentObj != null) await _metadataRows.ReplaceAsync(applicationId, node.Id, node.MetadataContentObj, true);
            }
            await _dbContext.SaveChangesAsync();
            _dbContext.ChangeTracker.Clear();
        }

        /// <summary>Fills the metadata lists, labels, file facts and access list of nodes read from the table.</summary>
        protected virtual async Task LoadDetailsAsync(List<NodeEntity> nodes)
        {
            if (nodes.Count == 0) return;
            var ids = nodes.Select(x => x.Id).ToList();
            var rows = (await _metadataRows.ListByNodeIdsAsync(ids)).ToLookup(x => x.NodeId);
            var acls = await _aclItems.ListByNodeIdsAsync(ids);
            foreach (var node in nodes)
            {
                FileMngDataContext.UnpackJsonColumns(node);
                node.MetadataObj = rows[node.Id].Where(x => x.IsMetadataContent != true).Select(_metadataFactoryBase.ToMetaField).ToList();
                node.MetadataContentObj = rows[node.Id].Where(x => x.IsMetadataContent == true).Select(_metadataFactoryBase.ToMetaField).ToList();
                node.ACLObject = acls.GetValueOrDefault(node.Id);
            }
        }

        private IQueryable<NodeEntity> QueryNodes(Guid applicationId, NodeBaseQueryModel query)
        {
            var parameters = new Dictionary<string, object>();
            var condition = BuildQueryExpression(new[] { applicationId }, query, parameters);
            // The condition holds column names and parameter names only; every value is a parameter.
#pragma warning disable EF1003
            return _dbContext.NodeEntities
                .FromSqlRaw("SELECT * FROM [VirtualFolders] WHERE " + condition, parameters.Select(ToDbParameter).ToArray<object>())
                .AsNoTracking();
#pragma warning restore EF1003
        }

        private async Task<(List<NodeEntity> Items, int Total)> ReadAsync(Guid applicationId, NodeQueryModel query, int? page, int? size)
        {
            var sort = string.IsNullOrWhiteSpace(query.Sort) ? DefaultSort : query.Sort;
            var source = QueryNodes(applicationId, query);
            if (!HasMetadataFilters(query))
            {
                var total = size.HasValue ? await source.CountAsync() : 0;
                var sorted = source.ApplySorting(sort);
                if (page.HasValue && size.HasValue) sorted = sorted.Skip((page.Value - 1) * size.Value).Take(size.Value);
                var items = await sorted.ToListAsync();
                await LoadDetailsAsync(items);
                return (items, size.HasValue ? total : items.Count);
            }

            var all = await source.ToListAsync();
            await LoadDetailsAsync(all);
            var matching = all
                .Where(x => MetadataFilterEvaluator.Matches(
                    (x.MetadataObj ?? new List<MetaField>()).Concat(x.MetadataContentObj ?? new List<MetaField>()),
                    query.MetaDataQueries))
                .AsQueryable().ApplySorting(sort).ToList();
            var pageItems = page.HasValue && size.HasValue
                ? matching.Skip((page.Value - 1) * size.Value).Take(size.Value).ToList()
                : matching;
            return (pageItems, matching.Count);
        }

        private static bool HasMetadataFilters(NodeBaseQueryModel query) =>
            query.MetaDataQueries?.Any(x => x.Filters is { Count: > 0 }) == true;

        /// <summary>A provider parameter; on SQLite a Guid goes as EF Core stores it there (upper-case text).</summary>
        private DbParameter ToDbParameter(KeyValuePair<string, object> pair)
        {
            using var command = _dbContext.Database.GetDbConnection().CreateCommand();
            var parameter = command.CreateParameter();
            parameter.ParameterName = pair.Key;
            parameter.Value = pair.Value is Guid guid && _dbContext.Database.IsSqlite()
                ? guid.ToString().ToUpperInvariant()
                : pair.Value ?? DBNull.Value;
            return parameter;
        }

        private static string Add(Dictionary<string, object> parameters, string condition, string name, object value)
        {
            parameters[name] = value;
            return condition;
        }

        private static string AddList(Dictionary<string, object> parameters, string prefix, IEnumerable<object> values)
        {
            var names = new List<string>();
            foreach (var value in values)
            {
                var name = prefix + names.Count;
                parameters[name] = value;
                names.Add(name);
            }
            return names.Count == 0 ? "NULL" : string.Join(", ", names);
        }

        private static string? JoinPath(string? head, string? tail) =>
            string.IsNullOrEmpty(head) ? tail : $"{head}/{tail}";
    }
}
