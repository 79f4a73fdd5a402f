using System.ComponentModel.DataAnnotations.Schema;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// One entry of the library's visitor log: a reader checking in to a reading room, or the
/// check-out row written when the reader leaves.
/// </summary>
[Table("ReaderAttendanceLogs")]
public class ReaderAttendanceLog
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public Guid? ReaderCardId { get; set; }
    public string CardNumber { get; set; } = string.Empty;
    public string ReaderName { get; set; } = string.Empty;
    public string? ReaderType { get; set; }
    public string? Department { get; set; }
    public string? ImageUrl { get; set; }
    public string WarehouseId { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public DateTime CheckInTime { get; set; }
    public Guid? CheckInByUserId { get; set; }
    public string? CheckInByUserName { get; set; }
    public DateTime? CheckOutTime { get; set; }
    public Guid? CheckOutByUserId { get; set; }
    public string? CheckOutByUserName { get; set; }
    public int? DurationMinutes { get; set; }
    public ReaderAttendanceStatus Status { get; set; }
    public string? Note { get; set; }
    public DateTime CreatedOnDate { get; set; }
}

/// <summary>
/// Stored as its number: 1 while the reader is in the library, 2 once checked out.
/// </summary>
public enum ReaderAttendanceStatus
{
    CheckedIn = 1,
    CheckedOut = 2
}
