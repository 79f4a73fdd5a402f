/*
 * Application-scoped service for book collections: it validates its inputs, turns request models
 * into CollectionEntity values through CollectionMapper, saves them through the repository and
 * maps the results back to response models. Writes stamp create or update tracking with the
 * actor's user ID before saving, then call the after-saved or after-deleted interceptor with the
 * saved entity, then log. Update also creates a record that does not exist yet, and delete only
 * flags the record. Each public method validates first, so a bad argument throws before any
 * repository call.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using GALREVAN.SLibrary.Business.CollectionManager.Collections.Helper;
using GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;
using GALREVAN.SLibrary.Business.CollectionManager.Interceptor;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CollectionManager.Collections;

public sealed class BookCollectionsService(
    IBookCollectionsRepository repository,
    IBookCollectionAfterDeletedInterceptor bookCollectionAfterDeletedInterceptor,
    IBookCollectionAfterSavedInterceptor bookCollectionAfterSavedInterceptor,
    ILogger<BookCollectionsService> logger) : IBookCollectionsService
{
  /// <summary>
  /// Page size used when the query gives none; larger requests are capped at MaxPageSize.
  /// </summary>
  private const int DefaultPageSize = 20;
  private const int MaxPageSize = 200;

  public async Task<IReadOnlyCollection<CollectionResponseModel>> GetAllAsync(Guid applicationId)
  {
    ValidateApplicationId(applicationId);

    var collections = await repository.ListAllAsync(applicationId);
    // Every record of the application is mapped; no paging applies here.
    return [.. collections.Select(CollectionMapper.ToResponse)];
  }

  public async Task<Pagination<CollectionResponseModel>> FilterAsync(
      Guid applicationId,
      CollectionQueryModel queryModel)
  {
    ValidateApplicationId(applicationId);
    ArgumentNullException.ThrowIfNull(queryModel);

    // Paging is normalized before the query: a missing or non-positive page becomes 1, a missing
    // size becomes 20, and sizes are clamped to 1..200, so PageSize 0 gives 1 and PageSize 500
    // gives 200.
    var currentPage = Math.Max(queryModel.CurrentPage ?? 1, 1);
    var pageSize = Math.Clamp(queryModel.PageSize ?? DefaultPageSize, 1, MaxPageSize);

    // The normalized values are written back into the caller's query model, so the repository, and
    // the caller afterwards, see the clamped numbers.
    queryModel.CurrentPage = currentPage;
    queryModel.PageSize = pageSize;

    var pagination = await repository.FilterAsync(applicationId, queryModel);

    // Paging counts are taken from the repository result as they are; only the content is mapped
    // to response models.
    return new Pagination<CollectionResponseModel>
    {
      CurrentPage = pagination.CurrentPage,
      PageSize = pagination.PageSize,
      NumberOfRecords = pagination.NumberOfRecords,
      TotalRecords = pagination.TotalRecords,
      TotalPages = pagination.TotalPages,
      Content = [.. pagination.Content.Select(CollectionMapper.ToResponse)]
    };
  }

  public async Task<CollectionResponseModel> GetByIdAsync(Guid applicationId, Guid id)
  {
    ValidateIdentity(applicationId, id);

    // Throws KeyNotFoundException when no record matches.
    var entity = await FindAsync(applicationId, id);
    return CollectionMapper.ToResponse(entity);
  }

  public async Task<CollectionResponseModel> CreateAsync(
      Guid applicationId,
      CollectionCreateRequestModel request,
      RequestUser actor)
  {
    ValidateContext(applicationId, request, actor);

    // The mapper assigns a new Guid and trims the text fields; tracking is stamped before saving
    // so the stored record carries its creator.
    var entity = CollectionMapper.ToEntity(applicationId, request);
    entity.CreateTracking(actor.UserId);

    entity = await repository.SaveAsync(entity);

    if (bookCollectionAfterSavedInterceptor != null)
    {
      // A create passes null as the previous state to the same after-saved hook that updates use.
      await bookCollectionAfterSavedInterceptor.Intercept(applicationId, null, entity, actor);
    }

    logger.LogInformation(
        "Collection created. Id: {Id}, Code: {Code}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
        entity.Id,
        entity.Code,
        applicationId,
        actor.UserId);

    return CollectionMapper.ToResponse(entity);
  }

  public async Task<CollectionResponseModel> UpdateAsync(
      Guid applicationId,
      Guid id,
      CollectionUpdateRequestModel request,
      RequestUser actor)
  {
    ValidateIdentity(applicationId, id);
    ValidateRequest(request);
    ValidateActor(actor);

    // A missing record is not an error here: a new entity with the caller's ID is built instead,
    // so this method either creates or updates.
    var existingEntity = await repository.FindAsync(applicationId, id);
    // The snapshot is taken before mapping or tracking touch the entity, and stays null when no
    // record existed.
    var storedEntity = existingEntity?.Clone();
    var entity = existingEntity ?? new CollectionEntity
    {
      Id = id,
      ApplicationId = applicationId,
    };
    // Any entity without CreatedOnDate, including one just built, gets create tracking; otherwise
    // update tracking is applied after mapping.
    var isCreate = !entity.CreatedOnDate.HasValue;

    if (isCreate) entity.CreateTracking(actor.UserId);

    CollectionMapper.MapToEntity(request, entity);

    if (!isCreate) entity.UpdateTracking(actor.UserId);

    // The entity returned by SaveAsync is the one the hook and the response receive.
    existingEntity = await repository.SaveAsync(entity);

    var updateEntity = existingEntity;
    if (bookCollectionAfterSavedInterceptor != null)
    {
      // The hook gets the entity as it was stored before the change (null for a new one) and the
      // entity the repository returned after saving.
      await bookCollectionAfterSavedInterceptor.Intercept(applicationId, storedEntity, updateEntity, actor);
    }

    logger.LogInformation(
        "Collection updated. Id: {Id}, Code: {Code}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
        entity.Id,
        entity.Code,
        applicationId,
        actor.UserId);

    return CollectionMapper.ToResponse(updateEntity);
  }

  public async Task DeleteAsync(
      Guid applicationId,
      Guid id,
      RequestUser actor)
  {
    ValidateIdentity(applicationId, id);
    ValidateActor(actor);

    // Throws KeyNotFoundException before anything is saved if no record matches.
    var entity = await FindAsync(applicationId, id);

    // Soft delete: the record is flagged and saved with update tracking rather than removed.
    entity.IsDeleted = true;
    entity.UpdateTracking(actor.UserId);

    await repository.SaveAsync(entity);

    if (bookCollectionAfterDeletedInterceptor != null)
    {
      await bookCollectionAfterDeletedInterceptor.Intercept(applicationId, entity, actor);
    }

    logger.LogInformation(
        "Collection soft-deleted. Id: {Id}, Code: {Code}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
        entity.Id,
        entity.Code,
        applicationId,
        actor.UserId);
  }

  /// <summary>
  /// Shared lookup for read and delete that turns a null result into KeyNotFoundException.
  /// </summary>
  private async Task<CollectionEntity> FindAsync(Guid applicationId, Guid id)
  {
    return await repository.FindAsync(applicationId, id)
        ?? throw new KeyNotFoundException("Collection was not found.");
  }

  /// <summary>
  /// Combined check used by create, where there is no collection ID yet.
  /// </summary>
  private static void ValidateContext(
      Guid applicationId,
      CollectionRequestModel request,
      RequestUser actor)
  {
    ValidateApplicationId(applicationId);
    ValidateRequest(request);
    ValidateActor(actor);
  }

  /// <summary>
  /// Rejects Guid.Empty for both the application ID and the collection ID.
  /// </summary>
  private static void ValidateIdentity(Guid applicationId, Guid id)
  {
    ValidateApplicationId(applicationId);

    if (id == Guid.Empty)
    {
      throw new ArgumentException("Collection ID is required.", nameof(id));
    }
  }

  private static void ValidateApplicationId(Guid applicationId)
  {
    if (applicationId == Guid.Empty)
    {
      throw new ArgumentException("Application ID is required.", nameof(applicationId));
    }
  }

  /// <summary>
  /// The actor must be present and carry a non-empty user ID, because that ID is written into
  /// tracking fields and passed to the interceptors.
  /// </summary>
  private static void ValidateActor(RequestUser actor)
  {
    ArgumentNullException.ThrowIfNull(actor);

    if (actor.UserId == Guid.Empty)
    {
      throw new ArgumentException("Actor user ID is required.", nameof(actor));
    }
  }

  private static void ValidateRequest(CollectionRequestModel request)
  {
    ArgumentNullException.ThrowIfNull(request);

    // Code and name limits are measured after trimming, matching what the mapper stores, so a
    // 52-character code with one leading and one trailing space passes as 50.
    if (string.IsNullOrWhiteSpace(request.Code))
    {
      throw new ArgumentException("Collection code is required.", nameof(request));
    }

    if (request.Code.Trim().Length > 50)
    {
      throw new ArgumentException("Collection code cannot exceed 50 characters.", nameof(request));
    }

    if (string.IsNullOrWhiteSpace(request.Name))
    {
      throw new ArgumentException("Collection name is required.", nameof(request));
    }

    if (request.Name.Trim().Length > 255)
    {
      throw new ArgumentException("Collection name cannot exceed 255 characters.", nameof(request));
    }

    // Zero is a valid sort order; only negative values are rejected.
    if (request.SortOrder < 0)
    {
      throw new ArgumentException("SortOrder must be greater than or equal to zero.", nameof(request));
    }

    if (string.IsNullOrWhiteSpace(request.Type))
    {
      throw new ArgumentException("Collection type is required.", nameof(request));
    }

    // Type must be an integer string naming a defined BookCollectionEnum value; surrounding
    // whitespace is ignored, while text such as "abc" or an undefined number is rejected.
    if (!int.TryParse(request.Type.Trim(), out var value) || !Enum.IsDefined(typeof(BookCollectionEnum), value))
    {
      throw new ArgumentException("Collection type is invalid.", nameof(request));
    }
  }
}
