/*
 * Declares one call that turns a CommandLineItemModel into ILineItem results. Here the application
 * id is named appId and is the second argument.
 */
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.SLibrary.Business.ProcessLineItem
{
    public interface IProcessLineItemsService
    {
        Task<IEnumerable<ILineItem>> ProcessLineItems(
            CommandLineItemModel requestModel,
            Guid appId,
            RequestUser actor);
    }
}
