// Stand-in for the GALREVAN Framework platform module (not the real one): well-known user ids.
namespace GALREVAN.Framework.Constants.Constants
{
    public static class UserConstants
    {
        public static readonly Guid AnonymousUserId = new("00000000-0000-0000-0000-000000000001");
        public static readonly Guid InternalSystemUserId = new("00000000-0000-0000-0000-000000000002");
    }
}
