using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.SLibrary.Business.BookAcquisitionOrder.Models;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.BookAcquisitionOrder
{
    /// <summary>
    /// All operations are scoped by application id. An empty application id throws
    /// ArgumentException.
    /// Every operation takes applicationId, so orders are handled per application.
    /// </summary>
    public interface IBookAcquisitionOrderService
    {
        Task<BookAcquisitionOrderList> ListAsync(Guid applicationId, BookAcquisitionOrderQuery query);
        Task<Entities.BookAcquisitionOrder> GetAsync(Guid applicationId, Guid id);
        Task<Entities.BookAcquisitionOrder> CreateAsync(Guid applicationId, BookAcquisitionOrderRequest model);
        /// <summary>
        /// Create and update share BookAcquisitionOrderRequest. UpdateAsync identifies the order by id.
        /// </summary>
        Task<Entities.BookAcquisitionOrder> UpdateAsync(Guid applicationId, Guid id, BookAcquisitionOrderRequest model);
        Task DeleteAsync(Guid applicationId, Guid id);
        /// <summary>
        /// Bulk delete skips unknown ids and does nothing for a null or empty list.
        /// </summary>
        Task DeleteAsync(Guid applicationId, IEnumerable<Guid> ids);
    }
}
