// Stand-in for the GALREVAN WidgetMng platform module (not the real one): importing an application's layouts, page content templates, modules and portal navigations from JSON files.
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.UsersMng.Entities;
using GALREVAN.UsersMng.ImportExportBusiness;
using GALREVAN.WidgetMng.DB;
using GALREVAN.WidgetMng.ImportExportBusiness;
using GALREVAN.WidgetMng.Entities;
using GALREVAN.WidgetMng.ImportExportBusiness.ModuleDefinitions;
using GALREVAN.WidgetMng.ImportExportBusiness.PageContentTemplates;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace GALREVAN.WidgetMng.Entities
{
    /// <summary>An imported widget item of an application; Kind says which (WidgetImportKinds).</summary>
    [Table("WidgetImportItems")]
    public class WidgetImportItem : ImportedJsonItem
    {
        [MaxLength(64)]
        public string Kind { get; set; } = string.Empty;
    }

    public static class WidgetImportKinds
    {
        public const string Layout = "Layout";
        public const string PageContentTemplate = "PageContentTemplate";
        public const string ModuleDefinition = "ModuleDefinition";
        public const string PortalNavigation = "PortalNavigation";
    }
}

namespace GALREVAN.WidgetMng.DB
{
    public class WidgetMngStandInDbContext : DbContext
    {
        public WidgetMngStandInDbContext(DbContextOptions<WidgetMngStandInDbContext> options) : base(options) { }

        public DbSet<WidgetImportItem> WidgetImportItems => Set<WidgetImportItem>();
    }
}

namespace GALREVAN.WidgetMng.ImportExportBusiness
{
    /// <summary>Stores the items of one JSON file as widget items of one kind.</summary>
    public class WidgetJsonImporter
    {
        private readonly WidgetMngStandInDbContext _db;
        private readonly ILogger<WidgetJsonImporter> _logger;

        public WidgetJsonImporter(WidgetMngStandInDbContext db, ILogger<WidgetJsonImporter> logger)
        {
            _db = db;
            _logger = logger;
        }

        public async Task<int> ImportAsync(Guid applicationId, string kind, string pathFile)
        {
            var items = await JsonImportFile.ReadItemsAsync(pathFile, _logger);
            var count = await JsonImportFile.StoreAsync(_db, _db.WidgetImportItems.Where(x => x.ApplicationId == applicationId && x.Kind == kind),
                applicationId, items, () => new WidgetImportItem { Kind = kind });
            _logger.LogInformation("Imported {Count} {Kind} items into application {ApplicationId} from {Path}.", count, kind, applicationId, pathFile);
            return count;
        }
    }

    public interface ILayoutImportExportService
    {
        /// <summary>Stores the layouts of the file for the application; returns how many.</summary>
        Task<int> ImportJsonLayouts(Guid applicationId, string pathFile);
    }

    public interface IPortalNavigationImportExportService
    {
        /// <summary>Stores the portal navigation entries of the file for the application; returns how many.</summary>
        Task<int> ImportJsonNavigations(Guid applicationId, string pathFile);
    }

    public class LayoutImportExportService : ILayoutImportExportService
    {
        private readonly WidgetJsonImporter _importer;

        public LayoutImportExportService(WidgetJsonImporter importer) => _importer = importer;

        public Task<int> ImportJsonLayouts(Guid applicationId, string pathFile) =>
            _importer.ImportAsync(applicationId, WidgetImportKinds.Layout, pathFile);
    }

    public class PortalNavigationImportExportService : IPortalNavigationImportExportService
    {
        private readonly WidgetJsonImporter _importer;

        public PortalNavigationImportExportService(WidgetJsonImporter importer) => _importer = importer;

        public Task<int> ImportJsonNavigations(Guid applicationId, string pathFile) =>
            _importer.ImportAsync(applicationId, WidgetImportKinds.PortalNavigation, pathFile);
    }

    public static class WidgetMngImportExportStandInExtensions
    {
        public static IServiceCollection AddWidgetMngImportExportStandIn(this IServiceCollection services)
        {
            services.AddDbContext<WidgetMngStandInDbContext>();
            services.TryAddScoped<WidgetJsonImporter>();
            services.TryAddScoped<ILayoutImportExportService, LayoutImportExportService>();
            services.TryAddScoped<IPageContentTemplateImportExportService, PageContentTemplateImportExportService>();
            services.TryAddScoped<IModuleDefinitionImportExportService, ModuleDefinitionImportExportService>();
            services.TryAddScoped<IPortalNavigationImportExportService, PortalNavigationImportExportService>();
            return services;
        }
    }
}

namespace GALREVAN.WidgetMng.ImportExportBusiness.PageContentTemplates
{
    public interface IPageContentTemplateImportExportService
    {
        /// <summary>Stores the page content templates of the file for the application; returns how many.</summary>
        Task<int> ImportJsonPageContentTemplate(Guid applicationId, string pathFile);
    }

    public class PageContentTemplateImportExportService : IPageContentTemplateImportExportService
    {
        private readonly WidgetJsonImporter _importer;

        public PageContentTemplateImportExportService(WidgetJsonImporter importer) => _importer = importer;

        public Task<int> ImportJsonPageContentTemplate(Guid applicationId, string pathFile) =>
            _importer.ImportAsync(applicationId, WidgetImportKinds.PageContentTemplate, pathFile);
    }
}

namespace GALREVAN.WidgetMng.ImportExportBusiness.ModuleDefinitions
{
    public interface IModuleDefinitionImportExportService
    {
        /// <summary>Stores the module definitions of the file for the application; returns how many.</summary>
        Task<int> ImportJsonModuleDefinitions(Guid applicationId, string pathFile);
    }

    public class ModuleDefinitionImportExportService : IModuleDefinitionImportExportService
    {
        private readonly WidgetJsonImporter _importer;

        public ModuleDefinitionImportExportService(WidgetJsonImporter importer) => _importer = importer;

        public Task<int> ImportJsonModuleDefinitions(Guid applicationId, string pathFile) =>
            _importer.ImportAsync(applicationId, WidgetImportKinds.ModuleDefinition, pathFile);
    }
}
