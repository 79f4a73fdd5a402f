/*
 * Registers the library product's services in the dependency injection container: the cache, a
 * library database context whose connection string can be chosen per application, and library
 * implementations of platform interfaces for carts, orders, stock, nodes, search, identity and
 * applications, with their repositories and interceptors. Where an interface is registered several
 * times, asking for all of them yields every registration in order, while a single resolution gets
 * the last. Some concrete types are registered once and forwarded to several interfaces through
 * factories, so one scoped instance serves them all. The same collection is returned for chaining.
 */
using GALREVAN.BaseCategory.Business.Categories;
using GALREVAN.BaseContact.Business.ResPartners.Interceptors;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.Framework.Cache.Integrations;
using GALREVAN.Framework.Common.Configs;
using GALREVAN.Framework.ElasticSearch;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.Framework.Logging.Business;
using GALREVAN.Identity.Authentication.Interceptors;
using GALREVAN.Identity.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Business.CirculationPolicy;
using GALREVAN.FileManagementService.Business;
using GALREVAN.SLibrary.Business.Dashboard;
using GALREVAN.SLibrary.Business.Interceptors;
using GALREVAN.SLibrary.Business.Node.FilenetRecord;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Interceptors;
using GALREVAN.SLibrary.Business.Node.Interceptors;
using GALREVAN.SLibrary.Business.Node.Variant;
using GALREVAN.SLibrary.Business.Node.Variant.Interceptors;
using GALREVAN.SLibrary.Business.Order;
using GALREVAN.SLibrary.Business.Order.Interceptor;
using GALREVAN.SLibrary.Business.ProcessLineItem;
using GALREVAN.SLibrary.Business.ReaderAttendance;
using GALREVAN.SLibrary.Business.ResPartner.UserCard;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.Interceptors;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport;
using GALREVAN.SLibrary.Business.ResPartner.Interceptors;
using GALREVAN.SLibrary.Business.SercurityServices;
using GALREVAN.SLibrary.Business.User;
using GALREVAN.SLibrary.Business.UserCardGroup;
using GALREVAN.SLibrary.Business.BookAcquisitionOrder;
using GALREVAN.SWarehouse.Business.Stock.StockQuant;
using GALREVAN.SLibrary.Business.CardTemplate;
using GALREVAN.UrlMng.Business;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using GALREVAN.Framework.ApiUtils.Utils;
using GALREVAN.UsersMng.ImportExportBusiness;
using GALREVAN.SLibrary.Business.CollectionManager.Collections;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Synchronizer;
using GALREVAN.SLibrary.Business.SercurityServices.InactiveAccountMng;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Service;
using GALREVAN.SLibrary.Business.NumberingPatterns.Service;
using GALREVAN.SLibrary.Business.Order.SerialOrders.Service;
using GALREVAN.SLibrary.Business.Order.SerialSubscriptions.Service;
using GALREVAN.SLibrary.Business.Interceptors.SerialOrderInterceptor;
using GALREVAN.UrlMng.Models;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Business.Url;
using GALREVAN.SLibrary.Business.CollectionManager.Interceptor;
using GALREVAN.SLibrary.Business.StockQuants;
using GALREVAN.SLibrary.Business.SercurityServices.UserPasswordHistories;
using GALREVAN.SLibrary.Business.SercurityServices.UserSessionService;
using GALREVAN.SLibrary.Business.SercurityServices.PasswordBlacklists;
using System.Text.Json;
using GALREVAN.SLibrary.Business.SercurityServices.Validator;
using GALREVAN.SLibrary.Business.InterLibraryTransfer;
using GALREVAN.SLibrary.Business.ReaderFinance;
using GALREVAN.SLibrary.Business.SearchServices;
using GALREVAN.SearchService.Business;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.SLibrary.Business.Application.Interceptors;

