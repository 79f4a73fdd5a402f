/*
 * Declares storage for ReaderAttendanceLog entries: a lookup by card number or by id, a list that
 * returns a page together with a total count, and AddAsync followed by SaveChangesAsync.
 */
using GALREVAN.SLibrary.Business.ReaderAttendance.Models;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.ReaderAttendance
{
    public interface IReaderAttendanceRepository
    {
        /// <summary>
        /// The date argument is optional and defaults to null.
        /// </summary>
        Task<ReaderAttendanceLog?> GetActiveSessionByCardAsync(Guid applicationId, string cardNumber, DateTime? date = null);
        Task<ReaderAttendanceLog?> GetByIdAsync(Guid applicationId, Guid id);
        Task<(IReadOnlyCollection<ReaderAttendanceLog> Data, int Total)> ListAsync(Guid applicationId, ReaderAttendanceQueryModel query);
        Task AddAsync(ReaderAttendanceLog entity);
        Task SaveChangesAsync();
    }
}
