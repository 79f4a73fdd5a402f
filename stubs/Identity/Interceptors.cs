// Stand-in for the GALREVAN Identity platform module (not the real one): the sign-in and user save/delete interceptor interfaces.
using GALREVAN.Framework.Business;
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.Identity.Authentication.Interceptors
{
    /// <summary>Runs, in ascending Order, before the sign-in looks the user up.</summary>
    public interface IUserBeforeSignInInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId);
    }

    /// <summary>Runs, in ascending Order, after every sign-in attempt; user is null when none was found.</summary>
    public interface IUserAfterSignInInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, IdmUser user, string ipAddress, string userAgent, string device, bool isLoginFailed);
    }
}

namespace GALREVAN.Identity.Business
{
    /// <summary>Runs, in ascending Order, before a user is saved; oldUser is null for a new user.</summary>
    public interface IUserBeforeSaveInterceptor
    {
        int Order { get; }

        Task Intercept(IdmUser? oldUser, IdmUser user);
    }

    /// <summary>Runs, in ascending Order, after a user is saved.</summary>
    public interface IUserAfterSavedInterceptor
    {
        int Order { get; }

        /// <summary>oldUser is null for a new user.</summary>
        Task Intercept(Guid applicationId, IdmUser? oldUser, IdmUser updatedUser, RequestUser actor);

        /// <summary>A save described by a message, e.g. "ChangePassword".</summary>
        Task Intercept(Guid applicationId, IdmUser user, string message, RequestUser actor);
    }

    /// <summary>Runs, in ascending Order, after users are deleted.</summary>
    public interface IUserAfterDeletedInterceptor
    {
        int Order { get; }

        Task Intercept(Guid applicationId, IdmUser user, RequestUser actor);

        Task Intercept(Guid applicationId, IEnumerable<IdmUser> users, RequestUser actor);
    }
}
