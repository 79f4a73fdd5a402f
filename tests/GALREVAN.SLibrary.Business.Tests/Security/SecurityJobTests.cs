/*
 * Exercises the security services end to end through the host, mostly by HTTP calls to its service
 * endpoints and sometimes by resolving a service inside a scope. Most tests make an application of
 * their own with SecurityHost.NewApplicationAsync, which can switch the password policy on and
 * store the policy from SecurityHost.Policy (3 failed sign-ins lock for 15 minutes, and the first
 * sign-in forces a change). Passing time is simulated by rewriting stored times of users and
 * sessions. Scheduled jobs are started with Hangfire's Trigger and then polled for with
 * EventuallyAsync.
 */
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Common;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.Models.UserModels;
using GALREVAN.Framework.Common;
using GALREVAN.OrderService.Business;
using GALREVAN.SLibrary.Business.SercurityServices.UserPasswordHistories;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Business.User;
using GALREVAN.UsersMng.DB;
using GALREVAN.WidgetMng.DB;
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Security;

/// <summary>Each job of the security area, run through the host as it joins the services.</summary>
public class SecurityJobTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public SecurityJobTests(HostFixture host) => _host = host;

    [Fact]
    public async Task PasswordPolicyIsReadSavedAndRestoredPerApplication()
    {
        var app = await _host.NewApplicationAsync();
        var admin = await _host.ClientForAsync();
        var actorId = Guid.NewGuid();

        // With no policy saved, Get answers with the default, coded DEFAULT_PASSWORD_POLICY.
        var (_, unsaved) = await _host.CallAsync("IPasswordPolicyService", "Get", new { applicationId = app, actorId }, admin);
        Assert.Equal("DEFAULT_PASSWORD_POLICY", unsaved!["Code"]!.ToString());
        var (_, saved) = await _host.CallAsync("IPasswordPolicyService", "Save", new { applicationId = app, actorId, request = SecurityHost.Policy() }, admin);
        var (_, read) = await _host.CallAsync("IPasswordPolicyService", "Get", new { applicationId = app, actorId }, admin);
        // The Id returned by Save comes back from Get, so the stored row is the one read.
        Assert.Equal(saved!["Id"], read!["Id"]);
        Assert.Equal(3, read["MaxFailedLoginAttempts"]!.Value<int>());

        // RestoreDefault keeps the row's Id but gives it the default code and sets
        // MaxFailedLoginAttempts to null.
        var (_, restored) = await _host.CallAsync("IPasswordPolicyService", "RestoreDefault", new { applicationId = app, actorId, rowVersion = "" }, admin);
        Assert.Equal(saved["Id"], restored!["Id"]);
        Assert.Equal("DEFAULT_PASSWORD_POLICY", restored["Code"]!.ToString());
        Assert.Equal(JTokenType.Null, restored["MaxFailedLoginAttempts"]!.Type);

        // A lockout time with lockout off is refused, and nothing changes.
        var (refused, _) = await _host.CallAsync("IPasswordPolicyService", "Save", new
        {
            applicationId = app, actorId, request = SecurityHost.Policy(p => p.MaxFailedLoginAttempts = null),
        }, admin);
        // The refused policy still carries LockoutDurationMinutes of 15 from Policy() while its
        // MaxFailedLoginAttempts is null.
        Assert.Equal(400, refused);
    }

    [Fact]
    public async Task ContentRulesReportEveryViolationOfThePolicy()
    {
        var admin = await _host.ClientForAsync();
        // Only ! and ? count as special characters for this check.
        var policy = SecurityHost.Policy(p => p.SpecialCharactersForComposition = "!?");
        async Task<JToken?> Validate(string password) =>
            (await _host.CallAsync("IPasswordContentValidator", "Validate", new { policy, context = new { password } }, admin)).Body;

        // Has an uppercase L, lower case letters, digits and !, which is in the set.
        var valid = await Validate("Library!2024");
        Assert.True(valid!["IsValid"]!.Value<bool>());
        // library@2024 lacks an uppercase letter and its @ is outside the set, so both codes come
        // back, in this order, rather than just the first.
        Assert.Equal(new[] { "PASSWORD_UPPERCASE_REQUIRED", "PASSWORD_SPECIAL_CHARACTER_REQUIRED" }, SecurityHost.Codes(await Validate("library@2024")));
    }

    [Fact]
    public async Task RegistrationCheckUsesTheApplicationsEffectivePolicy()
    {
        // No policy stored: the defaults hold, whose special characters are no custom set.
        var app = await _host.NewApplicationAsync();
        var admin = await _host.ClientForAsync();
        // No policy is passed here, unlike the content check above; only the application, an actor
        // and the password.
        async Task<JToken?> Validate(string password) =>
            (await _host.CallAsync("IRegistrationPasswordValidator", "Validate", new { context = new { applicationId = app, actorId = Guid.NewGuid(), password } }, admin)).Body;

        // The # in Reader#2024 passes as a special character.
        Assert.Empty(SecurityHost.Codes(await Validate("Reader#2024")));
        // reader2024 has neither an uppercase letter nor a special character.
        Assert.Equal(new[] { "PASSWORD_UPPERCASE_REQUIRED", "PASSWORD_SPECIAL_CHARACTER_REQUIRED" }, SecurityHost.Codes(await Validate("reader2024")));
    }

    [Fact]
    public async Task PasswordChangeAfterTheFirstSignInIsCheckedAndRecorded()
    {
        // The stored policy has MustChangeOnFirstLogin, history checking and a 24-hour minimum
        // password age.
        var app = await _host.NewApplicationAsync(policy: SecurityHost.Policy());
        var userId = await _host.NewUserAsync(app, "sec-change", "Start#2024a");
        Assert.Equal(200, (await _host.SignInAsync(app, "sec-change", "Start#2024a")).Body!["Code"]!.Value<int>());

        using (var scope = _host.Scope())
        {
            var users = scope.ServiceProvider.GetRequiredService<IUserService>();
            var user = (await users.FindAsync(app, userId))!;
            // The change goes through IUserService in a scope, with the user acting on itself.
            await users.ChangePasswordAsync(app, user, "Second#2024b", RequestUserUtils.CreateRequestUser(app, userId));
            // The user's history rows, oldest first; two are expected, both with ChangedReason
            // FirstLogin.
            var history = await scope.ServiceProvider.GetRequiredService<SLibraryDbContext>().UserPasswordHistories
                .Where(x => x.UserId == userId).OrderBy(x => x.CreatedOnDate).Select(x => x.ChangedReason).ToListAsync();
            Assert.Equal(new[] { "FirstLogin", "FirstLogin" }, history);
        }
        // After the change the user no longer has to change its password, and the new password
        // signs in, although the 24-hour minimum age has not passed since creation.
        Assert.False((await _host.UserAsync(app, userId)).ForceChangePassword);
        Assert.Equal(200, (await _host.SignInAsync(app, "sec-change", "Second#2024b")).Body!["Code"]!.Value<int>());
    }

    [Fact]
    public async Task PasswordHistoryKnowsTheLastPasswordsAndTheirAge()
    {
        // Freshly generated application and user ids; the history service is called directly.
        var app = Guid.NewGuid();
        var userId = Guid.NewGuid();
        using var scope = _host.Scope();
        var history = scope.ServiceProvider.GetRequiredService<IUserPasswordHistoryService>();
        var salt = Utils.PasswordCreateSalt();
        // The entry holds the HMAC of the password with a new salt, not the password itself.
        await history.RecordAsync(app, userId, Utils.PasswordGenerateHmac("Old#2024a", salt), salt, userId, PasswordChangeReason.UserChange);

        // The check is given the plain password and answers true only for the one recorded.
        Assert.True(await history.IsPasswordPreviouslyUsedAsync(app, userId, "Old#2024a", 3));
        Assert.False(await history.IsPasswordPreviouslyUsedAsync(app, userId, "New#2024b", 3));
        // The entry was recorded just now, so 24 hours have not passed; checked 25 hours ahead,
        // they have.
        Assert.False(await history.IsMinimumAgeSatisfiedAsync(app, userId, 24, DateTimeOffset.UtcNow));
        Assert.True(await history.IsMinimumAgeSatisfiedAsync(app, userId, 24, DateTimeOffset.UtcNow.AddHours(25)));
    }

    [Fact]
    public async Task FirstSignInIsLetThroughThenAChangeIsRequired()
    {
        var app = await _host.NewApplicationAsync(policy: SecurityHost.Policy());
        var userId = await _host.NewUserAsync(app, "sec-first", "Start#2024a");

        Assert.Equal(200, (await _host.SignInAsync(app, "sec-first", "Start#2024a")).Body!["Code"]!.Value<int>());
        // A second sign-in with the same password is flagged MustChangePassword in
        // PasswordLifecycleResult.
        Assert.True((await _host.SignInAsync(app, "sec-first", "Start#2024a")).Body!["Data"]!["PasswordLifecycleResult"]!["MustChangePassword"]!.Value<bool>());

        using (var scope = _host.Scope())
        {
            var users = scope.ServiceProvider.GetRequiredService<IUserService>();
            await users.ChangePasswordAsync(app, (await users.FindAsync(app, userId))!, "Second#2024b", RequestUserUtils.CreateRequestUser(app, userId));
        }
        Assert.Equal(200, (await _host.SignInAsync(app, "sec-first", "Second#2024b")).Body!["Code"]!.Value<int>());
    }

    [Fact]
    public async Task TooManyWrongPasswordsLockTheAccountUntilTheLockoutEnds()
    {
        var app = await _host.NewApplicationAsync(policy: SecurityHost.Policy());
        var userId = await _host.NewUserAsync(app, "sec-lock", "Start#2024a");

        // Attempts one and two with a wrong password return no DataErrors entry.
        for (var i = 0; i < 2; i++)
            Assert.Null((await _host.SignInAsync(app, "sec-lock", "Wrong#2024x")).Body!["DataErrors"]!.FirstOrDefault());
        // The third wrong attempt reaches MaxFailedLoginAttempts of 3 and locks the account.
        var (_, locked) = await _host.SignInAsync(app, "sec-lock", "Wrong#2024x");
        Assert.Equal("true", locked!["DataErrors"]![0]!["isAccountLocked"]!.ToString());
        // While locked, even the right password is refused, and the user is marked inactive.
        var (_, stillLocked) = await _host.SignInAsync(app, "sec-lock", "Start#2024a");
        Assert.Equal("true", stillLocked!["DataErrors"]![0]!["isAccountLocked"]!.ToString());
        Assert.False((await _host.UserAsync(app, userId)).IsActive);

        // Moving the last failure 16 minutes back passes the 15-minute lockout; with auto unlock
        // allowed, the right password then signs in, reactivating the user and zeroing its failure
        // count.
        await _host.UpdateUserAsync(app, userId, u => u.LastFailedPassTime = DateTime.UtcNow.AddMinutes(-16));
        Assert.Equal(200, (await _host.SignInAsync(app, "sec-lock", "Start#2024a")).Body!["Code"]!.Value<int>());
        var user = await _host.UserAsync(app, userId);
        Assert.True(user.IsActive);
        Assert.Equal(0, user.FailedPassCount);
    }

    [Fact]
    public async Task SessionValidationAnswersAsTheSessionAges()
    {
        // The policy switch is left off and no policy is stored.
        var app = await _host.NewApplicationAsync(policyActive: false);
        var userId = await _host.NewUserAsync(app, "sec-session", "Start#2024a");
        var (_, signIn) = await _host.SignInAsync(app, "sec-session", "Start#2024a");
        // The session id comes from the sign-in answer, and the client carries its access token.
        var sessionId = signIn!["Data"]!["Session"]!["SessionId"]!.ToObject<Guid>();
        var client = _host.ClientWith(signIn);
        Task<(int Status, JToken? Body)> Call() =>
            _host.CallAsync("IPasswordPolicyService", "Get", new { applicationId = app, actorId = userId }, client);

        Assert.Equal(200, (await Call()).Status);

        // Expiry two minutes ahead gives 403 with SESSION_WARNING; posting to the reset endpoint
        // makes the session Active again, and calls succeed.
        await _host.SetSessionExpiryAsync(sessionId, DateTimeOffset.Now.AddMinutes(2));
        var (warned, warning) = await Call();
        Assert.Equal(403, warned);
        Assert.Equal("SESSION_WARNING", warning!["error"]!.ToString());
        var reset = await client.PostAsync("/api/sessions/current/reset", null);
        Assert.Equal("Active", JToken.Parse(await reset.Content.ReadAsStringAsync())["status"]!.ToString());
        Assert.Equal(200, (await Call()).Status);

        // Expiry a minute past gives 401 with SESSION_EXPIRED.
        await _host.SetSessionExpiryAsync(sessionId, DateTimeOffset.Now.AddMinutes(-1));
        var (expired, expiry) = await Call();
        Assert.Equal(401, expired);
        Assert.Equal("SESSION_EXPIRED", expiry!["error"]!.ToString());
    }

    [Fact]
    public async Task SignInOpensASessionAndSignOutEndsIt()
    {
        var app = await _host.NewApplicationAsync(policyActive: false);
        var userId = await _host.NewUserAsync(app, "sec-signout", "Start#2024a");
        var (_, signIn) = await _host.SignInAsync(app, "sec-signout", "Start#2024a");
        var sessionId = signIn!["Data"]!["Session"]!["SessionId"]!.ToObject<Guid>();
        var client = _host.ClientWith(signIn);
        // Sign-in leaves an active session row and sets the user's LastLoginDate.
        Assert.True((await _host.SessionAsync(sessionId)).IsActive);
        Assert.NotNull((await _host.UserAsync(app, userId)).LastLoginDate);

        // Sign-out takes an empty body and ends the session of the client's token.
        Assert.Equal(200, (await _host.CallAsync("SignInManager", "SignOut", new { }, client)).Status);
        Assert.False((await _host.SessionAsync(sessionId)).IsActive);
        Assert.NotNull((await _host.UserAsync(app, userId)).LastLogoutDate);
        // The same token is then refused with 401 and SESSION_INACTIVE.
        var (status, body) = await _host.CallAsync("IPasswordPolicyService", "Get", new { applicationId = app, actorId = userId }, client);
        Assert.Equal(401, status);
        Assert.Equal("SESSION_INACTIVE", body!["error"]!.ToString());
    }

    [Fact]
    public async Task UserCreatedUnderThePolicyGetsItsHistoryAndItsReaderLists()
    {
        var app = await _host.NewApplicationAsync(policy: SecurityHost.Policy());
        // A four-letter password is refused with 400 and the message below.
        var (weak, refusal) = await _host.CreateUserAsync(app, "sec-weak", "weak");
        Assert.Equal(400, weak);
        Assert.Equal("Password does not satisfy the configured policy.", refusal!["message"]!.ToString());

        var userId = await _host.NewUserAsync(app, "sec-reader", "Reader#2024");
        // The new user is created with ForceChangePassword set.
        Assert.True((await _host.UserAsync(app, userId)).ForceChangePassword);
        // A user name differing only in letter case is refused with 400.
        Assert.Equal(400, (await _host.CreateUserAsync(app, "SEC-READER", "Reader#2024")).Status);

        await _host.SignInAsync(app, "sec-reader", "Reader#2024");
        using var scope = _host.Scope();
        var orders = scope.ServiceProvider.GetRequiredService<IOrderGroupRepository>();
        // The Wishlist cart is looked up after the first sign-in, by the user id as a string, and
        // its order group must have 3 order forms.
        var wishlist = await orders.FindCartIdByUserAsync(app, "Wishlist", userId.ToString());
        Assert.NotNull(wishlist);
        Assert.Equal(3, (await orders.FindOrderGroupDetailAsync(app, wishlist!.Value)).OrderForms.Count);
    }

    [Fact]
    public void IdentityMailsCarryTheLibrarySubjects()
    {
        using var scope = _host.Scope();
        var builder = scope.ServiceProvider.GetRequiredService<IIdentityEmailBuilder>();
        Assert.IsType<LibraryIdentityEmailBuilder>(builder);
        // The builder resolved is the library one, and the recover-password subject is compared
        // with a fixed text even though en is passed as the language.
        Assert.Equal("Thư viện - Đặt lại mật khẩu của bạn", builder.BuildRecoverPasswordEmailSubject(_host.ApplicationId, new UserBaseModel(), "en"));
    }

    [Fact]
    public async Task ScheduledInactiveAccountScanLocksAnIdleUser()
    {
        // Uses the host's own application, since the job triggered below is named after it.
        var app = _host.ApplicationId;
        var idleId = await _host.NewUserAsync(app, "sec-idle", "Start#2024a");
        var activeId = await _host.NewUserAsync(app, "sec-active", "Start#2024a");
        // 40 days idle is over the 30-day limit set below; 5 days is not.
        await _host.UpdateUserAsync(app, idleId, u => u.LastActivityDate = DateTime.UtcNow.AddDays(-40));
        await _host.UpdateUserAsync(app, activeId, u => u.LastActivityDate = DateTime.UtcNow.AddDays(-5));
        await _host.SetParameterAsync(app, "ENABLE_INACTIVE_ACCOUNT_LOCK", "true");
        await _host.SetParameterAsync(app, "MAXIMUM_INACTIVE_DAYS", "30");

        // Trigger only starts the job, so the test polls until the idle user turns inactive.
        _host.Services.GetRequiredService<IRecurringJobManager>().Trigger($"inactive-account-scan-{app}");
        await HostFixture.EventuallyAsync(() => _host.UserAsync(app, idleId), u => u.IsActive == false);

        var idle = await _host.UserAsync(app, idleId);
        Assert.False(idle.IsActive);
        // The lock also leaves a LockReason entry in the user's metadata.
        Assert.Contains(idle.MetadataContentObjs!, x => x.FieldName == "LockReason");
        Assert.True((await _host.UserAsync(app, activeId)).IsActive);
    }

    [Fact]
    public async Task EachSignInAttemptIsAudited()
    {
        var app = await _host.NewApplicationAsync(policyActive: false);
        await _host.NewUserAsync(app, "sec-audit", "Start#2024a");
        // Only messages logged under this category are kept, and only those logged after the
        // provider is added.
        var capture = new CapturingLoggerProvider("GALREVAN.Framework.Logging.LoggingService");
        _host.Services.GetRequiredService<ILoggerFactory>().AddProvider(capture);

        await _host.SignInAsync(app, "sec-audit", "Start#2024a");
        await _host.SignInAsync(app, "sec-audit", "Wrong#2024x");

        // One message for the successful attempt and one for the wrong-password attempt, each with
        // the user name in brackets.
        Assert.Contains(capture.Messages, x => x.Contains("Đăng nhập thành công [sec-audit]"));
        Assert.Contains(capture.Messages, x => x.Contains("Đăng nhập thất bại-IncorrectPassword [sec-audit]"));
    }

    [Fact]
    public async Task NewApplicationIsSeededFromTheBundledFiles()
    {
        var app = await _host.NewApplicationAsync(policyActive: false);
        using var scope = _host.Scope();
        var identity = scope.ServiceProvider.GetRequiredService<IdentityStandInDbContext>();
        // Seeding gives the new application right A002, and the QTHT role is mapped to it.
        Assert.Contains(await identity.IdmRights.Where(x => x.ApplicationId == app).Select(x => x.Code).ToListAsync(), x => x == "A002");
        var admins = await identity.IdmRoles.Where(x => x.ApplicationId == app && x.Code == "QTHT").Select(x => x.Id).SingleAsync();
        Assert.Contains(await identity.IdmRoleMapRights.Where(x => x.RoleId == admins).Select(x => x.RightCode).ToListAsync(), x => x == "A002");
        // Three navigation rows are expected, and by Kind one layout, three page templates, two
        // module definitions and two portal navigations.
        Assert.Equal(3, await scope.ServiceProvider.GetRequiredService<UsersMngStandInDbContext>().Navigations.CountAsync(x => x.ApplicationId == app));
        var widgets = await scope.ServiceProvider.GetRequiredService<WidgetMngStandInDbContext>().WidgetImportItems
            .Where(x => x.ApplicationId == app).GroupBy(x => x.Kind).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count);
        // Page contents go through the template importer, as the seeder calls it.
        Assert.Equal(new Dictionary<string, int> { ["Layout"] = 1, ["PageContentTemplate"] = 3, ["ModuleDefinition"] = 2, ["PortalNavigation"] = 2 }, widgets);
        // The host's own application was seeded at start.
        Assert.True(await identity.IdmRights.AnyAsync(x => x.ApplicationId == _host.ApplicationId));
    }
}
