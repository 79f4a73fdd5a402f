/*
 * Before partners are saved, this gives each partner whose Code is still the empty Guid's string
 * form a new value from the "user-card" sequence. Codes already set are left unchanged.
 */
using GALREVAN.BaseContact.Business.ResPartners.Interceptors;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.BaseService.Business.Sequence;
using GALREVAN.BaseService.Business.Sequence.Models;
using GALREVAN.Framework.Logging;


namespace GALREVAN.SLibrary.Business.ResPartner.Interceptors;

public class CreateSequenceCodeResPartnerBeforeSavedInterceptor : IRespartnerBeforeSaveInterceptor
{
    private readonly ISequenceService _sequenceService;

    /// <summary>
    /// Defaults to 1, so the code is filled in early among the before-save interceptors.
    /// </summary>
    public int Order { get; set; } = 1;

    public CreateSequenceCodeResPartnerBeforeSavedInterceptor(ISequenceService sequenceService, ILoggingService loggingService)
    {
        _sequenceService = sequenceService;
    }

    public async Task Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor)
    {
        foreach (var resPartner in resPartners)
        {
            // The sequence is called once per matching partner and awaited in turn, so a batch
            // receives its codes in iteration order.
            if (resPartner.Code == Guid.Empty.ToString())
            {
                //Tự động phát sinh code trước khi lưu
                NextSequenceModel generateNumber = await _sequenceService.GetNextSequenceByCode(applicationId, "user-card", true);
                resPartner.Code = generateNumber.Value;
            }
        }
    }
}
