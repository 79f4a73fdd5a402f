/*
 * Contract for a hook that SerialSubscriptionService awaits after saving a profile, passing the
 * order as it was before the save (or null) and the saved order.
 */
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.SLibrary.Business.Interceptors.SerialOrderInterceptor;

public interface ISerialSubscriptionAfterSavedInterceptor
{
    public int Order { get; }
    Task Intercept(Guid applicationId, IOrderGroup? originalSubscriptionOrder, IOrderGroup savedSubscriptionOrder,
        RequestUser actor);
}
