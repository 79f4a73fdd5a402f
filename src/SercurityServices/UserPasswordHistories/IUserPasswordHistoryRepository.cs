using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserPasswordHistories;

/// <summary>
/// History records are scoped per user within an application.
/// </summary>
public interface IUserPasswordHistoryRepository
{
    /// <summary>
    /// Lấy các lịch sử mật khẩu mới nhất của người dùng theo ApplicationId,
    /// sắp xếp giảm dần theo thời điểm tạo.
    /// </summary>
    Task<IReadOnlyList<UserPasswordHistory>> GetLatestAsync(
        Guid applicationId,
        Guid userId,
        int count,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Lấy lịch sử mật khẩu mới nhất của người dùng theo ApplicationId.
    /// </summary>
    Task<UserPasswordHistory?> GetLatestAsync(
        Guid applicationId,
        Guid userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Thêm mới một bản ghi lịch sử mật khẩu.
    /// </summary>
    Task AddAsync(
        UserPasswordHistory history,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Xóa các lịch sử mật khẩu cũ hơn bản ghi mới nhất,
    /// chỉ giữ lại số lượng bản ghi được chỉ định trong phạm vi ApplicationId.
    /// </summary>
    Task DeleteOlderThanLatestAsync(
        Guid applicationId,
        Guid userId,
        int keepCount,
        CancellationToken cancellationToken = default);
}
