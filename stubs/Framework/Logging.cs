// Stand-in for the GALREVAN Framework platform module (not the real one): the audit log service, writing through ILogger.
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging.Models.Enums;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace GALREVAN.Framework.Logging.Models.Enums
{
    public enum ActionEvent
    {
        Create,
        Insert,
        Add,
        Update,
        Edit,
        Delete,
        AddFile,
        SignIn,
        RecordReceipt,
        InOutCardManage,
        COMPLETE_SCRIPT_COMPILATION,
    }
}

namespace GALREVAN.Framework.Logging
{
    /// <summary>Writes audit events (who did what, when, on which entity).</summary>
    public interface ILoggingService
    {
        Task TrackEventAsync(Guid applicationId, RequestUser actor, string objectType, ActionEvent action,
            string actionDescription, string metadata, string logDescription, DateTime logDatetime);

        Task TrackEventAsync(Guid applicationId, RequestUser actor, string objectType, ActionEvent action,
            string actionDescription, string metadata, string location, string userAgentOS, string userAgentBrowser,
            string logDescription, DateTime logDatetime, string fromContent, string toContent);

        Task TrackEventAsync(Guid applicationId, RequestUser actor, string functionRefCode, ActionEvent action,
            string entityCode, string entityId, string message, string affectedDataBefore = "", string affectedDataAfter = "",
            string ipAddress = "", string userAgent = "", string device = "", DateTime? eventAt = null);
    }

    public class LoggingService : ILoggingService
    {
        private readonly ILogger<LoggingService> _logger;

        public LoggingService(ILogger<LoggingService> logger) => _logger = logger;

        public Task TrackEventAsync(Guid applicationId, RequestUser actor, string objectType, ActionEvent action,
            string actionDescription, string metadata, string logDescription, DateTime logDatetime) =>
            TrackEventAsync(applicationId, actor, objectType, action, actionDescription, metadata, string.Empty, string.Empty,
                string.Empty, logDescription, logDatetime, string.Empty, string.Empty);

        public Task TrackEventAsync(Guid applicationId, RequestUser actor, string objectType, ActionEvent action,
            string actionDescription, string metadata, string location, string userAgentOS, string userAgentBrowser,
            string logDescription, DateTime logDatetime, string fromContent, string toContent)
        {
            _logger.LogInformation(
                "Audit {Action} app={ApplicationId} user={UserId} ({UserName}) object={ObjectType} at={At:o}: {Description} {ActionDescription} {Metadata} {From} {To}",
                action, applicationId, actor?.UserId, actor?.UserName, objectType, logDatetime, logDescription, actionDescription, metadata, fromContent, toContent);
            return Task.CompletedTask;
        }

        public Task TrackEventAsync(Guid applicationId, RequestUser actor, string functionRefCode, ActionEvent action,
            string entityCode, string entityId, string message, string affectedDataBefore = "", string affectedDataAfter = "",
            string ipAddress = "", string userAgent = "", string device = "", DateTime? eventAt = null)
        {
            _logger.LogInformation(
                "Audit {Action} app={ApplicationId} user={UserId} ({UserName}) function={Function} entity={Entity}/{EntityId} at={At:o} ip={Ip} agent={Agent} device={Device}: {Message} {Before} {After}",
                action, applicationId, actor?.UserId, actor?.UserName, functionRefCode, entityCode, entityId, eventAt ?? DateTime.UtcNow,
                ipAddress, userAgent, device, message, affectedDataBefore, affectedDataAfter);
            return Task.CompletedTask;
        }
    }
}

namespace GALREVAN.Framework.Logging.Business
{
    public static class LoggingServiceCollectionExtensions
    {
        public static IServiceCollection RegisterLoggingComponents(this IServiceCollection services)
        {
            services.TryAddScoped<ILoggingService, LoggingService>();
            return services;
        }
    }
}
