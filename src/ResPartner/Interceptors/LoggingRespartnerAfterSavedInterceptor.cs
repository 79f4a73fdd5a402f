/*
 * After partners are saved, this logs one InOutCardManage event that names only the first
 * partner's Code. It uses the creation message by default and the update message for records
 * created more than two minutes earlier.
 */
using GALREVAN.BaseContact.Business.ResPartners.Interceptors;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;

namespace GALREVAN.SLibrary.Business.ResPartner.Interceptors;

public class LoggingRespartnerAfterSavedInterceptor : IRespartnerAfterSavedInterceptor
{
    private readonly ILoggingService _loggingService;

    public LoggingRespartnerAfterSavedInterceptor(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }
    public int Order { get; set; }

    public async Task Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor)
    {
        var content = "Thêm mới thẻ bạn đọc thành công [Mã thẻ]: ";

        // Compares against two minutes before now. A partner created five minutes ago gets the
        // update message, and one created a minute ago keeps the creation message. An empty
        // collection throws here.
        if (resPartners.FirstOrDefault().CreatedOnDate < DateTime.Now.AddMinutes(-2))
        {
            content = "Cập nhật thẻ bạn đọc thành công [Mã thẻ]: ";
        }

        content += resPartners.FirstOrDefault().Code + " ";

        await _loggingService.TrackEventAsync(applicationId, actor, "", ActionEvent.InOutCardManage, "", "", content, DateTime.Now);
    }
}
