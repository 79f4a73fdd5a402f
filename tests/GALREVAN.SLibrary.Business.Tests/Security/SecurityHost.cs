using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Dictionary.DB;
using GALREVAN.Dictionary.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Constants.Constants;
using GALREVAN.Identity.Business.Services;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.SLibrary.Business.SercurityServices;
using GALREVAN.SLibrary.Business.SercurityServices.Model;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities.Sercurity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace GALREVAN.SLibrary.Business.Tests.Security;

/// <summary>
/// What the security tests do through the host: applications of their own (the policy switch is a
/// per-application system parameter), users created and signed in through the endpoint, and the
/// clock moved by rewriting stored times.
/// </summary>
internal static class SecurityHost
{
    public const string PolicySwitch = "galrevan-AdminSetting-PasswordPolicyActiveStatus";

    public static RequestUser System(Guid applicationId) =>
        new() { ApplicationId = applicationId, UserId = UserConstants.InternalSystemUserId, UserName = "system", IsSuperUser = true };

    /// <summary>The policy the tests store: 8-64 characters of four kinds, 3 failed sign-ins lock for 15 minutes.</summary>
    public static PasswordPolicyRequestModel Policy(Action<PasswordPolicyRequestModel>? change = null)
    {
        var policy = new PasswordPolicyRequestModel
        {
            Code = "SEC_POLICY", Name = "Security tests",
            MinimumLength = 8, MaximumLength = 64,
            RequireUppercase = true, RequireLowercase = true, RequireDigit = true, RequireSpecialCharacter = true,
            ExpirationDays = 90, EnablePasswordHistoryCheck = true, BlacklistEnforcementMode = PasswordBlacklistEnforcementMode.ExactOnly,
            MustChangeOnFirstLogin = true, MustChangeAfterReset = true, MinimumPasswordAgeHours = 24,
            MaxFailedLoginAttempts = 3, LockoutDurationMinutes = 15, AllowAutoUnlock = true, MaxAutoUnlockCount = 2,
        };
        change?.Invoke(policy);
        return policy;
    }

    /// <summary>
    /// A new application saved through the ApplicationMng stand-in (so it is seeded), with the
    /// password policy switched on and the given policy stored, when asked for.
    /// </summary>
    public static async Task<Guid> NewApplicationAsync(this HostFixture host, bool policyActive = true, PasswordPolicyRequestModel? policy = null)
    {
        using var scope = host.Scope();
        var code = "sec-" + Guid.NewGuid().ToString("N")[..10];
        var application = await scope.ServiceProvider.GetRequiredService<GALREVAN.ApplicationMng.Business.IApplicationService>()
            .SaveAsync(new SystemApplication { Code = code, Name = code }, System(Guid.Empty));
        if (policyActive) await host.SetParameterAsync(application.Id, PolicySwitch, "true");
        if (policy != null)
            await scope.ServiceProvider.GetRequiredService<IPasswordPolicyService>().SaveAsync(application.Id, UserConstants.InternalSystemUserId, policy);
        return application.Id;
    }

    /// <summary>Stores a system parameter of one application (the Dictionary stand-in reads it before the global one).</summary>
    public static async Task SetParameterAsync(this HostFixture host, Guid applicationId, string key, string value)
    {
        using var scope = host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<DictionaryStandInDbContext>();
        var row = await db.SysParams.FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Key == key);
        if (row == null) db.SysParams.Add(row = new SysParam { Id = Guid.NewGuid(), ApplicationId = applicationId, Key = key });
        row.Value = value;
        await db.SaveChangesAsync();
    }

    /// <summary>Creates a user through POST /api/IUserService/Create as the host's administrator; returns the status and answer.</summary>
    public static async Task<(int Status, JToken? Body)> CreateUserAsync(this HostFixture host, Guid applicationId, string userName, string password)
    {
        var admin = await host.ClientForAsync();
        return await host.CallAsync("IUserService", "Create", new { applicationId, model = new { userName, name = userName, password } }, admin);
    }

    public static async Task<Guid> NewUserAsync(this HostFixture host, Guid applicationId, string userName, string password)
    {
        var (status, body) = await host.CreateUserAsync(applicationId, userName, password);
        Assert.True(status == 200, body?.ToString());
        return body!["Id"]!.ToObject<Guid>();
    }

    public static Task<(int Status, JToken? Body)> SignInAsync(this HostFixture host, Guid applicationId, string userName, string password) =>
        host.CallAsync("SignInManager", "SignIn", new { applicationId, model = new { username = userName, password } });

    /// <summary>A client carrying the token of a successful sign-in.</summary>
    public static HttpClient ClientWith(this HostFixture host, JToken? signIn)
    {
        var token = signIn?["Data"]?["AccessToken"]?.ToString() ?? throw new InvalidOperationException($"Sign-in failed: {signIn}");
        var client = host.CreateClient();
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    public static async Task<IdmUser> UserAsync(this HostFixture host, Guid applicationId, Guid userId)
    {
        using var scope = host.Scope();
        return (await scope.ServiceProvider.GetRequiredService<IUserRepository>().FindAsync(applicationId, userId))!;
    }

    /// <summary>Changes the stored user (e.g. moves its times back), as time passing would.</summary>
    public static async Task UpdateUserAsync(this HostFixture host, Guid applicationId, Guid userId, Action<IdmUser> change)
    {
        using var scope = host.Scope();
        var users = scope.ServiceProvider.GetRequiredService<IUserRepository>();
        var user = (await users.FindAsync(applicationId, userId))!;
        change(user);
        await users.SaveAsync(applicationId, user, userId);
    }

    public static async Task<UserSession> SessionAsync(this HostFixture host, Guid sessionId)
    {
        using var scope = host.Scope();
        return await scope.ServiceProvider.GetRequiredService<SLibraryDbContext>().UserSessions.AsNoTracking().FirstAsync(x => x.Id == sessionId);
    }

    public static async Task SetSessionExpiryAsync(this HostFixture host, Guid sessionId, DateTimeOffset expiresAt)
    {
        using var scope = host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<SLibraryDbContext>();
        (await db.UserSessions.FirstAsync(x => x.Id == sessionId)).ExpiresAt = expiresAt;
        await db.SaveChangesAsync();
    }

    /// <summary>The codes of a validation result as the endpoint writes it.</summary>
    public static List<string> Codes(JToken? result) =>
        result?["Violations"]?.Select(x => x["Code"]!.ToString()).ToList() ?? new List<string>();
}

/// <summary>Keeps what the host logs under one category, to read audit events back.</summary>
internal sealed class CapturingLoggerProvider(string category) : ILoggerProvider
{
    public ConcurrentQueue<string> Messages { get; } = new();

    public ILogger CreateLogger(string categoryName) => new Logger(categoryName == category ? Messages : null);

    public void Dispose() { }

    private sealed class Logger(ConcurrentQueue<string>? messages) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => messages != null;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            messages?.Enqueue(formatter(state, exception));
    }
}
