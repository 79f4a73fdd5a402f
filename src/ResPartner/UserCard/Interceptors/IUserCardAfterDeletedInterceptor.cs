using GALREVAN.Framework.Business;
using GALREVAN.BaseService.Entities;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.Interceptors;

/// <summary>
/// Interceptor sau khi xóa thẻ bạn đọc (cứng - hard delete)
/// </summary>
public interface IUserCardAfterDeletedInterceptor
{
    /// <summary>
    /// Thứ tự thực thi (số nhỏ hơn sẽ chạy trước)
    /// </summary>
    int Order { get; }

    /// <summary>
    /// Xử lý logic sau khi xóa thẻ (các thẻ là entities ĐÃ BỊ XÓA từ database)
    /// CẢNH BÁO: Các entities này chỉ còn trong memory, KHÔNG còn trong database nữa
    /// </summary>
    /// <param name="applicationId">Id ứng dụng</param>
    /// <param name="userCards">Các thẻ bạn đọc đã bị xóa (chỉ còn data trong memory)</param>
    /// <param name="actor">Thông tin người thực hiện</param>
    Task Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> userCards, RequestUser actor);
}
