using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.SLibrary.Business.Interceptors.SerialOrderInterceptor;

/// <summary>
/// Called after a subscription order is saved; originalSubscriptionOrder is null when the order did
/// not exist before the save.
/// </summary>
public interface ISerialSubscriptionAfterSavedInterceptor
{
    Task Intercept(Guid applicationId, IOrderGroup? originalSubscriptionOrder, IOrderGroup savedSubscriptionOrder,
        RequestUser actor);
}
