/*
 * Adds an optional Code and a QueryFilter to the query criteria inherited from
 * ResPartnerQueryModel.
 */
using GALREVAN.ResContacts.Models;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.Models
{
    public class UserCardQueryModel : ResPartnerQueryModel
    {
        public string? Code { get; set; }
        public QueryFilter QueryFilter { get; set; }
    }
}
