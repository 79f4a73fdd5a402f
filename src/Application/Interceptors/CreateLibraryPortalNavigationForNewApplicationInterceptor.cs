/*
 * Imports portal navigations into a newly created application. It uses
 * CreatePathFileImport("portal-navigations") and passes the resolved JSON path to the widget-side
 * portal navigation service. Saves of existing applications return before any file lookup.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.WidgetMng.ImportExportBusiness;

namespace GALREVAN.SLibrary.Business.Application.Interceptors;

public class CreateLibraryPortalNavigationForNewApplicationInterceptor : CreateLibraryBaseIntercep, IApplicationAfterSavedInterceptor
{
    private readonly IPortalNavigationImportExportService _portalNavigationImportExportService;

    /// <summary>
    /// 102 is the highest Order among the library interceptors in these files.
    /// </summary>
    public int Order { get; } = 102;

    public CreateLibraryPortalNavigationForNewApplicationInterceptor(
        IPortalNavigationImportExportService portalNavigationImportExportService,
        IHostEnvironment hostEnvironment,
        IConfiguration configuration) 
        : base(hostEnvironment, configuration)
    {
        _portalNavigationImportExportService = portalNavigationImportExportService;
    }

    public async Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor)
    {
        if (oldApplication != null)
        {
            return;
        }

        Guid applicationId = updatedApplication.Id;

        // The hyphen carries into both candidate names: portal-navigations_yyyyMMdd.json and
        // library_portal-navigations.json.
        string pathFileImport = CreatePathFileImport("portal-navigations");

        await _portalNavigationImportExportService.ImportJsonNavigations(applicationId, pathFileImport);
    }
}
