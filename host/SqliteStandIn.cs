using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace GALREVAN.SLibrary.Host;

/// <summary>
/// Stand-in for SQL Server, which can't be had here: every DbContext registered in DI, the
/// product's and the platform stand-ins', is pointed at one shared SQLite database in place of
/// UseSqlServer, and each context's tables are created at start (those that already exist are
/// passed over). The given T-SQL (Dapper, ExecuteSqlRaw) can't run on it.
/// </summary>
public static class SqliteStandIn
{
    public static string ConnectionString(IConfiguration configuration) =>
        configuration["SqliteStandIn:ConnectionString"] ?? "Data Source=slibrary-standin.db";

    /// <summary>Replaces the provider of every registered DbContext with SQLite on the shared database.</summary>
    public static IServiceCollection UseSqliteStandIn(this IServiceCollection services, IConfiguration configuration)
    {
        var connectionString = ConnectionString(configuration);
        var contextTypes = services.Select(d => d.ServiceType)
            .Where(t => typeof(DbContext).IsAssignableFrom(t) && t != typeof(DbContext))
            .Distinct().ToList();
        foreach (var contextType in contextTypes)
        {
            var configurationType = typeof(IDbContextOptionsConfiguration<>).MakeGenericType(contextType);
            foreach (var descriptor in services.Where(d => d.ServiceType == configurationType).ToList())
                services.Remove(descriptor);
            typeof(SqliteStandIn).GetMethod(nameof(Configure), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
                .MakeGenericMethod(contextType).Invoke(null, new object[] { services, connectionString });
        }
        services.AddSingleton(new StandInContexts(contextTypes));
        // SQLite keeps GUIDs as text: Dapper reads them back into Guid through this handler.
        Dapper.SqlMapper.AddTypeHandler(new GuidTextHandler());
        return services;
    }

    private sealed class GuidTextHandler : Dapper.SqlMapper.TypeHandler<Guid>
    {
        public override Guid Parse(object value) => value is Guid guid ? guid : Guid.Parse(value.ToString()!);

        public override void SetValue(System.Data.IDbDataParameter parameter, Guid value) => parameter.Value = value.ToString().ToUpperInvariant();
    }

    private static void Configure<TContext>(IServiceCollection services, string connectionString) where TContext : DbContext =>
        services.ConfigureDbContext<TContext>(o => o
            .UseSqlite(connectionString, x => x.CommandTimeout(30))
            .AddInterceptors(CaseInsensitiveTextSearch.Instance)
            .ReplaceService<IModelCustomizer, SqliteModelCustomizer>());

    /// <summary>Creates the tables of every context; a table that already exists is passed over.</summary>
    public static void CreateSchema(IServiceProvider provider, bool reset)
    {
        var connectionString = ConnectionString(provider.GetRequiredService<IConfiguration>());
        if (reset)
        {
            var file = new SqliteConnectionStringBuilder(connectionString).DataSource;
            SqliteConnection.ClearAllPools();
            foreach (var path in new[] { file, file + "-wal", file + "-shm" })
                if (File.Exists(path)) File.Delete(path);
        }
        using (var connection = new SqliteConnection(connectionString))
        {
            connection.Open();
            using var wal = connection.CreateCommand();
            wal.CommandText = "PRAGMA journal_mode=WAL;";
            wal.ExecuteNonQuery();
        }
        using var scope = provider.CreateScope();
        foreach (var contextType in provider.GetRequiredService<StandInContexts>().Types)
        {
            var context = (DbContext)scope.ServiceProvider.GetRequiredService(contextType);
            var script = context.Database.GenerateCreateScript();
            foreach (var statement in script.Split(";\n", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (statement.Length == 0) continue;
                var sql = statement
                    .Replace("CREATE TABLE ", "CREATE TABLE IF NOT EXISTS ")
                    .Replace("CREATE UNIQUE INDEX ", "CREATE UNIQUE INDEX IF NOT EXISTS ")
                    .Replace("CREATE INDEX ", "CREATE INDEX IF NOT EXISTS ");
                try { context.Database.ExecuteSqlRaw(sql); }
                catch (SqliteException) { /* an index on a table another context created with other columns */ }
            }
        }
    }

    public sealed record StandInContexts(IReadOnlyList<Type> Types);

    /// <summary>
    /// LINQ's string.Contains becomes SQLite's instr, which tells case apart; under the product's
    /// SQL Server collation it doesn't. Each connection gets an instr that ignores case.
    /// </summary>
    private sealed class CaseInsensitiveTextSearch : Microsoft.EntityFrameworkCore.Diagnostics.DbConnectionInterceptor
    {
        public static readonly CaseInsensitiveTextSearch Instance = new();

        public override void ConnectionOpened(System.Data.Common.DbConnection connection, Microsoft.EntityFrameworkCore.Diagnostics.ConnectionEndEventData eventData) =>
            Register(connection);

        public override Task ConnectionOpenedAsync(System.Data.Common.DbConnection connection, Microsoft.EntityFrameworkCore.Diagnostics.ConnectionEndEventData eventData, CancellationToken cancellationToken = default)
        {
            Register(connection);
            return Task.CompletedTask;
        }

        private static void Register(System.Data.Common.DbConnection connection) =>
            ((SqliteConnection)connection).CreateFunction("instr", (string? text, string? part) =>
                text == null || part == null ? (long?)null : text.IndexOf(part, StringComparison.OrdinalIgnoreCase) + 1, isDeterministic: true);
    }

    /// <summary>
    /// SQLite can't compare or add up decimal and DateTimeOffset columns in SQL: they are stored as
    /// REAL and as UTC ticks, so the LINQ that SQL Server runs runs here too. Text compares without
    /// regard to case (NOCASE), as under the product's SQL Server collation.
    /// </summary>
    private sealed class SqliteModelCustomizer : RelationalModelCustomizer
    {
        public SqliteModelCustomizer(ModelCustomizerDependencies dependencies) : base(dependencies) { }

        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            base.Customize(modelBuilder, context);
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()))
            {
                if (property.ClrType == typeof(string) && property.GetCollation() == null) property.SetCollation("NOCASE");
                if (property.GetValueConverter() != null) continue;
                var type = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
                if (type == typeof(decimal)) property.SetValueConverter(new CastingConverter<decimal, double>());
                else if (type == typeof(DateTimeOffset)) property.SetValueConverter(new DateTimeOffsetToBinaryConverter());
            }
        }
    }
}
