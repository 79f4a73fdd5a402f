/*
 * Turns a user-card query into a library search-document query, fixing the object type to
 * "user-card" and passing the paging, sort, code, metadata and filters through unchanged.
 */
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Models;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard;

public static class UserCardSearchQueryBuilder
{
    public static LibrarySearchDocumentQueryModel Build(Guid applicationId, UserCardQueryModel queryModel)
        => new()
        {
            ApplicationId = applicationId,
            ObjectType    = "user-card",
            CurrentPage   = queryModel.CurrentPage,
            PageSize      = queryModel.PageSize,
            Sort          = queryModel.Sort,
            MetaDataQueries = queryModel.MetaDataQueries,
            Code            = queryModel.Code,
            FullTextSearch  = queryModel.ListTextSearch?.Any() == true
                ? string.Join(' ', queryModel.ListTextSearch.Where(value => !string.IsNullOrWhiteSpace(value)))
                : null,
            Filters         = queryModel.QueryFilter
        };
}
