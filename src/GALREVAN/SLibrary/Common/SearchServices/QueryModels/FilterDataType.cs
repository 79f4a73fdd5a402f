namespace GALREVAN.SLibrary.Common.SearchServices.QueryModels;

/// <summary>
/// Kiểu dữ liệu của điều kiện lọc
/// </summary>
public enum FilterDataType
{
    /// <summary>
    /// Chuỗi
    /// </summary>
    String = 1,

    /// <summary>
    /// Số nguyên
    /// </summary>
    Int = 2,

    /// <summary>
    /// Số nguyên dài
    /// </summary>
    Long = 3,

    /// <summary>
    /// Số thập phân
    /// </summary>
    Decimal = 4,

    /// <summary>
    /// Số thực
    /// </summary>
    Double = 5,

    /// <summary>
    /// Logic
    /// </summary>
    Boolean = 6,

    /// <summary>
    /// Ngày giờ
    /// </summary>
    DateTime = 7,

    /// <summary>
    /// GUID/UUID
    /// </summary>
    Guid = 8
}
