using GALREVAN.FileManagementService.Business;
using GALREVAN.SLibrary.Business.ReaderAttendance.Models;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.ReaderAttendance
{
    public interface IReaderAttendanceService
    {
        Task<ReaderAttendanceResponseModel?> GetCurrentActiveSessionAsync(Guid applicationId, string cardNumber);

        /// <summary>
        /// Returns S-LIBRARY borrow orders the reader is currently holding
        /// (READY_FOR_PICKUP / BORROWED). Used by the frontend check-out dialog
        /// to review books before confirming leave. This is reader borrowing
        /// state, not the corrected ZKTeco attendance Check Out list.
        /// </summary>
        Task<List<UnreturnedOnSiteBookModel>> GetUnreturnedOnSiteBooksAsync(Guid applicationId, string cardNumber, Guid? readerCardId = null);

        /// <summary>
        /// userId may be null; userName is always required.
        /// </summary>
        Task<ReaderAttendanceResponseModel> CheckInAsync(Guid applicationId, Guid? userId, string userName, ReaderCheckInRequestModel model);
        Task<ReaderAttendanceResponseModel> CheckOutAsync(Guid applicationId, Guid? userId, string userName, ReaderCheckOutRequestModel model);
        /// <summary>
        /// Returns a page of visits together with the total count for paging.
        /// </summary>
        Task<(IEnumerable<ReaderAttendanceResponseModel> Data, int Total)> ListAsync(Guid applicationId, ReaderAttendanceQueryModel query);
    }
}
