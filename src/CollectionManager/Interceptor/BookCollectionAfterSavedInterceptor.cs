/*
 * Runs the base URL interceptor for a saved book collection, then records an add or edit audit
 * event. A null old entity means the collection is new (Add); otherwise it is an Edit, and the old
 * and new entities are serialized as before and after JSON. Exceptions from the audit step are
 * discarded, while exceptions from the base call reach the caller.
 */
using System.Text.Json;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Logging;
using GALREVAN.Framework.Logging.Models.Enums;
using GALREVAN.SLibrary.Entities;
using GALREVAN.UrlMng.Business;

namespace GALREVAN.SLibrary.Business.CollectionManager.Interceptor;
public class BookCollectionAfterSavedInterceptor :
BaseUrlInterceptor<CollectionEntity>,
IBookCollectionAfterSavedInterceptor
{
    private readonly ILoggingService _loggingService;

    public int Order { get; set; } = 1;

    public BookCollectionAfterSavedInterceptor(
        IUrlGenerator<CollectionEntity> urlGenerator,
        IUrlMngService urlMngService,
        ILoggingService loggingService)
        : base(urlGenerator, urlMngService)
    {
        ObjectType = "CollectionEntity";
        _loggingService = loggingService;
    }

    public override async Task Intercept(Guid applicationId, CollectionEntity oldCollectionEntity, CollectionEntity updatedCollectionEntity, RequestUser actor)
    {
        ArgumentNullException.ThrowIfNull(updatedCollectionEntity);

        // The base URL handling runs before and outside the try. If it fails, the exception
        // propagates and no audit event is written.
        await base.Intercept(applicationId, oldCollectionEntity, updatedCollectionEntity, actor);
        try
        {
            var isAdding = oldCollectionEntity == null;
            // Type is stored as a string, so the personal enum value is cast to int and turned
            // into its numeric string before comparing.
            var typeName = updatedCollectionEntity.Type == ((int)CollectionType.Personal).ToString() ? "bộ sưu tập sách cá nhân" : "bộ sưu tập sách";
            var actionWord = isAdding ? "Thêm mới" : "Cập nhật";
            var logDescription = $"{actionWord} {typeName} {updatedCollectionEntity.Name} thành công: {updatedCollectionEntity.Code}";

            // For a new collection fromContent stays null, so the event holds only the
            // after-state.
            string fromContent = oldCollectionEntity == null ? null : JsonSerializer.Serialize(oldCollectionEntity);
            string toContent = JsonSerializer.Serialize(updatedCollectionEntity);
            var actionType = isAdding ? ActionEvent.Add : ActionEvent.Edit;

            // The timestamp is UTC, matching the time used on delete.
            await _loggingService.TrackEventAsync(applicationId, actor, ObjectType, actionType, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, logDescription, DateTime.UtcNow, fromContent, toContent);
        }
        catch
        {

        }
    }
}
