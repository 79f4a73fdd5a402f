/*
 * Declares per-application session timing settings and a session lifecycle of create, validate,
 * reset and end. The timing getters return nullable minutes but CreateAsync takes plain ints, so a
 * caller must resolve a missing setting before creating a session.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;
using System.Text.Json.Serialization;

public interface IUserSessionService
{
    Task<int?> GetWorkingTimeMinutesAsync(Guid applicationId);
    Task<int?> GetExpirationWarningTimeMinutesAsync(Guid applicationId);
    Task<UserSessionResponse> CreateAsync(Guid applicationId, Guid userId, string userAgent, Guid sessionId, int workingTimeMinutes, int expirationWarningTimeMinutes, CancellationToken cancellationToken = default);
    Task<UserSessionResult> ValidateAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken = default);
    Task<UserSessionResult> ResetAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken = default);
    Task EndAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken = default);
}
/// <summary>
/// JsonStringEnumConverter makes these values serialize as their names, such as "Warning", rather
/// than as numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum UserSessionStatus
{
    Active,
    Warning,
    Expired,
    Inactive
}
