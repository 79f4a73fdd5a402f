/*
 * Holds the fixed error texts for collection operations, visible only within this assembly. The
 * texts state the limits they report: code up to 50 characters, name up to 255, and sort order at
 * least zero.
 */
namespace GALREVAN.SLibrary.Business.CollectionManager;

internal static class CollectionErrorMessages
{
    public const string ApplicationIdRequired = "Application ID is required.";
    public const string ActorUserIdRequired = "Actor user ID is required.";
    public const string CollectionIdRequired = "Collection ID is required.";
    /// <summary>
    /// Paired with CollectionIdsCannotBeEmpty, which is worded for an empty list as opposed to a
    /// missing one.
    /// </summary>
    public const string CollectionIdsRequired = "At least one collection ID is required.";
    public const string CollectionIdsCannotBeEmpty = "Collection IDs cannot be empty.";
    public const string CollectionCodeRequired = "Collection code is required.";
    public const string CollectionCodeTooLong = "Collection code cannot exceed 50 characters.";
    public const string CollectionNameRequired = "Collection name is required.";
    public const string CollectionNameTooLong = "Collection name cannot exceed 255 characters.";
    public const string CollectionNotFound = "Collection was not found.";
    public const string CollectionCodeAlreadyExists = "A collection with the same code already exists.";
    public const string NodeIdsRequired = "At least one node ID is required.";
    public const string NodeIdsCannotBeEmpty = "Node IDs cannot be empty.";
    /// <summary>
    /// Zero itself is allowed; only negative values get this message.
    /// </summary>
    public const string SortOrderInvalid = "SortOrder must be greater than or equal to zero.";
    public const string CollectionTypeRequired = "Collection type is required.";
    public const string CollectionTypeInvalid = "Collection type is invalid.";
    /// <summary>
    /// Record filtering by collection depends on Elasticsearch being configured.
    /// </summary>
    public const string ElasticsearchNotConfigured = "Elasticsearch is not configured for collection record filtering.";
}
