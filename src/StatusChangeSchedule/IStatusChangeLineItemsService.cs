/*
 * Patches line item statuses for a given time; isExecuteByJob defaults to true.
 */
using GALREVAN.OrderService.Entities.Interfaces;

namespace GALREVAN.SLibrary.Business.StatusChangeSchedule;

public interface IStatusChangeLineItemsService
{
    Task<List<ILineItem?>> PatchUpdateStatusLineItemAsync(Guid applicationId, DateTime dateTime, Guid actorId, bool? isExecuteByJob = true);
}
