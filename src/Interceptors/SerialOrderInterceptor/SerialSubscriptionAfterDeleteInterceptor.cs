/*
 * Writes an audit event when an order group is deleted. The deleted order is serialized as the
 * after data, with empty before data. A descriptive message is produced only for one order type.
 */
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using System.Text.Json;

namespace GALREVAN.SLibrary.Business.Interceptors.SerialOrderInterceptor;

public class SerialSubscriptionAfterDeleteInterceptor : ISerialSubscriptionAfterDeleteInterceptor
{

    private readonly ILoggingService _loggingService;
    public SerialSubscriptionAfterDeleteInterceptor(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }
    public int Order { get; set; }

    public async Task Intercept(Guid applicationId, IOrderGroup order, RequestUser actor)
    {
        string loggingMessage = string.Empty;
        // For any order type other than the serial subscription profile the message stays empty,
        // but the event is still logged.
        loggingMessage = BuildLoggingMsg(order);

        // The generic Serialize call uses the declared IOrderGroup type, so only the interface's
        // members are captured.
        var affectedDataAfter = JsonSerializer.Serialize(order);
        string affectedDataBefore = string.Empty;

        // Unlike the saved interceptor, nothing here catches a logging failure, so it reaches the
        // caller.
        await _loggingService.TrackEventAsync(
           applicationId,
           actor,
           functionRefCode: "OrderManagement",
           action: ActionEvent.Delete,
           entityCode: nameof(GALREVAN.OrderService.Entities.BaseOrderEntity),
           entityId: order.Id.ToString(),
           message: loggingMessage,
           affectedDataBefore,
           affectedDataAfter);
    }

    protected string BuildLoggingMsg(IOrderGroup order)
    {
        string msg = string.Empty;
        if (order.Type == "serial-subscription-profile")
            msg = $"Xóa đơn đặt ấn phẩm định kỳ thành công, số phiếu: [" + order.OrderNumber + "]";

        return msg;
    }
}
