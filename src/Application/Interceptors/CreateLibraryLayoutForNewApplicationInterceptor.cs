/*
 * Supplies a shared resolver for library import files and one interceptor that, after an
 * application is saved for the first time, imports layout JSON into it. CreateLibraryBaseIntercep
 * builds the path from the host content root and the configured application id. The derived
 * interceptor passes "layouts" to it and hands the path, together with the new application's id,
 * to the layout import service.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.WidgetMng.ImportExportBusiness;

namespace GALREVAN.SLibrary.Business.Application.Interceptors;

public class CreateLibraryBaseIntercep
{
    private readonly IHostEnvironment _hostEnvironment;
    private readonly IConfiguration _configuration;
    /// <summary>
    /// The web root folder name under ContentRootPath. Both candidate paths start here.
    /// </summary>
    private readonly string StaticFolder = "wwwroot";

    public CreateLibraryBaseIntercep(
        IHostEnvironment hostEnvironment,
        IConfiguration configuration)
    {
        _hostEnvironment = hostEnvironment;
        _configuration = configuration;
    }

    /// <summary>
    /// Prefers today's export. For example, "modules" first checks
    /// wwwroot/exports/{id}/modules_yyyyMMdd.json under the content root. If that file is absent,
    /// it returns wwwroot/business/{id}/library_modules.json without checking that the fallback
    /// exists.
    /// </summary>
    public virtual string CreatePathFileImport(string objectName)
    {
        // Uses the local server date, so an export file only matches on the day in its name.
        string currentDate = DateTime.Now.ToString("yyyyMMdd");
        string fileName = $"{objectName}_{currentDate}.json";

        // A missing key gives null, which Path.Combine rejects with ArgumentNullException.
        string applicationId = _configuration["AppSettings:ApplicationId"];
        string fullPath = _hostEnvironment.ContentRootPath;
        string pathFileImportLayouts = Path.Combine(Path.Combine(fullPath, StaticFolder, "exports", applicationId), fileName);

        if (File.Exists(pathFileImportLayouts))
        {
            return pathFileImportLayouts;
        }

        pathFileImportLayouts = Path.Combine(Path.Combine(fullPath, StaticFolder, "business", applicationId), $"library_{objectName}.json");

        return pathFileImportLayouts;
    }
}

public class CreateLibraryLayoutForNewApplicationInterceptor : CreateLibraryBaseIntercep, IApplicationAfterSavedInterceptor
{
    private readonly ILayoutImportExportService _layoutImportExportService;

    public int Order { get; } = 98;

    public CreateLibraryLayoutForNewApplicationInterceptor(
        IHostEnvironment hostEnvironment,
        ILayoutImportExportService layoutImportExportService,
        IConfiguration configuration) 
        : base(hostEnvironment, configuration)
    {
        _layoutImportExportService = layoutImportExportService;
    }

    public async Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor)
    {
        // A non-null old application means this is an update, so nothing is imported.
        if(oldApplication != null)
        {
            return;
        }

        Guid applicationId = updatedApplication.Id;

        string pathFileImport = CreatePathFileImport("layouts");

        await _layoutImportExportService.ImportJsonLayouts(applicationId, pathFileImport);
    }
}
