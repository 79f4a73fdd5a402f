// Stand-in for the GALREVAN ResContacts platform module (not the real one): the contact query model.
using GALREVAN.Framework.Common;
using GALREVAN.Metadata.Models.Query;

namespace GALREVAN.ResContacts.Models
{
    /// <summary>
    /// Filters on contacts (IResPartnerService.GetAllAsync): Type and Codes match case-insensitively,
    /// ToDate is the latest expiry Date, ListTextSearch/FullTextSearch look in Code, Name, Email and
    /// PhoneNumber, MetaDataQueries match the metadata fields; Sort is "+Field,-Field".
    /// </summary>
    public class ResPartnerQueryModel : PaginationRequest
    {
        public Guid? ApplicationId { get; set; }
        public string? Type { get; set; }
        public List<string>? Codes { get; set; }
        public DateTime? ToDate { get; set; }
        public List<string>? ListTextSearch { get; set; }
        public List<MetadataFilterQuery>? MetaDataQueries { get; set; }
    }
}
