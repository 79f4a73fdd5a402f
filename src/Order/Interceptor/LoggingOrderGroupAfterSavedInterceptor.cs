/*
 * Records an audit event through the logging service after an order group is saved. The message
 * text is chosen by comparing OrderFormsTotal with 1, and it includes the order number.
 */
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;

namespace GALREVAN.SLibrary.Business.Order.Interceptor;
public class LoggingOrderGroupAfterSavedInterceptor: IOrderGroupAfterSavedInterceptor
{
    private readonly ILoggingService _loggingService;
    public LoggingOrderGroupAfterSavedInterceptor(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }

    public int Order { get; set; }
    public async Task Intercept(BaseOrderEntity order, RequestUser actor)
    {
        
        // When OrderFormsTotal equals 1, the first message text is used. Any other value,
        // including 0, selects the second text.
        int type = 1;
        var strConent = string.Empty;
        if (order.OrderFormsTotal == type)
            strConent = $"Mượn sách thành công, số phiếu: [{order.OrderNumber}], Mã ĐKCB: ";
        else strConent = $"Trả sách thành công, số phiếu: [{order.OrderNumber}], Mã ĐKCB: ";
        
         // The event uses the local server time and the saved order's application id.
         await _loggingService.TrackEventAsync(order.ApplicationId,actor,"",
            ActionEvent.Create, "","",strConent,DateTime.Now);
    }
}
