/*
 * Runs bulk creation of variant records as a tracked background job. StartBatchAsync validates
 * every request row, generates all the codes the rows will produce, and rejects duplicates within
 * the request and against existing nodes. It then stores a VariantBatchJobs row holding the
 * serialized request and enqueues ProcessBatchAsync through Hangfire. ProcessBatchAsync replays
 * that payload, creating records in chunks of up to 50 through the variant service and saving
 * Success and Checkpoint after each chunk, so a rerun can skip finished work. GetBatchAsync reads
 * the stored row for polling, and both it and StartBatchAsync first create the table through
 * EnsureSchemaAsync if needed.
 */
using Hangfire;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Models;
using GALREVAN.SLibrary.Business.Node.Variant.Models;
using GALREVAN.SLibrary.Common.LibraryHelper;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;
using GALREVAN.SLibrary.Models;
using GALREVAN.SWarehouse.Business.Stock.StockLocation;
using System.Text.Json;

namespace GALREVAN.SLibrary.Business.Node.Variant
{
    public sealed class VariantBatchService : IVariantBatchService
    {
        /// <summary>
        /// Hangfire queue that ProcessBatchAsync is bound to through its Queue attribute; a
        /// Hangfire server must process this queue name for the jobs to run.
        /// </summary>
        public const string QueueName = "variant-batch-creation";
        /// <summary>
        /// Static, so every instance in the process shares one gate around the schema check;
        /// together with _schemaEnsured it forms a double-checked lock.
        /// </summary>
        private static readonly SemaphoreSlim _schemaLock = new(1, 1);

        private readonly SLibraryDbContext _db;
        private readonly IVariantService _variantService;
        private readonly INodeService _nodeService;
        private readonly IStockLocationRepository _stockLocationRepository;
        private readonly IBackgroundJobClient _jobs;
        private readonly ILogger<VariantBatchService> _logger;

        public VariantBatchService(
            SLibraryDbContext db,
            IVariantService variantService,
            INodeService nodeService,
            IStockLocationRepository stockLocationRepository,
            IBackgroundJobClient jobs,
            ILogger<VariantBatchService> logger)
        {
            _db = db;
            _variantService = variantService;
            _nodeService = nodeService;
            _stockLocationRepository = stockLocationRepository;
            _jobs = jobs;
            _logger = logger;
        }

        /// <summary>
        /// Set only after the create-if-missing script succeeds; volatile, so the unlocked first
        /// check in EnsureSchemaAsync sees a write made on another thread.
        /// </summary>
        private static volatile bool _schemaEnsured;

