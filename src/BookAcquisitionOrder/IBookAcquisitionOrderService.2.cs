using GALREVAN.SLibrary.Business.BookAcquisitionOrder.Models;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.BookAcquisitionOrder;

/// <summary>
/// Every operation takes applicationId, so orders are handled per application.
/// </summary>
public interface IBookAcquisitionOrderService
{
    Task<BookAcquisitionOrderList> ListAsync(Guid applicationId, BookAcquisitionOrderQuery query);
    Task<GALREVAN.SLibrary.Entities.BookAcquisitionOrder> GetAsync(Guid applicationId, Guid id);
    Task<GALREVAN.SLibrary.Entities.BookAcquisitionOrder> CreateAsync(Guid applicationId, BookAcquisitionOrderRequest model);
    /// <summary>
    /// Create and update share BookAcquisitionOrderRequest. UpdateAsync identifies the order by id.
    /// </summary>
    Task<GALREVAN.SLibrary.Entities.BookAcquisitionOrder> UpdateAsync(Guid applicationId, Guid id, BookAcquisitionOrderRequest model);
    Task DeleteAsync(Guid applicationId, Guid id);
    Task DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
}
