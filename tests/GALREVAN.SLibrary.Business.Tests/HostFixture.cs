using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text;

namespace GALREVAN.SLibrary.Business.Tests;

/// <summary>
/// Starts the host in-process, as `dotnet run --project host` does, on a SQLite database of its
/// own, so tests reach the services the way the host joins them.
/// </summary>
public sealed class HostFixture : WebApplicationFactory<Program>
{
    private readonly string _databaseFile = Path.Combine(Path.GetTempPath(), $"slibrary-test-{Guid.NewGuid():N}.db");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("SqliteStandIn:ConnectionString", $"Data Source={_databaseFile}");
        builder.UseSetting("SqliteStandIn:ResetOnStart", "true");
    }

    /// <summary>The application the host holds (appsettings.json, "Host").</summary>
    public Guid ApplicationId => Guid.Parse("3f2b8c1e-5d4a-4e6f-9a7b-1c2d3e4f5a6b");

    /// <summary>Signs in through POST /api/SignInManager/SignIn; returns the sign-in answer.</summary>
    public Task<(int Status, JToken? Body)> SignInAsync(string userName, string password) =>
        CallAsync("SignInManager", "SignIn", new { applicationId = ApplicationId, model = new { username = userName, password } });

    /// <summary>A client carrying the token of the given user (the host's administrator by default).</summary>
    public async Task<HttpClient> ClientForAsync(string userName = "admin", string password = "Admin@12345")
    {
        var (_, body) = await SignInAsync(userName, password);
        var token = body?["Data"]?["AccessToken"]?.ToString() ?? throw new InvalidOperationException($"Sign-in failed: {body}");
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    /// <summary>A scope over the host's services.</summary>
    public IServiceScope Scope() => Services.CreateScope();

    /// <summary>POST /api/{service}/{method} with a JSON body; returns the status and the parsed answer.</summary>
    public async Task<(int Status, JToken? Body)> CallAsync(string service, string method, object body, HttpClient? client = null)
    {
        client ??= CreateClient();
        var response = await client.PostAsync($"/api/{service}/{method}",
            new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
        var text = await response.Content.ReadAsStringAsync();
        return ((int)response.StatusCode, string.IsNullOrEmpty(text) ? null : JToken.Parse(text));
    }

    /// <summary>POST /api/{service}/{method}; asserts a 200 and gives the answer (JSON null for none).</summary>
    public async Task<JToken> OkAsync(HttpClient client, string service, string method, object body)
    {
        var (status, answer) = await CallAsync(service, method, body, client);
        Assert.True(status == 200, $"{service}/{method} answered {status}: {answer}");
        return answer ?? JValue.CreateNull();
    }

    /// <summary>POST /api/{service}/{method}; asserts a 400 and gives its message.</summary>
    public async Task<string> FailsAsync(HttpClient client, string service, string method, object body)
    {
        var (status, answer) = await CallAsync(service, method, body, client);
        Assert.True(status == 400, $"{service}/{method} answered {status}: {answer}");
        return answer!["message"]!.ToString();
    }

    /// <summary>How long a wait for a background job lasts: long enough for a loaded machine (a wait ends as soon as the effect is there).</summary>
    public static readonly TimeSpan JobWait = TimeSpan.FromMinutes(2);

    /// <summary>Asks again until the answer satisfies done or the wait (JobWait unless given) runs out (background jobs run on the host's Hangfire server).</summary>
    public static async Task<T> EventuallyAsync<T>(Func<Task<T>> probe, Func<T, bool> done, TimeSpan? wait = null)
    {
        var until = DateTime.UtcNow + (wait ?? JobWait);
        while (true)
        {
            var value = await probe();
            if (done(value) || DateTime.UtcNow > until) return value;
            await Task.Delay(100);
        }
    }

    /// <summary>Waits until the host's Hangfire server has had no job enqueued or running for 100 ms; fails the test when the wait runs out.</summary>
    public static async Task JobsIdleAsync()
    {
        var until = DateTime.UtcNow + JobWait;
        for (var idle = 0; idle < 2;)
        {
            var statistics = Hangfire.JobStorage.Current.GetMonitoringApi().GetStatistics();
            idle = statistics.Enqueued + statistics.Processing == 0 ? idle + 1 : 0;
            if (idle == 0 && DateTime.UtcNow > until) Assert.Fail($"Background jobs still enqueued or running after {JobWait}.");
            await Task.Delay(100);
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var path in new[] { _databaseFile, _databaseFile + "-wal", _databaseFile + "-shm" })
            if (File.Exists(path)) File.Delete(path);
    }
}
