using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.SLibrary.Business.Interceptors.SerialOrderInterceptor
{
    /// <summary>
    /// Hook run after a serial subscription order is saved, given the old and new order groups.
    /// </summary>
    public interface ISerialSubscriptionAfterSavedInterceptor
    {
        public int Order { get; }
        public Task Intercept(Guid applicationId, IOrderGroup oldOrder, IOrderGroup newOrder, RequestUser actor);
    }
}
