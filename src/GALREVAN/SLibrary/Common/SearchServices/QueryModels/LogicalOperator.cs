namespace GALREVAN.SLibrary.Common.SearchServices.QueryModels;

/// <summary>
/// Toán tử logic kết nối các điều kiện
/// </summary>
public enum LogicalOperator
{
    /// <summary>
    /// Và
    /// </summary>
    And = 1,

    /// <summary>
    /// Hoặc
    /// </summary>
    Or = 2
}
