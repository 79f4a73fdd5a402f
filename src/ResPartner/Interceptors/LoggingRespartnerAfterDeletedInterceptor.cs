/*
 * After partners are deleted, this writes one audit event under ActionEvent.InOutCardManage that
 * lists every deleted partner's Code.
 */
using GALREVAN.BaseContact.Business.ResPartners.Interceptors;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;

namespace GALREVAN.SLibrary.Business.ResPartner.Interceptors;

public class LoggingRespartnerAfterDeletedInterceptor: IRespartnerAfterDeletedInterceptor
{
    private readonly ILoggingService _loggingService;

    public LoggingRespartnerAfterDeletedInterceptor(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }

    public int Order { get; set; }

    public async Task Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor)
    {
        var content = "Xóa thành công thẻ bạn đọc [Mã thẻ]: ";

        foreach (var resPartner in resPartners)
        {
            // Each code is followed by a space, so codes A1 and B2 give the prefix plus "A1 B2 ".
            // An empty collection still logs the bare prefix.
            content += resPartner.Code + " ";
        }

        // The event time is DateTime.Now, which is local server time.
        await _loggingService.TrackEventAsync(applicationId, actor, "", ActionEvent.InOutCardManage, "", "", content, DateTime.Now);

    }
}
