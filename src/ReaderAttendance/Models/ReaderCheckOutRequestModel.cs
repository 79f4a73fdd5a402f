/*
 * Carries check-out input: an optional session id, the card number, optional warehouse details and
 * a note.
 */
using System;

namespace GALREVAN.SLibrary.Business.ReaderAttendance.Models
{
    public class ReaderCheckOutRequestModel
    {
        public Guid? SessionId { get; set; }
        public string CardNumber { get; set; }
        public string? WarehouseId { get; set; }
        public string? WarehouseName { get; set; }
        public string? Note { get; set; }
    }
}
