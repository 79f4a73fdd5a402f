/*
 * Declares the per-application dashboard summary read, where forceRefresh defaults to false.
 */
namespace GALREVAN.SLibrary.Business.Dashboard
{
    public interface ILibraryDashboardService
    {
        Task<LibraryDashboardSummary> GetSummaryAsync(
            Guid applicationId,
            bool forceRefresh = false);
    }
}
