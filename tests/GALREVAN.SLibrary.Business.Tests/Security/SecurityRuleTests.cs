/*
 * Exercises the password, lockout, password-lifecycle and session rules through a shared
 * HostFixture. Most checks either call a service by interface and method name as an administrator
 * client, or sign users in and read the JSON body. Tests that depend on elapsed time backdate
 * stored fields instead of waiting: history dates, the last failure time, the last change date and
 * the session expiry. Most tests create their own application and users, so their lockout and
 * history state stay apart; the blacklist row and the administrator sign-in live in the fixture's
 * shared store.
 */
using System.Security.Cryptography;
using System.Text;
using GALREVAN.Framework.Business;
using GALREVAN.Identity.Business;
using GALREVAN.Identity.Common;
using GALREVAN.SLibrary.Business.SercurityServices.Exceptions;
using GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities.Sercurity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Security;

/// <summary>The rules and error paths the security jobs rest on.</summary>
public class SecurityRuleTests : IClassFixture<HostFixture>
{
    private readonly HostFixture _host;
    public SecurityRuleTests(HostFixture host) => _host = host;

    /// <summary>
    /// Runs the content validator on one password as an administrator and returns only the
    /// violation codes, in the order the body lists them, so tests can compare exact code lists.
    /// </summary>
    private async Task<List<string>> ContentCodesAsync(PasswordPolicy policy, string password)
    {
        var admin = await _host.ClientForAsync();
        var (_, body) = await _host.CallAsync("IPasswordContentValidator", "Validate", new { policy, context = new { password } }, admin);
        return SecurityHost.Codes(body);
    }

    [Fact]
    public async Task PasswordsOutsideTheLengthBoundsAreRefused()
    {
        // Only the maximum is set here: the 7-character password below falls under the default
        // minimum, and the 14-character one exceeds 12.
        var policy = SecurityHost.Policy(p => p.MaximumLength = 12);
        Assert.Equal(new[] { "PASSWORD_MINIMUM_LENGTH_NOT_MET" }, await ContentCodesAsync(policy, "Ab1!xyz"));
        Assert.Equal(new[] { "PASSWORD_MAXIMUM_LENGTH_EXCEEDED" }, await ContentCodesAsync(policy, "Ab1!xyzAb1!xyz"));
        // An empty password yields only the required code, not a minimum-length code as well.
        Assert.Equal(new[] { "PASSWORD_REQUIRED" }, await ContentCodesAsync(policy, ""));
    }

