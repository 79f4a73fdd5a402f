/*
 * Hook run after a collection is saved; Intercept receives both the old and the updated
 * CollectionEntity, plus the acting user, and exposes a settable Order.
 */
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CollectionManager.Interceptor
{
    public interface IBookCollectionAfterSavedInterceptor
    {
        int Order { get; set; }

        Task Intercept(Guid applicationId, CollectionEntity oldCollectionEntity, CollectionEntity updatedCollectionEntity, RequestUser actor);
    }
}
