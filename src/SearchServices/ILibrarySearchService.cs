using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SLibrary.Business.Dashboard;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.SLibrary.Common.SearchServices.QueryModels;
using GALREVAN.SearchService.Business;
using GALREVAN.SearchService.Entities;

namespace GALREVAN.SLibrary.Business.SearchServices;

/// <summary>
/// All queries are scoped by applicationId.
/// </summary>
public interface ILibrarySearchService
{
    /// <summary>
    /// Đọc danh sách ReportCategoryVariant IDs qua search scroll, mỗi batch là một IReadOnlyList chứa các IDs.
    /// </summary>
    IAsyncEnumerable<IReadOnlyList<Guid>> ReadVariantReportIdsAsync(
        Guid applicationId,
        QueryFilter filters);

    /// <summary>
    /// Báo cáo tổng hợp của danh sách ấn phẩm theo tháng.
    /// </summary>
    Task<CatalogDashboardSummary> GetCatalogDashboardSummaryAsync(Guid applicationId, DateTime monthStart);

    /// <summary>
    /// Báo cáo tổng hợp danh sách variant theo literal/reserve và loại variant.
    /// </summary>
    Task<VariantDashboardSummary> GetVariantDashboardSummaryAsync(Guid applicationId);

    /// <summary>
    /// Báo cáo dashboard của danh sách thẻ bạn đọc (tổng, active, xử lý trong tháng, đến hạn trong tháng).
    /// Thống kê theo loại thẻ dùng cho tab thẻ bạn đọc trang Dashboard.
    /// </summary>
    Task<UserCardDashboardSummary> GetUserCardDashboardSummaryAsync(
        Guid applicationId,
        DateTime monthStart,
        Guid[] directGroupIds,
        Guid[] monthlyGroupIds);

    /// <summary>
    /// Tổng hợp số lượng bản tại từng kho cho danh sách ấn phẩm.
    /// </summary>
    Task<Dictionary<Guid, List<FilenetRecordWarehouseSummary>>> GetCatalogWarehouseSummaryAsync(
        Guid applicationId, IEnumerable<Guid> catalogIds);

    /// <summary>
    /// Tìm kiếm dòng đơn hàng
    /// </summary>
    Task<Pagination<OrderLineItem>> FilterLineItemAsync(Guid applicationId, FileSearchQueryModel query);
    /// <summary>
    /// Tìm kiếm tài liệu
    /// </summary>
    Task<ExtraPaginationResponse<SearchDocumentResponseModel>> FilterSearchDocumentAsync(Guid applicationId, FileSearchQueryModel query);
    /// <summary>
    /// Tìm kiếm node theo các điều kiện truyền từ giao diện tìm kiếm
    /// </summary>
    /// <param name="applicationId">ID của ứng dụng</param>
    /// <param name="query">Query model chứa các điều kiện tìm kiếm</param>
    /// <param name="isGetStatusVariant">Có lấy trạng thái của variant không</param>
    /// <returns>Phân trang NodeFullResponseModel</returns>
    Task<Pagination<NodeFullResponseModel>> FilterAsync(Guid applicationId, FileSearchQueryModel query, bool isGetStatusVariant = false);

    /// <summary>
    /// Tìm kiếm tài liệu Index với query model
    /// </summary>
    Task<ExtraPaginationResponse<SearchDocumentResponseModel>> FilterAsync(LibrarySearchDocumentQueryModel model);
}
