/*
 * Hook run after a collection is deleted; it receives the deleted CollectionEntity and the actor,
 * and has an Order value that can be read and set.
 */
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CollectionManager.Interceptor
{
    public interface IBookCollectionAfterDeletedInterceptor
    {
        int Order { get; set; }

        Task Intercept(Guid applicationId, CollectionEntity deletedCollectionEntity, RequestUser actor);
    }
}
