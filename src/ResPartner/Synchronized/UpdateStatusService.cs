/*
 * Finds every "user-card" partner whose CardStatus metadata equals "32" and rewrites that field to
 * "23", saving each partner through the partner service. UpdateStatus builds the filter query and
 * hands it to GetPartnerEntities. That method reads page 1 with GetAllAsync, then pages 2 through
 * TotalPages with ListAllAsync, and gathers every match into one list before any save starts.
 * GetPartnerEntities overwrites the model's CurrentPage and PageSize, so the caller's paging
 * values do not survive the call.
 */
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Constants.Constants;
using GALREVAN.Framework.Hangfire;
using GALREVAN.Identity.Common;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.ResContacts.Models;

namespace GALREVAN.SLibrary.Business.ResPartner.Synchronized;

public class UpdateStatusService : IUpdateStatusService
{
    private readonly IResPartnerService _resPartnerService;
    public UpdateStatusService(
        IResPartnerService resPartnerService)
    {
        _resPartnerService = resPartnerService;

    }

    [DisableMultipleQueuedItemsFilter]
    public async Task UpdateStatus(Guid applicationId)
    {
        // No signed-in user exists here, so an anonymous request user is built for the given
        // application, flagged as super user, and passed to every SaveAsync call.
        var actor = RequestUserUtils.CreateRequestUser(applicationId, UserConstants.AnonymousUserId, "Anonymous");
        actor.IsSuperUser = true;

        // ToDate is read from the local clock when the job runs; the CurrentPage and PageSize set
        // here are replaced by GetPartnerEntities anyway.
        ResPartnerQueryModel queryModel = new ResPartnerQueryModel
        {
            CurrentPage = 1,
            PageSize = 20,
            Sort = "-code",
            ToDate = DateTime.Now,
            Type = "user-card",
            MetaDataQueries = new List<MetadataFilterQuery>
            {
                new MetadataFilterQuery
                {
                    CombineOperators = "AND",
                    LinkCombineOperators = "AND",
                    Filters = new List<MetadataFilterObject>
                    {
                        new MetadataFilterObject
                        {
                            FieldName = "CardStatus",
                            LinkCombineOperators = "AND",
                            Compare = new List<CompareModel>
                            {
                                new CompareModel
                                {
                                    // DataType is TEXT, so the compared value is the string "32"
                                    // under an EQ operator.
                                    FieldValues = 32.ToString(),
                                    FieldOperator = "EQ",
                                    DataType = "TEXT"
                                }
                            }
                        }
                    }
                }
            }
        };
        // All pages are read before the first save, so no update happens between page reads.
        var resPartners = await GetPartnerEntities(applicationId, queryModel);

        foreach (var partner in resPartners)
        {
            // Only CardStatus is changed, and each partner is saved on its own; an exception from
            // SaveAsync ends the loop and leaves later partners unprocessed.
            partner.MetadataContentObjs.SetMetaFieldValue("CardStatus", 23.ToString());
            await _resPartnerService.SaveAsync(applicationId, partner, actor);
        }
    }

    public async Task<List<GALREVAN.BaseService.Entities.ResPartnerEntity>> GetPartnerEntities(Guid applicationId, ResPartnerQueryModel queryModel)
    {
        List<GALREVAN.BaseService.Entities.ResPartnerEntity> resPartners = new List<GALREVAN.BaseService.Entities.ResPartnerEntity>();

        queryModel.CurrentPage = 1;
        queryModel.PageSize = 20;

        // Page 1 comes from GetAllAsync, which also reports TotalPages; a null response gives an
        // empty list.
        Pagination<GALREVAN.BaseService.Entities.ResPartnerEntity> response = await _resPartnerService.GetAllAsync(applicationId, queryModel);
        if (response != null && response.Content.Any())
        {
            resPartners.AddRange(response.Content);
        }
        if (response != null && response.TotalPages > 1)
        {
            // For example, TotalPages 3 with PageSize 20 requests pages 2 and 3 after the first,
            // so up to 60 partners are returned.
            for (int i = 2; i <= response.TotalPages; i++)
            {
                queryModel.CurrentPage = i;
                try
                {
                    // Later pages reuse the response object's Content. An exception on one page is
                    // caught, that page's items are left out, and the loop moves on to the next
                    // page.
                    response.Content = await _resPartnerService.ListAllAsync(applicationId, queryModel);
                    if (response.Content.Any())
                    {
                        resPartners.AddRange(response.Content);
                    }
                }
                catch
                {
                }
            }
        }
        return resPartners;
    }
}
