/*
 * Data access contract for book acquisition orders. Every query is scoped by applicationId, and
 * removals are marked synchronously before SaveChangesAsync persists them.
 */
using GALREVAN.SLibrary.Business.BookAcquisitionOrder.Models;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.BookAcquisitionOrder;

public interface IBookAcquisitionOrderRepository
{
    Task<BookAcquisitionOrderList> ListAsync(Guid applicationId, BookAcquisitionOrderQuery query);
    Task<GALREVAN.SLibrary.Entities.BookAcquisitionOrder> FindAsync(Guid applicationId, Guid id);
    /// <summary>
    /// excludedId is nullable, so one record's own id can be left out of the code check.
    /// </summary>
    Task<bool> CodeExistsAsync(Guid applicationId, string code, Guid? excludedId);
    Task<List<GALREVAN.SLibrary.Entities.BookAcquisitionOrder>> FindByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);
    Task AddAsync(GALREVAN.SLibrary.Entities.BookAcquisitionOrder entity);
    void Delete(GALREVAN.SLibrary.Entities.BookAcquisitionOrder entity);
    void DeleteRange(IEnumerable<GALREVAN.SLibrary.Entities.BookAcquisitionOrder> entities);
    Task SaveChangesAsync();
}
