// Stand-in for the GALREVAN Identity platform module (not the real one): the account e-mail builder.
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Identity.Configs;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.Identity.Business
{
    /// <summary>Builds the subjects of the account e-mails (new account, new password, recovery).</summary>
    public interface IIdentityEmailBuilder
    {
        string BuildCreateAccountEmailSubject(Guid applicationId, UserBaseModel user, string language);

        string BuildCreateNewPasswordEmailSubject(Guid applicationId, UserBaseModel user, string language);

        string BuildRecoverPasswordEmailSubject(Guid applicationId, UserBaseModel user, string language);
    }

    /// <summary>The default subjects, prefixed with the application's name from AppSettings.</summary>
    public class PhysicalStorageIdentityEmailBuilder : IIdentityEmailBuilder
    {
        protected AppSettings AppSettings { get; }
        protected AuthenticationSettings AuthenticationSettings { get; }

        public PhysicalStorageIdentityEmailBuilder(AppSettings appSettings, AuthenticationSettings authenticationSettings)
        {
            AppSettings = appSettings;
            AuthenticationSettings = authenticationSettings;
        }

        public virtual string BuildCreateAccountEmailSubject(Guid applicationId, UserBaseModel user, string language) =>
            Subject($"Create the password of your account {user.UserName}");

        public virtual string BuildCreateNewPasswordEmailSubject(Guid applicationId, UserBaseModel user, string language) =>
            Subject($"Set a new password for {user.UserName}");

        public virtual string BuildRecoverPasswordEmailSubject(Guid applicationId, UserBaseModel user, string language) =>
            Subject($"Reset the password of {user.UserName}");

        private string Subject(string text) =>
            string.IsNullOrWhiteSpace(AppSettings.ApplicationName) ? text : $"{AppSettings.ApplicationName} - {text}";
    }
}
