/*
 * Snapshot of a session's expiry, warning window in seconds, and status, all computed at
 * ServerTime.
 */
using System;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;

public sealed class UserSessionResponse
{
    public Guid SessionId { get; set; }

    public DateTimeOffset ServerTime { get; set; }

    public DateTimeOffset ExpiresAt { get; set; }

    public int WarningSeconds { get; set; }

    public UserSessionStatus Status { get; set; }
}
