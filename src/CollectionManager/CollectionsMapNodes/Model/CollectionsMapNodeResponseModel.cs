/*
 * Defines the response shapes for collection-to-node mappings. CollectionsMapNodeResponseModel
 * carries one mapping's identifiers, sort order and audit fields, along with display data such as
 * name, code, image URL and a string-keyed MarcFields dictionary.
 * CollectionNodesMutationResponseModel reports, for one collection, which node Ids a bulk change
 * processed and which it skipped.
 */
namespace GALREVAN.SLibrary.Business.CollectionManager.CollectionsMapNodes.Model
{
    public sealed class CollectionsMapNodeResponseModel
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public Guid CollectionId { get; set; }
        /// <summary>
        /// String and collection properties start out empty rather than null, so serialized
        /// responses never carry nulls for them unless they are set explicitly.
        /// </summary>
        public string CollectionCode { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Code { get; set; } = string.Empty;
        public Dictionary<string, string> MarcFields { get; set; } = [];
        public string ImageUrl { get; set; } = string.Empty;
        public Guid NodeId { get; set; }
        public int SortOrder { get; set; }
        public Guid? CreatedByUserId { get; set; }
        public DateTime? CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime? LastModifiedOnDate { get; set; }
    }

    public sealed class CollectionNodesMutationResponseModel
    {
        public Guid CollectionId { get; set; }
        public IReadOnlyCollection<Guid> ProcessedNodeIds { get; set; } = [];
        public IReadOnlyCollection<Guid> SkippedNodeIds { get; set; } = [];
    }
}
