/*
 * Wraps one signed-in client of the shared HostFixture and builds the request bodies for the order
 * services, so tests read as loan steps. Lines and Meta pull lines and metadata values out of the
 * JSON answers. AuditLog is a logger provider added to the host's ILoggerFactory. It keeps the
 * named values of every structured entry logged under the framework's logging-service category, so
 * tests can check what the audit log was told.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Orders;

/// <summary>Calls of the order area through the host, as the signed-in administrator.</summary>
internal sealed class OrdersDesk
{
    /// <summary>
    /// These are status codes as the host writes them into order and line Status fields, and the
    /// tests compare answers against them.
    /// </summary>
    public const int OnLoan = 3, Overdue = 5, Returned = 8, PartiallyShipped = 2, ReturnedLate = 27;

    private readonly HostFixture _host;
    private readonly HttpClient _client;

    private OrdersDesk(HostFixture host, HttpClient client)
    {
        _host = host;
        _client = client;
    }

    /// <summary>
    /// The client is signed in once here and reused for every call the desk makes.
    /// </summary>
    public static async Task<OrdersDesk> OpenAsync(HostFixture host) => new(host, await host.ClientForAsync());

    public Guid App => _host.ApplicationId;

    /// <summary>Calls a service and expects a 200; gives the answer.</summary>
    public Task<JToken> OkAsync(string service, string method, object body) => _host.OkAsync(_client, service, method, body);

    /// <summary>Calls a service and expects a 400; gives its message.</summary>
    public Task<string> FailAsync(string service, string method, object body) => _host.FailsAsync(_client, service, method, body);

    /// <summary>A loan: a "borrow" group with one "borrow" form holding a line per item, on loan until the due date.</summary>
    public Task<JToken> LendAsync(string number, DateTime due, params string[] itemIds) =>
        SaveOrderAsync(new
        {
            Type = "borrow", Name = "Loan " + number, OrderNumber = number, CustomerId = "reader-" + number, CustomerName = "Reader " + number,
            Status = OnLoan, CustomTermEndDate = due,
            OrderFormEntities = new[] { new { Type = "borrow", Name = "borrow", LineItemEntities = itemIds.Select(id => new { ItemId = id, Quantity = 1.0 }) } }
        });

    /// <summary>
    /// Every save passes isSaveAllDetails as true and sends the order as given, so a reloaded order
    /// edited in place can be saved back whole.
    /// </summary>
    public Task<JToken> SaveOrderAsync(object orderGroup) =>
        OkAsync("IOrderService", "SaveAsync", new { applicationId = App, orderGroup, isSaveAllDetails = true });

    /// <summary>
    /// The id is sent as given, so either a string taken from an answer or a Guid can be used.
    /// </summary>
    public Task<JToken> FindOrderAsync(object id) => OkAsync("IOrderService", "FindAsync", new { applicationId = App, orderId = id });

    /// <summary>
    /// This service takes appId and requestModel instead of applicationId, and callers pass a null
    /// extendDate except for borrow-extend.
    /// </summary>
    public Task<JToken> CommandAsync(string command, object? extendDate, params string[] itemIds) =>
        OkAsync("IProcessLineItemsService", "ProcessLineItems", new { appId = App, requestModel = new { command, extendDate, itemIds } });

    /// <summary>The lines of an order's forms of that type.</summary>
    public static IEnumerable<JToken> Lines(JToken order, string formType = "borrow") =>
        order["OrderFormEntities"]!.Where(f => (string?)f["Type"] == formType).SelectMany(f => f["LineItemEntities"]!);

    /// <summary>
    /// Field names match ignoring case, and a missing field gives null rather than throwing.
    /// </summary>
    public static string? Meta(JToken line, string field) =>
        (string?)line["MetadataContentObjs"]!.FirstOrDefault(m => string.Equals((string?)m["FieldName"], field, StringComparison.OrdinalIgnoreCase))?["FieldValues"];
}

/// <summary>Keeps what the audit log (the logging stand-in's ILogger) is told, with its named values.</summary>
internal sealed class AuditLog : ILoggerProvider
{
    /// <summary>
    /// A concurrent queue is used because entries may be logged from any of the host's threads
    /// while the tests read them.
    /// </summary>
    public readonly ConcurrentQueue<IReadOnlyDictionary<string, object?>> Events = new();

    public static AuditLog Attach(HostFixture host)
    {
        var log = new AuditLog();
        // The provider is never removed, so events from later tests on the same host gather here
        // as well, which is why WithMessage filters by text.
        host.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);
        return log;
    }

    /// <summary>
    /// An event matches when either its Message or its Description value contains the text.
    /// </summary>
    public IEnumerable<IReadOnlyDictionary<string, object?>> WithMessage(string text) =>
        Events.Where(e => e.TryGetValue("Message", out var m) && m?.ToString()?.Contains(text) == true
                       || e.TryGetValue("Description", out var d) && d?.ToString()?.Contains(text) == true);

    /// <summary>
    /// Only the logging-service category records, and every other category gets a logger that
    /// reports itself disabled and drops its entries.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => new Logger(this, categoryName == "GALREVAN.Framework.Logging.LoggingService");

    public void Dispose() { }

    private sealed class Logger(AuditLog log, bool audit) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => audit;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
        {
            // Only states that are key-value lists are kept, copied into a dictionary; the
            // formatted text and the exception are not stored.
            if (audit && state is IEnumerable<KeyValuePair<string, object?>> values)
                log.Events.Enqueue(values.ToDictionary(x => x.Key, x => x.Value));
        }
    }
}
