/*
 * Builds the cache key for a dashboard summary per application and month, using the month on the
 * Asia/Ho_Chi_Minh clock, and says which record types change that summary.
 */
namespace GALREVAN.SLibrary.Business.Dashboard;

internal static class LibraryDashboardCache
{
    internal static DateTime CurrentMonth()
    {
        TimeZoneInfo vietnam = TimeZoneInfo.FindSystemTimeZoneById("Asia/Ho_Chi_Minh");
        DateTime localNow = TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, vietnam);
        // Setting the day to 1 gives every moment in one local month the same value, so all of
        // them share one key.
        return new DateTime(localNow.Year, localNow.Month, 1);
    }

    internal static string Key(Guid applicationId, DateTime month) =>
        $"slibrary:dashboard-summary:{applicationId:N}:{month:yyyyMM}";

    internal static bool AffectsSummary(string type) =>
        type is "filenet-record" or "variant" or "user-card" or "user-card-draft";
}
