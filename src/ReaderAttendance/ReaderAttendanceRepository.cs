using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.Business.ReaderAttendance.Models;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.ReaderAttendance;

/// <summary>
/// Repository truy vấn sổ vào – ra thư viện (library_reader_attendance_log)
/// </summary>
public sealed class ReaderAttendanceRepository : IReaderAttendanceRepository
{
    private readonly SLibraryDbContext _dbContext;

    public ReaderAttendanceRepository(SLibraryDbContext dbContext)
    {
        _dbContext = dbContext;
    }

    /// <summary>
    /// Lấy phiên đang trong thư viện (CHUA_RA) của bạn đọc theo số thẻ.
    /// </summary>
    public async Task<ReaderAttendanceLog?> GetActiveSessionByCardAsync(
        Guid applicationId,
        string cardNumber,
        DateTime? date = null)
    {
        // Only the calendar day matters; time of day is dropped, so any time on the given day
        // searches that whole day.
        var targetDate = (date ?? DateTime.Today).Date;
        var nextDate = targetDate.AddDays(1);

        var session = await _dbContext.ReaderAttendanceLogs
            .Where(x => x.ApplicationId == applicationId
                        && x.CardNumber == cardNumber
                        && x.CheckInTime >= targetDate
                        && x.CheckInTime < nextDate)
            .OrderByDescending(x => x.CheckInTime)
            .FirstOrDefaultAsync();
        
        // Only the latest check-in of the day is checked, so an open visit followed by a later
        // closed one on the same day yields null.
        return session is not null && session.Status == ReaderAttendanceStatus.CheckedIn ? session : null;
    }

    /// <summary>
    /// Lấy một bản ghi vào – ra thư viện theo khóa chính.
    /// </summary>
    public Task<ReaderAttendanceLog?> GetByIdAsync(Guid applicationId, Guid id)
    {
        return _dbContext.ReaderAttendanceLogs
            .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == id);
    }

    /// <summary>
    /// Danh sách lịch sử vào – ra có filter và phân trang.
    /// </summary>
    public async Task<(IReadOnlyCollection<ReaderAttendanceLog> Data, int Total)> ListAsync(
        Guid applicationId,
        ReaderAttendanceQueryModel query)
    {
        var q = _dbContext.ReaderAttendanceLogs
            .AsNoTracking()
            .Where(x => x.ApplicationId == applicationId);

        if (!string.IsNullOrWhiteSpace(query.SearchKeyword))
        {
            var kw = query.SearchKeyword.Trim();
            // Keyword is trimmed and matched as a substring of either card number or reader name.
            q = q.Where(x => x.CardNumber.Contains(kw) || x.ReaderName.Contains(kw));
        }

        if (!string.IsNullOrWhiteSpace(query.CardNumber))
        {
            var card = query.CardNumber.Trim();
            q = q.Where(x => x.CardNumber.Contains(card));
        }

        if (!string.IsNullOrWhiteSpace(query.WarehouseId))
        {
            q = q.Where(x => x.WarehouseId == query.WarehouseId);
        }

        if (query.Status.HasValue)
        {
            q = q.Where(x => (int)x.Status == query.Status.Value);
        }

        if (query.FromDate.HasValue)
        {
            q = q.Where(x => x.CheckInTime >= query.FromDate.Value);
        }

        if (query.ToDate.HasValue)
        {
            var toDate = query.ToDate.Value;
            if (toDate.TimeOfDay == TimeSpan.Zero)
            {
                // A date with no time part is stretched to its last tick, so ToDate 2024-05-03
                // 00:00 still includes visits checked in that afternoon.
                toDate = toDate.Date.AddDays(1).AddTicks(-1);
            }

            q = q.Where(x => x.CheckInTime <= toDate);
        }

        // The count is taken before paging, so it reports every matching row, not just this page.
        var total = await q.CountAsync();

        var page = Math.Max(1, query.Page);
        // Page size is kept between 1 and 1000; Size 0 becomes 1 and Size 5000 becomes 1000.
        var size = Math.Clamp(query.Size, 1, 1000);

        // Newest check-ins come first; with page 3 and size 20, rows 41 to 60 are returned.
        var items = await q.OrderByDescending(x => x.CheckInTime)
            .Skip((page - 1) * size)
            .Take(size)
            .ToListAsync();

        return (items, total);
    }

    /// <summary>
    /// Thêm mới một bản ghi lịch sử vào – ra thư viện.
    /// </summary>
    public async Task AddAsync(ReaderAttendanceLog entity)
    {
        // Only stages the row; nothing is written until SaveChangesAsync is called.
        await _dbContext.ReaderAttendanceLogs.AddAsync(entity);
    }

    /// <summary>
    /// Lưu thay đổi xuống database.
    /// </summary>
    public Task SaveChangesAsync()
    {
        return _dbContext.SaveChangesAsync();
    }
}
