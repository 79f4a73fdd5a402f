/*
 * Shapes one reader attendance session for display: the reader and card, the warehouse, check-in
 * and check-out times and users, and any on-site books still out. StatusText and
 * HasUnreturnedOnSiteBooks are computed from the stored fields, not set.
 */
using System;
using System.Collections.Generic;

namespace GALREVAN.SLibrary.Business.ReaderAttendance.Models;

public class ReaderAttendanceResponseModel
{
    public Guid Id { get; set; }
    public Guid? ReaderCardId { get; set; }
    public string CardNumber { get; set; } = string.Empty;
    public string ReaderName { get; set; } = string.Empty;
    public string? ReaderType { get; set; }
    public string? Department { get; set; }
    public string? ImageUrl { get; set; }
    public string WarehouseId { get; set; } = string.Empty;
    public string WarehouseName { get; set; } = string.Empty;
    public DateTime CheckInTime { get; set; }
    public string? CheckInByUserName { get; set; }
    public DateTime? CheckOutTime { get; set; }
    public string? CheckOutByUserName { get; set; }
    public int? DurationMinutes { get; set; }
    public int Status { get; set; }
    /// <summary>
    /// Status 1 and 2 each have their own label; every other value, including 0, gets the third
    /// label.
    /// </summary>
    public string StatusText => Status switch
    {
        1 => "Tới thư viện",
        2 => "Rời thư viện",
        _ => "Tự động đóng",
    };
    public string? Note { get; set; }

    public List<UnreturnedOnSiteBookModel>? UnreturnedOnSiteBooks { get; set; }

    /// <summary>
    /// False both when the list is null and when it is empty, so callers need not test for null
    /// first.
    /// </summary>
    public bool HasUnreturnedOnSiteBooks => UnreturnedOnSiteBooks != null && UnreturnedOnSiteBooks.Count > 0;
}

/// <summary>
/// One borrowed line item still unreturned, listed on an attendance session.
/// </summary>
public class UnreturnedOnSiteBookModel
{
    public Guid LineItemId { get; set; }
    public string Barcode { get; set; } = string.Empty;
    public string BookTitle { get; set; } = string.Empty;
    public Guid OrderId { get; set; }
    public string? OrderNumber { get; set; }
    public DateTime? BorrowDate { get; set; }
    public DateTime? DueDate { get; set; }
    public string? WarehouseName { get; set; }
}
