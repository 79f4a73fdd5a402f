/*
 * Imports user-card photos from an uploaded ZIP or RAR archive in three stages. CreateAsync
 * records a Pending batch. ValidateAsync dry-runs every entry and stores per-file rows marked
 * Valid or Failed. The Hangfire job ProcessAsync discards those rows, checks each image again,
 * uploads it through the file service and saves the returned URL onto the matching user card.
 * Entries are screened by BuildPendingImages, matched to cards by file name without extension
 * through LoadUserCardsAsync, and tallied onto the batch by PersistDetailsAsync, while the batch
 * status string decides which call is allowed next.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Hangfire;
using Microsoft.AspNetCore.Http;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using GALREVAN.BaseContact.Business.ResPartners;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.ResContacts.Models;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport.Models;
using GALREVAN.SLibrary.Entities;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Readers;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport;

/// <summary>
/// The repository holds batches and their detail rows and commits pending changes only on
/// SaveChangesAsync, so every status or counter change below is followed by a save.
/// </summary>
public sealed class UserCardPhotoImportService(
    IUserCardPhotoImportRepository repository,
    IResPartnerService resPartnerService,
    IFileService fileService
) : IUserCardPhotoImportService
{
    /// <summary>
    /// Number of ready images handled between saves of detail rows; 450 matched images run as
    /// chunks of 200, 200 and 50, giving three progress saves.
    /// </summary>
    private const int ProcessingBatchSize = 200;
    /// <summary>
    /// Codes sent per card lookup query; 1200 distinct codes become three queries of 500, 500 and
    /// 200, each asking for one page of the same size.
    /// </summary>
    private const int UserCardLookupBatchSize = 500;
    /// <summary>
    /// 10 × 1024 × 1024 = 10,485,760 bytes, the upper bound checked against each entry's declared
    /// size in ValidateImageAsync.
    /// </summary>
    private const long MaxImageBytes = 10L * 1024 * 1024;
    /// <summary>
    /// Public so the [Queue] attribute on ProcessAsync and any enqueuing code can name the same
    /// Hangfire queue.
    /// </summary>
    public const string QueueName = "user-card-photo-import";
    /// <summary>
    /// Matching ignores case, so "AB01.JPG" is accepted; BuildPendingImages then stores the
    /// extension lower-cased.
    /// </summary>
    private static readonly HashSet<string> SupportedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png" };

    /// <summary>
    /// Only records the batch; the archive must already sit at zipFilePath, and all counters keep
    /// their defaults until ValidateAsync fills them.
    /// </summary>
    public async Task<UserCardPhotoImportBatchResponse> CreateAsync(
        Guid applicationId,
        Guid batchId,
        string fileName,
        string zipFilePath,
        RequestUser actor
    )
    {
        var batch = new ReaderPhotoImportBatch
        {
            Id = batchId,
            ApplicationId = applicationId,
            FileName = fileName,
            ZipFilePath = zipFilePath,
            Status = "Pending",
            CreatedByUserId = actor.UserId,
            CreatedDate = DateTime.UtcNow,
        };

        // Saved immediately so ValidateAsync, ProcessAsync and CancelAsync can load the batch by
        // its caller-supplied id.
        await repository.AddBatchAsync(batch);
        await repository.SaveChangesAsync();
        return MapBatch(batch);
    }

    /// <summary>
    /// Accepts only Pending batches and uploads nothing. Any exception turns the batch Failed and
    /// is rethrown, and since neither this method nor ProcessAsync accepts Failed, such a batch
    /// cannot be retried.
    /// </summary>
    public async Task<UserCardPhotoImportValidationResponse> ValidateAsync(Guid applicationId, Guid batchId)
    {
        var batch = await repository.GetBatchAsync(applicationId, batchId)
            ?? throw new InvalidOperationException("Không tìm thấy lô nhập ảnh thẻ bạn đọc.");
        if (batch.Status != "Pending")
            throw new InvalidOperationException("Lô ảnh này không ở trạng thái chờ kiểm tra.");

        try
        {
            // Checked up front so a missing archive raises FileNotFoundException carrying the
            // path, which the catch block below turns into a Failed batch.
            if (!File.Exists(batch.ZipFilePath))
                throw new FileNotFoundException("Không tìm thấy tệp nén nguồn để kiểm tra.", batch.ZipFilePath);

            using var archive = OpenArchive(batch.ZipFilePath);
            var entries = archive.Entries;
            var failures = new List<ReaderPhotoImportDetail>();
            // Name-level rejections are appended straight into the shared list, so by the end it
            // holds one row for every archive entry.
            var pendingImages = BuildPendingImages(applicationId, batchId, entries, failures);
            // A single bulk lookup for all candidate codes instead of one query per image.
            var userCards = await LoadUserCardsAsync(applicationId, pendingImages.Select(x => x.ReaderCode));

            foreach (var image in pendingImages)
            {
                // The dictionary ignores case, so "ab01.jpg" still matches a card whose code is
                // "AB01".
                if (!userCards.TryGetValue(image.ReaderCode, out var userCard))
                {
                    failures.Add(CreateFailureDetail(applicationId, batchId, image.ReaderCode, image.Entry.Name,
                        image.Entry.Length, "ReaderNotFound",
                        "Không tìm thấy thẻ bạn đọc có mã tương ứng."));
                    continue;
                }

                var validationFailure = await ValidateImageAsync(image.Entry, image.Extension);
                if (validationFailure is not null)
                {
                    failures.Add(CreateFailureDetail(applicationId, batchId, image.ReaderCode, image.Entry.Name,
                        image.Entry.Length, "InvalidImage", validationFailure));
                    continue;
                }

                // Passing images also go into this list, with Status "Valid" and the card's Id, so
                // the stored rows and the response cover every entry.
                failures.Add(new ReaderPhotoImportDetail
                {
                    Id = Guid.NewGuid(),
                    ApplicationId = applicationId,
                    BatchId = batchId,
                    ReaderId = userCard.Id,
                    ReaderCode = image.ReaderCode,
                    FileName = image.Entry.Name,
                    FileSize = image.Entry.Length,
                    Status = "Valid",
                    CreatedDate = DateTime.UtcNow,
                });
            }

            // Each entry yields exactly one row, so Total and Processed both equal the entry
            // count; with 10 entries, 2 bad extensions, 1 unknown code and 7 good images this
            // gives Success 7 and Failed 3.
            batch.Total = entries.Count;
            batch.Processed = entries.Count;
            batch.Success = failures.Count(x => x.Status == "Valid");
            batch.Failed = failures.Count(x => x.Status == "Failed");
            batch.Status = "Validated";
            // Dates are cleared here; ProcessAsync sets StartedDate when the real import begins.
            batch.StartedDate = null;
            batch.CompletedDate = null;
            // These validation rows persist only until ProcessAsync removes them at its start.
            await repository.AddDetailsAsync(failures);
            await repository.SaveChangesAsync();
            return new UserCardPhotoImportValidationResponse
            {
                Batch = MapBatch(batch),
                Details = MapDetails(failures),
            };
        }
        catch
        {
            // The tracked batch is updated even when the failure came from opening the archive or
            // saving details, so the caller sees a final Failed status before the exception
            // propagates.
            batch.Status = "Failed";
            batch.CompletedDate = DateTime.UtcNow;
            await repository.SaveChangesAsync();
            throw;
        }
    }

    /// <summary>
    /// Tệp zip có thể chứa hàng nghìn ảnh JPG/JPEG/PNG. Job vẫn lưu từng kết quả trong quá trình chạy để theo dõi tiến độ.
    /// </summary>
    [Queue(QueueName)]
    public async Task ProcessAsync(Guid applicationId, Guid batchId, RequestUser actor)
    {
        // A completed batch returns quietly, so a rerun of the job never imports twice; these
        // early exits happen before the try, so the archive is not deleted on them.
        var batch = await repository.GetBatchAsync(applicationId, batchId)
            ?? throw new InvalidOperationException("Không tìm thấy lô nhập ảnh thẻ bạn đọc.");
        if (batch.Status is "Completed" or "CompletedWithError")
            return;
        if (batch.Status != "Validated")
            throw new InvalidOperationException("Lô ảnh phải hoàn tất kiểm tra trước khi import.");

        // Validation rows are removed and counters zeroed so the import writes its own rows;
        // removal, reset and the Processing status commit in one save.
        var validationDetails = await repository.GetDetailsAsync(applicationId, batchId);
        repository.RemoveDetails(validationDetails);
        batch.Total = 0;
        batch.Processed = 0;
        batch.Success = 0;
        batch.Failed = 0;
        batch.Status = "Processing";
        batch.StartedDate = DateTime.UtcNow;
        batch.CompletedDate = null;
        await repository.SaveChangesAsync();

        try
        {
            if (!File.Exists(batch.ZipFilePath))
                throw new FileNotFoundException("Không tìm thấy tệp nén nguồn để nhập ảnh.", batch.ZipFilePath);

            using var archive = OpenArchive(batch.ZipFilePath);
            var entries = archive.Entries;
            // Saving Total early lets GetAsync report Processed against Total while the job runs.
            batch.Total = entries.Count;
            await repository.SaveChangesAsync();

            var details = new List<ReaderPhotoImportDetail>();
            // Name-level rejections are persisted as the first progress step, before any card
            // lookup.
            var pendingImages = BuildPendingImages(applicationId, batchId, entries, details);
            await PersistDetailsAsync(batch, details);

            var userCards = await LoadUserCardsAsync(applicationId, pendingImages.Select(x => x.ReaderCode));
            // Unmatched codes are recorded as ReaderNotFound in one save before any upload starts.
            var deferredFailures = pendingImages
                .Where(x => !userCards.ContainsKey(x.ReaderCode))
                .ToList();
            await PersistDetailsAsync(batch, deferredFailures.Select(x => CreateFailureDetail(
                applicationId, batchId, x.ReaderCode, x.Entry.Name, x.Entry.Length,
                "ReaderNotFound", "Không tìm thấy thẻ bạn đọc có mã tương ứng.")).ToList());

            var readyImages = pendingImages.Where(x => userCards.ContainsKey(x.ReaderCode));
            foreach (var imageBatch in readyImages.Chunk(ProcessingBatchSize))
            {
                var batchDetails = new List<ReaderPhotoImportDetail>();
                foreach (var image in imageBatch)
                {
                    var userCard = userCards[image.ReaderCode];
                    // The image is checked again because the validation rows were discarded; a
                    // failure here is recorded and the image skipped.
                    var validationFailure = await ValidateImageAsync(image.Entry, image.Extension);
                    if (validationFailure is not null)
                    {
                        batchDetails.Add(CreateFailureDetail(
                            applicationId, batchId, image.ReaderCode, image.Entry.Name, image.Entry.Length,
                            "InvalidImage", validationFailure));
                        continue;
                    }

                    try
                    {
                        // Upload comes first and its URL is then written onto the dynamic card
                        // object, which is saved through the partner service under the same actor.
                        var imageUrl = await SaveImageAsync(
                            applicationId, image.Entry, image.ReaderCode, image.Extension, actor);
                        userCard.ImageUrl = imageUrl;
                        await resPartnerService.SaveAsync(applicationId, userCard, actor);
                        batchDetails.Add(new ReaderPhotoImportDetail
                        {
                            Id = Guid.NewGuid(),
                            ApplicationId = applicationId,
                            BatchId = batchId,
                            ReaderId = userCard.Id,
                            ReaderCode = image.ReaderCode,
                            FileName = image.Entry.Name,
                            FileSize = image.Entry.Length,
                            Status = "Success",
                            CreatedDate = DateTime.UtcNow,
                        });
                    }
                    catch (InvalidDataException exception)
                    {
                        batchDetails.Add(CreateFailureDetail(
                            applicationId, batchId, image.ReaderCode, image.Entry.Name, image.Entry.Length,
                            "InvalidImage", exception.Message));
                    }
                    catch (Exception exception)
                    {
                        batchDetails.Add(CreateFailureDetail(
                            applicationId, batchId, image.ReaderCode, image.Entry.Name, image.Entry.Length,
                            "UploadFailed", exception.Message));
                    }
                }

                // One save per chunk keeps progress visible; a crash mid-chunk leaves that chunk's
                // rows unsaved.
                await PersistDetailsAsync(batch, batchDetails);
            }

            // Failed has been accumulated by every PersistDetailsAsync call, so one rejected entry
            // anywhere yields CompletedWithError.
            batch.Status = batch.Failed == 0
                ? "Completed"
                : "CompletedWithError";
            batch.CompletedDate = DateTime.UtcNow;
            await repository.SaveChangesAsync();
        }
        catch (Exception exception)
        {
            // Only errors outside the per-image handling land here; the exception is rethrown so
            // Hangfire records the job as failed.
            batch.Status = "Failed";
            batch.CompletedDate = DateTime.UtcNow;
            await repository.SaveChangesAsync();
            throw;
        }
        finally
        {
            // Runs after the batch reached Processing, whether the import finished or failed, so
            // the archive is never reread by this job afterwards.
            DeleteTemporaryZip(batch.ZipFilePath);
        }
    }

    /// <summary>
    /// Allowed for Pending, Validated and Failed batches; it deletes the archive and marks the
    /// batch Failed, which blocks any later validation or import.
    /// </summary>
    public async Task CancelAsync(Guid applicationId, Guid batchId)
    {
        var batch = await repository.GetBatchAsync(applicationId, batchId)
            ?? throw new InvalidOperationException("Không tìm thấy lô nhập ảnh thẻ bạn đọc.");
        if (batch.Status is "Processing" or
            "Completed" or
            "CompletedWithError")
            throw new InvalidOperationException("Không thể hủy lô ảnh đang hoặc đã import.");

        DeleteTemporaryZip(batch.ZipFilePath);
        batch.Status = "Failed";
        batch.CompletedDate = DateTime.UtcNow;
        await repository.SaveChangesAsync();
    }

    public async Task<UserCardPhotoImportBatchResponse> GetAsync(Guid applicationId, Guid batchId)
    {
        // Read without tracking, suited to polling progress while the job writes counters.
        var batch = await repository.GetBatchAsync(applicationId, batchId, asNoTracking: true)
            ?? throw new InvalidOperationException("Không tìm thấy lô nhập ảnh thẻ bạn đọc.");
        return MapBatch(batch);
    }

    public async Task<IReadOnlyList<UserCardPhotoImportDetailResponse>> GetDetailsAsync(Guid applicationId, Guid batchId)
    {
        // The existence check makes an unknown batch throw instead of returning an empty list.
        if (!await repository.BatchExistsAsync(applicationId, batchId))
            throw new InvalidOperationException("Không tìm thấy lô nhập ảnh thẻ bạn đọc.");
        return MapDetails(await repository.GetDetailsAsync(applicationId, batchId, asNoTracking: true));
    }

    public async Task<byte[]> ExportResultReportAsync(Guid applicationId, Guid batchId)
    {
        // The batch is loaded only to prove it exists; its fields are not used in the report.
        _ = await repository.GetBatchAsync(applicationId, batchId, asNoTracking: true)
            ?? throw new InvalidOperationException("Không tìm thấy lô nhập ảnh thẻ bạn đọc.");
        var details = await repository.GetDetailsAsync(applicationId, batchId, asNoTracking: true);
        // A batch with no rows, such as one still Pending, throws rather than producing a
        // header-only workbook.
        if (details.Count == 0)
            throw new InvalidOperationException("Lô nhập ảnh chưa có kết quả để xuất báo cáo.");

        using var workbook = new XSSFWorkbook();
        var sheet = workbook.CreateSheet("Ket qua import");
        var headerRow = sheet.CreateRow(0);
        string[] headings = ["STT", "Mã bạn đọc", "Tên tệp", "Dung lượng (byte)", "Trạng thái", "Mã lỗi", "Lý do lỗi", "Thời gian"];
        for (var i = 0; i < headings.Length; i++)
            headerRow.CreateCell(i).SetCellValue(headings[i]);
        for (var rowIndex = 0; rowIndex < details.Count; rowIndex++)
        {
            var detail = details[rowIndex];
            // Row 0 holds the headings, so detail i goes to row i + 1 with sequence number i + 1.
            var row = sheet.CreateRow(rowIndex + 1);
            row.CreateCell(0).SetCellValue(rowIndex + 1);
            row.CreateCell(1).SetCellValue(detail.ReaderCode);
            row.CreateCell(2).SetCellValue(detail.FileName);
            row.CreateCell(3).SetCellValue(detail.FileSize);
            row.CreateCell(4).SetCellValue(detail.Status);
            row.CreateCell(5).SetCellValue(detail.ErrorCode ?? string.Empty);
            row.CreateCell(6).SetCellValue(detail.ErrorMessage ?? string.Empty);
            // CreatedDate is written as text; it was set from DateTime.UtcNow, so times are UTC.
            row.CreateCell(7).SetCellValue(detail.CreatedDate.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        int[] widths = [8, 20, 40, 18, 18, 22, 60, 22];
        for (var i = 0; i < widths.Length; i++)
            sheet.SetColumnWidth(i, widths[i] * 256);

        await using var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable for ToArray after the workbook writes.
        workbook.Write(output, leaveOpen: true);
        return output.ToArray();
    }

    /// <summary>
    /// Applies the name rules in order, and each entry gets only the first rule it breaks. Given
    /// "AB01.png" then "ab01.JPG", the names differ, but the codes match ignoring case, so the
    /// second is rejected as DuplicateReaderCode.
    /// </summary>
    private static List<PendingImage> BuildPendingImages(
        Guid applicationId,
        Guid batchId,
        IEnumerable<ArchiveImageEntry> entries,
        ICollection<ReaderPhotoImportDetail> failures
    )
    {
        var result = new List<PendingImage>();
        var fileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var readerCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries)
        {
            // The name may carry folders for RAR entries; GetFileNameWithoutExtension drops them,
            // so "photos/AB01.jpg" gives code "AB01".
            var extension = Path.GetExtension(entry.Name);
            var readerCode = Path.GetFileNameWithoutExtension(entry.Name).Trim();
            if (!SupportedExtensions.Contains(extension))
            {
                failures.Add(CreateFailureDetail(applicationId, batchId, readerCode, entry.Name, entry.Length,
                    "UnsupportedExtension", "Chỉ hỗ trợ ảnh JPG, JPEG hoặc PNG."));
            }
            else if (string.IsNullOrWhiteSpace(readerCode) || readerCode.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                failures.Add(CreateFailureDetail(applicationId, batchId, readerCode, entry.Name, entry.Length,
                    "InvalidReaderCode", "Tên ảnh phải có dạng <MaBanDoc>.<DinhDangAnh>."));
            }
            else if (!fileNames.Add(entry.Name))
            {
                failures.Add(CreateFailureDetail(applicationId, batchId, readerCode, entry.Name, entry.Length,
                    "DuplicateFileName", "Tệp ảnh bị trùng trong ZIP."));
            }
            else if (!readerCodes.Add(readerCode))
            {
                failures.Add(CreateFailureDetail(applicationId, batchId, readerCode, entry.Name, entry.Length,
                    "DuplicateReaderCode", "Có nhiều ảnh cho cùng một mã bạn đọc trong ZIP."));
            }
            else
            {
                // The first occurrence of a code wins; later files with that code become failures.
                result.Add(new PendingImage(entry, readerCode, extension.ToLowerInvariant()));
            }
        }
        return result;
    }

    /// <summary>
    /// Returns dynamic card objects keyed by Code, ignoring case; codes with no match are simply
    /// absent, which callers turn into ReaderNotFound.
    /// </summary>
    private async Task<Dictionary<string, dynamic>> LoadUserCardsAsync(Guid applicationId, IEnumerable<string> codes)
    {
        var distinctCodes = codes.Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        var result = new Dictionary<string, dynamic>(StringComparer.OrdinalIgnoreCase);

        foreach (var codeBatch in distinctCodes.Chunk(UserCardLookupBatchSize))
        {
            var queryModel = new ResPartnerQueryModel
            {
                Type = "user-card",
                Codes = codeBatch.ToList(),
                CurrentPage = 1,
                PageSize = UserCardLookupBatchSize,
            };
            var page = await resPartnerService.GetAllAsync(applicationId, queryModel);
            // A null page or content skips that chunk, leaving its codes unmatched.
            if (page?.Content is null) continue;
            foreach (var item in page.Content.Where(x => !string.IsNullOrWhiteSpace(x.Code)))
                result.TryAdd(item.Code!, item);
        }
        return result;
    }

    /// <summary>
    /// Adds the rows, then raises Processed by every row but Success and Failed only by those
    /// statuses, so Validated rows would count as processed only. A chunk of 195 successes and 5
    /// failures adds 200, 195 and 5.
    /// </summary>
    private async Task PersistDetailsAsync(
        ReaderPhotoImportBatch batch,
        ICollection<ReaderPhotoImportDetail> details)
    {
        // An empty list causes no database round trip.
        if (details.Count == 0) return;
        await repository.AddDetailsAsync(details);
        batch.Processed += details.Count;
        batch.Success += details.Count(x => x.Status == "Success");
        batch.Failed += details.Count(x => x.Status == "Failed");
        await repository.SaveChangesAsync();
    }

    /// <summary>
    /// Returns null when the image passes, otherwise a message. Size uses the length the archive
    /// declares, and content is judged only by its leading bytes.
    /// </summary>
    private static async Task<string?> ValidateImageAsync(
        ArchiveImageEntry entry,
        string extension
    )
    {
        if (entry.Length == 0 || entry.Length > MaxImageBytes)
            return "Dung lượng ảnh phải lớn hơn 0 và không vượt quá 10 MB.";

        var signature = new byte[8];
        await using var stream = entry.Open();
        // read is the count actually returned, so an entry shorter than the signature fails both
        // checks.
        var read = await stream.ReadAsync(signature.AsMemory(0, signature.Length));
        var isJpeg = read >= 3 && signature[0] == 0xFF && signature[1] == 0xD8 && signature[2] == 0xFF;
        // Compares all eight bytes of the standard PNG signature; JPEG needs only its three-byte
        // start marker.
        var isPng = read == 8 && signature.SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // The extension arrives lower-cased from BuildPendingImages, so these literal cases cover
        // every accepted spelling.
        return extension switch
        {
            ".jpg" or ".jpeg" when !isJpeg => "Nội dung tệp không phải ảnh JPEG hợp lệ.",
            ".png" when !isPng => "Nội dung tệp không phải ảnh PNG hợp lệ.",
            _ => null,
        };
    }

    /// <summary>
    /// Returns the absolute URI of the stored file. The entry is first copied to a uniquely named
    /// temp file, giving the FormFile a seekable, known-length stream.
    /// </summary>
    private async Task<string> SaveImageAsync(
        Guid applicationId,
        ArchiveImageEntry entry,
        string readerCode,
        string extension,
        RequestUser actor
    )
    {
        // The stored name is the code plus the extension, for example "AB01.png".
        var fileName = readerCode + extension;
        // Anything other than .png is sent as image/jpeg, matching the only other accepted
        // extensions.
        var contentType = extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
            ? "image/png"
            : "image/jpeg";
        var temporaryFilePath = Path.Combine(Path.GetTempPath(), $"user-card-photo-import-{Guid.NewGuid():N}{extension}");
        try
        {
            // The write stream is closed at the end of this block, before the file is reopened for
            // reading, since FileShare.None would block a second open.
            await using (var input = entry.Open())
            await using (var output = new FileStream(
                temporaryFilePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 80 * 1024,
                useAsync: true
            ))
            {
                await input.CopyToAsync(output);
            }

            await using var content = new FileStream(
                temporaryFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 80 * 1024,
                useAsync: true
            );
            // The declared entry length becomes the upload length and file metadata size.
            var formFile = new FormFile(content, 0, entry.Length, "file", fileName)
            {
                Headers = new HeaderDictionary(),
                ContentType = contentType,
            };

            var fileEntity = new FileEntity
            {
                ApplicationId = applicationId,
                OwnerId = actor.UserId,
                Name = fileName,
                IsPublish = true,
                FileMetadataObject = new FileMetadata
                {
                    FileName = fileName,
                    FileType = contentType,
                    FileSize = entry.Length,
                    Type = "Image",
                },
            };
            var savedFile = await fileService.CreateAsync(applicationId, fileEntity, formFile, actor);
            return savedFile.FileMetadataObject.AbsoluteUri;
        }
        finally
        {
            // Removes the temp copy whether the upload succeeded or threw.
            if (File.Exists(temporaryFilePath))
                File.Delete(temporaryFilePath);
        }
    }

    /// <summary>
    /// The only source of Failed rows; ReaderId stays unset even when a card was found.
    /// </summary>
    private static ReaderPhotoImportDetail CreateFailureDetail(
        Guid applicationId,
        Guid batchId,
        string readerCode,
        string fileName,
        long fileSize,
        string errorCode,
        string errorMessage
    ) => new()
        {
            Id = Guid.NewGuid(),
            ApplicationId = applicationId,
            BatchId = batchId,
            ReaderCode = readerCode,
            FileName = fileName,
            FileSize = fileSize,
            Status = "Failed",
            ErrorCode = errorCode,
            ErrorMessage = errorMessage,
            CreatedDate = DateTime.UtcNow,
        };

    /// <summary>
    /// ApplicationId and ZipFilePath are not copied into the response.
    /// </summary>
    private static UserCardPhotoImportBatchResponse MapBatch(ReaderPhotoImportBatch batch) => new()
    {
        Id = batch.Id,
        FileName = batch.FileName,
        Total = batch.Total,
        Processed = batch.Processed,
        Success = batch.Success,
        Failed = batch.Failed,
        Status = batch.Status,
        CreatedDate = batch.CreatedDate,
        StartedDate = batch.StartedDate,
        CompletedDate = batch.CompletedDate,
    };

    /// <summary>
    /// Materialised with ToList so the result is a fixed list.
    /// </summary>
    private static IReadOnlyList<UserCardPhotoImportDetailResponse> MapDetails(
        IEnumerable<ReaderPhotoImportDetail> details
    ) => details.Select(x => new UserCardPhotoImportDetailResponse
    {
        Id = x.Id,
        BatchId = x.BatchId,
        ReaderId = x.ReaderId,
        ReaderCode = x.ReaderCode,
        FileName = x.FileName,
        FileSize = x.FileSize,
        Status = x.Status,
        ErrorCode = x.ErrorCode,
        ErrorMessage = x.ErrorMessage,
        CreatedDate = x.CreatedDate,
    }).ToList();

    /// <summary>
    /// Skips a missing file, so cancelling a batch whose archive a finished or failed job already
    /// deleted does not throw.
    /// </summary>
    private static void DeleteTemporaryZip(string zipFilePath)
    {
        if (File.Exists(zipFilePath)) File.Delete(zipFilePath);
    }

    /// <summary>
    /// Picks the reader by the archive's extension and lists its entries eagerly so Count works.
    /// Any other extension throws InvalidDataException, which ValidateAsync and ProcessAsync turn
    /// into a Failed batch.
    /// </summary>
    private static PhotoArchive OpenArchive(string archivePath)
    {
        var extension = Path.GetExtension(archivePath);
        if (string.Equals(extension, ".zip", StringComparison.OrdinalIgnoreCase))
        {
            var archive = ZipFile.OpenRead(archivePath);
            // A ZIP entry with an empty Name is a folder entry, so filtering empty names drops
            // folders.
            return new PhotoArchive(archive, archive.Entries
                .Where(x => !string.IsNullOrWhiteSpace(x.Name))
                .Select(x => new ArchiveImageEntry(x.Name, x.Length, x.Open))
                .ToList());
        }
        if (string.Equals(extension, ".rar", StringComparison.OrdinalIgnoreCase))
        {
            var archive = RarArchive.OpenArchive(archivePath, new ReaderOptions());
            // RAR entries use Key, which holds the full path inside the archive; directories are
            // excluded explicitly.
            return new PhotoArchive(archive, archive.Entries
                .Where(x => !x.IsDirectory && !string.IsNullOrWhiteSpace(x.Key))
                .Select(x => new ArchiveImageEntry(x.Key, x.Size, x.OpenEntryStream))
                .ToList());
        }
        throw new InvalidDataException("Chỉ hỗ trợ tệp ZIP, RAR hoặc RAZ.");
    }

    /// <summary>
    /// Extension is lower-cased; ReaderCode is the trimmed file name without extension.
    /// </summary>
    private sealed record PendingImage(
        ArchiveImageEntry Entry,
        string ReaderCode,
        string Extension
    );

    /// <summary>
    /// Length is the uncompressed size; Open is called once during validation and again by
    /// SaveImageAsync, and works only while the owning archive is undisposed.
    /// </summary>
    private sealed record ArchiveImageEntry(
        string Name,
        long Length,
        Func<Stream> Open
    );

    /// <summary>
    /// Owns the underlying archive handle; disposing it closes the archive, so entry streams must
    /// be opened within the caller's using scope.
    /// </summary>
    private sealed class PhotoArchive : IDisposable
    {
        private readonly IDisposable _archive;

        public PhotoArchive(IDisposable archive, IReadOnlyList<ArchiveImageEntry> entries)
        {
            _archive = archive;
            Entries = entries;
        }

        public IReadOnlyList<ArchiveImageEntry> Entries { get; }
        public void Dispose() => _archive.Dispose();
    }
}
