/*
 * Outcome of a session operation: its status, an optional snapshot (null when the session was not
 * found), and whether a change was made.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;

public sealed class UserSessionResult
{
    public UserSessionResult(UserSessionStatus status, UserSessionResponse session = null, bool succeeded = false)
    {
        Status = status;
        Session = session;
        Succeeded = succeeded;
    }

    public UserSessionStatus Status { get; }

    public UserSessionResponse Session { get; }

    public bool Succeeded { get; }
}
