/*
 * Builds the public URI for a category. Only categories of type "filenet-archive-type" get one,
 * shaped as /thu-vien/{slug}.{extension}. The slug is Utils.ConvertToUrl of Code (or of Name when
 * Code is null), lowercased, and the extension comes from configuration.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Assets.Categories;
using GALREVAN.UrlMng.Business;
using GALREVAN.UrlMng.Entities;

namespace GALREVAN.SLibrary.Business.Url;

public class BaseCategoryUrlGenerator : UrlGenerator<BaseCategoryEntity>, IUrlGenerator<BaseCategoryEntity>
{
    private readonly IConfiguration _configuration;
    private readonly IUrlMngService _urlMngService;

    public BaseCategoryUrlGenerator(
         IUrlMngService urlMngService,
        IConfiguration configuration) : base(urlMngService, configuration)
    {
        _urlMngService = urlMngService;
        _configuration = configuration;
    }

    public override string? GenerateUri(string objectType, BaseCategoryEntity categoryEntity)
    {

        // Every other category type yields null, so callers get no URI for it.
        if (categoryEntity.Type != "filenet-archive-type") return null;

        // A missing or empty setting falls back to "html"; unlike the collection generator, the
        // value is used untrimmed and keeps its case.
        var _uriExtension = _configuration["ApplicationIntegrationSettings:DefaultSetting:ApplicationSettings:UriExtension"];
        if (string.IsNullOrEmpty(_uriExtension))
        {
            _uriExtension = "html";
        }

        var url = "/" + Utils.ConvertToUrl(categoryEntity.Code ?? categoryEntity.Name).ToLower();

        if (!url.EndsWith("." + _uriExtension))
        {
            url = url + "." + _uriExtension;
        }


        var uriRoot = "/thu-vien";


        if (categoryEntity.Type == "filenet-archive-type")
        {
            var uriRootNode = "/" + Utils.ConvertToUrl(categoryEntity.Code ?? categoryEntity.Name).ToLower();
            url = uriRoot + uriRootNode + "." + _uriExtension;
        }

        return url;
    }
}
