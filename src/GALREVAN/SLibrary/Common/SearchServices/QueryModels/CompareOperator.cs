namespace GALREVAN.SLibrary.Common.SearchServices.QueryModels;

/// <summary>
/// So sánh
/// </summary>
public enum CompareOperator
{
    /// <summary>
    /// Bằng
    /// </summary>
    Equal = 1,

    /// <summary>
    /// Không bằng
    /// </summary>
    NotEqual = 2,

    /// <summary>
    /// Chứa
    /// </summary>
    Contains = 3,

    /// <summary>
    /// Không chứa
    /// </summary>
    NotContains = 4,

    /// <summary>
    /// Bắt đầu với
    /// </summary>
    StartsWith = 5,

    /// <summary>
    /// Kết thúc với
    /// </summary>
    EndsWith = 6,

    /// <summary>
    /// Lớn hơn
    /// </summary>
    GreaterThan = 7,

    /// <summary>
    /// Lớn hơn hoặc bằng
    /// </summary>
    GreaterThanOrEqual = 8,

    /// <summary>
    /// Nhỏ hơn
    /// </summary>
    LessThan = 9,

    /// <summary>
    /// Nhỏ hơn hoặc bằng
    /// </summary>
    LessThanOrEqual = 10,

    /// <summary>
    /// Trong danh sách
    /// </summary>
    In = 11,

    /// <summary>
    /// Không trong danh sách
    /// </summary>
    NotIn = 12,

    /// <summary>
    /// Là null
    /// </summary>
    IsNull = 13,

    /// <summary>
    /// Không phải null
    /// </summary>
    IsNotNull = 14,

    /// <summary>
    /// Là null hoặc rỗng
    /// </summary>
    IsNullOrEmpty = 15,

    /// <summary>
    /// Không phải null và không rỗng
    /// </summary>
    IsNotNullOrEmpty = 16
}
