// Stand-in for the GALREVAN Framework platform module (not the real one): builds NEST clients, on the in-memory search engine stand-in instead of an HTTP connection.
using System.Collections.Concurrent;
using Elasticsearch.Net;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.Entities.Models.ElasticSearch;
using GALREVAN.SearchService.Engine;
using Nest;

namespace GALREVAN.Framework.ElasticSearch.Builders
{
    /// <summary>
    /// One ElasticClient a cluster URL, whose connection is an <see cref="InMemorySearchConnection"/> on the
    /// process's <see cref="InMemorySearchEngine.Shared"/> engine: every client sees the same indices.
    /// </summary>
    public class ElasticClientBuilder : IElasticClientBuilder
    {
        private static readonly ConcurrentDictionary<string, ElasticClient> Clients = new(StringComparer.OrdinalIgnoreCase);

        public ElasticClient Build(ElasticSearchSettings settings) =>
            Clients.GetOrAdd(settings.ElasticSearchUrl, url =>
                new ElasticClient(new ConnectionSettings(new SingleNodeConnectionPool(new Uri(url)),
                        new InMemorySearchConnection(InMemorySearchEngine.Shared))
                    .DisableDirectStreaming()));

        public string BuildIndexName(ElasticSearchSettings settings, string? type) =>
            (string.IsNullOrWhiteSpace(type) ? settings.IndexName : $"{settings.IndexName}-{type}").ToLowerInvariant();
    }
}
