/*
 * Creates user accounts and changes passwords on top of the inherited portal user service,
 * applying an optional password policy that a per-application system parameter switches on. Both
 * overridden operations read that parameter first, then validate input and policy rules. They hash
 * the password with a fresh salt, stamp login-tracking metadata, save through the user repository,
 * record password history and run after-save interceptors in order. Authorization helpers use the
 * actor's super-user flag, roles and rights to decide whether a profile may be created without a
 * password and whether a password change counts as an administrator reset. Password-policy
 * failures surface as PasswordPolicyValidationException carrying the validation result.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Identity._2FA;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Business.AspNetUserLogins;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.Identity.Entities;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.OrderService.Business;
using GALREVAN.SLibrary.Business.Helper;
using GALREVAN.SLibrary.Business.SercurityServices.Exceptions;
using GALREVAN.SLibrary.Business.SercurityServices.Model;
using GALREVAN.SLibrary.Business.SercurityServices.UserPasswordHistories;
using GALREVAN.SLibrary.Business.SercurityServices.Validator;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.Business.User;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace GALREVAN.SLibrary.Business.SercurityServices.UserServiceOverride
{
    /// <summary>
    /// Overrides user creation and password change of the base service; every injected dependency
    /// shared with the base goes to its constructor, and the ones this class uses directly are also
    /// kept in its own fields.
    /// </summary>
    public class UserValidatorService : LibraryPortalUserService, IUserService
    {
        private readonly IRegistrationPasswordValidator _passwordPolicyValidator;
        private readonly IUserRepository _userRepository;
        private readonly IUserMapRoleService _userMapRoleRepository;
        private readonly IAspNetUserLoginRepository _aspNetUserLoginRepository;
        /// <summary>
        /// Each interceptor collection is run in ascending Order by the private Intercept helpers
        /// below; an empty collection means no hooks run.
        /// </summary>
        private readonly IEnumerable<IUserBeforeSaveInterceptor> _userBeforeSaveInterceptors;
        private readonly IEnumerable<IUserAfterSavedInterceptor> _userAfterSavedInterceptors;
        private readonly IEnumerable<IUserAfterDeletedInterceptor> _userAfterDeletedInterceptors;
        private readonly ILogger<UserValidatorService> _logger;
        private readonly IPasswordChangeValidator _passwordChangeValidator;
        private readonly IPasswordLifecycleEvaluator _passwordLifecycleEvaluator;
        private readonly IPasswordPolicyService _passwordPolicyService;
        /// <summary>
        /// Source of the per-application policy switch that CreateAsync and ChangePasswordAsync
        /// read before any policy work.
        /// </summary>
        private readonly Dictionary.SystemParameters.Business.ISysParamRepository _sysParamRepository;
        /// <summary>
        /// Receives the password hash and salt after they have been set on the saved user, so
        /// history entries hold hashed values.
        /// </summary>
        private readonly IUserPasswordHistoryService _userPasswordHistoryService;

        /// <summary>
        /// Role codes treated as password-policy administrators; CanCreateProfileOnly compares them
        /// case-insensitively, while IsPasswordPolicyAdministrator uses ==.
        /// </summary>
        private const string PasswordPolicyAdministratorRole = "QTHT";
        private const string PasswordPolicyAdministratorRole1 = "QTHT1";
        /// <summary>
        /// Right code that also lets an actor create a user without a password; it is compared
        /// case-insensitively.
        /// </summary>
        private const string CreateUserRightCode = "A002";

        public UserValidatorService(
            IUserRepository userRepository,
            IUserMapRoleService userMapRoleRepository,
            IUserAppService userAppService,
            IAspNetUserLoginRepository aspNetUserLoginRepository,
            ITwoFactorAuthenticationResolver twoFactorAuthenticationResolver,
            IEnumerable<IUserBeforeSaveInterceptor> userBeforeSaveInterceptors,
            IEnumerable<IUserAfterDeletedInterceptor> userAfterDeletedInterceptors,
            IEnumerable<IUserAfterSavedInterceptor> userAfterSavedInterceptors,
            IConfiguration configuration,
            ILogger<UserValidatorService> logger,
            ICartService cartService,
            IOrderGroupRepository orderRepository,
            IOrderService orderService,
            IRegistrationPasswordValidator passwordPolicyValidator,
            IPasswordChangeValidator passwordChangeValidator,
            IPasswordLifecycleEvaluator passwordLifecycleEvaluator,
            IPasswordPolicyService passwordPolicyService,
            Dictionary.SystemParameters.Business.ISysParamRepository sysParamRepository,
            IUserPasswordHistoryService userPasswordHistoryService)
            : base(userRepository, userMapRoleRepository, userAppService, aspNetUserLoginRepository, twoFactorAuthenticationResolver, userBeforeSaveInterceptors, userAfterDeletedInterceptors, userAfterSavedInterceptors, configuration, logger, cartService, orderRepository, orderService)
        {
            _passwordPolicyValidator = passwordPolicyValidator;
            _passwordChangeValidator = passwordChangeValidator;
            _passwordLifecycleEvaluator = passwordLifecycleEvaluator;
            _passwordPolicyService = passwordPolicyService;
            _userRepository = userRepository;
            _userMapRoleRepository = userMapRoleRepository;
            _aspNetUserLoginRepository = aspNetUserLoginRepository;
            _userBeforeSaveInterceptors = userBeforeSaveInterceptors;
            _userAfterSavedInterceptors = userAfterSavedInterceptors;
            _userAfterDeletedInterceptors = userAfterDeletedInterceptors;
            _logger = logger;
            _sysParamRepository = sysParamRepository;
            _userPasswordHistoryService = userPasswordHistoryService;
        }

        /// <summary>
        /// Validates the model, enforces the password policy when it is enabled, hashes the
        /// password and saves the new user, then adds roles, an optional external login and runs
        /// interceptors. Every check that throws comes before the first save.
        /// </summary>
        public override async Task<IdmUser> CreateAsync(
           Guid applicationId,
           UserCreateModel model,
           RequestUser actor)
        {
            ArgumentNullException.ThrowIfNull(model);
            ArgumentNullException.ThrowIfNull(actor);

            // A password made only of whitespace counts as missing.
            bool hasPassword =
                !string.IsNullOrWhiteSpace(model.Password);

            // Evaluated only without a password. For example, an actor holding the create-user
            // right who sends an empty Password gets a profile with a random password, while an
            // actor with neither role nor right gets "Password is required.".
            bool canCreateProfileOnly =
                !hasPassword &&
                CanCreateProfileOnly(actor);

            if (!hasPassword && !canCreateProfileOnly)
            {
                throw new ArgumentException("Password is required.");
            }

            // A missing parameter gives null and leaves the policy off; only the value "true", in
            // any letter case, turns it on.
            var paramIsPasswordPolicyEnabled = await this._sysParamRepository.FindByKeyAsync(applicationId, "galrevan-AdminSetting-PasswordPolicyActiveStatus");

            bool isUsingPasswordPolicy = string.Equals(
                paramIsPasswordPolicyEnabled?.Value,
                "true",
                StringComparison.OrdinalIgnoreCase);

            // Profile-only creation skips policy validation because there is no password to check.
            bool shouldValidatePassword = isUsingPasswordPolicy && hasPassword;

            // Name and user name must be non-empty; the messages thrown in this block are short
            // codes such as "NameIsEmpty".
            if (string.IsNullOrEmpty(model.Name))
            {
                throw new ArgumentException("NameIsEmpty");
            }
            if (string.IsNullOrEmpty(model.UserName))
            {
                throw new ArgumentException("UserNameIsEmpty");
            }
            // Email is optional, but when given it must be well formed and not already taken in
            // this application.
            if (!string.IsNullOrEmpty(model.Email))
            {
                if (!StringUtils.IsValidEmail(model.Email))
                {
                    throw new ArgumentException("EmailIsNotValid");
                }
                if (!await this.IsEmailAvailability(applicationId, model.Email))
                {
                    throw new ArgumentException("EmailUsed");
                }
            }
            if (!await this.IsUsernameAvailability(applicationId, model.UserName))
            {
                throw new ArgumentException("UsernameUsed");
            }
            // The mapped entity starts from the model's fields; several of them are reassigned
            // below, after the before-save interceptors run.
            IdmUser newUser = AutoMapperUtils.AutoMap<UserCreateModel, IdmUser>(model);

            bool mustChangeOnFirstLogin = false;

            PasswordPolicyResponseModel passwordPolicy;

            // Policy details are loaded only when the policy is on, so ForceChangePassword stays
            // false otherwise.
            if (isUsingPasswordPolicy)
            {
                if (shouldValidatePassword)
                {
                    var validationResult =
                    await _passwordPolicyValidator.ValidateAsync(

                        new RegistrationPasswordValidationContext
                        {
                            ApplicationId = applicationId,
                            ActorId = actor.UserId,
                            Password = model.Password,
                        });

                    // Only violations of Error severity block creation; those of other severities
                    // are let through.
                    var reminderMessages = validationResult.Violations?
                    .Where(x => x.Severity == PasswordPolicyViolationSeverity.Error)
                    .ToList();

                    if (reminderMessages.Any())
                    {
                        throw new PasswordPolicyValidationException(
                            validationResult);
                    }
                }

                // The policy is looked up for the actor's id, not for the user being created.
                passwordPolicy = await _passwordPolicyService.GetAsync(
                  applicationId,
                  actor.UserId);

                mustChangeOnFirstLogin = passwordPolicy.MustChangeOnFirstLogin;
            }

            // Interceptors get no previous user and see the mapped entity before the profile JSON,
            // group, two-factor fields and password hash are set.
            await InterceptBeforeUserSaving(oldUser: null, userEntity: newUser);
            // Profiles are stored as JSON strings serialized with Newtonsoft.Json.
            newUser.UserProfile = Newtonsoft.Json.JsonConvert.SerializeObject(model.UserProfile);
            newUser.UserProfile2 = Newtonsoft.Json.JsonConvert.SerializeObject(model.UserProfile2);
            newUser.LabelsObjs = model.LabelsObjs;
            newUser.TypeObj = model.TypeObj;
            newUser.GroupId = model.GroupId;
            newUser.GroupName = model.GroupName;
            newUser.GroupType = model.GroupType;
            newUser.TwoFactorEnabled = model.TwoFactorEnabled;
            newUser.TwoFactorRefProvider = model.TwoFactorRefProvider;

            // Each new user gets a fresh salt, and the hash below depends on it.
            newUser.PasswordSalt = Utils.PasswordCreateSalt();
            // Without a password, a random 10-character string is hashed and never returned, so
            // the account has no known password until one is set.
            if (!hasPassword)
            {
                newUser.Password = Utils.PasswordGenerateHmac(Utils.PasswordRandomString(10), newUser.PasswordSalt);
            }
            else
            {
                newUser.Password = Utils.PasswordGenerateHmac(newUser.Password, newUser.PasswordSalt);
            }
            // A new TOTP secret is generated when two-factor is enabled, replacing any secret that
            // came from the model, or when no secret exists yet.
            if (newUser.TwoFactorEnabled || string.IsNullOrEmpty(newUser.TwoFactorSecret))
            {
                newUser.TwoFactorSecret = GALREVAN.Framework.OneTimePassword.TimeBasedOneTimePassword.GenerateSecretKey();
            }
            newUser.LastChangePassword = DateTime.UtcNow;
            // True only when the policy is on and requires a change at first login.
            newUser.ForceChangePassword = mustChangeOnFirstLogin;

            // The metadata list is created if it is null, so the three flags below can be inserted
            // or updated.
            newUser.MetadataContentObjs ??= new List<MetadataValue>();

            // All three login-tracking flags start as "false" for a new account.
            MetadataFieldHelper.UpdateOrInsertMetadata(
                newUser.MetadataContentObjs,
                "HasLoginAfterCreate",
                "false",
                GALREVAN.Framework.Entities.Metadata.Enums.MetafieldTypeEnum.Boolean);

            MetadataFieldHelper.UpdateOrInsertMetadata(
                newUser.MetadataContentObjs,
                "HasLoginAfterReset",
                "false",
                GALREVAN.Framework.Entities.Metadata.Enums.MetafieldTypeEnum.Boolean);

            MetadataFieldHelper.UpdateOrInsertMetadata(
                newUser.MetadataContentObjs,
                "IsAdminResetPassword",
                "false",
                GALREVAN.Framework.Entities.Metadata.Enums.MetafieldTypeEnum.Boolean);

            // Everything after this point uses the saved result res, whose Id is needed for
            // history, roles and the external login.
            IdmUser res = await _userRepository.SaveAsync(applicationId, newUser, actor.UserId);

            // History is recorded on creation whether or not the policy is enabled, tagged with
            // the FirstLogin reason.
            await _userPasswordHistoryService.RecordAsync(
                applicationId,
                res.Id,
                res.Password,
                res.PasswordSalt,
                actor.UserId,
                PasswordChangeReason.FirstLogin);

            // Roles are added only when the list holds at least one id.
            if (model.ListRoleIds != null && model.ListRoleIds.Any())
            {
                await _userMapRoleRepository.AddRolesToUserAsync(applicationId, res.Id, model.ListRoleIds, actor);
            }
            // An external login is linked only when both provider name and provider key are
            // non-empty.
            if (model.UserExternalLogin != null && !string.IsNullOrEmpty(model.UserExternalLogin.LoginProvider) && !string.IsNullOrEmpty(model.UserExternalLogin.ProviderKey))
            {
                await _aspNetUserLoginRepository.SaveAsync(new AspNetUserLogin()
                {
                    LoginProvider = model.UserExternalLogin.LoginProvider,
                    ProviderKey = model.UserExternalLogin.ProviderKey,
                    ProviderDisplayName = model.UserExternalLogin.ProviderDisplayName,
                    UserId = res.Id
                }, actor.UserId);
            }
            // With null as its second argument and a user as its third, this call resolves to the
            // overload taking a previous and an updated user. The next call uses the message
            // overload with text such as "CreateUser[u1],".
            await InterceptAfterUserSaved(applicationId, null, res, actor);
            await InterceptAfterUserSaved(applicationId, res, "CreateUser[" + res.UserName + "],", actor);
            return res;
        }

        /// <summary>
        /// Authorizes the change and classifies it as a self change or an administrator reset. When
        /// the policy is enabled it applies the policy checks, then it rehashes, flags and saves
        /// the user.
        /// </summary>
        public override async Task<IdmUser?> ChangePasswordAsync(
            Guid applicationId,
            IdmUser user,
            string password,
            RequestUser actor)
        {
            var paramIsPasswordPolicyEnabled = await _sysParamRepository.FindByKeyAsync(applicationId, "galrevan-AdminSetting-PasswordPolicyActiveStatus");

            bool isUsingPasswordPolicy = string.Equals(
                paramIsPasswordPolicyEnabled?.Value,
                "true",
                StringComparison.OrdinalIgnoreCase);

            // An actor may change only their own password unless they are a policy administrator;
            // otherwise UnauthorizedAccessException is thrown before anything is read or written.
            bool isAdministrator = IsPasswordPolicyAdministrator(actor);
            bool isSelfChange = actor.UserId == user.Id;

            if (!isSelfChange && !isAdministrator)
            {
                throw new UnauthorizedAccessException();
            }

            // An administrator changing their own password counts as a self change, not a reset.
            bool isAdministratorReset =
                !isSelfChange &&
                isAdministrator;

            PasswordChangeReason reason =
                isAdministratorReset
                    ? PasswordChangeReason.AdministratorReset
                    : PasswordChangeReason.UserChange;

            // One timestamp is shared by lifecycle evaluation, validation and LastChangePassword,
            // so all three agree.
            DateTimeOffset changedAt =
                DateTimeOffset.UtcNow;

            bool mustChangeAfterAdministratorReset = false;

            if (isUsingPasswordPolicy)
            {
                var passwordPolicy =
                    await _passwordPolicyService.GetAsync(
                        applicationId,
                        actor.UserId);

                // Read for every change, but it takes effect only when the change is an
                // administrator reset.
                mustChangeAfterAdministratorReset =
                    passwordPolicy.MustChangeAfterReset;

                // For self changes the lifecycle decides the recorded reason. For example, a user
                // whose password has expired gets PasswordExpired, and any requirement not listed
                // falls back to UserChange.
                if (!isAdministratorReset)
                {
                    var lifecycle =
                        await _passwordLifecycleEvaluator.EvaluateAsync(
                            new PasswordLifecycleEvaluationContext
                            {
                                ApplicationId = applicationId,
                                User = user,
                                ActorId = actor.UserId,
                                EvaluatedAt = changedAt,
                            });

                    reason = lifecycle.ChangeRequirement switch
                    {
                        PasswordChangeRequirement.FirstLogin =>
                            PasswordChangeReason.FirstLogin,

                        PasswordChangeRequirement.AdministratorReset =>
                            PasswordChangeReason.AdministratorReset,

                        PasswordChangeRequirement.PasswordExpired =>
                            PasswordChangeReason.PasswordExpired,

                        _ =>
                            PasswordChangeReason.UserChange
                    };
                }

                // Reuse of the current password is rejected with PASSWORD_PREVIOUSLY_USED before
                // the general validator runs. It is detected by rehashing the candidate, since
                // only the stored hash is available.
                if (passwordPolicy.EnablePasswordHistoryCheck &&
                    IsSameAsCurrentPassword(user, password))
                {
                    var validationResult =
                        PasswordPolicyValidationResult.Success();

                    validationResult.Add(
                        PasswordPolicyViolationFactory.Create(
                            "PASSWORD_PREVIOUSLY_USED",
                            null,
                            PasswordPolicyViolationSeverity.Error));

                    throw new PasswordPolicyValidationException(
                        validationResult);
                }

                // The reason computed above goes to the validator, so its rules can tell resets,
                // expiry and ordinary changes apart.
                var validationContext =
                    new PasswordChangeValidationContext
                    {
                        ApplicationId = applicationId,
                        UserId = user.Id,
                        ActorId = actor.UserId,
                        NewPassword = password,
                        Reason = reason,
                        RequestedAt = changedAt,
                    };

                var changeValidationResult =
                    await _passwordChangeValidator.ValidateAsync(validationContext);

                // Only violations of Error severity block the change.
                var messageError = changeValidationResult.Violations?
                    .Where(x => x.Severity == PasswordPolicyViolationSeverity.Error).ToList();

                if (messageError.Any())
                {
                    throw new PasswordPolicyValidationException(
                        changeValidationResult);
                }
            }

            // Each change generates a new salt, so setting the same password again yields a
            // different stored hash.
            user.PasswordSalt = Utils.PasswordCreateSalt();

            user.Password = Utils.PasswordGenerateHmac(
                password,
                user.PasswordSalt);

            // For example, an administrator resets another user while MustChangeAfterReset is
            // true, and ForceChangePassword becomes true. Any self change clears it to false, and
            // with the policy off it is always false.
            user.ForceChangePassword =
                isAdministratorReset &&
                mustChangeAfterAdministratorReset;

            user.LastChangePassword =
                changedAt.UtcDateTime;

            user.MetadataContentObjs ??= new List<MetadataValue>();

            // IsAdminResetPassword is overwritten on every change, while HasLoginAfterReset is set
            // back to "false" only for administrator resets.
            MetadataFieldHelper.UpdateOrInsertMetadata(
                user.MetadataContentObjs,
                "IsAdminResetPassword",
                isAdministratorReset ? "true" : "false",
                GALREVAN.Framework.Entities.Metadata.Enums.MetafieldTypeEnum.Boolean);

            if (isAdministratorReset)
            {
                MetadataFieldHelper.UpdateOrInsertMetadata(
                    user.MetadataContentObjs,
                    "HasLoginAfterReset",
                    "false",
                    GALREVAN.Framework.Entities.Metadata.Enums.MetafieldTypeEnum.Boolean);
            }

            var res =
                await _userRepository.SaveAsync(
                    applicationId,
                    user,
                    actor.UserId);

            // Unlike in CreateAsync, history is written here only when the policy is enabled.
            if (isUsingPasswordPolicy)
            {
                await _userPasswordHistoryService.RecordAsync(
                    applicationId,
                    user.Id,
                    user.Password,
                    user.PasswordSalt,
                    actor.UserId,
                    reason);
            }

            await InterceptAfterUserSaved(
                applicationId,
                res,
                "ChangePassword",
                actor);

            return res;
        }

        /// <summary>
        /// Allows password-less creation for an actor with a non-empty UserId who is a super user,
        /// holds either administrator role or has the create-user right. A null role or right list
        /// counts as no match.
        /// </summary>
        private static bool CanCreateProfileOnly(
            RequestUser actor)
        {
            if (actor is null ||
                actor.UserId == Guid.Empty)
            {
                return false;
            }

            if (actor.IsSuperUser)
            {
                return true;
            }

            bool isAdministrator =
                actor.ListRoles?.Any(role =>
                    string.Equals(
                        role,
                        PasswordPolicyAdministratorRole,
                        StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(
                        role,
                        PasswordPolicyAdministratorRole1,
                        StringComparison.OrdinalIgnoreCase)) == true;

            if (isAdministrator)
            {
                return true;
            }

            return actor.ListRights?.Any(right =>
                string.Equals(
                    right,
                    CreateUserRightCode,
                    StringComparison.OrdinalIgnoreCase)) == true;
        }

        /// <summary>
        /// Hashes the candidate with the user's current salt and compares the result to the stored
        /// hash in fixed time. An empty candidate, hash or salt yields false, which skips the reuse
        /// check, and byte arrays of different lengths also compare as false.
        /// </summary>
        private static bool IsSameAsCurrentPassword(
            IdmUser user,
            string candidatePassword)
        {
            if (string.IsNullOrEmpty(candidatePassword) ||
                string.IsNullOrEmpty(user.Password) ||
                string.IsNullOrEmpty(user.PasswordSalt))
            {
                return false;
            }

            string candidateHash =
                Utils.PasswordGenerateHmac(
                    candidatePassword,
                    user.PasswordSalt);

            byte[] candidateBytes =
                Encoding.UTF8.GetBytes(candidateHash);

            byte[] currentBytes =
                Encoding.UTF8.GetBytes(user.Password);

            return CryptographicOperations.FixedTimeEquals(
                candidateBytes,
                currentBytes);
        }

        /// <summary>
        /// Applies the same super-user and role test as CanCreateProfileOnly, but without the right
        /// code or the UserId check, and role codes must match exactly, including case.
        /// </summary>
        private bool IsPasswordPolicyAdministrator(
            RequestUser actor)
        {
            if (actor is null)
            {
                return false;
            }

            if (actor.IsSuperUser)
            {
                return true;
            }

            if (actor.ListRoles is not null)
            {
                return actor.ListRoles.Any(x =>
                    x == PasswordPolicyAdministratorRole ||
                    x == PasswordPolicyAdministratorRole1);
            }

            return false;
        }

        /// <summary>
        /// Runs before-save interceptors in ascending Order, awaiting each one before starting the
        /// next.
        /// </summary>
        private async Task InterceptBeforeUserSaving(IdmUser? oldUser, IdmUser userEntity)
        {
            var interceptors = _userBeforeSaveInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(oldUser, userEntity);
            }
        }

        /// <summary>
        /// Message overload, called after creation and after a password change.
        /// </summary>
        private async Task InterceptAfterUserSaved(
            Guid applicationId,
            IdmUser idmUser,
            string message,
            RequestUser actor)
        {
            var interceptors = _userAfterSavedInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(
                    applicationId,
                    idmUser,
                    message,
                    actor);
            }
        }

        /// <summary>
        /// Overload that receives a previous and an updated user; CreateAsync passes null as the
        /// previous one.
        /// </summary>
        private async Task InterceptAfterUserSaved(
            Guid applicationId,
            IdmUser idmUser,
            IdmUser updatedUser,
            RequestUser actor)
        {
            var interceptors = _userAfterSavedInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(
                    applicationId,
                    idmUser,
                    updatedUser,
                    actor);
            }
        }

        /// <summary>
        /// Deletion hooks, for a batch of users here and for a single user below, run in the same
        /// ordered, one-at-a-time way.
        /// </summary>
        private async Task InterceptAfterUserDeleted(
            Guid applicationId,
            IEnumerable<IdmUser> deletedUsers,
            RequestUser actor)
        {
            var interceptors = _userAfterDeletedInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(applicationId, deletedUsers, actor);
            }
        }

        private async Task InterceptAfterUserDeleted(
            Guid applicationId,
            IdmUser idmUser,
            RequestUser actor)
        {
            var interceptors = _userAfterDeletedInterceptors.OrderBy(x => x.Order);
            foreach (var interceptor in interceptors)
            {
                await interceptor.Intercept(applicationId, idmUser, actor);
            }
        }
    }
}
