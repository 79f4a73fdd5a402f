/*
 * Shapes the data that enters and leaves the acquisition order service. A request is validated by
 * data annotations and then by the service's own checks. A list query carries paging defaults, and
 * a result holds one page together with the overall match count.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.BookAcquisitionOrder.Models
{
    /// <summary>
    /// Value fields are nullable so a value left out of the input stays null and Required rejects
    /// it, instead of quietly becoming zero or an empty Guid.
    /// </summary>
    public sealed class BookAcquisitionOrderRequest
    {
        /// <summary>
        /// A null or empty id lets the service create a new one; the id is ignored on update.
        /// </summary>
        public Guid? Id { get; set; }

        [Required(ErrorMessage = "Số đơn không được để trống.")]
        [StringLength(100, ErrorMessage = "Số đơn không được vượt quá 100 ký tự.")]
        public string Code { get; set; } = string.Empty;

        [Required(ErrorMessage = "Tên đơn không được để trống.")]
        [StringLength(250, ErrorMessage = "Tên đơn không được vượt quá 250 ký tự.")]
        public string Name { get; set; } = string.Empty;

        [Required(ErrorMessage = "Ngày nhập không được để trống.")]
        public DateTime? EntryDate { get; set; }

        [Required(ErrorMessage = "Vui lòng chọn thư viện.")]
        public Guid? LibraryId { get; set; }

        [Required(ErrorMessage = "Tên thư viện không được để trống.")]
        [StringLength(250, ErrorMessage = "Tên thư viện không được vượt quá 250 ký tự.")]
        public string LibraryName { get; set; } = string.Empty;

        /// <summary>
        /// Optional. When set, SupplierName must be non-blank; when null, the stored supplier name
        /// is cleared.
        /// </summary>
        public Guid? SupplierId { get; set; }

        [StringLength(250, ErrorMessage = "Tên nhà cung cấp không được vượt quá 250 ký tự.")]
        public string? SupplierName { get; set; }

        [Required(ErrorMessage = "Số đầu sách không được để trống.")]
        [Range(0, int.MaxValue, ErrorMessage = "Số đầu sách phải là số nguyên không âm.")]
        public int? TitleCount { get; set; }

        [Required(ErrorMessage = "Số bản sách không được để trống.")]
        [Range(0, int.MaxValue, ErrorMessage = "Số bản sách phải là số nguyên không âm.")]
        public int? CopyCount { get; set; }

        /// <summary>
        /// The range and the number of decimal places are checked by the service, not by an
        /// attribute.
        /// </summary>
        [Required(ErrorMessage = "Tổng tiền không được để trống.")]
        public decimal? TotalAmount { get; set; }
    }

    public sealed class BookAcquisitionOrderQuery
    {
        public string? Keyword { get; set; }
        public Guid? LibraryId { get; set; }
        public Guid? SupplierId { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        /// <summary>
        /// Pages are one-based, with a default size of 20, and the service clamps both Page and
        /// Size before the query runs.
        /// </summary>
        public int Page { get; set; } = 1;
        public int Size { get; set; } = 20;
    }

    public sealed class BookAcquisitionOrderList
    {
        public IReadOnlyCollection<Entities.BookAcquisitionOrder> Data { get; set; } = Array.Empty<Entities.BookAcquisitionOrder>();
        /// <summary>
        /// Counts all filtered orders, not only the rows in Data.
        /// </summary>
        public int TotalRecords { get; set; }
    }
}
