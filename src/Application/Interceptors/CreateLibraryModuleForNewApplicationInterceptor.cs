/*
 * After a new application is saved, imports module definitions into it. The JSON comes from
 * CreatePathFileImport("modules"): today's exports/{configured id}/modules_yyyyMMdd.json if
 * present, otherwise business/{configured id}/library_modules.json. The folder uses the configured
 * ApplicationId setting, while the import target is the new application's Id.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.WidgetMng.ImportExportBusiness.ModuleDefinitions;

namespace GALREVAN.SLibrary.Business.Application.Interceptors;

public class CreateLibraryModuleForNewApplicationInterceptor : CreateLibraryBaseIntercep, IApplicationAfterSavedInterceptor
{
    private readonly IModuleDefinitionImportExportService _moduleDefinitionImportExportService;

    /// <summary>
    /// 101 sits just above the page content interceptor's 100 among the sibling Order values.
    /// </summary>
    public int Order { get; } = 101;

    public CreateLibraryModuleForNewApplicationInterceptor(
        IHostEnvironment hostEnvironment,
        IModuleDefinitionImportExportService moduleDefinitionImportExportService,
        IConfiguration configuration) 
        : base(hostEnvironment, configuration)
    {
        _moduleDefinitionImportExportService = moduleDefinitionImportExportService;
    }

    public async Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor)
    {
        // Updates pass their previous state here and return without importing.
        if (oldApplication != null)
        {
            return;
        }

        Guid applicationId = updatedApplication.Id;

        string pathFileImport = CreatePathFileImport("modules");

        //Start xử lý ======== import dữ liệu
        await _moduleDefinitionImportExportService.ImportJsonModuleDefinitions(applicationId, pathFileImport);
    }

}
