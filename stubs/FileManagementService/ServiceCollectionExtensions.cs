// Stand-in for the GALREVAN FileManagementService platform module (not the real one): its registration.
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.ModelFactories.Metadata;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.Common;
using GALREVAN.FileManagementService.DB;
using GALREVAN.Framework.DB;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;

namespace GALREVAN.FileManagementService
{
    public static class FileManagementServiceCollectionExtensions
    {
        /// <summary>
        /// The node service, node/metadata/file repositories and FileMngDataContext (no provider:
        /// the host points it at the shared database). Needs ICacheService (Framework) and
        /// IMetadataValidator (AddMetadataStandIn). Settings: section "FileSettings"
        /// (StoragePath, default {content root}/App_Data/files; BaseUrl, default "/files").
        /// </summary>
        public static IServiceCollection AddFileManagementStandIn(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddDbContext<FileMngDataContext>();
            services.AddSingleton(provider =>
            {
                var settings = configuration.GetSection("FileSettings").Get<FileSettings>() ?? new FileSettings();
                if (string.IsNullOrWhiteSpace(settings.StoragePath))
                    settings.StoragePath = Path.Combine(provider.GetService<IHostEnvironment>()?.ContentRootPath ?? AppContext.BaseDirectory, "App_Data", "files");
                settings.BaseUrl = string.IsNullOrWhiteSpace(settings.BaseUrl) ? "/files" : settings.BaseUrl;
                return settings;
            });
            services.TryAddSingleton<IDbConnectionStringResolver, DbConnectionStringResolver>();
            services.AddSingleton<INodeCacheKeyBuilder, NodeCacheKeyBuilder>();
            services.AddSingleton<IMetadataFactory, MetadataFactory>();
            services.AddScoped<IMetadataRepository, MetadataRepository>();
            services.AddScoped<IACLItemRepository, ACLItemRepository>();
            services.AddScoped<INodeRepository, DirectQueryNodeRepository>();
            services.AddScoped<IFileRepository, FileRepository>();
            services.AddScoped<IFileService, FileService>();
            services.AddScoped<IWorkContentService, WorkContentService>();
            services.AddScoped<IPermissionValidatorResolver, PermissionValidatorResolver>();
            services.AddScoped<INodeService, NodeService>();
            return services;
        }
    }
}
