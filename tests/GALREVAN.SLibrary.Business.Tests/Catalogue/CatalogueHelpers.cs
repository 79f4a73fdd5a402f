using System.Collections.Concurrent;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SWarehouse.DB;
using GALREVAN.SWarehouse.Entities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace GALREVAN.SLibrary.Business.Tests.Catalogue;

/// <summary>Calls and data the catalogue tests share: warehouses, records and copies made through the host.</summary>
internal static class CatalogueHelpers
{
    /// <summary>A warehouse of the host's application (the platform's SWarehouse data).</summary>
    public static async Task<Guid> WarehouseAsync(this HostFixture host, string name)
    {
        using var scope = host.Scope();
        var db = scope.ServiceProvider.GetRequiredService<SWarehouseDbContext>();
        var location = new StockLocation { Id = Guid.NewGuid(), ApplicationId = host.ApplicationId, Name = name, CompleteName = name };
        db.StockLocations.Add(location);
        await db.SaveChangesAsync();
        return location.Id;
    }

    /// <summary>A catalogue record saved through IFilenetRecordService.</summary>
    public static Task<JToken> RecordAsync(this HostFixture host, HttpClient client, string code, string title, params object[] moreFields) =>
        host.OkAsync(client, "IFilenetRecordService", "Save", new
        {
            applicationId = host.ApplicationId,
            model = new { code, metadataContentObj = new object[] { new { fieldName = "245a", fieldValues = title } }.Concat(moreFields).ToArray() }
        });

    /// <summary>The codes of the records the record search finds (the search FilenetRecordService runs when the search engine is on, UseSearchEngine).</summary>
    public static async Task<List<string?>> SearchRecordsAsync(this HostFixture host, FilenetRecordQueryModel query)
    {
        using var scope = host.Scope();
        query.ApplicationId = host.ApplicationId;
        query.ObjectType = "filenet-record";
        var result = await scope.ServiceProvider.GetRequiredService<ILibrarySearchService>().FilterAsync(query);
        return result.Content.Select(x => x.Code).ToList();
    }

    /// <summary>Copies of a record created through IVariantService.Create (codes prefix + 4 digits from numberNext).</summary>
    public static async Task<JArray> CopiesAsync(this HostFixture host, HttpClient client, Guid recordId, Guid warehouseId, string prefix, int numberNext, int count) =>
        (JArray)await host.OkAsync(client, "IVariantService", "Create", new Dictionary<string, object>
        {
            ["applicationId"] = host.ApplicationId,
            ["model"] = new Dictionary<string, object>
            {
                ["parentId"] = recordId, ["prefix"] = prefix, ["numberNext"] = numberNext, ["padding"] = 4, ["recordNumber"] = count,
                ["952b"] = warehouseId.ToString()
            }
        });

    /// <summary>The audit lines (ILoggingService writes through ILogger) written from now on.</summary>
    public static AuditLog CaptureAudit(this HostFixture host)
    {
        var log = new AuditLog();
        host.Services.GetRequiredService<ILoggerFactory>().AddProvider(log);
        return log;
    }

    public sealed class AuditLog : ILoggerProvider, ILogger
    {
        public ConcurrentQueue<string> Lines { get; } = new();
        public ILogger CreateLogger(string categoryName) => categoryName.EndsWith("LoggingService") ? this : Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
        public bool IsEnabled(LogLevel logLevel) => true;
        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
            Lines.Enqueue(formatter(state, exception));
        public void Dispose() { }
    }
}