namespace GALREVAN.SLibrary.Business
{
    public static class SLibraryCollectionExtensions
    {
        /// <summary>
        /// Settings are read while services are registered, so configuration must be loaded before
        /// this runs. Only the per-application connection lookup in the first branch waits until a
        /// context is created.
        /// </summary>
        public static IServiceCollection RegisterSLibraryComponents(
            this IServiceCollection services,
            IConfiguration configuration
        )
        {
            services.RegisterCacheComponents(configuration);
            // The default library database setting is read once here. Its connection string is the
            // starting value for every context the first branch creates.
            var defaultSLibraryDbSetting = configuration.GetDefaultSetting<SLibraryDBSettings>();

            // The per-application branch is taken only when a default connection string exists.
            // Otherwise the fallback binds the SLibraryDBSettings section directly.
            if (defaultSLibraryDbSetting != null &&
                !string.IsNullOrWhiteSpace(defaultSLibraryDbSetting.ConnectionString))
            {
                // This overload runs the lambda whenever context options are built, which is once
                // per scope with the default lifetimes. So each request's context can get its own
                // connection string.
                services.AddDbContext<SLibraryDbContext>((serviceProvider, optionsBuilder) =>
                {
                    var conStr = defaultSLibraryDbSetting.ConnectionString;
                    // GetService returns null when no accessor is registered. In that case, and
                    // outside a request, the default connection string is kept.
                    var httpContextAccessor = serviceProvider.GetService<IHttpContextAccessor>();

                    if (httpContextAccessor != null)
                        if (httpContextAccessor.HttpContext?.Request != null)
                        {
                            // When the request carries no application id, the default connection
                            // string stays.
                            var appId = httpContextAccessor.HttpContext.Request.GetApplicationId();
                            if (appId.HasValue)
                            {
                                // The application id's string form is the settings key. Example:
                                // if application A has a setting stored under A's id, a request
                                // for A connects to that setting's database. A request for B with
                                // no such setting stays on the default.
                                var setting = configuration.GetSetting<SLibraryDBSettings>(appId.ToString());
                                if (setting != null) conStr = setting.ConnectionString;
                            }
                        }

                    // Both branches use the SQL Server provider; only the connection string
                    // varies.
                    optionsBuilder.UseSqlServer(conStr);
                });
            }
            else
            {
                // This is bound once at registration, not per request, so every context in this
                // branch shares one connection string.
                var defaultDbSettings = configuration.GetSection("SLibraryDBSettings").Get<SLibraryDBSettings>();
                // Here the context is transient and its options scoped, so each resolution builds
                // a new context even within one request.
                services.AddDbContext<SLibraryDbContext>(x =>
                        x.UseSqlServer(defaultDbSettings.ConnectionString), ServiceLifetime.Transient,
                    ServiceLifetime.Scoped);
            }


            services.AddScoped<IIdentityEmailBuilder, LibraryIdentityEmailBuilder>();
            services.AddScoped<IOrderFormCalculator, GALREVAN.SLibrary.Business.Order.LibraryOrderFormCalculator>();
            // LibraryCartService gets its ILineItemCalculator from this registration and uses it
            // to recalculate items added to a cart.
            services.AddScoped<ILineItemCalculator, GALREVAN.SLibrary.Business.Order.LibraryLineItemCalculator>();

            // For a single resolution the container returns the last registration of an interface.
            // So these library services take the place of any platform ones registered before this
            // method runs.
            services.AddScoped<ICartService, LibraryCartService>();
            services.AddScoped<IOrderService, GALREVAN.SLibrary.Business.Order.LibraryOrderService>();
            // Each of these three lines builds its own StockQuantLibraryService per scope. Within
            // one request, callers of the warehouse interface, the library interface and the
            // concrete type get separate instances, unlike the factory-forwarded registrations
            // further down.
            services.AddScoped<GALREVAN.SWarehouse.Business.Stock.StockQuant.IStockQuantService, GALREVAN.SLibrary.Business.StockQuants.StockQuantLibraryService>();
            services.AddScoped<GALREVAN.SLibrary.Business.StockQuants.IStockQuantLibraryService, GALREVAN.SLibrary.Business.StockQuants.StockQuantLibraryService>();
            services.AddScoped<GALREVAN.SLibrary.Business.StockQuants.StockQuantLibraryService>();
            services.AddScoped<IOrderCalculator, LibraryOrderCalculator>();

            services.AddScoped<INodeSyncService, NodeSyncService>();
            services.AddScoped<IMetaClassSyncService, MetaClassSyncService>();

            #region Variants

            services.AddScoped<IVariantService, VariantService>();
            services.AddScoped<IVariantBatchService, VariantBatchService>();
            VariantSearchDocumentConverter.Register(services);
            // Interceptor // tự động đồng bộ dữ liệu ở quá trình sửa, thêm
            services.AddScoped<VariantSearchIndexJob>();
            // These two variant interceptors join the node after-saved and after-deleted
            // collections. Consumers resolving all node interceptors get them together with the
            // logging, URL and collection-membership interceptors added later.
            services.AddScoped<GALREVAN.FileManagementService.Business.INodeAfterSavedInterceptor, IndexVariantAfterSavedInterceptor>();
            services.AddScoped<INodeAfterDeletedInterceptor, DeleteVariantIndexAfterDeletedInterceptor>();

            services.AddScoped<INodeAfterDeletedInterceptor, LoggingNodeAfterDeletedInterceptor>();
            services.AddScoped<INodeAfterSavedInterceptor, LoggingNodeAfterSavedInterceptor>();
            services.AddScoped<INodeBeforeSavedInterceptor, CheckCodeExistNodeBeforeSavedInterceptor>();
            services.AddScoped<INodeAfterSavedInterceptor, CreateUrlNodeAfterSavedInterceptor>();
            services.AddScoped<INodeBeforeDeletedInterceptor, NodeBeforeDeletedInterceptorExtend>();
            // The platform interfaces are the keys here, so code asking for the platform node
            // repository, flat node repository or node service receives the library classes.
            services.AddScoped<INodeRepository, GALREVAN.SLibrary.Business.Node.NodeRepositoryExtend>();
            services.AddScoped<GALREVAN.NodeMng.Business.IFlatNodeRepository, GALREVAN.SLibrary.Business.Node.NodeService.FlatNodeRepositoryExtend>();
            services.AddScoped<INodeService, SLibraryNodeService>();
            // URL generators are keyed by entity type through the generic interface. A third one,
            // for collections, is registered further down.
            services.AddScoped<IUrlGenerator<GALREVAN.FileManagementService.Entities.NodeEntity>, NodeEntityUrlGenerator>();
            services.AddScoped<IUrlGenerator<GALREVAN.Framework.Entities.Assets.Categories.BaseCategoryEntity>, BaseCategoryUrlGenerator>();

            #endregion

            // tạo log PartnerCode khi save và delete
            services.AddScoped<IRespartnerAfterSavedInterceptor, LoggingRespartnerAfterSavedInterceptor>();
            services.AddScoped<IRespartnerAfterDeletedInterceptor, LoggingRespartnerAfterDeletedInterceptor>();
            // Card code from the "user-card" sequence before save; card name copied to its loans after save.
            services.AddScoped<IRespartnerBeforeSaveInterceptor, CreateSequenceCodeResPartnerBeforeSavedInterceptor>();
            services.AddScoped<IRespartnerAfterSavedInterceptor, CheckNameAfterSaveResPartnerIntercepter>();
            // Order groups get two after-save interceptors, logging then indexing in this
            // registration order, and one before-save interceptor.
            services.AddScoped<IOrderGroupAfterSavedInterceptor, LoggingOrderGroupAfterSavedInterceptor>();
            services.AddScoped<IOrderGroupAfterSavedInterceptor, IndexOrderGroupAfterSavedInterceptor>();
            services.AddScoped<IOrderGroupBeforeSaveInterceptor, IndexOrderGroupBeforeSaveInterceptor>();
            #region LibraryOrderStatusService

            services.AddScoped<ILibraryOrderStatusService, LibraryOrderStatusService>();

            #endregion

            // Return and renewal are registered as concrete types only, so callers must depend on
            // the classes themselves.
            services.AddScoped<LibraryReturnService>();
            services.AddScoped<LibraryRenewalService>();
            services.AddScoped<IProcessLineItemsService, ProcessLineItemsService>();
            services.AddScoped<GALREVAN.SLibrary.Business.StatusChangeSchedule.IStatusChangeLineItemsService, GALREVAN.SLibrary.Business.StatusChangeSchedule.StatusChangeLineItemsService>();

            // LibraryCartService receives this repository through its constructor and passes it to
            // the base cart service.
            services.AddScoped<IOrderLineItemRepository, OrderLineItemExtendRepository>();

            #region FilenetRecords

            services.AddScoped<IFilenetRecordService, FilenetRecordService>();

            // The library search serves both its own interface and the platform's search service,
            // so the indexers' index/delete calls go through its overrides.
            services.AddScoped<LibrarySearchService>();
            // Both interface keys forward to the one scoped LibrarySearchService, so any state it
            // holds is shared across the three keys within a scope.
            services.AddScoped<ILibrarySearchService>(serviceProvider => serviceProvider.GetRequiredService<LibrarySearchService>());
            services.AddScoped<ISearchService>(serviceProvider => serviceProvider.GetRequiredService<LibrarySearchService>());

            // register interceptor login log
            // Proxy DashBoard
            services.AddScoped<ILibraryDashboardService, LibraryDashboardService>();
            // Monthly statistics; the concrete type too, for the save JobSaveAsync queues on it.
            services.AddScoped<IETLLibraryStatisticcRepository, ETLLibraryStatisticcRepository>();
            services.AddScoped<ETLLibraryStatisticcService>();
            // This is forwarded the same way, so the interface and the concrete type share one
            // scoped instance.
            services.AddScoped<IETLLibraryStatisticcService>(serviceProvider => serviceProvider.GetRequiredService<ETLLibraryStatisticcService>());
            // Reading-session registrations go through the duplicate guard.
            services.AddScoped<GALREVAN.BaseFeedback.Business.IFeedbackService, GALREVAN.SLibrary.Business.Feedback.LibraryFeedbackService>();
            // This adds to the sign-in interceptor collection; it doesn't replace interceptors
            // registered before it.
            services.AddScoped<IUserAfterSignInInterceptor, LibraryLoggingAfterSignInInterceptor>();
            // User import and export registrations are handed off to that module with the same
            // configuration.
            services.RegisterUserMngImportExportComponents(configuration);

            services.AddScoped<IUserCardServices, UserCardService>();
            // Jobs here, such as this one and the variant and filenet record index jobs, are
            // registered as concrete types. They can only be resolved by class.
            services.AddScoped<UserCardAutoRenewJob>();
            services.AddScoped<GALREVAN.SLibrary.Business.ResPartner.Synchronized.IUpdateStatusService, GALREVAN.SLibrary.Business.ResPartner.Synchronized.UpdateStatusService>();
            services.AddScoped<FilenetRecordSearchIndexJob>();
            services.AddScoped<IFilenetRecordSearchProfileService, FilenetRecordSearchProfileService>();

            #endregion


            #region Bảng thẻ bạn đọc

            // PhotoImport
            services.AddScoped<IUserCardPhotoImportRepository, UserCardPhotoImportRepository>();
            services.AddScoped<IUserCardPhotoImportService, UserCardPhotoImportService>();
            services.AddScoped<ICardTemplateRepository, CardTemplateRepository>();
            services.AddScoped<ICardTemplateService, CardTemplateService>();

            #endregion

            #region Mượn trả

            // Each feature registers its repository next to its service. The container resolves
            // dependencies when a service is requested, so the order of these lines within a pair
            // doesn't matter.
            services.AddScoped<ICirculationPolicyRepository, CirculationPolicyRepository>();
            services.AddScoped<ICirculationPolicyService, CirculationPolicyService>();

            #endregion

            #region Nhóm bạn đọc

            services.AddScoped<IUserCardGroupRepository, UserCardGroupRepository>();
            services.AddScoped<IUserCardGroupService, UserCardGroupService>();

            #endregion

            #region Lượt vào thư viện

            services.AddScoped<IReaderAttendanceRepository, ReaderAttendanceRepository>();
            services.AddScoped<IReaderAttendanceService, ReaderAttendanceService>();

            #endregion

            #region bookAcquisitionOrder

            services.AddScoped<IBookAcquisitionOrderRepository, BookAcquisitionOrderRepository>();
            services.AddScoped<IBookAcquisitionOrderService, BookAcquisitionOrderService>();

            #endregion

            #region SercurityServices


            // One scoped IndexUserCardAfterSavedInterceptor serves both the saved and deleted
            // interceptor interfaces. This concrete registration must stay, because both factories
            // use GetRequiredService, which throws when the type isn't registered.
            services.AddScoped<IndexUserCardAfterSavedInterceptor>();
            services.AddScoped<IUserCardAfterSavedInterceptor>(serviceProvider =>
                serviceProvider.GetRequiredService<IndexUserCardAfterSavedInterceptor>());
            services.AddScoped<IUserCardAfterDeletedInterceptor>(serviceProvider =>
                serviceProvider.GetRequiredService<IndexUserCardAfterSavedInterceptor>());

            services.AddScoped<IPasswordPolicyRepository, PasswordPolicyRepository>();
            services.AddScoped<IPasswordPolicyService, PasswordPolicyService>();

            #region Phân quyền quản lý ngoại lệ mật khẩu

            services.AddScoped<IPasswordBlacklistRepository, PasswordBlacklistRepository>();

            #endregion

            #region Phân quyền quản lý mật khẩu cũ

            services.AddScoped<IUserPasswordHistoryRepository, UserPasswordHistoryRepository>();
            services.AddScoped<IUserPasswordHistoryService, UserPasswordHistoryService>();

            #endregion

            #region Phân quyền quản lý phiên đăng nhập

            services.AddScoped<IUserSessionRepository, UserSessionRepository>();
            services.AddScoped<IUserSessionService, UserSessionService>();

            #endregion

            // register password content rules
            services.AddScoped<IPasswordContentRule, PasswordLengthRule>();
            // Together with the length rule above, three rules share IPasswordContentRule.
            // Resolving all of them yields length, composition, then blacklist, while a single
            // resolution gets only the blacklist rule.
            services.AddScoped<IPasswordContentRule, PasswordCompositionRule>();
            services.AddScoped<IPasswordContentRule, PasswordBlacklistRule>();

            // register password content validator
            services.AddScoped<IPasswordContentValidator, PasswordContentValidator>();

            services.AddScoped<IRegistrationPasswordValidator, RegistrationPasswordValidator>();
            services.AddScoped<IPasswordChangeValidator, PasswordChangeValidator>();

            // register account lockout service
            services.AddScoped<IAccountLockoutService, AccountLockoutService>();

            // register password lifecycle evaluator
            services.AddScoped<IPasswordLifecycleEvaluator, PasswordLifecycleEvaluator>();

            // register override for identity user service
            services.AddScoped<IUserService, SercurityServices.UserServiceOverride.UserValidatorService>();

            // register inactive account deletion job services
            services.AddScoped<IInactiveAccountScanJob, InactiveAccountScanJob>();

            // The platform's sign-in is this product's: lockout, password lifecycle and a working
            // session at sign-in, the session ended at sign-out.
            services.AddScoped<GALREVAN.Identity.Authentication.SignInManager, SercurityServices.SignInOverride.SignInManagerOverride>();

            // Seeders of a new application (rights, roles, navigations, layouts, page content
            // templates, page contents, modules, portal navigations), run by the application
            // service after an application is first saved, in their Order.
            services.AddScoped<IApplicationAfterSavedInterceptor, CreateLibraryRightsForNewApplicationInterceptor>();
            // The container yields these eight seeders in registration order. Any ordering by
            // their Order values is done by whatever resolves the collection.
            services.AddScoped<IApplicationAfterSavedInterceptor, CreateLibraryRolesForNewApplicationInterceptor>();
            services.AddScoped<IApplicationAfterSavedInterceptor, CreateLibraryNavigationsForNewApplicationInterceptor>();
            services.AddScoped<IApplicationAfterSavedInterceptor, CreateLibraryLayoutForNewApplicationInterceptor>();
            services.AddScoped<IApplicationAfterSavedInterceptor, CreateLibraryPageContentTemplateForNewApplicationInterceptor>();
            services.AddScoped<IApplicationAfterSavedInterceptor, CreateLibraryPageContentForNewApplicationInterceptor>();
            services.AddScoped<IApplicationAfterSavedInterceptor, CreateLibraryModuleForNewApplicationInterceptor>();
            services.AddScoped<IApplicationAfterSavedInterceptor, CreateLibraryPortalNavigationForNewApplicationInterceptor>();
            #endregion

            #region Định kì bổ sung

            services.AddScoped<IFrequencyDefinitionRepository, FrequencyDefinitionRepository>();
            services.AddScoped<IFrequencyDefinitionService, FrequencyDefinitionService>();

            #endregion

            #region Mẫu đánh dấu số

            services.AddScoped<INumberingPatternRepository, NumberingPatternRepository>();
            services.AddScoped<INumberingPatternService, NumberingPatternService>();

            #endregion

            #region Số BSSS

            services.AddScoped<ISerialOrderService, SerialOrderService>();

            #endregion

            #region Kỳ BSSS

            services.AddScoped<ISerialSubscriptionService, SerialSubscriptionService>();
            // Serial subscriptions get after-delete and after-save hooks, each a single
            // registration of its interface here.
            services.AddScoped<ISerialSubscriptionAfterDeleteInterceptor, SerialSubscriptionAfterDeleteInterceptor>();
            services.AddScoped<ISerialSubscriptionAfterSavedInterceptor, SerialSubscriptionAfterSavedInterceptor>();

            #endregion

            #region Thư mục biên mục sách

            services.AddScoped<IBookCollectionsRepository, BookCollectionsRepository>();
            services.AddScoped<IBookCollectionsService, BookCollectionsService>();

            // Record
            services.AddScoped<IBookCollectionsMapNodesRepository, BookCollectionsMapNodesRepository>();
            services.AddScoped<IBookCollectionsMapNodesService, BookCollectionsMapNodesService>();
            services.AddScoped<IRecordCollectionSynchronizer, RecordCollectionSynchronizer>();
            // This is forwarded the same way as the user card interceptor. One
            // RecordCollectionMembershipInterceptor per scope joins both the node after-saved and
            // after-deleted collections, alongside the variant, logging and URL interceptors
            // registered earlier.
            services.AddScoped<RecordCollectionMembershipInterceptor>();
            services.AddScoped<INodeAfterSavedInterceptor>(serviceProvider =>
                serviceProvider.GetRequiredService<RecordCollectionMembershipInterceptor>());
            services.AddScoped<INodeAfterDeletedInterceptor>(serviceProvider =>
                serviceProvider.GetRequiredService<RecordCollectionMembershipInterceptor>());
            // This record filter is registered as a concrete type only.
            services.AddScoped<BookCollectionRecordFilterService>();
            // The collection URL generator is the third keyed by entity type, after the node and
            // category generators.
            services
                .AddScoped<IUrlGenerator<CollectionEntity>,
                    BookCollectionsUrlGenerator>();
            // Book collections get one after-saved and one after-deleted interceptor.
            services.AddScoped<IBookCollectionAfterSavedInterceptor, BookCollectionAfterSavedInterceptor>();
            services.AddScoped<IBookCollectionAfterDeletedInterceptor, BookCollectionAfterDeletedInterceptor>();

            #endregion

            #region Liên thư viện

            services.AddScoped<IInterLibraryTransferService, InterLibraryTransferService>();

            #endregion

            #region Tài chính lãi phạt

            services.AddScoped<IReaderFinanceService, ReaderFinanceService>();

            #endregion

            // The collection is returned so callers can chain further registrations.
            return services;
        }
    }
}
