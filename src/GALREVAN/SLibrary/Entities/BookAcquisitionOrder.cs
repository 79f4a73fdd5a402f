using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.SLibrary.Entities;

/// <summary>
/// A batch of books bought for a library from a supplier: how many titles and copies, and the
/// total paid.
/// </summary>
[Table("BookAcquisitionOrders")]
public class BookAcquisitionOrder
{
    public Guid Id { get; set; }
    public Guid ApplicationId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime EntryDate { get; set; }
    public Guid LibraryId { get; set; }
    public string LibraryName { get; set; } = string.Empty;
    public Guid? SupplierId { get; set; }
    public string? SupplierName { get; set; }
    public int TitleCount { get; set; }
    public int CopyCount { get; set; }

    [Precision(18, 2)]
    public decimal TotalAmount { get; set; }

    public DateTime CreatedOnDate { get; set; }
    public DateTime? UpdatedOnDate { get; set; }
}
