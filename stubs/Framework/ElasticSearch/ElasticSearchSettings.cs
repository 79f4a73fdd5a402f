// Stand-in for the GALREVAN Framework platform module (not the real one): Elasticsearch settings, the per-application setting resolver and the client builder contracts.
using GALREVAN.Framework.Entities.Models.ElasticSearch;
using Nest;

namespace GALREVAN.Framework.Entities.Models.ElasticSearch
{
    /// <summary>
    /// Where an application's search documents live: the cluster URL and the index name prefix
    /// (an object type's index is "{IndexName}-{type}").
    /// </summary>
    public class ElasticSearchSettings
    {
        public string ElasticSearchUrl { get; set; } = string.Empty;
        public string IndexName { get; set; } = string.Empty;
    }
}

namespace GALREVAN.Framework.ElasticSearch.Configs
{
    public interface IElasticSearchSettingResolver
    {
        /// <summary>The application's search settings, or null when none are configured.</summary>
        ElasticSearchSettings? GetSetting(string applicationId);
    }

    public interface IElasticClientBuilder
    {
        /// <summary>The client for the settings' cluster (one a URL, reused).</summary>
        ElasticClient Build(ElasticSearchSettings settings);

        /// <summary>"{IndexName}-{type}" in lower case; the bare IndexName when type is empty.</summary>
        string BuildIndexName(ElasticSearchSettings settings, string? type);
    }
}
