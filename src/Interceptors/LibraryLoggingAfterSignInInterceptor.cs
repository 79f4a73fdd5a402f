/*
 * Records an audit event after each sign-in attempt, one entry for success and another for
 * failure. Both events use the same function reference and the SignIn action, and the user's id
 * and name appear in the entity id and the message.
 */
using Microsoft.AspNetCore.Http;
using GALREVAN.Framework.Constants.Constants;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.Identity.Authentication.Interceptors;
using GALREVAN.Identity.Authentication.Models;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Common;

namespace GALREVAN.SLibrary.Business.Interceptors;

public class LibraryLoggingAfterSignInInterceptor : IUserAfterSignInInterceptor
{
    private readonly ILoggingService _loggingService;
    public LibraryLoggingAfterSignInInterceptor(ILoggingService loggingService)
    {
        _loggingService = loggingService;
    }

    /// <summary>
    /// Order is settable and starts at 99; how it ranks against other interceptors is decided by
    /// whatever runs them.
    /// </summary>
    public int Order { get; set; } = 99;

    public virtual async Task Intercept(Guid applicationId, IdmUser user, string ipAddress, string userAgent, string device, bool isLoginFailed)
    {
        // The recorded actor is always the anonymous user, even after a successful sign-in; the
        // real user is identified only by the entity id and the message.
        var actor = RequestUserUtils.CreateRequestUser(applicationId: applicationId, userId: UserConstants.AnonymousUserId, userName: "AnonymousUser");

        if (!isLoginFailed)
        {
            // On success the user is dereferenced directly, so a null user would throw here.
            await _loggingService.TrackEventAsync(
            applicationId,
            actor,
            functionRefCode: "Đăng nhập/Đăng xuất",
            action: ActionEvent.SignIn,
            entityCode: nameof(IdmUser),
            entityId: user.Id.ToString(),
            ipAddress: ipAddress,
            userAgent: userAgent,
            device: device,
            message: $"Đăng nhập thành công [{user.UserName}]",
            eventAt: DateTime.UtcNow,
            affectedDataBefore: string.Empty,
            affectedDataAfter: string.Empty
            );
        }
        else
        {
            // The failure entry omits the IP, user agent, device and time, handles a null user,
            // and always names IncorrectPassword as the status in the message.
            await _loggingService.TrackEventAsync(
           applicationId,
           actor,
           functionRefCode: "Đăng nhập/Đăng xuất",
           action: ActionEvent.SignIn,
           entityCode: nameof(IdmUser),
           entityId: user?.Id.ToString() ?? string.Empty,
           message: $"Đăng nhập thất bại-{nameof(SignInStatus.IncorrectPassword)} [{user?.UserName}]"
           );

        }
    }
}
