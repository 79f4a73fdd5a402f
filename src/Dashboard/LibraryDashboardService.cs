/*
 * Builds a library dashboard for one application and the current month. Catalog and variant counts
 * come from the search service. User-card counts come from the search service plus a draft-card
 * count. Circulation counts come from order tables, and attendance counts from reader attendance
 * logs. GetSummaryAsync caches the combined result per application and month, and on a miss runs
 * the five parts concurrently. The circulation and attendance parts catch and log their own errors
 * and return whatever counts they had filled. Failures in the other parts propagate. The classes
 * at the end are the result shapes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Cache;
using GALREVAN.OrderService.DB;
using GALREVAN.OrderService.Entities;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.Dashboard;

public class LibraryDashboardService : ILibraryDashboardService
{
    private readonly ILibrarySearchService _searchService;
    private readonly IBaseCategoryService _categories;
    private readonly BaseServiceDbContext _dbContext;
    private readonly OrderServiceDbContext _orderDb;
    private readonly SLibraryDbContext _libraryDb;
    private readonly ICacheService _cache;
    private readonly ILogger<LibraryDashboardService> _logger;

    public LibraryDashboardService(
        ILibrarySearchService searchService,
        IBaseCategoryService categories,
        BaseServiceDbContext dbContext,
        OrderServiceDbContext orderDb,
        SLibraryDbContext libraryDb,
        ICacheService cache,
        ILogger<LibraryDashboardService> logger)
    {
        _searchService = searchService;
        _categories = categories;
        _dbContext = dbContext;
        _orderDb = orderDb;
        _libraryDb = libraryDb;
        _cache = cache;
        _logger = logger;
    }

    public Task<LibraryDashboardSummary> GetSummaryAsync(Guid applicationId, bool forceRefresh = false)
    {
        var monthStart = LibraryDashboardCache.CurrentMonth();
        // The key includes the month start, so when a new month begins the lookup misses and a
        // fresh summary is computed.
        var key = LibraryDashboardCache.Key(applicationId, monthStart);
        // Removing the entry first forces GetOrCreate to run the calculation again instead of
        // returning the cached summary.
        if (forceRefresh) _cache.Remove(key);
        return _cache.GetOrCreate(key, () => CalculateSummaryAsync(applicationId, monthStart), 5, 5);
    }

    private async Task<LibraryDashboardSummary> CalculateSummaryAsync(Guid applicationId, DateTime monthStart)
    {
        // All five tasks start before any is awaited, so they run concurrently. Each private
        // helper queries its own DbContext and awaits its queries one after another.
        var catalogTask = _searchService.GetCatalogDashboardSummaryAsync(applicationId, monthStart);
        var variantTask = _searchService.GetVariantDashboardSummaryAsync(applicationId);
        var userCardTask = GetUserCardSummaryAsync(applicationId, monthStart);
        var circulationTask = GetCirculationSummaryAsync(applicationId);
        var readerAttendanceTask = GetReaderAttendanceSummaryAsync(applicationId, monthStart);
        // If any task faults, WhenAll rethrows and no summary is built. The awaits below only read
        // results that are already complete.
        await Task.WhenAll(catalogTask, variantTask, userCardTask, circulationTask, readerAttendanceTask);
        // UpdatedAt is stamped when the calculation finishes, so a cached summary keeps showing
        // the time it was computed.
        return new LibraryDashboardSummary
        {
            Catalog = await catalogTask,
            Variant = await variantTask,
            UserCard = await userCardTask,
            Circulation = await circulationTask,
            ReaderAttendance = await readerAttendanceTask,
            UpdatedAt = DateTime.UtcNow,
        };
    }

    private async Task<CirculationDashboardSummary> GetCirculationSummaryAsync(Guid applicationId)
    {
        // Counts start at zero. If a query throws, counts already assigned are kept and the later
        // ones stay zero.
        var result = new CirculationDashboardSummary();
        try
        {
            // Today is taken as both a local and a UTC calendar day. For example, at 03:00 local
            // time on a UTC+7 server, UTC is still 20:00 on the previous date, so utcToday is the
            // day before localToday.
            var localToday = DateTime.Today;
            var localTomorrow = localToday.AddDays(1);
            var utcToday = DateTime.UtcNow.Date;
            var utcTomorrow = utcToday.AddDays(1);

            // Both windows sit in one predicate, so an order inside both windows is counted once.
            result.BorrowToday = await _orderDb.BaseOrders.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId
                            && x.Type == "borrow"
                            && ((x.CreatedOnDate >= localToday && x.CreatedOnDate < localTomorrow)
                                || (x.CreatedOnDate >= utcToday && x.CreatedOnDate < utcTomorrow)))
                .LongCountAsync();

            result.ReturnToday = await _orderDb.BaseOrderForms.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId
                            && x.Type == "return"
                            && ((x.CreatedOnDate >= localToday && x.CreatedOnDate < localTomorrow)
                                || (x.CreatedOnDate >= utcToday && x.CreatedOnDate < utcTomorrow)))
                .LongCountAsync();

            // borrowOrderIds and borrowLines are unexecuted queries. They are composed into each
            // count below and sent to the database as subqueries.
            var borrowOrderIds = _orderDb.BaseOrders.AsNoTracking()
                .Where(o => o.ApplicationId == applicationId && o.Type == "borrow")
                .Select(o => o.Id);
            var borrowLines = _orderDb.BaseOrderLineItems.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId
                            && x.OrigLineItemId == Guid.Empty
                            && borrowOrderIds.Contains(x.OrderId));
            // Status is an int column, so the enum members are cast to match. Lines in any of
            // these five statuses make up BorrowingCount.
            var borrowingStatuses = new[] { (int)BaseOrderLineItemStatus.OrderLoanApproved, (int)BaseOrderLineItemStatus.OrderLoanWaiting, (int)BaseOrderLineItemStatus.OrderLoanSending, (int)BaseOrderLineItemStatus.OrderLoanDelivering, (int)BaseOrderLineItemStatus.OrderLoanDelivered };
            result.BorrowingCount = await borrowLines.Where(x => borrowingStatuses.Contains(x.Status)).LongCountAsync();

            var returnedStatuses = new[] { (int)BaseOrderLineItemStatus.OrderReturned, (int)BaseOrderLineItemStatus.ReturnOrderLoanReceive };
            result.ReturnedCount = await borrowLines.Where(x => returnedStatuses.Contains(x.Status)).LongCountAsync();
            // OverdueCount is the number of borrow lines whose status is OrderLoanExtend.
            result.OverdueCount = await borrowLines.Where(x => x.Status == (int)BaseOrderLineItemStatus.OrderLoanExtend).LongCountAsync();

            // Renewals are first counted as line items whose OrderFormId belongs to a
            // borrow-extend form.
            var extendFormIds = _orderDb.BaseOrderForms.AsNoTracking()
                .Where(f => f.ApplicationId == applicationId && f.Type == "borrow-extend")
                .Select(f => f.OrderFormId);
            var renewed = await _orderDb.BaseOrderLineItems.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && extendFormIds.Contains(x.OrderFormId))
                .LongCountAsync();
            // When that count is zero, the code falls back to borrow lines whose metadata text
            // contains RenewalCount. For example, no extend-form lines and three such borrow lines
            // give RenewedCount 3.
            if (renewed > 0) result.RenewedCount = renewed;
            else result.RenewedCount = await borrowLines.Where(x => x.MetadataContent != null && x.MetadataContent.Contains("RenewalCount")).LongCountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to calculate circulation summary for application {AppId}", applicationId);
        }
        return result;
    }

    private async Task<ReaderAttendanceDashboardSummary> GetReaderAttendanceSummaryAsync(Guid applicationId, DateTime monthStart)
    {
        var result = new ReaderAttendanceDashboardSummary();
        try
        {
            // Unlike circulation, this uses only the local day from DateTime.Today.
            var today = DateTime.Today;
            var tomorrow = today.AddDays(1);
            var nextMonth = monthStart.AddMonths(1);

            // A check-out is recorded as a CheckedOut row of its own (its CheckInTime is the
            // check-out time), so check-ins and visits count the CheckedIn rows only.
            result.TotalCheckInsToday = await _libraryDb.ReaderAttendanceLogs.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.Status == ReaderAttendanceStatus.CheckedIn && x.CheckInTime >= today && x.CheckInTime < tomorrow)
                .LongCountAsync();

            // Check-outs are matched by CheckOutTime with no status filter, so any row with a
            // check-out time today counts.
            result.TotalCheckOutsToday = await _libraryDb.ReaderAttendanceLogs.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.CheckOutTime.HasValue && x.CheckOutTime >= today && x.CheckOutTime < tomorrow)
                .LongCountAsync();

            // A check-out closes a check-in of the same day and leaves that row CheckedIn, so the
            // readers still in the library are today's check-ins less today's check-outs. Someone
            // checked in since an earlier day is not counted.
            result.CurrentlyInLibrary = result.TotalCheckInsToday - result.TotalCheckOutsToday;

            // This uses the same monthStart that is in the cache key, so visits cover the month
            // the summary is cached under.
            result.TotalVisitsThisMonth = await _libraryDb.ReaderAttendanceLogs.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && x.Status == ReaderAttendanceStatus.CheckedIn && x.CheckInTime >= monthStart && x.CheckInTime < nextMonth)
                .LongCountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to calculate reader attendance summary for application {AppId}", applicationId);
        }
        return result;
    }

    private async Task<UserCardDashboardSummary> GetUserCardSummaryAsync(Guid applicationId, DateTime monthStart)
    {
        // Loads every reader-type category once. Both ID lists below are filtered from this array
        // by code, compared case-insensitively, with empty IDs and duplicates removed.
        var categories = (await _categories.ListAllAsync(applicationId, "reader-type")).ToArray();
        var directCodes = new[] { "PM", "PD", "QH", "TN" };
        // codes is the direct codes plus one more, so directCategoryIds is always a subset of
        // allReaderTypeCategoryIds.
        var codes = directCodes.Append("BDTDK").ToArray();
        var directCategoryIds = categories
            .Where(item => directCodes.Contains(item.Code, StringComparer.OrdinalIgnoreCase))
            .Select(item => item.Id)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
        var allReaderTypeCategoryIds = categories
            .Where(item => codes.Contains(item.Code, StringComparer.OrdinalIgnoreCase))
            .Select(item => item.Id)
            .Where(id => id != Guid.Empty)
            .Distinct()
            .ToArray();
        var summary = await _searchService.GetUserCardDashboardSummaryAsync(applicationId, monthStart, directCategoryIds, allReaderTypeCategoryIds);
        var nextMonth = monthStart.AddMonths(1);
        // Overwrites whatever PendingApproval the search service returned. It counts non-deleted
        // user-card-draft partners created within the month, after the search call finishes.
        summary.PendingApproval = await _dbContext.Set<ResPartnerEntity>().LongCountAsync(card => card.ApplicationId == applicationId && card.Type == "user-card-draft" && !card.IsDeleted && card.CreatedOnDate >= monthStart && card.CreatedOnDate < nextMonth);
        return summary;
    }
}

/// <summary>
/// Every section starts as an empty instance, so a new summary has no null sections even before
/// CalculateSummaryAsync fills it.
/// </summary>
public class LibraryDashboardSummary
{
    public CatalogDashboardSummary Catalog { get; set; } = new();
    public VariantDashboardSummary Variant { get; set; } = new();
    public UserCardDashboardSummary UserCard { get; set; } = new();
    public CirculationDashboardSummary Circulation { get; set; } = new();
    public ReaderAttendanceDashboardSummary ReaderAttendance { get; set; } = new();
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Counts are long because each one comes from LongCountAsync.
/// </summary>
public class CirculationDashboardSummary
{
    public long BorrowToday { get; set; }
    public long ReturnToday { get; set; }
    public long BorrowingCount { get; set; }
    public long ReturnedCount { get; set; }
    public long OverdueCount { get; set; }
    public long RenewedCount { get; set; }
}

public class ReaderAttendanceDashboardSummary
{
    /// <summary>
    /// Computed from the two today counts rather than queried.
    /// </summary>
    public long CurrentlyInLibrary { get; set; }
    public long TotalCheckInsToday { get; set; }
    public long TotalCheckOutsToday { get; set; }
    public long TotalVisitsThisMonth { get; set; }
}

public class VariantDashboardSummary
{
    public long TotalRecords { get; set; }
    /// <summary>
    /// Starts as an empty list, so it is non-null when no per-library counts are set.
    /// </summary>
    public List<LibraryVariantCount> Libraries { get; set; } = [];
}

public class LibraryVariantCount
{
    public Guid LibraryId { get; set; }
    public long Count { get; set; }
}

public class CatalogDashboardSummary
{
    public long TotalRecords { get; set; }
    public long NewRecordsThisMonth { get; set; }
}

public class UserCardDashboardSummary
{
    public long ActiveCards { get; set; }
    public long NewCardsThisMonth { get; set; }
    public long DirectCardsThisMonth { get; set; }
    /// <summary>
    /// Set in GetUserCardSummaryAsync after the other three counts come back from the search
    /// service.
    /// </summary>
    public long PendingApproval { get; set; }
}
