using GALREVAN.Framework.Business;
using GALREVAN.BaseService.Entities;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.Interceptors;

/// <summary>
/// Interceptor sau khi lưu thẻ bạn đọc (thêm mới hoặc cập nhật)
/// </summary>
public interface IUserCardAfterSavedInterceptor
{
    /// <summary>
    /// Thứ tự thực thi (số nhỏ hơn sẽ chạy trước)
    /// </summary>
    int Order { get; }

    /// <summary>
    /// Xử lý logic sau khi lưu thẻ (thêm mới hoặc cập nhật)
    /// </summary>
    /// <param name="applicationId">Id ứng dụng</param>
    /// <param name="userCards">Các thẻ bạn đọc vừa được lưu</param>
    /// <param name="actor">Thông tin người thực hiện</param>
    Task Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> userCards, RequestUser actor);
}
