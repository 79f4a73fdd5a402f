/*
 * Runs IUserCardPhotoImportService end to end over zip archives written to the temp folder. Create
 * registers a batch for a file path, and Validate reads the archive and classifies every entry.
 * Process, enqueued through Hangfire or called through the desk, sets the card images from the
 * valid entries. GetDetails and ExportResultReport then report on each entry. Each test checks
 * what a step requires and what it leaves behind: Total, Success and Failed counts, per-file
 * outcome codes, batch status and whether the source archive still exists. Outcomes and Counts
 * flatten the returned JSON so a whole batch is compared in one assertion.
 */
using System.IO.Compression;
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.ResPartner.UserCard.PhotoImport;
using Hangfire;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using NPOI.XSSF.UserModel;

namespace GALREVAN.SLibrary.Business.Tests.Readers;

/// <summary>Card photo import from a .zip (RDR6): create, validate, process on its queue, cancel, details, report.</summary>
public class PhotoImportTests : IClassFixture<HostFixture>
{
    private static readonly byte[] Jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0, 16, 74, 70, 73, 70 };
    private static readonly byte[] Png = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0 };

    private readonly HostFixture _host;
    public PhotoImportTests(HostFixture host) => _host = host;

    [Fact]
    public async Task ZipOfPhotosIsValidatedThenImportedOnItsQueue_AndReported()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        // The card code matches the file name stem of the first zip entry, which is how the import
        // finds its reader.
        var cardId = (await desk.SaveCardAsync(new { code = "PH-OK-1", name = "Photographed" }))["Id"]!.ToString();
        // Three entries: one matching a card, one naming no card, one with an unsupported
        // extension, giving counts of 3 total, 1 success and 2 failed.
        var zip = Zip(("PH-OK-1.jpg", Jpeg), ("PH-NONE-1.png", Png), ("notes.txt", new byte[] { 1 }));
        var batchId = Guid.NewGuid();

        // zipFilePath is a local temp path the service reads later, and a new batch starts as
        // Pending.
        var created = await desk.OkAsync("IUserCardPhotoImportService", "Create", new { applicationId = desk.App, batchId, fileName = "photos.zip", zipFilePath = zip });
        Assert.Equal("Pending", (string?)created["Status"]);

        var validated = await desk.OkAsync("IUserCardPhotoImportService", "Validate", new { applicationId = desk.App, batchId });
        Assert.Equal("Validated", (string?)validated["Batch"]!["Status"]);
        Assert.Equal((3, 1, 2), Counts(validated["Batch"]!));
        // Failed entries show their ErrorCode and the valid one shows its Status; Outcomes sorts
        // them so the service's order does not matter.
        Assert.Equal(new[] { "PH-NONE-1.png:ReaderNotFound", "PH-OK-1.jpg:Valid", "notes.txt:UnsupportedExtension" }, Outcomes(validated["Details"]!));

        // Process is enqueued rather than called, and the batch is polled until it reaches one of
        // the three final statuses.
        var jobId = Process(desk, batchId);
        var batch = await HostFixture.EventuallyAsync(() => desk.OkAsync("IUserCardPhotoImportService", "Get", new { applicationId = desk.App, batchId }),
            x => (string?)x["Status"] is "Completed" or "CompletedWithError" or "Failed");
        // The batch ends as CompletedWithError because two entries failed, even though the valid
        // one was imported.
        Assert.Equal("CompletedWithError", (string?)batch["Status"]);
        Assert.Equal((3, 1, 2), Counts(batch));
        // The Enqueued entry in the job's Hangfire history records which queue the job went to,
        // and it must be the service's QueueName.
        var enqueued = JobStorage.Current.GetMonitoringApi().JobDetails(jobId).History.Single(x => x.StateName == "Enqueued");
        Assert.Equal(UserCardPhotoImportService.QueueName, enqueued.Data["Queue"]);

        var details = await desk.OkAsync("IUserCardPhotoImportService", "GetDetails", new { applicationId = desk.App, batchId });
        // After processing, the valid entry's outcome changes to Success while the failed ones
        // keep their codes.
        Assert.Equal(new[] { "PH-NONE-1.png:ReaderNotFound", "PH-OK-1.jpg:Success", "notes.txt:UnsupportedExtension" }, Outcomes(details));
        var imageUrl = (string?)(await desk.CardAsync(cardId))["ImageUrl"];
        // The card's ImageUrl ends with the entry's file name.
        Assert.EndsWith("/PH-OK-1.jpg", imageUrl);
        // Processing deletes the source archive.
        Assert.False(File.Exists(zip));

        var report = (byte[])(await desk.OkAsync("IUserCardPhotoImportService", "ExportResultReport", new { applicationId = desk.App, batchId }))!;
        using var workbook = new XSSFWorkbook(new MemoryStream(report));
        var sheet = workbook.GetSheetAt(0);
        // LastRowNum is zero-based: header row 0 plus three data rows gives 3.
        Assert.Equal(3, sheet.LastRowNum);
        Assert.Equal("Mã bạn đọc", sheet.GetRow(0).GetCell(1).StringCellValue);
        // Row order is not assumed; column 1 holds the reader code and column 4 the outcome.
        Assert.Contains(Enumerable.Range(1, 3).Select(i => sheet.GetRow(i)),
            row => row.GetCell(1).StringCellValue == "PH-OK-1" && row.GetCell(4).StringCellValue == "Success");

        // A finished batch run again changes nothing.
        await desk.OkAsync("IUserCardPhotoImportService", "Process", new { applicationId = desk.App, batchId });
        // The counts are still 3, 1 and 2 after the second Process call.
        Assert.Equal((3, 1, 2), Counts(await desk.OkAsync("IUserCardPhotoImportService", "Get", new { applicationId = desk.App, batchId })));
    }

    [Fact]
    public async Task ImagesWithWrongContentOrSizeAndASecondPhotoOfAReaderAreFailed()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        await desk.SaveCardAsync(new { code = "PH-BAD-1", name = "Bad content" });
        await desk.SaveCardAsync(new { code = "PH-EMPTY-1", name = "Empty image" });
        await desk.SaveCardAsync(new { code = "PH-TWICE-1", name = "Two photos" });
        // PH-BAD-1.jpg carries the other format's bytes and PH-EMPTY-1.png carries none.
        // PH-TWICE-1 has two entries; the .jpg, written first, stays Valid and the .png is refused
        // as a duplicate.
        var zip = Zip(("PH-BAD-1.jpg", Png), ("PH-EMPTY-1.png", Array.Empty<byte>()), ("PH-TWICE-1.jpg", Jpeg), ("PH-TWICE-1.png", Png));
        var batchId = Guid.NewGuid();
        await desk.OkAsync("IUserCardPhotoImportService", "Create", new { applicationId = desk.App, batchId, fileName = "bad.zip", zipFilePath = zip });

        var validated = await desk.OkAsync("IUserCardPhotoImportService", "Validate", new { applicationId = desk.App, batchId });

        Assert.Equal(new[] { "PH-BAD-1.jpg:InvalidImage", "PH-EMPTY-1.png:InvalidImage", "PH-TWICE-1.jpg:Valid", "PH-TWICE-1.png:DuplicateReaderCode" }, Outcomes(validated["Details"]!));
        // There are four entries and only one is valid, so three are counted as failed.
        Assert.Equal((4, 1, 3), Counts(validated["Batch"]!));
    }

    [Fact]
    public async Task EachStepNeedsTheStateBeforeIt()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        var batchId = Guid.NewGuid();
        var zip = Zip(("PH-STEP-1.jpg", Jpeg));
        await desk.OkAsync("IUserCardPhotoImportService", "Create", new { applicationId = desk.App, batchId, fileName = "step.zip", zipFilePath = zip });

        // Process is refused before validation, and the report is refused while the batch has no
        // results.
        Assert.Equal("Lô ảnh phải hoàn tất kiểm tra trước khi import.", await desk.FailAsync("IUserCardPhotoImportService", "Process", new { applicationId = desk.App, batchId }));
        Assert.Equal("Lô nhập ảnh chưa có kết quả để xuất báo cáo.", await desk.FailAsync("IUserCardPhotoImportService", "ExportResultReport", new { applicationId = desk.App, batchId }));
        await desk.OkAsync("IUserCardPhotoImportService", "Validate", new { applicationId = desk.App, batchId });
        // Validate is accepted only from Pending, so a second call is refused.
        Assert.Equal("Lô ảnh này không ở trạng thái chờ kiểm tra.", await desk.FailAsync("IUserCardPhotoImportService", "Validate", new { applicationId = desk.App, batchId }));

        // Cancelling a validated batch marks it Failed and deletes its archive; Process is still
        // refused afterwards.
        await desk.OkAsync("IUserCardPhotoImportService", "Cancel", new { applicationId = desk.App, batchId });
        Assert.Equal("Failed", (string?)(await desk.OkAsync("IUserCardPhotoImportService", "Get", new { applicationId = desk.App, batchId }))["Status"]);
        Assert.False(File.Exists(zip));
        Assert.Equal("Lô ảnh phải hoàn tất kiểm tra trước khi import.", await desk.FailAsync("IUserCardPhotoImportService", "Process", new { applicationId = desk.App, batchId }));

        // An unknown batch id fails Get with a not-found message.
        Assert.Equal("Không tìm thấy lô nhập ảnh thẻ bạn đọc.", await desk.FailAsync("IUserCardPhotoImportService", "Get", new { applicationId = desk.App, batchId = Guid.NewGuid() }));
    }

    [Fact]
    public async Task ImportedBatchCannotBeCancelled_AndAMissingOrForeignArchiveFailsTheBatch()
    {
        var desk = await ReaderDesk.OpenAsync(_host);
        await desk.SaveCardAsync(new { code = "PH-DONE-1", name = "Done" });
        var done = Guid.NewGuid();
        await desk.OkAsync("IUserCardPhotoImportService", "Create", new { applicationId = desk.App, batchId = done, fileName = "done.zip", zipFilePath = Zip(("PH-DONE-1.jpg", Jpeg)) });
        await desk.OkAsync("IUserCardPhotoImportService", "Validate", new { applicationId = desk.App, batchId = done });
        // Called through the desk, Process finishes before returning, which is why Completed can
        // be asserted right away without polling.
        await desk.OkAsync("IUserCardPhotoImportService", "Process", new { applicationId = desk.App, batchId = done });
        Assert.Equal("Completed", (string?)(await desk.OkAsync("IUserCardPhotoImportService", "Get", new { applicationId = desk.App, batchId = done }))["Status"]);
        // Once a batch has been imported it can no longer be cancelled.
        Assert.Equal("Không thể hủy lô ảnh đang hoặc đã import.", await desk.FailAsync("IUserCardPhotoImportService", "Cancel", new { applicationId = desk.App, batchId = done }));

        var missing = Guid.NewGuid();
        // The path is built but never written, so Validate finds no archive and the batch is
        // marked Failed.
        await desk.OkAsync("IUserCardPhotoImportService", "Create", new { applicationId = desk.App, batchId = missing, fileName = "gone.zip", zipFilePath = Path.Combine(Path.GetTempPath(), $"gone-{missing:N}.zip") });
        Assert.Equal("Không tìm thấy tệp nén nguồn để kiểm tra.", await desk.FailAsync("IUserCardPhotoImportService", "Validate", new { applicationId = desk.App, batchId = missing }));
        Assert.Equal("Failed", (string?)(await desk.OkAsync("IUserCardPhotoImportService", "Get", new { applicationId = desk.App, batchId = missing }))["Status"]);

        // A .7z file is refused by Validate, which also fails the batch; the test deletes the file
        // itself afterwards.
        var sevenZip = Path.Combine(Path.GetTempPath(), $"photos-{Guid.NewGuid():N}.7z");
        await File.WriteAllBytesAsync(sevenZip, Jpeg);
        var foreign = Guid.NewGuid();
        await desk.OkAsync("IUserCardPhotoImportService", "Create", new { applicationId = desk.App, batchId = foreign, fileName = "photos.7z", zipFilePath = sevenZip });
        Assert.Equal("Chỉ hỗ trợ tệp ZIP, RAR hoặc RAZ.", await desk.FailAsync("IUserCardPhotoImportService", "Validate", new { applicationId = desk.App, batchId = foreign }));
        Assert.Equal("Failed", (string?)(await desk.OkAsync("IUserCardPhotoImportService", "Get", new { applicationId = desk.App, batchId = foreign }))["Status"]);
        File.Delete(sevenZip);
    }

    /// <summary>Enqueues the import as the caller does, on the service class (whose method names the queue).</summary>
    private string Process(ReaderDesk desk, Guid batchId)
    {
        using var scope = _host.Scope();
        var actor = new RequestUser { ApplicationId = desk.App, UserId = Guid.NewGuid(), UserName = "admin" };
        // The job is enqueued on the concrete service class, so its recorded queue can be checked.
        // The returned job id is what the first test looks up in Hangfire's monitoring API.
        return scope.ServiceProvider.GetRequiredService<IBackgroundJobClient>()
            .Enqueue<UserCardPhotoImportService>(x => x.ProcessAsync(desk.App, batchId, actor));
    }

    private static string Zip(params (string Name, byte[] Content)[] entries)
    {
        // Each call gets a unique temp path, so tests sharing the fixture never write to the same
        // archive.
        var path = Path.Combine(Path.GetTempPath(), $"photos-{Guid.NewGuid():N}.zip");
        // Entries are written in the order given. Each entry stream is disposed before the next
        // entry is created, since an archive in Create mode writes one entry at a time.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(content);
        }
        return path;
    }

    /// <summary>
    /// Reads the three counters off a batch token so a whole result compares as one tuple.
    /// </summary>
    private static (int Total, int Success, int Failed) Counts(JToken batch) => ((int)batch["Total"]!, (int)batch["Success"]!, (int)batch["Failed"]!);

    /// <summary>
    /// Each entry becomes "FileName:ErrorCode", falling back to Status when ErrorCode is null. The
    /// list is sorted ordinally so the comparison does not depend on the service's order.
    /// </summary>
    private static string[] Outcomes(JToken details) =>
        details.Select(x => $"{x["FileName"]}:{(string?)x["ErrorCode"] ?? (string?)x["Status"]}").OrderBy(x => x, StringComparer.Ordinal).ToArray();
}
