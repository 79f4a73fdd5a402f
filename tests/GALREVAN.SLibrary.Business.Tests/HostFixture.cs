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

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        foreach (var path in new[] { _databaseFile, _databaseFile + "-wal", _databaseFile + "-shm" })
            if (File.Exists(path)) File.Delete(path);
    }
}
