/*
 * Filter and paging input for a list query: a keyword matched on card number and reader name, a
 * card number, a warehouse, a status and a date range, defaulting to page 1 of 20 entries.
 */
using System;

namespace GALREVAN.SLibrary.Business.ReaderAttendance.Models
{
    public class ReaderAttendanceQueryModel
    {
        /// <summary>
        /// Matched against card number and reader name.
        /// </summary>
        public string? SearchKeyword { get; set; }
        public string? CardNumber { get; set; }
        public string? WarehouseId { get; set; }
        public int? Status { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int Page { get; set; } = 1;
        public int Size { get; set; } = 20;
    }
}
