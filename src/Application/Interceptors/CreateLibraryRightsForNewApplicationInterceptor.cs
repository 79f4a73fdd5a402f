/*
 * Imports rights into an application after its first save. It reads the JSON that
 * CreatePathFileImport("rights") selects, either today's export or library_rights.json, and passes
 * it to the user-management rights importer with the new application's Id.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.UsersMng.ImportExportBusiness;

namespace GALREVAN.SLibrary.Business.Application.Interceptors;

public class CreateLibraryRightsForNewApplicationInterceptor : CreateLibraryBaseIntercep, IApplicationAfterSavedInterceptor
{
    private readonly IRightImportExportService _rightImportExportService;

    /// <summary>
    /// 91 is the lowest Order among these library interceptors.
    /// </summary>
    public int Order { get; } = 91;

    public CreateLibraryRightsForNewApplicationInterceptor(
        IRightImportExportService rightImportExportService,
        IHostEnvironment hostEnvironment,
        IConfiguration configuration) 
        : base(hostEnvironment, configuration)
    {
        _rightImportExportService = rightImportExportService;
    }

    public async Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor)
    {
        // Existing applications being updated skip the import.
        if (oldApplication != null)
        {
            return;
        }

        Guid applicationId = updatedApplication.Id;

        string pathFileImport = CreatePathFileImport("rights");

        //Start xử lý ======== import dữ liệu
        await _rightImportExportService.ImportJsonRights(applicationId, pathFileImport);
    }

}
