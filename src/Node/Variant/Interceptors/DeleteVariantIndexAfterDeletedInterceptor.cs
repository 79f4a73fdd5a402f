/*
 * After a node is deleted, this schedules a Hangfire background job that removes that variant's
 * document from the search index through VariantSearchIndexJob.DeleteManyAsync. Only nodes that
 * are non-null, have a non-empty Id and have a Type of "variant" in any casing are handled. The
 * method returns a completed task at once. A failure to enqueue is logged and not rethrown, so the
 * deletion flow continues.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GALREVAN.FileManagementService.Business.Nodes.Interceptors;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using Hangfire;
using Microsoft.Extensions.Logging;

namespace GALREVAN.SLibrary.Business.Node.Variant.Interceptors
{
    public sealed class DeleteVariantIndexAfterDeletedInterceptor : INodeAfterDeletedInterceptor
    {
        private readonly IBackgroundJobClient _jobs;
        private readonly ILogger<DeleteVariantIndexAfterDeletedInterceptor> _logger;

        public int Order { get; set; } = 100;

        public DeleteVariantIndexAfterDeletedInterceptor(
            IBackgroundJobClient jobs,
            ILogger<DeleteVariantIndexAfterDeletedInterceptor> logger)
        {
            _jobs = jobs;
            _logger = logger;
        }

        public Task Intercept(Guid applicationId, NodeEntity deletedNode, RequestUser actor)
        {
            if (deletedNode == null || deletedNode.Id == Guid.Empty || !string.Equals(deletedNode.Type, "variant", StringComparison.OrdinalIgnoreCase))
            {
                return Task.CompletedTask;
            }

            try
            {
                // The Id is copied to a local so the job expression captures a plain Guid, which
                // Hangfire stores as a job argument, instead of the entity.
                var variantId = deletedNode.Id;
                _jobs.Enqueue<VariantSearchIndexJob>(job =>
                    job.DeleteManyAsync(applicationId, new List<Guid> { variantId }));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Không thể enqueue xoá index ĐKCB {VariantId}", deletedNode.Id);
            }

            return Task.CompletedTask;
        }
    }
}
