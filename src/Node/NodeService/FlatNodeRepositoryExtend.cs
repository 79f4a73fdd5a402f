/*
 * Adds a parent filter to the flat node repository's query text. BuildQueryExpression takes the
 * condition string built by the base class and, when the query names a parent, appends an equality
 * test on ParentId and registers the matching parameter in the shared dictionary.
 */
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.DB;
using GALREVAN.NodeMng.Business;
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.SLibrary.Business.Node.NodeService
{
    public class FlatNodeRepositoryExtend : GALREVAN.NodeMng.Business.FlatNodeRepository, IFlatNodeRepository
    {
        public FlatNodeRepositoryExtend(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver, ICacheService cacheService, INodeCacheKeyBuilder nodeCacheKeyBuilder, IMetadataFactory metadataFactory, IACLItemRepository aclItemRepository, IMetadataRepository metadataRepository) : base(dbContext, dbConnectionStringResolver, cacheService, nodeCacheKeyBuilder, metadataFactory, aclItemRepository, metadataRepository)
        {
        }

        protected override string BuildQueryExpression(IEnumerable<Guid> applicationIds, NodeBaseQueryModel query, Dictionary<string, object> conditionParameters)
        {
            var conditionExpression = base.BuildQueryExpression(applicationIds, query, conditionParameters);

            // A null ParentId or Guid.Empty adds no filter, so such a query is not restricted to
            // one parent.
            if (query.ParentId.HasValue && query.ParentId != Guid.Empty)
            {
                conditionExpression += $" AND [ParentId]=@ParentId";
                // TryAdd keeps any @ParentId value already in the dictionary instead of throwing
                // on a duplicate key.
                conditionParameters.TryAdd("@ParentId", query.ParentId);
            }

            return conditionExpression;
        }
    }
}
