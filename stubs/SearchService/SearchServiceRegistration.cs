// Stand-in for the GALREVAN SearchService platform module (not the real one): registers the search service, its Elasticsearch plumbing and the converters.
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.Framework.ElasticSearch.Builders;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.SearchService.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.SearchService.Common;
using GALREVAN.SearchService.Repositories.MappingObjects;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GALREVAN.SearchService
{
    public static class SearchServiceCollectionExtensions
    {
        /// <summary>
        /// The platform's search services on the in-memory engine: the Elasticsearch settings resolver
        /// (reading ApplicationIntegrationSettings:{applicationId|DefaultSetting}:ElasticSearchSettings of the
        /// host's IConfiguration), the client builder, the query helpers, ISearchService (ESSearchService, unless
        /// one is registered already), the document converters and the object indexers. Call it before the
        /// product's registration, which decorates the NodeEntity converter.
        /// </summary>
        public static IServiceCollection AddSearchServiceStandIn(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddSingleton<IElasticSearchSettingResolver, ElasticSearchSettingResolver>();
            services.AddSingleton<IElasticClientBuilder, ElasticClientBuilder>();
            services.AddSingleton<IEsQueryHelper, EsQueryHelper>();
            services.AddSingleton<INodeEsQueryHepper, NodeEsQueryHelper>();
            services.TryAddScoped<ISearchService, ESSearchService>();
            services.AddSingleton<ISearchDocumentConverter<NodeEntity>, NodeSearchDocumentConverter>();
            services.AddScoped<ISearchDocumentConverter<OrderGroup>, OrderGroupSearchDocumentConverter>();
            services.AddScoped<ISearchDocumentConverter<OrderLineItem>, OrderLineItemSearchDocumentConverter>();
            services.AddScoped(typeof(ISearchObjectService<>), typeof(SearchObjectService<>));
            return services;
        }
    }
}
