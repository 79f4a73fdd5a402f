// Stand-in for the GALREVAN NodeMng platform module (not the real one): the flat node repository products derive from.
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.Framework.Cache;
using GALREVAN.Framework.DB;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.NodeMng.Business
{
    /// <summary>A node repository that lists nodes from the flat [dbo].[VirtualFolders] table.</summary>
    public interface IFlatNodeRepository : INodeRepository
    {
    }

    /// <summary>
    /// The node repository with its listing conditions open to derived repositories
    /// (BuildQueryExpression); it reads and writes as DirectQueryNodeRepository does.
    /// </summary>
    public class FlatNodeRepository : DirectQueryNodeRepository, IFlatNodeRepository
    {
        public FlatNodeRepository(FileMngDataContext dbContext, IDbConnectionStringResolver dbConnectionStringResolver,
            ICacheService cacheService, INodeCacheKeyBuilder nodeCacheKeyBuilder, IMetadataFactory metadataFactory,
            IACLItemRepository aclItemRepository, IMetadataRepository metadataRepository)
            : base(dbContext, dbConnectionStringResolver, cacheService, nodeCacheKeyBuilder, metadataFactory, aclItemRepository, metadataRepository)
        {
        }
    }

    public static class NodeMngServiceCollectionExtensions
    {
        /// <summary>IFlatNodeRepository over the FileManagementService stand-in (AddFileManagementStandIn).</summary>
        public static IServiceCollection AddNodeMngStandIn(this IServiceCollection services)
        {
            services.AddScoped<IFlatNodeRepository, FlatNodeRepository>();
            return services;
        }
    }
}
