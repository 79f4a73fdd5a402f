// Stand-in for the GALREVAN UsersMng platform module (not the real one): importing an application's rights, roles and navigations from JSON files.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Identity.DB;
using GALREVAN.Identity.DB.Entities;
using GALREVAN.UsersMng.DB;
using GALREVAN.UsersMng.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GALREVAN.UsersMng.Entities
{
    /// <summary>One item of an imported JSON file, kept whole in Content; Code (or the item's id) identifies it within its application.</summary>
    public abstract class ImportedJsonItem
    {
        [Key]
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string Content { get; set; } = "{}";
        public DateTime? CreatedOnDate { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }

    /// <summary>An administration menu entry of an application.</summary>
    [Table("Navigations")]
    public class Navigation : ImportedJsonItem
    {
    }
}

namespace GALREVAN.UsersMng.DB
{
    public class UsersMngStandInDbContext : DbContext
    {
        public UsersMngStandInDbContext(DbContextOptions<UsersMngStandInDbContext> options) : base(options) { }

        public DbSet<Navigation> Navigations => Set<Navigation>();
    }
}

namespace GALREVAN.UsersMng.ImportExportBusiness
{
    /// <summary>
    /// Reads an export file: a JSON array of objects, or an object whose first array-valued
    /// property holds them. A missing file imports nothing (logged as a warning).
    /// </summary>
    public static class JsonImportFile
    {
        public static async Task<List<JObject>> ReadItemsAsync(string path, ILogger logger)
        {
            if (!File.Exists(path))
            {
                logger.LogWarning("Import file {Path} not found: nothing imported.", path);
                return new List<JObject>();
            }
            var token = JToken.Parse(await File.ReadAllTextAsync(path));
            var array = token as JArray ?? (token as JObject)?.Properties().Select(p => p.Value).OfType<JArray>().FirstOrDefault();
            return array?.OfType<JObject>().ToList() ?? (token is JObject single ? new List<JObject> { single } : new List<JObject>());
        }

        /// <summary>The first of the named properties (names compared ignoring case) holding a non-empty scalar, as text.</summary>
        public static string? Text(JObject item, params string[] names) =>
            names.Select(n => item.GetValue(n, StringComparison.OrdinalIgnoreCase))
                .Where(v => v is JValue { Value: not null })
                .Select(v => v!.ToString())
                .FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));

        /// <summary>What identifies an item within its application: its code, else its id.</summary>
        public static string? Key(JObject item) => Text(item, "code", "id");

        public static string? Name(JObject item) => Text(item, "name", "title", "displayName");

        /// <summary>Adds the items to the set, replacing the application's stored item of the same key (ignoring case).</summary>
        public static async Task<int> StoreAsync<T>(DbContext db, IQueryable<T> storedOfApplication, Guid applicationId,
            IEnumerable<JObject> items, Func<T> create) where T : ImportedJsonItem
        {
            var stored = await storedOfApplication.ToListAsync();
            var count = 0;
            foreach (var item in items)
            {
                var key = Key(item);
                var row = key == null ? null : stored.FirstOrDefault(x => string.Equals(x.Code, key, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                {
                    row = create();
                    row.Id = Guid.NewGuid();
                    row.ApplicationId = applicationId;
                    row.CreatedOnDate = DateTime.Now;
                    db.Add(row);
                    stored.Add(row);
                }
                row.Code = key;
                row.Name = Name(item);
                row.Content = item.ToString(Formatting.None);
                row.LastModifiedOnDate = DateTime.Now;
                count++;
            }
            await db.SaveChangesAsync();
            return count;
        }
    }

    public interface IRightImportExportService
    {
        /// <summary>Stores the rights of the file (code, name) for the application; returns how many.</summary>
        Task<int> ImportJsonRights(Guid applicationId, string pathFile);
    }

    public interface IRoleImportExportService
    {
        /// <summary>
        /// Stores the roles of the file (code, name, and the codes of the rights each grants under
        /// "rights", "rightCodes" or "listRights": strings or objects with a code); returns how many.
        /// </summary>
        Task<int> ImportJsonRoles(Guid applicationId, string pathFile);
    }

    public interface INavigationImportExportService
    {
        /// <summary>Stores the navigation entries of the file for the application; returns how many.</summary>
        Task<int> ImportJsonNavigations(Guid applicationId, string pathFile);
    }

    public class RightImportExportService : IRightImportExportService
    {
        private readonly IdentityStandInDbContext _db;
        private readonly ILogger<RightImportExportService> _logger;

        public RightImportExportService(IdentityStandInDbContext db, ILogger<RightImportExportService> logger)
        {
            _db = db;
            _logger = logger;
        }

        public Task<int> ImportJsonRights(Guid applicationId, string pathFile) =>
            IdentityImportFile.StoreAsync(_db, _db.IdmRights, applicationId, pathFile, "right", _logger);
    }

    public class RoleImportExportService : IRoleImportExportService
    {
        private readonly IdentityStandInDbContext _db;
        private readonly ILogger<RoleImportExportService> _logger;

        public RoleImportExportService(IdentityStandInDbContext db, ILogger<RoleImportExportService> logger)
        {
            _db = db;
            _logger = logger;
        }

        public Task<int> ImportJsonRoles(Guid applicationId, string pathFile) =>
            IdentityImportFile.StoreAsync(_db, _db.IdmRoles, applicationId, pathFile, "role", _logger, async (role, item) =>
            {
                var rightCodes = new[] { "rights", "rightCodes", "listRights" }
                    .Select(n => item.GetValue(n, StringComparison.OrdinalIgnoreCase)).OfType<JArray>().FirstOrDefault()?
                    .Select(t => t is JObject o ? JsonImportFile.Text(o, "code") : t.Type == JTokenType.String ? t.ToString() : null)
                    .OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
                await _db.IdmRoleMapRights.Where(x => x.RoleId == role.Id).LoadAsync();
                _db.IdmRoleMapRights.RemoveRange(_db.IdmRoleMapRights.Local.Where(x => x.RoleId == role.Id).ToList());
                _db.IdmRoleMapRights.AddRange(rightCodes.Select(c => new IdmRoleMapRight
                {
                    Id = Guid.NewGuid(), ApplicationId = applicationId, RoleId = role.Id, RightCode = c,
                }));
            });
    }

    /// <summary>Stores the rights and roles of an export file in the Identity stand-in's tables.</summary>
    internal static class IdentityImportFile
    {
        /// <summary>
        /// Stores each item of the file that has a code as the application's row of that code
        /// (ignoring case), created when missing, then hands the row and its item to
        /// <paramref name="alsoStore"/>. Items without a code are passed over. Returns how many were stored.
        /// </summary>
        public static async Task<int> StoreAsync<T>(IdentityStandInDbContext db, DbSet<T> set, Guid applicationId, string pathFile,
            string kind, ILogger logger, Func<T, JObject, Task>? alsoStore = null) where T : IdmCodedEntity, new()
        {
            var stored = await set.Where(x => x.ApplicationId == applicationId).ToListAsync();
            var count = 0;
            foreach (var item in await JsonImportFile.ReadItemsAsync(pathFile, logger))
            {
                var code = JsonImportFile.Text(item, "code");
                if (code == null)
                {
                    logger.LogWarning("A {Kind} without a code in {Path} was passed over.", kind, pathFile);
                    continue;
                }
                var row = stored.FirstOrDefault(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
                if (row == null)
                {
                    row = new T { Id = Guid.NewGuid(), ApplicationId = applicationId };
                    row.CreateTracking(Framework.Constants.Constants.UserConstants.InternalSystemUserId);
                    set.Add(row);
                    stored.Add(row);
                }
                row.Code = code;
                row.Name = JsonImportFile.Name(item);
                row.Content = item.ToString(Formatting.None);
                if (alsoStore != null)
                    await alsoStore(row, item);
                count++;
            }
            await db.SaveChangesAsync();
            logger.LogInformation("Imported {Count} {Kind}s into application {ApplicationId} from {Path}.", count, kind, applicationId, pathFile);
            return count;
        }
    }

    public class NavigationImportExportService : INavigationImportExportService
    {
        private readonly UsersMngStandInDbContext _db;
        private readonly ILogger<NavigationImportExportService> _logger;

        public NavigationImportExportService(UsersMngStandInDbContext db, ILogger<NavigationImportExportService> logger)
        {
            _db = db;
            _logger = logger;
        }

        public async Task<int> ImportJsonNavigations(Guid applicationId, string pathFile)
        {
            var items = await JsonImportFile.ReadItemsAsync(pathFile, _logger);
            var count = await JsonImportFile.StoreAsync(_db, _db.Navigations.Where(x => x.ApplicationId == applicationId),
                applicationId, items, () => new Navigation());
            _logger.LogInformation("Imported {Count} navigations into application {ApplicationId} from {Path}.", count, applicationId, pathFile);
            return count;
        }
    }

    public static class UserMngImportExportServiceCollectionExtensions
    {
        /// <summary>The rights, roles and navigations importers (rights and roles go to the Identity stand-in's tables).</summary>
        public static IServiceCollection RegisterUserMngImportExportComponents(this IServiceCollection services, IConfiguration configuration)
        {
            services.AddDbContext<UsersMngStandInDbContext>();
            services.TryAddScoped<IRightImportExportService, RightImportExportService>();
            services.TryAddScoped<IRoleImportExportService, RoleImportExportService>();
            services.TryAddScoped<INavigationImportExportService, NavigationImportExportService>();
            return services;
        }
    }
}
