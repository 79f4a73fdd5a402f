/*
 * Builds and updates collection-to-node mapping entities. ToEntity creates a new row with a
 * freshly generated Id, MapToEntity overwrites only the sort order, and UpdateCollectionCode
 * reports whether the stored code really changed, so callers can skip tracking and saving when
 * nothing differs.
 */
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Helper;

public static class CollectionsMapNodesMapper
{
    public static CollectionsMapNodesEntity ToEntity(
        Guid applicationId,
        Guid collectionId,
        string collectionCode,
        Guid nodeId,
        int sortOrder)
    {
        return new CollectionsMapNodesEntity
        {
            Id = Guid.NewGuid(),
            ApplicationId = applicationId,
            CollectionId = collectionId,
            CollectionCode = collectionCode,
            NodeId = nodeId,
            SortOrder = sortOrder
        };
    }

    public static void MapToEntity(int sortOrder, CollectionsMapNodesEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        entity.SortOrder = sortOrder;
    }

    public static bool UpdateCollectionCode(
        this CollectionsMapNodesEntity entity,
        string collectionCode)
    {
        ArgumentNullException.ThrowIfNull(entity);

        // The comparison is ordinal, so a difference only in case counts as a change; equal codes,
        // including both null, return false and leave the entity untouched.
        if (string.Equals(entity.CollectionCode, collectionCode, StringComparison.Ordinal))
        {
            return false;
        }

        entity.CollectionCode = collectionCode;
        return true;
    }
}
