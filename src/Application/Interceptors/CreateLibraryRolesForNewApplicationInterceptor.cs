/*
 * Imports roles into a newly created application from the JSON chosen by
 * CreatePathFileImport("roles"). The file is today's exports file if one exists, else
 * business/{configured id}/library_roles.json. Updates return without importing.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.UsersMng.ImportExportBusiness;

namespace GALREVAN.SLibrary.Business.Application.Interceptors;

public class CreateLibraryRolesForNewApplicationInterceptor : CreateLibraryBaseIntercep, IApplicationAfterSavedInterceptor
{
    private readonly IRoleImportExportService _roleImportExportService;

    /// <summary>
    /// 92 is one above the rights interceptor's 91.
    /// </summary>
    public int Order { get; } = 92;

    public CreateLibraryRolesForNewApplicationInterceptor(
        IRoleImportExportService roleImportExportService,
        IHostEnvironment hostEnvironment,
        IConfiguration configuration) 
        : base(hostEnvironment, configuration)
    {
        _roleImportExportService = roleImportExportService;
    }

    public async Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor)
    {
        if (oldApplication != null)
        {
            return;
        }

        Guid applicationId = updatedApplication.Id;
        string pathFileImportRoles = CreatePathFileImport("roles");

        await _roleImportExportService.ImportJsonRoles(applicationId, pathFileImportRoles);
    }
}
