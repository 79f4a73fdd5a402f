/*
 * Imports page contents into a newly created application through the page content template
 * service. The file comes from CreatePathFileImport("pagecontents"): either exports/{configured
 * id}/pagecontents_yyyyMMdd.json or business/{configured id}/library_pagecontents.json. Updates
 * return early.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.WidgetMng.ImportExportBusiness.PageContentTemplates;

namespace GALREVAN.SLibrary.Business.Application.Interceptors;

public class CreateLibraryPageContentForNewApplicationInterceptor : CreateLibraryBaseIntercep, IApplicationAfterSavedInterceptor
{
    private readonly IPageContentTemplateImportExportService _pageContentTemplateImportExportService;

    /// <summary>
    /// 100, one above the template interceptor that calls the same service.
    /// </summary>
    public int Order { get; } = 100;

    public CreateLibraryPageContentForNewApplicationInterceptor(
        IPageContentTemplateImportExportService pageContentTemplateImportExportService,
        IHostEnvironment hostEnvironment,
        IConfiguration configuration) 
        : base(hostEnvironment, configuration)
    {
        _pageContentTemplateImportExportService = pageContentTemplateImportExportService;
    }

    public async Task Intercept(SystemApplication oldApplication, SystemApplication updatedApplication, RequestUser actor)
    {
        if (oldApplication != null)
        {
            return;
        }

        Guid applicationId = updatedApplication.Id;

        string pathFileImport = CreatePathFileImport("pagecontents");
        // This is the same method the template interceptor calls, so both the pagecontents and
        // pagecontenttemplates files are read by one importer.
        await _pageContentTemplateImportExportService.ImportJsonPageContentTemplate(applicationId, pathFileImport);
    }
}
