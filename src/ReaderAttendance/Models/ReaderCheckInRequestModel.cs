using System;

namespace GALREVAN.SLibrary.Business.ReaderAttendance.Models
{
    public class ReaderCheckInRequestModel
    {
        public string CardNumber { get; set; } = string.Empty;
        /// <summary>
        /// Optional; when missing the card is looked up by its number.
        /// </summary>
        public Guid? ReaderCardId { get; set; }
        public string? ReaderName { get; set; }
        public string? ReaderType { get; set; }
        public string? Department { get; set; }
        public string? ImageUrl { get; set; }
        public string WarehouseId { get; set; } = string.Empty;
        public string? WarehouseName { get; set; }
        public string? Note { get; set; }
    }
}
