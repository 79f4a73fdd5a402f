/*
 * Imports page content templates into an application when it is first saved.
 * CreatePathFileImport("pagecontenttemplates") resolves the file, preferring today's export over
 * business/{configured id}/library_pagecontenttemplates.json. The result goes to
 * ImportJsonPageContentTemplate with the new application's Id.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.WidgetMng.ImportExportBusiness.PageContentTemplates;

namespace GALREVAN.SLibrary.Business.Application.Interceptors;

public class CreateLibraryPageContentTemplateForNewApplicationInterceptor : CreateLibraryBaseIntercep, IApplicationAfterSavedInterceptor
{
    private readonly IPageContentTemplateImportExportService _pageContentTemplateImportExportService;

    /// <summary>
    /// 99 is between layouts (98) and page contents (100).
    /// </summary>
    public int Order { get; } = 99;

    public CreateLibraryPageContentTemplateForNewApplicationInterceptor(
        IPageContentTemplateImportExportService pageContentTemplateImportExportService,
        IHostEnvironment hostEnvironment,
        IConfiguration configuration) 
        : base(hostEnvironment, configuration)
    {
        _pageContentTemplateImportExportService = pageContentTemplateImportExportService;
    }

    public async Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor)
    {
        // A non-null old application marks an update, which imports nothing.
        if (oldApplication != null)
        {
            return;
        }

        Guid applicationId = updatedApplication.Id;

        string pathFileImport = CreatePathFileImport("pagecontenttemplates");
        await _pageContentTemplateImportExportService.ImportJsonPageContentTemplate(applicationId, pathFileImport);
    }
}
