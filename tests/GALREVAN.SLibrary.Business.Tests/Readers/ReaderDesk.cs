using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Readers;

/// <summary>Calls of the reader area through the host, as the signed-in administrator.</summary>
internal sealed class ReaderDesk
{
    private readonly HostFixture _host;
    private readonly HttpClient _client;

    private ReaderDesk(HostFixture host, HttpClient client)
    {
        _host = host;
        _client = client;
    }

    public static async Task<ReaderDesk> OpenAsync(HostFixture host) => new(host, await host.ClientForAsync());

    public Guid App => _host.ApplicationId;

    /// <summary>Calls a service and expects a 200; gives the answer.</summary>
    public Task<JToken> OkAsync(string service, string method, object body) => _host.OkAsync(_client, service, method, body);

    /// <summary>Calls a service and expects a 400; gives its message.</summary>
    public Task<string> FailAsync(string service, string method, object body) => _host.FailsAsync(_client, service, method, body);

    /// <summary>Saves a reader card (IUserCardServices.Save) from the request model's fields.</summary>
    public Task<JToken> SaveCardAsync(object model) => OkAsync("IUserCardServices", "Save", new { appId = App, model });

    public Task<JToken> CardAsync(object id) => OkAsync("IUserCardServices", "GetById", new { appId = App, id });

    /// <summary>The card documents of the search index (the query UserCardService sends when it searches).</summary>
    public async Task<JToken[]> IndexedCardsAsync(string code) =>
        (await OkAsync("ILibrarySearchService", "Filter", new { model = new { applicationId = App, objectType = "user-card", code, pageSize = 100 } }))["Content"]!
        .Where(x => (string?)x["Code"] == code).ToArray();

    public static string? Meta(JToken entity, string field) =>
        (string?)entity["MetadataContentObjs"]!.FirstOrDefault(m => string.Equals((string?)m["FieldName"], field, StringComparison.OrdinalIgnoreCase))?["FieldValues"];

}

/// <summary>Keeps the messages the audit log (the logging stand-in's ILogger) is told.</summary>
internal sealed class AuditMessages : ILoggerProvider
{
    private readonly ConcurrentQueue<string> _messages = new();

    public static AuditMessages Attach(HostFixture host)
    {
        var log = new AuditMessages();
        host.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);
        return log;
    }

    public IEnumerable<string> Containing(string text) => _messages.Where(x => x.Contains(text));

    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName == "GALREVAN.Framework.Logging.LoggingService");

    public void Dispose() { }

    private sealed class Logger(AuditMessages log, bool audit) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => audit;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (audit) log._messages.Enqueue(formatter(state, exception));
        }
    }
}
