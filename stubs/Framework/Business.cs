// Stand-in for the GALREVAN Framework platform module (not the real one): the request user.
namespace GALREVAN.Framework.Business
{
    /// <summary>The signed-in user a service call runs for.</summary>
    public class RequestUser
    {
        public Guid UserId { get; set; }
        public Guid ApplicationId { get; set; }
        public string? UserName { get; set; }
        public string? FullName { get; set; }
        public bool IsSuperUser { get; set; }
        public List<string> ListRoles { get; set; } = new();
        public List<string> ListRights { get; set; } = new();
        public string? GroupType { get; set; }
        public string? UserType { get; set; }
    }
}