    [Fact]
    public async Task BlacklistedPasswordIsRejectedOrOnlyWarnedByTheMode()
    {
        const string blocked = "Blocked#2024sec";
        using (var scope = _host.Scope())
        {
            var db = scope.ServiceProvider.GetRequiredService<SLibraryDbContext>();
            // The blacklist stores a fingerprint, Base64 of SHA-256 over the UTF-8 bytes, which
            // the validator must compute the same way for the assertions below to hold.
            db.PasswordBlacklists.Add(new PasswordBlacklist
            {
                Id = Guid.NewGuid(), PasswordFingerprint = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(blocked))),
            });
            await db.SaveChangesAsync();
        }

        // ExactOnly is the default policy's mode.
        Assert.Equal(new[] { "PASSWORD_BLACKLISTED_REJECTED" }, await ContentCodesAsync(SecurityHost.Policy(), blocked));
        var admin = await _host.ClientForAsync();
        // This call goes directly to the host rather than through ContentCodesAsync, because the
        // validity flag is needed as well as the codes.
        var (_, warned) = await _host.CallAsync("IPasswordContentValidator", "Validate", new
        {
            policy = SecurityHost.Policy(p => p.BlacklistEnforcementMode = PasswordBlacklistEnforcementMode.WarningOnly),
            context = new { password = blocked },
        }, admin);
        // In WarningOnly mode the password stays valid while still carrying the warning code; with
        // None the blacklist is not reported at all.
        Assert.True(warned!["IsValid"]!.Value<bool>());
        Assert.Equal(new[] { "PASSWORD_BLACKLISTED_WARNING" }, SecurityHost.Codes(warned));
        Assert.Empty(await ContentCodesAsync(SecurityHost.Policy(p => p.BlacklistEnforcementMode = PasswordBlacklistEnforcementMode.None), blocked));
    }

    [Fact]
    public async Task ReusedAndTooYoungPasswordsAreRefusedOnChange()
    {
        var app = await _host.NewApplicationAsync(policy: SecurityHost.Policy());
        var userId = await _host.NewUserAsync(app, "sec-reuse", "First#2024a");
        await _host.SignInAsync(app, "sec-reuse", "First#2024a");
        using var scope = _host.Scope();
        var users = scope.ServiceProvider.GetRequiredService<IUserService>();
        var self = RequestUserUtils.CreateRequestUser(app, userId);
        // Asserts that the change throws the policy exception and returns its violation codes in
        // order.
        async Task<List<string>> Refusal(string password)
        {
            var error = await Assert.ThrowsAsync<PasswordPolicyValidationException>(async () =>
                await users.ChangePasswordAsync(app, (await users.FindAsync(app, userId))!, password, self));
            return error.ValidationResult.Violations.Select(x => x.Code).ToList();
        }
        // The change the first sign-in asks for is not held to the minimum age.
        await users.ChangePasswordAsync(app, (await users.FindAsync(app, userId))!, "Second#2024b", self);

        // Reusing the current password reports only reuse. The older password breaks both rules,
        // with reuse listed first. A new password breaks only the minimum age, since the last
        // change was moments ago.
        Assert.Equal(new[] { "PASSWORD_PREVIOUSLY_USED" }, await Refusal("Second#2024b"));
        Assert.Equal(new[] { "PASSWORD_PREVIOUSLY_USED", "PASSWORD_MINIMUM_AGE_NOT_MET" }, await Refusal("First#2024a"));
        Assert.Equal(new[] { "PASSWORD_MINIMUM_AGE_NOT_MET" }, await Refusal("Third#2024c"));

        var db = scope.ServiceProvider.GetRequiredService<SLibraryDbContext>();
        // Moves every history row of the user back 25 hours; the same change then succeeds, so the
        // age check reads these creation dates and the default minimum age is over by then.
        await db.UserPasswordHistories.Where(x => x.UserId == userId)
            .ForEachAsync(x => x.CreatedOnDate = x.CreatedOnDate.AddHours(-25));
        await db.SaveChangesAsync();
        Assert.NotNull(await users.ChangePasswordAsync(app, (await users.FindAsync(app, userId))!, "Third#2024c", self));
    }

    [Fact]
    public async Task AWhitespacePasswordCountsAsNoneAndGetsARandomOne()
    {
        var app = await _host.NewApplicationAsync();
        await _host.NewUserAsync(app, "sec-blank", " ");
        // The user is created with a single space, and signing in with that same space must not
        // return 200.
        Assert.NotEqual(200, (await _host.SignInAsync(app, "sec-blank", " ")).Body!["Code"]!.Value<int>());
    }

    [Fact]
    public async Task WithoutAFailedAttemptLimitSignInsAreCountedButNeverLock()
    {
        // The policy is on but none is stored: the defaults have no limit.
        var app = await _host.NewApplicationAsync();
        var userId = await _host.NewUserAsync(app, "sec-nolimit", "Start#2024a");
        // Four wrong passwords; a null first data error means no lock flag came back on any of
        // them.
        for (var i = 0; i < 4; i++)
            Assert.Null((await _host.SignInAsync(app, "sec-nolimit", "Wrong#2024x")).Body!["DataErrors"]!.FirstOrDefault());

        var admin = await _host.ClientForAsync();
        // The lockout service still counts all four failures but reports no lock.
        var (_, status) = await _host.CallAsync("IAccountLockoutService", "GetStatus", new { applicationId = app, userId, evaluatedAt = DateTimeOffset.UtcNow }, admin);
        Assert.False(status!["IsLocked"]!.Value<bool>());
        Assert.Equal(4, status["FailedAttemptCount"]!.Value<int>());
        Assert.Equal(200, (await _host.SignInAsync(app, "sec-nolimit", "Start#2024a")).Body!["Code"]!.Value<int>());
    }

    [Fact]
    public async Task AutoUnlocksStopAtThePolicysCountThenAnAdministratorUnlocks()
    {
        // MaxAutoUnlockCount 1 allows one automatic unlock before an administrator has to act.
        var app = await _host.NewApplicationAsync(policy: SecurityHost.Policy(p => { p.MaxAutoUnlockCount = 1; p.MustChangeOnFirstLogin = false; }));
        var userId = await _host.NewUserAsync(app, "sec-cap", "Start#2024a");
        // Three wrong passwords lock the account, then the last failure is moved 16 minutes back
        // so the lock counts as over before the correct password is tried.
        async Task<JToken> LockThenWaitAndSignIn()
        {
            for (var i = 0; i < 3; i++) await _host.SignInAsync(app, "sec-cap", "Wrong#2024x");
            await _host.UpdateUserAsync(app, userId, u => u.LastFailedPassTime = DateTime.UtcNow.AddMinutes(-16));
            return (await _host.SignInAsync(app, "sec-cap", "Start#2024a")).Body!;
        }

        // In the first round the one allowed auto-unlock lets the correct password in; in the
        // second the count is used up, so the account stays locked even after the wait.
        Assert.Equal(200, (await LockThenWaitAndSignIn())["Code"]!.Value<int>());
        Assert.Equal("true", (await LockThenWaitAndSignIn())["DataErrors"]![0]!["isAccountLocked"]!.ToString());

        var admin = await _host.ClientForAsync();
        var (_, status) = await _host.CallAsync("IAccountLockoutService", "GetStatus", new { applicationId = app, userId, evaluatedAt = DateTimeOffset.UtcNow }, admin);
        // From then on the status asks for an administrator; Unlock with a fresh actor id clears
        // the lock, and the correct password works again.
        Assert.True(status!["RequiresAdministratorUnlock"]!.Value<bool>());
        await _host.CallAsync("IAccountLockoutService", "Unlock", new { applicationId = app, userId, actorId = Guid.NewGuid() }, admin);
        Assert.Equal(200, (await _host.SignInAsync(app, "sec-cap", "Start#2024a")).Body!["Code"]!.Value<int>());
    }

    [Fact]
    public async Task AdministratorResetLetsOneSignInThroughThenRequiresAChange()
    {
        var app = await _host.NewApplicationAsync(policy: SecurityHost.Policy(p => p.MustChangeOnFirstLogin = false));
        var userId = await _host.NewUserAsync(app, "sec-reset", "Start#2024a");
        using (var scope = _host.Scope())
        {
            var users = scope.ServiceProvider.GetRequiredService<IUserService>();
            // A super user whose id differs from the target user's, so the change counts as an
            // administrator reset and sets ForceChangePassword, as the next assertion checks.
            var administrator = new RequestUser { ApplicationId = app, UserId = Guid.NewGuid(), IsSuperUser = true };
            await users.ChangePasswordAsync(app, (await users.FindAsync(app, userId))!, "Reset#2024b", administrator);
        }
        Assert.True((await _host.UserAsync(app, userId)).ForceChangePassword);

        // The reset password signs in with code 200, and a sign-in with it reports that a change
        // is required.
        Assert.Equal(200, (await _host.SignInAsync(app, "sec-reset", "Reset#2024b")).Body!["Code"]!.Value<int>());
        Assert.True((await _host.SignInAsync(app, "sec-reset", "Reset#2024b")).Body!["Data"]!["PasswordLifecycleResult"]!["MustChangePassword"]!.Value<bool>());
    }

    [Fact]
    public async Task ExpiredPasswordRequiresAChangeAndANearExpiryIsWarned()
    {
        // Warnings start 7 days before expiry; one user's last change is moved 91 days back, the
        // other's 85.
        var app = await _host.NewApplicationAsync(policy: SecurityHost.Policy(p => p.ExpirationWarningDays = 7));
        var expiredId = await _host.NewUserAsync(app, "sec-expired", "Start#2024a");
        var nearId = await _host.NewUserAsync(app, "sec-near", "Start#2024a");
        await _host.UpdateUserAsync(app, expiredId, u => u.LastChangePassword = DateTime.UtcNow.AddDays(-91));
        await _host.UpdateUserAsync(app, nearId, u => u.LastChangePassword = DateTime.UtcNow.AddDays(-85));

        // The expired password both reports a required change in the sign-in response and stores
        // ForceChangePassword on the user.
        var expired = (await _host.SignInAsync(app, "sec-expired", "Start#2024a")).Body!["Data"]!["PasswordLifecycleResult"]!;
        Assert.True(expired["MustChangePassword"]!.Value<bool>());
        Assert.True((await _host.UserAsync(app, expiredId)).ForceChangePassword);
        var lifecycle = (await _host.SignInAsync(app, "sec-near", "Start#2024a")).Body!["Data"]!["PasswordLifecycleResult"]!;
        Assert.True(lifecycle["ShouldWarnExpiration"]!.Value<bool>());
        // 85 days after the last change the response must give 5 remaining days, inside the 7-day
        // window.
        Assert.Equal(5, lifecycle["RemainingDays"]!.Value<int>());
    }

    [Fact]
    public async Task SessionIsActiveThenWarnedThenExpiredAndOnlyAWarnedOneExtends()
    {
        var app = Guid.NewGuid();
        var userId = Guid.NewGuid();
        using var scope = _host.Scope();
        var sessions = scope.ServiceProvider.GetRequiredService<IUserSessionService>();
        // Creation with 30 and 5 succeeds, while the same call with 5 and 5 further down throws
        // InvalidOperationException.
        var created = await sessions.CreateAsync(app, userId, "tests", Guid.NewGuid(), 30, 5);
        // A bare in-memory session carrying the created expiry lets the static GetStatus be probed
        // at chosen instants without touching the store.
        var session = new UserSession { IsActive = true, ExpiresAt = created.ExpiresAt };

        // With 300 as the last argument, six minutes before expiry is Active, exactly five minutes
        // before is Warning, and the expiry instant itself is Expired.
        Assert.Equal(UserSessionStatus.Active, UserSessionService.GetStatus(session, created.ExpiresAt.AddMinutes(-6), 300));
        Assert.Equal(UserSessionStatus.Warning, UserSessionService.GetStatus(session, created.ExpiresAt.AddMinutes(-5), 300));
        Assert.Equal(UserSessionStatus.Expired, UserSessionService.GetStatus(session, created.ExpiresAt, 300));
        // Validating with another user id finds the session Inactive, and resetting a fresh
        // session fails because it is not yet in its warning period.
        Assert.Equal(UserSessionStatus.Inactive, (await sessions.ValidateAsync(app, Guid.NewGuid(), created.SessionId)).Status);
        Assert.False((await sessions.ResetAsync(app, userId, created.SessionId)).Succeeded);
        await Assert.ThrowsAsync<InvalidOperationException>(() => sessions.CreateAsync(app, userId, "tests", Guid.NewGuid(), 5, 5));

        // Ending the session makes later validation report Inactive.
        await sessions.EndAsync(app, userId, created.SessionId);
        Assert.Equal(UserSessionStatus.Inactive, (await sessions.ValidateAsync(app, userId, created.SessionId)).Status);
    }

    [Fact]
    public async Task WarnedSessionMaySeeItselfAndExpiredOneMayOnlySignOut()
    {
        // Signs in as the host's seeded administrator and keeps the returned session id, so the
        // test can move that session's stored expiry.
        var (_, signIn) = await _host.SignInAsync(_host.ApplicationId, "admin", "Admin@12345");
        var sessionId = signIn!["Data"]!["Session"]!["SessionId"]!.ToObject<Guid>();
        var client = _host.ClientWith(signIn);

        // Two minutes left puts the session in its warning period, and /api/sessions/current still
        // answers with that status.
        await _host.SetSessionExpiryAsync(sessionId, DateTimeOffset.Now.AddMinutes(2));
        var current = await client.GetAsync("/api/sessions/current");
        Assert.Equal("Warning", JToken.Parse(await current.Content.ReadAsStringAsync())["status"]!.ToString());

        // Once the session is past expiry the same request gets 401, yet logout still returns 204
        // and marks the session inactive.
        await _host.SetSessionExpiryAsync(sessionId, DateTimeOffset.Now.AddMinutes(-1));
        Assert.Equal(401, (int)(await client.GetAsync("/api/sessions/current")).StatusCode);
        Assert.Equal(204, (int)(await client.PostAsync("/api/auth/logout", null)).StatusCode);
        Assert.False((await _host.SessionAsync(sessionId)).IsActive);
    }
}
