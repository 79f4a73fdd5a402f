/*
 * Hook called after a serial subscription is deleted, with the affected IOrderGroup; unlike the
 * collection hooks, Order here is read-only.
 */
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.SLibrary.Business.Interceptors.SerialOrderInterceptor
{
    public interface ISerialSubscriptionAfterDeleteInterceptor
    {
        public int Order { get; }
        public Task Intercept(Guid applicationId, IOrderGroup order, RequestUser actor);
    }
}
