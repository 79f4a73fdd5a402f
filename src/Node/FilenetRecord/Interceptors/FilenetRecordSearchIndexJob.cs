/*
 * Keeps the search index in step with nodes of type "filenet-record". Indexing reloads the record,
 * converts it with the "marc21-mapping" meta class and sends one document. A missing record, or
 * one of another type, is deleted from the index instead. Reindexing walks the records page by
 * page, and Hangfire queues each following page as its own job.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.Business;
using GALREVAN.SearchService.Business;
using ISearchService = GALREVAN.SearchService.Business.ISearchService;

namespace GALREVAN.SLibrary.Business.Node.FilenetRecord.Interceptors;

public sealed class FilenetRecordSearchIndexJob
{
    /// <summary>
    /// The number of records each reindex job fetches and indexes.
    /// </summary>
    private const int ReindexBatchSize = 100;

    private readonly INodeService _nodeService;
    private readonly IMetaClassService _metaClassService;
    private readonly ISearchService _searchService;

    public FilenetRecordSearchIndexJob(
        INodeService nodeService,
        IMetaClassService metaClassService,
        ISearchService searchService)
    {
        _nodeService = nodeService;
        _metaClassService = metaClassService;
        _searchService = searchService;
    }

    public async Task IndexAsync(Guid applicationId, Guid recordId)
    {
        var record = await _nodeService.FindAsync(applicationId, recordId);
        // A record that no longer qualifies has its stale index entry removed rather than being
        // left searchable.
        if (record == null || !string.Equals(record.Type, "filenet-record", StringComparison.OrdinalIgnoreCase))
        {
            await DeleteAsync(applicationId, recordId);
            return;
        }

        // The mapping may be null, in which case the converter produces no semantic values.
        var mapping = await _metaClassService.FindByCodeAsync(applicationId, "marc21-mapping");

        var document = FilenetRecordSearchDocumentConverter.Convert(
            record,
            mapping);

        await _searchService.IndexAsync([document]);
    }

    public Task DeleteAsync(Guid applicationId, Guid recordId)
    {
        return _searchService.DeleteManyAsync(
            applicationId.ToString(),
            "filenet-record",
            [recordId.ToString()]);
    }

    /// <summary>
    /// Each call indexes one page of up to 100 records, one at a time, then queues the next page
    /// until TotalPages is reached. Example: 250 records run as pages 1, 2 and 3, and page 3 queues
    /// nothing.
    /// </summary>
    public async Task ReindexAsync(Guid applicationId, int currentPage)
    {
        var result = await _nodeService.GetAllAsync(
            applicationId,
            new NodeQueryModel
            {
                Type = "filenet-record",
                CurrentPage = Math.Max(1, currentPage),
                PageSize = ReindexBatchSize
            });

        // Each listed record is fetched again through IndexAsync, so every document is built from
        // the record as loaded by FindAsync.
        foreach (var record in result.Content)
            await IndexAsync(applicationId, record.Id);

        if (currentPage < result.TotalPages)
            Hangfire.BackgroundJob.Enqueue<FilenetRecordSearchIndexJob>(job =>
                job.ReindexAsync(applicationId, currentPage + 1));
    }
}
