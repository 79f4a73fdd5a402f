/*
 * Login response that adds a password lifecycle result and a user session to the fields inherited
 * from LoginResponseModel.
 */
using GALREVAN.Identity.Models;
using GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

namespace GALREVAN.SLibrary.Business.SercurityServices.SignInOverride
{
    public class LoginExtendResponseModel : LoginResponseModel
    {
        public PasswordLifecycleResult PasswordLifecycleResult { get; set; }

        public UserSessionResponse Session { get; set; }
    }
}
