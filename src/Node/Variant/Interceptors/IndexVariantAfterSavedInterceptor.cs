/*
 * After a node is saved, this enqueues a Hangfire job that re-indexes a variant through
 * VariantSearchIndexJob.IndexAsync. Null nodes, empty Ids and types other than "variant" (compared
 * case-insensitively) are skipped. The save path never waits for indexing. An exception while
 * enqueuing is logged and swallowed, so the save itself is not failed.
 */
using System;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace GALREVAN.SLibrary.Business.Node.Variant.Interceptors
{
    public sealed class IndexVariantAfterSavedInterceptor : INodeAfterSavedInterceptor
    {
        private readonly IBackgroundJobClient _jobs;
        private readonly ILogger<IndexVariantAfterSavedInterceptor> _logger;

        public int Order { get; set; } = 100;

        public IndexVariantAfterSavedInterceptor(
            IBackgroundJobClient jobs,
            ILogger<IndexVariantAfterSavedInterceptor> logger)
        {
            _jobs = jobs;
            _logger = logger;
        }

        public Task Intercept(Guid applicationId, NodeEntity oldNodeEntity, NodeEntity updatedNodeEntity, RequestUser actor)
        {
            if (updatedNodeEntity == null || updatedNodeEntity.Id == Guid.Empty || !string.Equals(updatedNodeEntity.Type, "variant", StringComparison.OrdinalIgnoreCase))
            {
                return Task.CompletedTask;
            }

            try
            {
                var variantId = updatedNodeEntity.Id;
                // Only the Id is passed to the job. When the job runs it reloads the node by Id,
                // so it indexes whatever is stored then, not this in-memory entity.
                _jobs.Enqueue<VariantSearchIndexJob>(job =>
                    job.IndexAsync(applicationId, variantId));
            }
            catch (Exception ex)
            {
                // Enqueue errors are only logged. The index entry then stays until a later index
                // or delete job touches this Id.
                _logger.LogError(ex, "Không thể enqueue index ĐKCB {VariantId}", updatedNodeEntity.Id);
            }

            return Task.CompletedTask;
        }
    }
}
