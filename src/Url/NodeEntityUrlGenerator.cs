/*
 * Builds the public URI for a file node from its lowercased Code-or-Name slug and the configured
 * extension, which defaults to "html". Records go under /thu-vien, optionally inside a folder
 * named by a collection code taken from their metadata. Record collections get
 * /thu-vien/{slug}-{six random digits}.{extension}. Any other type gets just /{slug}.{extension},
 * with no root.
 */
using Microsoft.Extensions.Configuration;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Common;
using GALREVAN.UrlMng.Business;
using GALREVAN.UrlMng.Entities;
using System;
using System.Linq;

namespace GALREVAN.SLibrary.Business.Url
{
    public class NodeEntityUrlGenerator : UrlGenerator<NodeEntity>, IUrlGenerator<NodeEntity>
    {
        private readonly IConfiguration _configuration;
        private readonly IUrlMngService _urlMngService;



        public NodeEntityUrlGenerator(
             IUrlMngService urlMngService,
            IConfiguration configuration) : base(urlMngService, configuration)
        {
            _urlMngService = urlMngService;
            _configuration = configuration;
        }

        /// <summary>
        /// Returns a number from 100000 to 999999, since Next excludes its upper bound; a new
        /// Random is created on each call.
        /// </summary>
        public static string GenerateRandomSixDigitNumber()
        {
            Random random = new Random();
            int randomNumber = random.Next(100000, 1000000); // Ensures six digits
            return randomNumber.ToString();
        }

        public override string GenerateUri(string objectType, NodeEntity nodeEntity)
        {
            var _uriExtension = _configuration["ApplicationIntegrationSettings:DefaultSetting:ApplicationSettings:UriExtension"];
            if (string.IsNullOrEmpty(_uriExtension))
            {
                _uriExtension = "html";
            }

            var url = "/" + Utils.ConvertToUrl(nodeEntity.Code ?? nodeEntity.Name).ToLower();

            if (!url.EndsWith("." + _uriExtension))
            {
                url = url + "." + _uriExtension;
            }

            var uriRoot = "/thu-vien";


            if (nodeEntity.Type == "filenet-record")
            {
                // A record whose metadata has no RecordCollectionExtras field is placed directly under
                // /thu-vien.
                var properties = nodeEntity?.MetadataObj?.FirstOrDefault(x=>x.FieldName == "RecordCollectionExtras");
                if( properties == null )
                {
                    return uriRoot+url;
                }
                // The folder is the lowercased Code of the field's first selection value. For
                // example, code "COL1" and slug "abc" give /thu-vien/col1/abc.html, while a
                // missing or empty code places the record directly under /thu-vien.
                var collectionNodeCode = properties?.FieldSelectionValues?.FirstOrDefault()?.Code?.ToLower();


                if (!string.IsNullOrEmpty(collectionNodeCode))
                {
                    url = uriRoot+"/" + collectionNodeCode + url;
                }
                else
                {
                    url = uriRoot+url;
                }
                
            }
            else if (nodeEntity.Type == "filenet-record-collection")
            {
                // The random suffix makes repeated calls for the same collection return different
                // URIs, and the extension is appended here without the earlier EndsWith check.
                string randomSixDigitNumber = GenerateRandomSixDigitNumber();
                var uriRootNode = "/" + Utils.ConvertToUrl(nodeEntity.Code ?? nodeEntity.Name).ToLower();
                url = $"{uriRoot}{uriRootNode}-{randomSixDigitNumber}.{_uriExtension}";
            }
           
            return url;
        }
    }
}
