/*
 * Brings a node's stored collection mappings in line with a requested set of collections.
 * SynchronizeAsync deduplicates the targets and checks that each requested collection exists, then
 * loads the node's current mappings. It removes unrequested mappings, adds missing ones with the
 * next sort orders from the repository, and refreshes stored collection codes that changed, saving
 * once and only if anything differed. RemoveAllAsync deletes every mapping for a node. Both
 * methods validate the application, node and actor first, and additions and updates record the
 * actor through tracking calls.
 */
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Helper;
using GALREVAN.SLibrary.Business.CollectionManager.Collections;
using GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes;
using GALREVAN.SLibrary.Business.Node.FilenetRecord.Models;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.SLibrary.Entities;
using GALREVAN.Framework.Business;
using Microsoft.Extensions.Logging;

namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Synchronizer;

public sealed class RecordCollectionSynchronizer : IRecordCollectionSynchronizer
{
    private readonly IBookCollectionsMapNodesRepository _repository;
    private readonly IBookCollectionsRepository _collectionsRepository;
    private readonly ILogger<RecordCollectionSynchronizer> _logger;

    public RecordCollectionSynchronizer(
        IBookCollectionsMapNodesRepository repository,
        IBookCollectionsRepository collectionsRepository,
        ILogger<RecordCollectionSynchronizer> logger)
    {
        _repository = repository;
        _collectionsRepository = collectionsRepository;
        _logger = logger;
    }

    public async Task SynchronizeAsync(
        Guid applicationId,
        NodeEntity node,
        IEnumerable<FilenetRecordCollectionReferenceModel> targetCollections,
        RequestUser actor)
    {
        ValidateContext(applicationId, node, actor);
        ArgumentNullException.ThrowIfNull(targetCollections);

        // Null items and empty Ids are dropped, and duplicates keep the last item; for example,
        // [A, B, A'] becomes {A: A', B}.
        var targetById = targetCollections
            .Where(item => item is not null && item.Id != Guid.Empty)
            .GroupBy(item => item.Id)
            .ToDictionary(group => group.Key, group => group.Last());
        var desiredIds = targetById.Keys.ToArray();

        var collectionsById = await _collectionsRepository
            .FindByIdsAsync(applicationId, desiredIds);

        var collectionById = collectionsById.ToDictionary(collection => collection.Id);

        // A count mismatch means at least one requested Id is unknown, so the whole call fails
        // before anything is staged or saved.
        if (collectionById.Count != desiredIds.Length)
        {
            throw new KeyNotFoundException("Collection was not found.");
        }

        var existingMappings = await _repository.FindByNodeIdForUpdateAsync(applicationId, node.Id);
        // This assumes at most one mapping per collection for the node, because ToDictionary
        // throws on a repeated CollectionId.
        var actualByCollectionId = existingMappings.ToDictionary(mapping => mapping.CollectionId);
        var mappingsToRemove = existingMappings
            .Where(mapping => !targetById.ContainsKey(mapping.CollectionId))
            .ToArray();
        var collectionIdsToAdd = desiredIds
            .Where(collectionId => !actualByCollectionId.ContainsKey(collectionId))
            .ToArray();
        // Sort orders are keyed by collection Id and looked up below for each new mapping.
        var sortOrders = await _repository.GetNextSortOrdersAsync(applicationId, collectionIdsToAdd);

        var mappingsToAdd = new List<CollectionsMapNodesEntity>(collectionIdsToAdd.Length);
        // A removal on its own is enough to require a save.
        var hasChanges = mappingsToRemove.Length > 0;
        var addedCount = 0;
        var updatedCount = 0;

        foreach (var requestedCollection in targetById.Values)
        {
            // This lookup cannot miss, because the count check above proved that every desired Id
            // was returned.
            var collection = collectionById[requestedCollection.Id];

            if (actualByCollectionId.TryGetValue(requestedCollection.Id, out var mapping))
            {
                // An existing mapping keeps its sort order, and only its code is refreshed from
                // the stored collection record, not from the requested model.
                if (mapping.UpdateCollectionCode(collection.Code))
                {
                    mapping.UpdateTracking(actor.UserId);
                    updatedCount++;
                    hasChanges = true;
                }

                continue;
            }

            var entity = CollectionsMapNodesMapper.ToEntity(
                applicationId,
                requestedCollection.Id,
                collection.Code,
                node.Id,
                sortOrders[requestedCollection.Id]);
            entity.CreateTracking(actor.UserId);
            mappingsToAdd.Add(entity);
            addedCount++;
            hasChanges = true;
        }

        // Removals and additions are only staged here, and SaveChangesAsync below persists them
        // together.
        if (mappingsToRemove.Length > 0)
        {
            _repository.RemoveRange(mappingsToRemove);
        }

        if (mappingsToAdd.Count > 0)
        {
            _repository.AddRange(mappingsToAdd);
        }

        // A sync that changes nothing skips the database round trip.
        if (hasChanges)
        {
            await _repository.SaveChangesAsync();
        }

        // This runs even when nothing changed, in which case it logs zero counts.
        _logger.LogInformation(
            "Record collection memberships synchronized. NodeId: {NodeId}, AddedCount: {AddedCount}, RemovedCount: {RemovedCount}, UpdatedCount: {UpdatedCount}, ApplicationId: {ApplicationId}",
            node.Id,
            addedCount,
            mappingsToRemove.Length,
            updatedCount,
            applicationId);
    }

    public async Task RemoveAllAsync(Guid applicationId, Guid nodeId, RequestUser actor)
    {
        ValidateIdentity(applicationId, nodeId);
        ValidateActor(actor);

        var mappings = await _repository.FindByNodeIdForUpdateAsync(applicationId, nodeId);

        // When the node has no mappings, the method returns without saving or logging.
        if (mappings.Count == 0)
        {
            return;
        }

        _repository.RemoveRange(mappings);
        await _repository.SaveChangesAsync();

        _logger.LogInformation(
            "Record collection memberships removed after node deletion. NodeId: {NodeId}, RemovedCount: {RemovedCount}, ApplicationId: {ApplicationId}",
            nodeId,
            mappings.Count,
            applicationId);
    }

    private static void ValidateContext(Guid applicationId, NodeEntity node, RequestUser actor)
    {
        // The null check must come before node.Id is read for identity validation.
        ArgumentNullException.ThrowIfNull(node);
        ValidateIdentity(applicationId, node.Id);
        ValidateActor(actor);
    }

    private static void ValidateIdentity(Guid applicationId, Guid nodeId)
    {
        if (applicationId == Guid.Empty)
        {
            throw new ArgumentException("Application ID is required.", nameof(applicationId));
        }

        if (nodeId == Guid.Empty)
        {
            throw new ArgumentException("Node IDs cannot be empty.", nameof(nodeId));
        }
    }

    private static void ValidateActor(RequestUser actor)
    {
        ArgumentNullException.ThrowIfNull(actor);

        // A non-empty user Id is required because create and update tracking stamp it onto the
        // mappings.
        if (actor.UserId == Guid.Empty)
        {
            throw new ArgumentException("Actor user ID is required.", nameof(actor));
        }
    }
}
