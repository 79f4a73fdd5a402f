/*
 * Imports user-management navigations into an application right after its first save. The JSON is
 * located by CreatePathFileImport("navigations"), which prefers a same-day export and otherwise
 * falls back to library_navigations.json. Updates are skipped because the guard returns whenever
 * an old application is supplied.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.UsersMng.ImportExportBusiness;

namespace GALREVAN.SLibrary.Business.Application.Interceptors;

public class CreateLibraryNavigationsForNewApplicationInterceptor : CreateLibraryBaseIntercep, IApplicationAfterSavedInterceptor
{
    private readonly INavigationImportExportService _navigationImportExportService;

    /// <summary>
    /// 97 is just below the layouts interceptor's 98.
    /// </summary>
    public int Order { get; } = 97;

    public CreateLibraryNavigationsForNewApplicationInterceptor(
        INavigationImportExportService navigationImportExportService,
        IHostEnvironment hostEnvironment,
        IConfiguration configuration) 
        : base(hostEnvironment, configuration)
    {
        _navigationImportExportService = navigationImportExportService;
    }

    public async Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor)
    {
        // Only creation arrives with a null oldApplication.
        if (oldApplication != null)
        {
            return;
        }

        Guid applicationId = updatedApplication.Id;
        string pathFileImport = CreatePathFileImport("navigations");

        await _navigationImportExportService.ImportJsonNavigations(applicationId, pathFileImport);
    }
}
