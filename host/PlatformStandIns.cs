/*
 * Gathers the registration extensions of the platform modules into one IServiceCollection call,
 * chained in a fixed order, with three of them taking the configuration.
 */
using GALREVAN.ApplicationMng.Business;
using GALREVAN.BaseCategory.Business;
using GALREVAN.BaseContact;
using GALREVAN.BaseFeedback;
using GALREVAN.BaseService;
using GALREVAN.Dictionary.SystemParameters.Business;
using GALREVAN.FileManagementService;
using GALREVAN.Framework.Logging.Business;
using GALREVAN.Identity.Authentication.Extensions;
using GALREVAN.Metadata.Business;
using GALREVAN.NodeMng.Business;
using GALREVAN.OrderService;
using GALREVAN.SearchService;
using GALREVAN.SWarehouse;
using GALREVAN.UrlMng.Business;
using GALREVAN.WidgetMng.ImportExportBusiness;

namespace GALREVAN.SLibrary.Host;

/// <summary>
/// The platform modules the web host would load before this assembly; here their stand-ins
/// (stubs/). They go in before RegisterSLibraryComponents, whose registrations override theirs.
/// </summary>
public static class PlatformStandIns
{
    /// <summary>
    /// Each extension returns the collection so the chain continues. Within the chain, a later
    /// module's registration of the same service type is the one a single resolve returns, so
    /// reordering can change which implementation is used.
    /// </summary>
    public static IServiceCollection AddPlatformStandIns(this IServiceCollection services, IConfiguration configuration) =>
        services
            .RegisterLoggingComponents()
            .AddDictionaryStandIn()
            .AddApplicationMngStandIn()
            .AddIdentityStandIn()
            .AddWidgetMngImportExportStandIn()
            .AddBaseServiceStandIn()
            .AddResPartnerStandIn()
            .AddFeedbackStandIn()
            .AddMetadataStandIn()
            .AddUrlMngStandIn()
            .AddBaseCategoryStandIn()
            .AddFileManagementStandIn(configuration)
            .AddNodeMngStandIn()
            .AddSearchServiceStandIn(configuration)
            .AddOrderServiceStandIn(configuration)
            .AddWarehouseStandIn();
}