        /// <summary>
        /// Creates the VariantBatchJobs table and its index when they are absent, guarding each
        /// step with an existence check so the script can be rerun. A failure is logged as a
        /// warning and not thrown, which leaves _schemaEnsured false so the next call tries again.
        /// </summary>
        private async Task EnsureSchemaAsync()
        {
            if (_schemaEnsured) return;
            await _schemaLock.WaitAsync();
            try
            {
                // Checked again under the lock because another caller may have finished the script
                // while this one waited.
                if (_schemaEnsured) return;
                await _db.Database.ExecuteSqlRawAsync(@"
IF OBJECT_ID(N'[dbo].[VariantBatchJobs]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[VariantBatchJobs]
    (
        [Id] UNIQUEIDENTIFIER NOT NULL,
        [ApplicationId] UNIQUEIDENTIFIER NOT NULL,
        [CreatedByUserId] UNIQUEIDENTIFIER NULL,
        [ParentId] UNIQUEIDENTIFIER NOT NULL,
        [CatalogTitle] NVARCHAR(500) NULL,
        [Status] NVARCHAR(32) NOT NULL CONSTRAINT [DF_VariantBatchJobs_Status] DEFAULT ('Pending'),
        [Total] INT NOT NULL CONSTRAINT [DF_VariantBatchJobs_Total] DEFAULT (0),
        [Success] INT NOT NULL CONSTRAINT [DF_VariantBatchJobs_Success] DEFAULT (0),
        [Failed] INT NOT NULL CONSTRAINT [DF_VariantBatchJobs_Failed] DEFAULT (0),
        [Checkpoint] INT NOT NULL CONSTRAINT [DF_VariantBatchJobs_Checkpoint] DEFAULT (0),
        [Error] NVARCHAR(MAX) NULL,
        [PayloadJson] NVARCHAR(MAX) NULL,
        [CreatedDate] DATETIME2 NOT NULL,
        [CompletedDate] DATETIME2 NULL,
        CONSTRAINT [PK_VariantBatchJobs] PRIMARY KEY ([Id])
    );
END;

IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE name = N'IX_VariantBatchJobs_App_User_Date' AND object_id = OBJECT_ID(N'[dbo].[VariantBatchJobs]'))
BEGIN
    CREATE INDEX [IX_VariantBatchJobs_App_User_Date]
        ON [dbo].[VariantBatchJobs] ([ApplicationId], [CreatedByUserId], [CreatedDate]);
END;
");
                _schemaEnsured = true;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Không thể đảm bảo schema VariantBatchJobs qua ExecuteSqlRawAsync");
            }
            finally
            {
                // Released in finally so a failing script does not block later callers.
                _schemaLock.Release();
            }
        }

        /// <summary>
        /// Projects the stored job row onto the response returned by StartBatchAsync and
        /// GetBatchAsync.
        /// </summary>
        private static VariantBatchResponse Map(VariantBatchJob b) =>
            new(b.Id, b.ParentId, b.CatalogTitle, b.Status, b.Total, b.Success, b.Failed, b.Checkpoint, b.Error, b.CreatedDate, b.CompletedDate);

        public async Task<VariantBatchResponse> StartBatchAsync(Guid applicationId, VariantBatchRequestModel request, RequestUser actor)
        {
            await EnsureSchemaAsync();
            if (request == null || request.Rows == null || !request.Rows.Any())
                throw new ArgumentException("Yêu cầu ít nhất một dòng đăng ký ĐKCB.");

            // The sum of RecordNumber over all rows becomes the batch Total; for example, rows of
            // 30 and 80 give 110.
            var total = request.Rows.Sum(r => r.RecordNumber);
            if (total <= 0)
                throw new ArgumentException("Số lượng bản ghi phải lớn hơn 0.");

            // --- Pre-validation ---
            foreach (var row in request.Rows)
            {
                // Each row must name a warehouse that exists for this application and have a
                // non-blank prefix, a padding from 0 to 1000, at least one record and a
                // non-negative start number. The first failing check throws, and nothing is
                // stored.
                if (row.WarehouseId == Guid.Empty)
                    throw new ArgumentException("VariantWarehouseRequired");
                var warehouse = await _stockLocationRepository.FindAsync(applicationId, row.WarehouseId);
                if (warehouse == null)
                    throw new ArgumentException("VariantWarehouseNotFound");
                if (string.IsNullOrWhiteSpace(row.Prefix))
                    throw new ArgumentException("VariantPrefixRequired");
                if (row.Padding < 0 || row.Padding > 1000)
                    throw new ArgumentException("VariantPaddingInvalid");
                if (row.RecordNumber < 1)
                    throw new ArgumentException("QuantityMustBePositive");
                if (row.NumberNext < 0)
                    throw new ArgumentException("VariantNumberRangeInvalid");
            }

            // Generate all intended codes and check duplicates within input list and database
            HashSet<string> allCodes = new(StringComparer.OrdinalIgnoreCase);
            List<string> codesToCheck = [];

            foreach (var row in request.Rows)
            {
                // Codes are generated with the same increment rule that ProcessBatchAsync applies
                // (zero or negative becomes 1), so the codes checked here match those the job
                // later creates.
                var codesForRow = LibraryHelper.GenerateCodes(new LotModel
                {
                    Prefix = row.Prefix,
                    NumberNext = row.NumberNext,
                    NumberIncrement = row.NumberIncrement <= 0 ? 1 : row.NumberIncrement,
                    Padding = row.Padding
                }, row.RecordNumber).ToList();

                foreach (var code in codesForRow)
                {
                    // The set ignores case, so codes that differ only in letter case, such as A001
                    // and a001, count as duplicates even when they come from different rows.
                    if (!allCodes.Add(code))
                        throw new ArgumentException("Mã ĐKCB bị trùng trong danh sách yêu cầu: " + code);
                    codesToCheck.Add(code);
                }
            }

            // One query covers every generated code, and any match rejects the whole request.
            var existingNodes = await _nodeService.ListAllAsync(applicationId, new NodeQueryModel
            {
                CurrentPage = 1,
                PageSize = 9999,
                Codes = codesToCheck
            });

            if (existingNodes.Any())
            {
                // The error names at most five of the existing codes.
                var dupCodes = string.Join(", ", existingNodes.Select(n => n.Code).Take(5));
                throw new ArgumentException("Mã ĐKCB đã tồn tại trong hệ thống: " + dupCodes);
            }

            // --- Start Batch ---
            var batch = new VariantBatchJob
            {
                Id = Guid.NewGuid(),
                ApplicationId = applicationId,
                CreatedByUserId = actor.UserId,
                ParentId = request.ParentId,
                CatalogTitle = request.CatalogTitle ?? string.Empty,
                Status = "Queued",
                Total = total,
                Success = 0,
                Failed = 0,
                Checkpoint = 0,
                PayloadJson = JsonSerializer.Serialize(request),
                CreatedDate = DateTime.UtcNow
            };
            // The job row is saved before enqueueing so the background job can load it by Id.
            _db.VariantBatchJobs.Add(batch);
            await _db.SaveChangesAsync();

            try
            {
                // Only applicationId, the batch Id and actor are serialized into the Hangfire job;
                // the request itself travels through PayloadJson.
                _jobs.Enqueue<IVariantBatchService>(
                    x => x.ProcessBatchAsync(applicationId, batch.Id, actor, CancellationToken.None));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Không thể đưa job tạo ĐKCB vào hàng đợi: {BatchId}", batch.Id);
                // If scheduling fails, the saved row is marked Failed so pollers see an end state,
                // and the exception is rethrown to the caller.
                batch.Status = "Failed";
                batch.Error = "Không thể lên lịch tạo ĐKCB. Vui lòng thử lại.";
                await _db.SaveChangesAsync();
                throw;
            }

            return Map(batch);
        }

        public async Task<VariantBatchResponse> GetBatchAsync(Guid applicationId, Guid batchId, RequestUser actor)
        {
            await EnsureSchemaAsync();
            // Read without tracking; filtering on applicationId as well as the Id means a batch
            // cannot be read under another application.
            var batch = await _db.VariantBatchJobs.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == batchId);
            if (batch == null)
                throw new KeyNotFoundException("Không tìm thấy tiến trình tạo ĐKCB.");
            return Map(batch);
        }

