// Stand-in for the GALREVAN Framework platform module (not the real one): integration settings read from IConfiguration.
using Microsoft.Extensions.Configuration;

namespace GALREVAN.Framework.Common.Configs
{
    /// <summary>
    /// Settings live under "ApplicationIntegrationSettings": the default ones under
    /// "DefaultSetting:{TypeName}", an application's own under "{applicationId}:{TypeName}".
    /// </summary>
    public static class ConfigurationSettingExtensions
    {
        public const string Root = "ApplicationIntegrationSettings";

        public static T? GetDefaultSetting<T>(this IConfiguration configuration) where T : class =>
            configuration.GetSetting<T>("DefaultSetting");

        public static T? GetSetting<T>(this IConfiguration configuration, string key) where T : class
        {
            var section = configuration.GetSection($"{Root}:{key}:{typeof(T).Name}");
            return section.Exists() ? section.Get<T>() : null;
        }
    }
}
