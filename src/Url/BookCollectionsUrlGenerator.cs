/*
 * Builds the public URI for a book collection as /thu-vien/{slug}.{extension}, preferring Name
 * over Code, and throws ArgumentException when no usable slug can be made.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Entities;
using GALREVAN.UrlMng.Business;

namespace GALREVAN.SLibrary.Business.Url
{
    public class BookCollectionsUrlGenerator : UrlGenerator<CollectionEntity>, IUrlGenerator<CollectionEntity>
    {
        private readonly IConfiguration _configuration;
        private readonly IUrlMngService _urlMngService;

        public BookCollectionsUrlGenerator(
             IUrlMngService urlMngService,
            IConfiguration configuration) : base(urlMngService, configuration)
        {
            _urlMngService = urlMngService;
            _configuration = configuration;
        }

        public override string GenerateUri(string objectType, CollectionEntity collectionEntity)
        {
            ArgumentNullException.ThrowIfNull(collectionEntity);

            // The configured extension is trimmed, stripped of leading dots and lowercased, so "
            // .HTML" becomes "html"; a blank setting falls back to "html".
            var uriExtension = _configuration["ApplicationIntegrationSettings:DefaultSetting:ApplicationSettings:UriExtension"];
            uriExtension = string.IsNullOrWhiteSpace(uriExtension)
                ? "html"
                : uriExtension.Trim().TrimStart('.').ToLowerInvariant();

            // Name wins unless it is null or whitespace; Code is then used, and if both are blank
            // the call throws.
            var sourceName = !string.IsNullOrWhiteSpace(collectionEntity.Name)
                ? collectionEntity.Name
                : collectionEntity.Code;
            if (string.IsNullOrWhiteSpace(sourceName))
                throw new ArgumentException("Collection Name or Code is required.");

            var urlSegment = Utils.ConvertToUrl(sourceName)?.ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(urlSegment))
                throw new ArgumentException("Cannot generate URI from collection Name or Code.");

            // Trim('/') removes slashes at both ends of the slug, so a slug of "/abc/" still gives
            // "/thu-vien/abc.html".
            return $"/thu-vien/{urlSegment.Trim('/')}.{uriExtension}";
        }
    }
}