        /// <summary>
        /// AutomaticRetry allows one retry. Once the catch block below has saved Failed or
        /// CompletedWithError, a retry returns at the status check, so a retry resumes work only
        /// when that save did not happen.
        /// </summary>
        [Queue(QueueName)]
        [AutomaticRetry(Attempts = 1)]
        public async Task ProcessBatchAsync(Guid applicationId, Guid batchId, RequestUser actor, CancellationToken cancellationToken)
        {
            var batch = await _db.VariantBatchJobs
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Id == batchId, cancellationToken);

            if (batch == null) return;
            // Only Queued or Processing batches run. Processing is accepted so an interrupted run
            // can resume from its checkpoint, and batches in any other status are left untouched.
            if (batch.Status != "Queued" && batch.Status != "Processing") return;

            // The switch to Processing and the cleared Error are saved before any work so that
            // pollers see the run start.
            batch.Status = "Processing";
            batch.Error = null;
            await _db.SaveChangesAsync(cancellationToken);

            try
            {
                var request = JsonSerializer.Deserialize<VariantBatchRequestModel>(batch.PayloadJson!) 
                    ?? throw new InvalidOperationException("Payload của tiến trình không hợp lệ.");

                // Process each row chunk by chunk, skipping records already saved up to the checkpoint
                int skip = batch.Checkpoint;
                // skip holds how many records earlier runs already saved, counted across all rows
                // in order; each row uses up part of it before creating anything.
                foreach (var row in request.Rows)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Row metadata starts as copies of the batch-level fields. Row-level fields
                    // with the same FieldName replace those values, and new ones are appended.
                    var rowMeta = (request.MetadataObj ?? []).Select(f => new GALREVAN.Framework.Entities.Metadata.MetaField(f.FieldName, f.FieldValues)
                    {
                        FieldValueTexts = f.FieldValueTexts
                    })
                    .ToList();

                    if (row.MetadataObj != null && row.MetadataObj.Any())
                    {
                        foreach (var field in row.MetadataObj)
                        {
                            var existing = rowMeta.FirstOrDefault(f => f.FieldName == field.FieldName);
                            if (existing != null)
                            {
                                existing.FieldValues = field.FieldValues;
                                existing.FieldValueTexts = field.FieldValueTexts;
                            }
                            else
                            {
                                rowMeta.Add(new GALREVAN.Framework.Entities.Metadata.MetaField(field.FieldName, field.FieldValues)
                                {
                                    FieldValueTexts = field.FieldValueTexts
                                });
                            }
                        }
                    }

                    // When the request supplied no 952b field, one is added from the row's
                    // WarehouseId, with WarehouseName as its text.
                    if (!rowMeta.Any(f => f.FieldName == "952b"))
                    {
                        rowMeta.Add(new GALREVAN.Framework.Entities.Metadata.MetaField("952b", row.WarehouseId.ToString())
                        {
                            FieldValueTexts = row.WarehouseName
                        });
                    }

                    int remaining = row.RecordNumber;
                    int currentNumberNext = row.NumberNext;
                    int increment = row.NumberIncrement <= 0 ? 1 : row.NumberIncrement;
                    // Worked example with checkpoint 60, rows of 30 and 80, increment 2 and
                    // NumberNext 1 on the second row: the first row takes done 30 and is skipped
                    // entirely. The second row takes the other 30, leaving 50 to create starting
                    // at 1 + 30*2 = 61.
                    int done = Math.Min(skip, remaining);
                    skip -= done;
                    remaining -= done;
                    currentNumberNext += done * increment;

                    while (remaining > 0)
                    {
                        cancellationToken.ThrowIfCancellationRequested();

                        // Records are created at most 50 at a time. Each chunk gets its own copies
                        // of the metadata fields, so no two chunk requests share MetaField
                        // instances.
                        int chunkSize = Math.Min(remaining, 50);
                        GALREVAN.SLibrary.Models.VariantRequestModel chunkReq = new()
                        {
                            ParentId = request.ParentId,
                            Prefix = row.Prefix,
                            NumberNext = currentNumberNext,
                            NumberIncrement = increment,
                            Padding = row.Padding,
                            RecordNumber = chunkSize,
                            MetadataObj = rowMeta.Select(f => new GALREVAN.Framework.Entities.Metadata.MetaField(f.FieldName, f.FieldValues)
                            {
                                FieldValueTexts = f.FieldValueTexts
                            }).ToList()
                        };

                        // The overload taking SerialIssueIds is used only when IsSerialIssue is
                        // set and the id list is non-empty.
                        if (request.IsSerialIssue && request.SerialIssueIds?.Any() == true)
                        {
                            await _variantService.SaveAsync(applicationId, chunkReq, request.SerialIssueIds, actor);
                        }
                        else
                        {
                            await _variantService.SaveAsync(applicationId, chunkReq, actor);
                        }

                        // Checkpoint mirrors Success, the running count of records saved across
                        // all rows. It is persisted after every chunk, so a rerun skips exactly
                        // the chunks already recorded.
                        batch.Success += chunkSize;
                        batch.Checkpoint = batch.Success;
                        
                        await _db.SaveChangesAsync(cancellationToken);
                        remaining -= chunkSize;
                        currentNumberNext += chunkSize * increment;
                    }
                }

                batch.Status = "Completed";
                batch.CompletedDate = DateTime.UtcNow;
                await _db.SaveChangesAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Lỗi xảy ra trong tiến trình tạo ĐKCB {BatchId}", batchId);
                // Partial progress gives CompletedWithError and none gives Failed. The save takes
                // no cancellation token, so the end state is still written after a cancellation,
                // and the rethrow lets Hangfire record the failure.
                batch.Status = batch.Success > 0 ? "CompletedWithError" : "Failed";
                batch.Error = ex.Message;
                batch.CompletedDate = DateTime.UtcNow;
                await _db.SaveChangesAsync();
                throw;
            }
        }
    }
}
