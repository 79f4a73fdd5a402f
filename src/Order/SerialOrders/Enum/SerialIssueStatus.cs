namespace GALREVAN.SLibrary.Business.Order.SerialOrders.Enum
{
    /// <summary>
    /// Values are stored as numbers and are not consecutive, so never renumber them.
    /// </summary>
    public enum SerialIssueStatus
    {
        Expected = 0,       // Kỳ được mong đợi, chưa nhận
        Arrived = 1,        // Đã nhận đúng hạn
        Late = 2,           // Nhận muộn
        Missing = 3,        // Bị thiếu
        NeverReceived = 5,  // Không bao giờ nhận được
        OutOfStock = 8,     // Hết hàng (NXB báo không in thêm)
        Stopped = 9,
        Damaged = 11,       // Hỏng/Rách trong quá trình vận chuyển
        Lost = 16,          // Thất lạc
        NotIssued = 20,     // Không phát hành kỳ này
        Deleted = 27,        // Kỳ đã bị huỷ/xoá
        Claimed = 32        // Đã hoàn tất khiếu nại/bổ sung (kết thúc vòng đời)
    }
}
