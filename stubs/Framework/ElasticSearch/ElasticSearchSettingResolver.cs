// Stand-in for the GALREVAN Framework platform module (not the real one): reads an application's Elasticsearch settings from configuration.
using GALREVAN.Framework.Common.Configs;
using GALREVAN.Framework.ElasticSearch.Configs;
using GALREVAN.Framework.Entities.Models.ElasticSearch;
using Microsoft.Extensions.Configuration;

namespace GALREVAN.Framework.ElasticSearch
{
    /// <summary>
    /// Reads "ApplicationIntegrationSettings:{applicationId}:ElasticSearchSettings" and falls back to
    /// "ApplicationIntegrationSettings:DefaultSetting:ElasticSearchSettings"; null when neither is set.
    /// </summary>
    public class ElasticSearchSettingResolver : IElasticSearchSettingResolver
    {
        private readonly IConfiguration _configuration;

        public ElasticSearchSettingResolver(IConfiguration configuration) => _configuration = configuration;

        public ElasticSearchSettings? GetSetting(string applicationId)
        {
            var settings = string.IsNullOrWhiteSpace(applicationId) ? null : _configuration.GetSetting<ElasticSearchSettings>(applicationId);
            settings ??= _configuration.GetDefaultSetting<ElasticSearchSettings>();
            return settings == null || string.IsNullOrWhiteSpace(settings.IndexName) ? null : settings;
        }
    }
}
