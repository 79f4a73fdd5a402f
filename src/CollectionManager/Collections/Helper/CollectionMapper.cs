/*
 * Converts between collection request models, CollectionEntity and CollectionResponseModel. Create
 * and update share one routine for the client-writable fields, so both trim text the same way; ID,
 * application, tracking and item-count fields are never taken from a request.
 */
using GALREVAN.SLibrary.Business.CollectionManager.Collections.Model;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CollectionManager.Collections.Helper;

public static class CollectionMapper
{
  /// <summary>
  /// Builds a new entity with a freshly generated ID under the given application.
  /// </summary>
  public static CollectionEntity ToEntity(
      Guid applicationId,
      CollectionCreateRequestModel request)
  {
    ArgumentNullException.ThrowIfNull(request);

    var entity = new CollectionEntity
    {
      Id = Guid.NewGuid(),
      ApplicationId = applicationId,
    };

    MapWritableProperties(request, entity);
    return entity;
  }

  /// <summary>
  /// Overwrites only the writable fields of an existing entity; its ID, application and tracking
  /// values stay as they are.
  /// </summary>
  public static void MapToEntity(
      CollectionUpdateRequestModel request,
      CollectionEntity entity)
  {
    ArgumentNullException.ThrowIfNull(request);
    ArgumentNullException.ThrowIfNull(entity);

    MapWritableProperties(request, entity);
  }

  public static CollectionResponseModel ToResponse(CollectionEntity entity)
  {
    ArgumentNullException.ThrowIfNull(entity);

    // MetadataObj is copied into a new list, so the response does not share the entity's list
    // instance.
    return new CollectionResponseModel
    {
      Id = entity.Id,
      ApplicationId = entity.ApplicationId,
      Code = entity.Code,
      Name = entity.Name,
      ImageUrl = entity.ImageUrl,
      NumberOfItems = entity.NumberOfItems,
      IsNewBookCollection = entity.IsNewBookCollection,
      Description = entity.Description,
      Type = entity.Type,
      IsActive = entity.IsActive,
      SortOrder = entity.SortOrder,
      MetadataContent = entity.MetadataContent,
      MetadataObj = entity.MetadataObj?.ToList(),
      CreatedByUserId = entity.CreatedByUserId,
      CreatedOnDate = entity.CreatedOnDate,
      LastModifiedByUserId = entity.LastModifiedByUserId,
      LastModifiedOnDate = entity.LastModifiedOnDate
    };
  }

  private static void MapWritableProperties(
      CollectionRequestModel request,
      CollectionEntity entity)
  {
    // Code and Name are trimmed without a null check, so callers validate them first. ImageUrl and
    // Type fall back to an empty string when null, Description stays null, and a value such as "
    // x  " is stored as "x".
    entity.Code = request.Code.Trim();
    entity.Name = request.Name.Trim();
    entity.ImageUrl = request.ImageUrl?.Trim() ?? string.Empty;
    entity.IsNewBookCollection = request.IsNewBookCollection;
    entity.Description = request.Description?.Trim();
    entity.Type = request.Type?.Trim() ?? string.Empty;
    entity.IsActive = request.IsActive;
    entity.SortOrder = request.SortOrder;
    entity.MetadataContent = request.MetadataContent;
    entity.MetadataObj = request.MetadataObj?.ToList();
  }
}
