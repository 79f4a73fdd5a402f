/*
 * Records an audit event after a book collection is deleted. The event text names the collection
 * by type, name and code, and the deleted entity is stored as JSON in the before-content with an
 * empty after-content. Any exception while building or sending the event is logged with the
 * collection Id and not rethrown, so Intercept still completes normally.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CollectionManager.Interceptor;

public class BookCollectionAfterDeletedInterceptor : IBookCollectionAfterDeletedInterceptor
{
    /// <summary>
    /// Object type sent to the logging service. The saved interceptor sets the same value, so add,
    /// edit and delete events share one object type.
    /// </summary>
    private const string ObjectType = "CollectionEntity";
    /// <summary>
    /// Compared as a string against the entity's Type. Only an exact match gets the
    /// personal-collection wording.
    /// </summary>
    private const string PersonalCollectionType = "1";

    private readonly ILoggingService _loggingService;
    private readonly ILogger<BookCollectionAfterDeletedInterceptor> _logger;

    public int Order { get; set; } = 1;

    public BookCollectionAfterDeletedInterceptor(
        ILoggingService loggingService,
        ILogger<BookCollectionAfterDeletedInterceptor> logger)
    {
        _loggingService = loggingService;
        _logger = logger;
    }

    public async Task Intercept(Guid applicationId, CollectionEntity deletedCollectionEntity, RequestUser actor)
    {
        // Checked outside the try, so a null entity throws to the caller instead of being logged,
        // and the catch block never reads Id from null.
        ArgumentNullException.ThrowIfNull(deletedCollectionEntity);

        try
        {
            // Picks Vietnamese wording for a personal collection or for an ordinary one. Any Type
            // other than the constant falls to the ordinary wording.
            var typeName = deletedCollectionEntity.Type == PersonalCollectionType
                ? "bộ sưu tập sách cá nhân"
                : "bộ sưu tập sách";
            var logDescription = $"Xóa {typeName} {deletedCollectionEntity.Name} thành công: {deletedCollectionEntity.Code}";
            // The snapshot is passed as fromContent with toContent null. This mirrors add events
            // in the saved interceptor, which carry null fromContent.
            var deletedContent = JsonSerializer.Serialize(deletedCollectionEntity);

            await _loggingService.TrackEventAsync(
                applicationId,
                actor,
                ObjectType,
                ActionEvent.Delete,
                actionDescription: string.Empty,
                metadata: string.Empty,
                location: string.Empty,
                userAgentOS: string.Empty,
                userAgentBrowser: string.Empty,
                logDescription: logDescription,
                logDatetime: DateTime.UtcNow,
                fromContent: deletedContent,
                toContent: null);
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to track collection delete event. CollectionId: {CollectionId}",
                deletedCollectionEntity.Id);
        }
    }
}
