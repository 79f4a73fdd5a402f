using GALREVAN.SLibrary.Business.Node.Variant.Models;
using Hangfire;
using GALREVAN.Framework.Business;

namespace GALREVAN.SLibrary.Business.Node.Variant
{
    /// <summary>
    /// Batch creation of copies that runs in the background, so large inputs do not block the
    /// request.
    /// </summary>
    public interface IVariantBatchService
    {
        /// <summary>
        /// Starts a batched variant creation: persists tracking row,
        /// reads indexedFiles up-front to compute totalSteps, and enqueues
        /// a Hangfire worker that does the actual creation chunk-by-chunk.
        /// </summary>
        Task<VariantBatchResponse> StartBatchAsync(
            Guid applicationId,
            VariantBatchRequestModel request,
            RequestUser actor);

        /// <summary>
        /// Reads the live progress of a batch.
        /// Returns null if batchId is unknown.
        /// </summary>
        Task<VariantBatchResponse?> GetBatchAsync(
            Guid applicationId,
            Guid batchId,
            RequestUser actor);

        /// <summary>
        /// Hangfire entry point — runs the heavy creation pipeline in
        /// chunks of <see cref="VariantBatchRequestModel.FilesPerStep"/>
        /// while updating GALREVAN_FMP01."Variants" progress after each step.
        /// Public so Hangfire can resolve the method via reflection.
        /// </summary>
        [Queue("variant-batch-creation")]
        [AutomaticRetry(Attempts = 1)]
        Task ProcessBatchAsync(
            Guid applicationId,
            Guid batchId,
            RequestUser actor,
            CancellationToken cancellationToken);
    }
}
