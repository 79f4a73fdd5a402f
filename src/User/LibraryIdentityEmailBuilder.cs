/*
 * Supplies fixed subject lines for the library's account emails by overriding three subject
 * builders of the physical storage email builder. Both settings objects go straight to the base
 * constructor, and all other behaviour is inherited.
 */
using GALREVAN.Framework.ApiUtils.Authentication.AuthConfigs;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Configs;
using GALREVAN.Identity.Models.UserModels;

namespace GALREVAN.SLibrary.Business.User
{
    public class LibraryIdentityEmailBuilder : PhysicalStorageIdentityEmailBuilder, IIdentityEmailBuilder
    {
        public LibraryIdentityEmailBuilder(AppSettings appSettings, AuthenticationSettings authenticationSettings) : base(appSettings, authenticationSettings)
        {
        }


        /// <summary>
        /// Returns the same text for every application, user and language. None of the parameters
        /// is read.
        /// </summary>
        public override string BuildCreateAccountEmailSubject(Guid applicationId, UserBaseModel user, string language)
        {
            return "Thư viện - Tạo mật khẩu của bạn";
        }

        public override string BuildCreateNewPasswordEmailSubject(Guid applicationId, UserBaseModel user, string language)
        {
            return "Thư viện - Thiết lập mật khẩu mới";
        }

        public override string BuildRecoverPasswordEmailSubject(Guid applicationId, UserBaseModel user, string language)
        {
            return "Thư viện - Đặt lại mật khẩu của bạn";
        }
    }
}
