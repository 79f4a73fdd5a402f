// Stand-in for the GALREVAN Framework platform module (not the real one): the authentication settings.
namespace GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs
{
    /// <summary>
    /// The "AuthenticationSettings" section: the key, issuer, audience and lifetimes of the JWTs
    /// that the Identity stand-in issues and the host validates.
    /// </summary>
    public class AuthenticationSettings
    {
        public const string SectionName = "AuthenticationSettings";

        /// <summary>The signing secret (any length; HMAC-SHA256 over its SHA-256 digest).</summary>
        public string? JwtKey { get; set; }
        public string Issuer { get; set; } = "GALREVAN.Identity";
        public string Audience { get; set; } = "GALREVAN.SLibrary";
        public int TokenLifetimeMinutes { get; set; } = 60;
        public int RememberMeTokenLifetimeMinutes { get; set; } = 60 * 24 * 30;
    }
}
