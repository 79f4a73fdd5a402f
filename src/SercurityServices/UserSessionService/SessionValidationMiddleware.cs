/*
 * Checks each authenticated request against the state of its server-side session before letting it
 * continue. Requests that are not authenticated, or that have no "sid" claim, pass through without
 * any session check. A sid that is not a Guid, or request-user info without application and user
 * ids, ends the request with 401 SESSION_INACTIVE. Otherwise the status from the session service
 * decides. Active passes, Warning passes only on current-session routes, and Expired or Inactive
 * pass only on logout. Every other case gets a JSON error, and the rest of the pipeline is not
 * invoked.
 */
using System;
using Microsoft.AspNetCore.Http;
using System.Threading.Tasks;
using GALREVAN.Framework.ApiUtils.ResponseEntities.Common;
using GALREVAN.Identity.Business.Authentication;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;

public sealed class SessionValidationMiddleware
{
    private readonly RequestDelegate _next;

    public SessionValidationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(HttpContext context, IUserSessionService sessionService, IUserClaimsProvider userClaimsProvider)
    {
        if (context.User.Identity?.IsAuthenticated != true)
        {
            await _next(context);
            return;
        }

        // A token that has no sid claim is passed on unchecked, not rejected.
        var sessionIdValue = context.User.FindFirst("sid")?.Value;
        if (string.IsNullOrWhiteSpace(sessionIdValue))
        {
            await _next(context);
            return;
        }

        // A sid is present but is not a Guid, so it is treated as an inactive session instead of
        // being passed on.
        if (!Guid.TryParse(sessionIdValue, out var sessionId))
        {
            await WriteErrorAsync(context, StatusCodes.Status401Unauthorized, "SESSION_INACTIVE");
            return;
        }

        var requestUser = userClaimsProvider.GetRequestUserInfo(context);
        if (requestUser == null || requestUser.ApplicationId == Guid.Empty || requestUser.UserId == Guid.Empty)
        {
            await WriteErrorAsync(context, StatusCodes.Status401Unauthorized, "SESSION_INACTIVE");
            return;
        }

        // The request's abort token is passed down, so a disconnected client cancels the lookup.
        var result = await sessionService.ValidateAsync(requestUser.ApplicationId, requestUser.UserId, sessionId, context.RequestAborted);
        var path = context.Request.Path.Value ?? string.Empty;
        // Matching is by case-insensitive suffix, so any prefix before the route matches, e.g.
        // "/api/v1/auth/logout" and "/x/AUTH/LOGOUT".
        var isLogout = path.EndsWith("/auth/logout", StringComparison.OrdinalIgnoreCase);
        var isCurrentSessionRoute =
            isLogout ||
            path.EndsWith("/sessions/current", StringComparison.OrdinalIgnoreCase) ||
            path.EndsWith("/sessions/current/reset", StringComparison.OrdinalIgnoreCase);

        // Warning still allows the current-session routes, so the client can read or reset the
        // session, and Expired or Inactive still allow logout. Any other route for those statuses
        // falls through to an error below.
        if (result.Status == UserSessionStatus.Active ||
            (result.Status == UserSessionStatus.Warning && isCurrentSessionRoute) ||
            ((result.Status == UserSessionStatus.Expired || result.Status == UserSessionStatus.Inactive) && isLogout))
        {
            await _next(context);
            return;
        }

        if (result.Status == UserSessionStatus.Warning)
        {
            await WriteErrorAsync(context, StatusCodes.Status403Forbidden, "SESSION_WARNING");
            return;
        }

        // Reached for Expired or Inactive on non-logout routes. Expired maps to SESSION_EXPIRED
        // and every other status to SESSION_INACTIVE.
        await WriteErrorAsync(
            context,
            StatusCodes.Status401Unauthorized,
            result.Status == UserSessionStatus.Expired ? "SESSION_EXPIRED" : "SESSION_INACTIVE");
    }

    /// <summary>
    /// Writes the status and a JSON ErrorResponse carrying the code, and marks it no-store so the
    /// rejection is not cached. Callers return right after, without calling the next delegate.
    /// </summary>
    private static async Task WriteErrorAsync(HttpContext context, int statusCode, string code)
    {
        context.Response.StatusCode = statusCode;
        context.Response.Headers.CacheControl = "no-store";
        await context.Response.WriteAsJsonAsync(new ErrorResponse<string>(code), context.RequestAborted);
    }
}
