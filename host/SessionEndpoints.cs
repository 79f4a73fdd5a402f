using GALREVAN.Identity.Authentication;
using GALREVAN.Identity.Business.Authentication;
using GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;

namespace GALREVAN.SLibrary.Host;

/// <summary>
/// The platform's current-session and sign-out routes, the ones SessionValidationMiddleware lets a
/// warned session reach (and, for sign-out, an expired one): the signed-in session as it stands,
/// its extension, and the sign-out that ends it. The session is the token's "sid".
/// </summary>
public static class SessionEndpoints
{
    public static void MapSessionEndpoints(this WebApplication app)
    {
        app.MapGet("/api/sessions/current", (HttpContext context, IUserSessionService sessions, IUserClaimsProvider claims) =>
            WithSessionAsync(context, claims, (user, sid) => sessions.ValidateAsync(user.ApplicationId, user.UserId, sid, context.RequestAborted)));
        app.MapPost("/api/sessions/current/reset", (HttpContext context, IUserSessionService sessions, IUserClaimsProvider claims) =>
            WithSessionAsync(context, claims, (user, sid) => sessions.ResetAsync(user.ApplicationId, user.UserId, sid, context.RequestAborted)));
        app.MapPost("/api/auth/logout", async (SignInManager signInManager) =>
        {
            await signInManager.SignOutAsync();
            return Results.NoContent();
        });
    }

    private static async Task<IResult> WithSessionAsync(HttpContext context, IUserClaimsProvider claims,
        Func<GALREVAN.Framework.Business.RequestUser, Guid, Task<UserSessionResult>> action)
    {
        var user = claims.GetRequestUserInfo(context);
        if (user == null || !Guid.TryParse(context.User.FindFirst(IdentityClaimTypes.SessionId)?.Value, out var sessionId))
            return Results.Unauthorized();
        return Results.Json(await action(user, sessionId));
    }
}
