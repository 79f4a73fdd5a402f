/*
 * Session timing returned after a reset, plus a Token string that defaults to empty rather than
 * null.
 */
using System;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;

public sealed class UserSessionResetResponse
{
    public Guid SessionId { get; set; }

    public DateTimeOffset ServerTime { get; set; }

    public DateTimeOffset ExpiresAt { get; set; }

    public int WarningSeconds { get; set; }

    public string Token { get; set; } = string.Empty;
}
