/*
 * Writes an audit event after an order group is saved, recording the old and new states as JSON. A
 * null old order marks a new registration and a non-null one marks an update. Any failure while
 * building or sending the event is caught and sent to the application logger, so a save is never
 * failed by its audit.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.OrderService.Entities.Interfaces;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using System.Text.Json;

namespace GALREVAN.SLibrary.Business.Interceptors.SerialOrderInterceptor;

public class SerialSubscriptionAfterSavedInterceptor : ISerialSubscriptionAfterSavedInterceptor
{
    private readonly ILoggingService _loggingService;
    private readonly ILogger<SerialSubscriptionAfterSavedInterceptor> _logger;

    public SerialSubscriptionAfterSavedInterceptor(
        ILoggingService loggingService,
        ILogger<SerialSubscriptionAfterSavedInterceptor> logger)
    {
        _loggingService = loggingService;
        _logger = logger;
    }

    public int Order { get; set; }
    public async Task Intercept(Guid applicationId, IOrderGroup oldOrder, IOrderGroup newOrder, RequestUser actor)
    {
        // Every exception is swallowed after logging, so a missing audit entry shows up only in
        // the application log.
        try
        {
            string loggingMessage = string.Empty;
            loggingMessage = BuildLoggingMsg(oldOrder, newOrder);

            // For a new order oldOrder is null, and the before data becomes the text null.
            // Serialization uses the declared IOrderGroup type, so only interface members are
            // recorded.
            var affectedDataBefore = JsonSerializer.Serialize(oldOrder);
            var affectedDataAfter = JsonSerializer.Serialize(newOrder);

            // Inserts and updates are logged with the same combined action value, because this
            // interceptor does not tell them apart.
            var action = ActionEvent.Insert | ActionEvent.Update;

            await _loggingService.TrackEventAsync(
                applicationId,
                actor,
                functionRefCode: "OrderManagement",
                action: action,
                entityCode: nameof(GALREVAN.OrderService.Entities.BaseOrderEntity),
                entityId: newOrder.Id.ToString(),
                message: loggingMessage,
                affectedDataBefore,
                affectedDataAfter);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Serial subscription audit logging failed after the order was saved.");
        }
    }

    protected string BuildLoggingMsg(IOrderGroup oldEntity, IOrderGroup newEntity)
    {
        string msg = string.Empty;
        // The type check uses exact, case-sensitive matching; other types get an empty message.
        if (newEntity.Type == "serial-subscription-profile")
            msg = oldEntity == null
                ? $"Đăng ký đơn đặt ấn phẩm định kỳ thành công, số phiếu: [" + newEntity.OrderNumber + "]"
                : $"Cập nhật đơn đặt ấn phẩm định kỳ thành công, số phiếu: [" + newEntity.OrderNumber + "]";

        return msg;
    }
}
