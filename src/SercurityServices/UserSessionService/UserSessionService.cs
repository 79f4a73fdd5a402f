/*
 * Creates, validates, extends and ends user sessions stored through a repository, using two
 * per-application parameters in minutes: working time and expiration warning time. Status is never
 * stored. Each call derives it from IsActive and ExpiresAt against the current clock, giving
 * Inactive, Expired, Warning within the final warning window, or Active. Lookups check that the
 * session belongs to the given user and report a mismatch as Inactive. Only a session in Warning
 * can be reset, and EndAsync deactivates a session.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GALREVAN.SLibrary.Entities.Sercurity;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;

public sealed class UserSessionService : IUserSessionService
{
    private readonly IUserSessionRepository _repository;
    private readonly GALREVAN.Dictionary.SystemParameters.Business.ISysParamRepository _sysParamRepository;

    public UserSessionService(
        IUserSessionRepository repository,
        GALREVAN.Dictionary.SystemParameters.Business.ISysParamRepository sysParamRepository)
    {
        _repository = repository;
        _sysParamRepository = sysParamRepository;
    }

    public Task<int?> GetWorkingTimeMinutesAsync(Guid applicationId)
        => GetPositiveMinutesAsync(applicationId, "SESSION_WORKING_TIME_MINUTES");

    public Task<int?> GetExpirationWarningTimeMinutesAsync(Guid applicationId)
        => GetPositiveMinutesAsync(applicationId, "SESSION_EXPIRATION_WARNING_TIME_MINUTES");

    /// <summary>
    /// A missing or blank parameter returns null so callers decide, while a present but invalid
    /// value throws. NumberStyles.None rejects signs and separators, so "+5", "-5" and "1,000"
    /// throw, " 30 " gives 30, and "0" parses but fails the positive check.
    /// </summary>
    private async Task<int?> GetPositiveMinutesAsync(Guid applicationId, string key)
    {
        var parameter = await _sysParamRepository.FindByKeyAsync(applicationId, key);
        if (parameter == null || string.IsNullOrWhiteSpace(parameter.Value))
            return null;

        if (!int.TryParse(parameter.Value.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var minutes) || minutes <= 0)
            throw new InvalidOperationException(key + " must be a positive integer.");

        return minutes;
    }

    /// <summary>
    /// The parameter pair is checked first, so an invalid configuration throws before anything is
    /// persisted. Example: working 30 and warning 5 give ExpiresAt = now + 30 min and
    /// WarningSeconds 300.
    /// </summary>
    public async Task<UserSessionResponse> CreateAsync(Guid applicationId, Guid userId, string userAgent, Guid sessionId, int workingTimeMinutes, int expirationWarningTimeMinutes, CancellationToken cancellationToken = default)
    {
        var warningSeconds = GetWarningSeconds(workingTimeMinutes, expirationWarningTimeMinutes);
        // DateTimeOffset comparisons use the absolute instant, so the local offset does not affect
        // later status checks.
        var now = DateTimeOffset.Now;
        var session = new UserSession
        {
            Id = sessionId,
            ApplicationId = applicationId,
            UserId = userId,
            UserAgent = NormalizeUserAgent(userAgent),
            ExpiresAt = now.AddMinutes(workingTimeMinutes),
            IsActive = true
        };

        // The instance returned by AddAsync replaces the local one and is saved before the
        // response is built from it.
        session = await _repository.AddAsync(applicationId, session, userId, cancellationToken);
        await _repository.SaveChangesAsync(cancellationToken);
        return ToResponse(session, now, UserSessionStatus.Active, warningSeconds);
    }

    public async Task<UserSessionResult> ValidateAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        var session = await _repository.GetByIdAsync(applicationId, sessionId, cancellationToken);
        // A session owned by another user gets the same Inactive result as a missing one.
        if (session == null || session.UserId != userId)
            return new UserSessionResult(UserSessionStatus.Inactive);

        // The warning parameter is required here; if it is missing, validation throws instead of
        // using a default.
        var warningSeconds = await GetRequiredWarningSecondsAsync(applicationId);
        var status = GetStatus(session, now, warningSeconds);
        return new UserSessionResult(status, ToResponse(session, now, status, warningSeconds));
    }

    public async Task<UserSessionResult> ResetAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.Now;
        var session = await _repository.GetByIdAsync(applicationId, sessionId, cancellationToken);
        if (session == null || session.UserId != userId)
            return new UserSessionResult(UserSessionStatus.Inactive);

        // The warning window is read first because it alone decides whether a reset applies.
        // Non-Warning sessions return their status with Succeeded false and are left unchanged.
        var expirationWarningTimeMinutes = await GetExpirationWarningTimeMinutesAsync(applicationId);
        if (!expirationWarningTimeMinutes.HasValue)
            throw new InvalidOperationException("Missing SESSION_EXPIRATION_WARNING_TIME_MINUTES.");

        var warningSeconds = checked(expirationWarningTimeMinutes.Value * 60);
        var status = GetStatus(session, now, warningSeconds);
        if (status != UserSessionStatus.Warning)
            return new UserSessionResult(status, ToResponse(session, now, status, warningSeconds));

        var workingTimeMinutes = await GetWorkingTimeMinutesAsync(applicationId);
        if (!workingTimeMinutes.HasValue)
            throw new InvalidOperationException("Missing SESSION_WORKING_TIME_MINUTES.");

        // GetWarningSeconds also enforces warning < working, so a bad pair only throws on an
        // actual extension.
        warningSeconds = GetWarningSeconds(workingTimeMinutes.Value, expirationWarningTimeMinutes.Value);
        // The new expiry is counted from now, not from the old expiry. With 2 minutes left and
        // working time 30, it becomes now + 30 min.
        session.ExpiresAt = now.AddMinutes(workingTimeMinutes.Value);
        session.UpdateTracking(userId);
        await _repository.SaveChangesAsync(cancellationToken);
        return new UserSessionResult(UserSessionStatus.Active, ToResponse(session, now, UserSessionStatus.Active, warningSeconds), true);
    }

    /// <summary>
    /// Missing, foreign or already inactive sessions return without saving, so a repeated logout
    /// does nothing.
    /// </summary>
    public async Task EndAsync(Guid applicationId, Guid userId, Guid sessionId, CancellationToken cancellationToken = default)
    {
        var session = await _repository.GetByIdAsync(applicationId, sessionId, cancellationToken);
        if (session == null || session.UserId != userId || !session.IsActive)
            return;

        session.IsActive = false;
        session.UpdateTracking(userId);
        await _repository.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The checks run in order, so an inactive session reads Inactive even after its expiry.
    /// Example: with ExpiresAt 12:30 and warning 300 s, 12:24:59 is Active, 12:25:00 is Warning
    /// (inclusive) and 12:30:00 is Expired.
    /// </summary>
    public static UserSessionStatus GetStatus(UserSession session, DateTimeOffset now, int warningSeconds)
    {
        if (!session.IsActive)
            return UserSessionStatus.Inactive;

        if (now >= session.ExpiresAt)
            return UserSessionStatus.Expired;

        return now < session.ExpiresAt.AddSeconds(-warningSeconds) ? UserSessionStatus.Active : UserSessionStatus.Warning;
    }

    private async Task<int> GetRequiredWarningSecondsAsync(Guid applicationId)
    {
        var expirationWarningTimeMinutes = await GetExpirationWarningTimeMinutesAsync(applicationId);
        if (!expirationWarningTimeMinutes.HasValue)
            throw new InvalidOperationException("Missing SESSION_EXPIRATION_WARNING_TIME_MINUTES.");

        return checked(expirationWarningTimeMinutes.Value * 60);
    }

    /// <summary>
    /// Both values must be positive, and the warning must be strictly shorter than the working
    /// time. The checked multiply throws OverflowException for warnings above 35791394 minutes.
    /// </summary>
    private static int GetWarningSeconds(int workingTimeMinutes, int expirationWarningTimeMinutes)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(workingTimeMinutes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(expirationWarningTimeMinutes);
        if (expirationWarningTimeMinutes >= workingTimeMinutes)
            throw new InvalidOperationException("SESSION_EXPIRATION_WARNING_TIME_MINUTES must be less than SESSION_WORKING_TIME_MINUTES.");

        return checked(expirationWarningTimeMinutes * 60);
    }

    /// <summary>
    /// A blank agent becomes null; otherwise it is trimmed and cut to at most 512 characters.
    /// </summary>
    private static string NormalizeUserAgent(string userAgent)
    {
        if (string.IsNullOrWhiteSpace(userAgent))
            return null;

        var normalized = userAgent.Trim();
        return normalized.Length <= 512 ? normalized : normalized[..512];
    }

    /// <summary>
    /// ServerTime is the same instant the status was computed from, so ExpiresAt minus ServerTime
    /// is the remaining time as of that computation.
    /// </summary>
    private static UserSessionResponse ToResponse(UserSession session, DateTimeOffset now, UserSessionStatus status, int warningSeconds)
    {
        return new UserSessionResponse
        {
            SessionId = session.Id,
            ServerTime = now,
            ExpiresAt = session.ExpiresAt,
            WarningSeconds = warningSeconds,
            Status = status
        };
    }
}
