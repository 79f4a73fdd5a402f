// Stand-in for the GALREVAN FileManagementService platform module (not the real one): stored files (rows in [dbo].[Files], bytes on disk).
using GALREVAN.FileManagementService.DB;
using GALREVAN.FileManagementService.Entities;
using GALREVAN.FileManagementService.Models;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace GALREVAN.FileManagementService.Business
{
    public interface IFileRepository
    {
        /// <summary>One page of the application's files (those under ParentId when given), newest first.</summary>
        Task<Pagination<FileEntity>> GetAllAsync(Guid applicationId, FileQueryModel query);

        Task<FileEntity> AddAsync(FileEntity file);
    }

    public class FileRepository : IFileRepository
    {
        private readonly FileMngDataContext _dbContext;

        public FileRepository(FileMngDataContext dbContext) => _dbContext = dbContext;

        public async Task<Pagination<FileEntity>> GetAllAsync(Guid applicationId, FileQueryModel query)
        {
            var source = _dbContext.Files.AsNoTracking().Where(x => x.ApplicationId == applicationId && !x.IsDeleted);
            if (query.ParentId.HasValue) source = source.Where(x => x.ParentId == query.ParentId);
            var page = await Pagination<FileEntity>.CreateAsync(source.OrderByDescending(x => x.CreatedOnDate),
                query.CurrentPage ?? 1, query.PageSize ?? 20);
            foreach (var file in page.Content) FileMngDataContext.UnpackJsonColumns(file);
            return page;
        }

        public async Task<FileEntity> AddAsync(FileEntity file)
        {
            _dbContext.Files.Add(file);
            await _dbContext.SaveChangesAsync();
            _dbContext.Entry(file).State = EntityState.Detached;
            return file;
        }
    }

    public interface IFileService
    {
        /// <summary>Stores the uploaded bytes and the file row; FileMetadataObject.AbsoluteUri tells where the file is served.</summary>
        Task<FileEntity> CreateAsync(Guid applicationId, FileEntity file, IFormFile formFile, RequestUser actor);
    }

    /// <summary>
    /// Writes uploads to {StoragePath}/{applicationId:N}/{fileId:N}/{file name} and gives them the
    /// URI {BaseUrl}/{applicationId:N}/{fileId:N}/{file name} (see FileSettings).
    /// </summary>
    public class FileService : IFileService
    {
        private readonly IFileRepository _repository;
        private readonly FileSettings _settings;

        public FileService(IFileRepository repository, FileSettings settings)
        {
            _repository = repository;
            _settings = settings;
        }

        public async Task<FileEntity> CreateAsync(Guid applicationId, FileEntity file, IFormFile formFile, RequestUser actor)
        {
            var fileId = file.Id == Guid.Empty ? Guid.NewGuid() : file.Id;
            var fileName = SafeFileName(formFile.FileName ?? file.Name);
            var folder = Path.Combine(_settings.StoragePath!, applicationId.ToString("N"), fileId.ToString("N"));
            Directory.CreateDirectory(folder);
            await using (var target = File.Create(Path.Combine(folder, fileName)))
                await formFile.CopyToAsync(target);

            var metadata = file.FileMetadataObject ?? new FileMetadata();
            metadata.FileName ??= fileName;
            metadata.FileType ??= formFile.ContentType;
            metadata.FileSize = formFile.Length;
            metadata.AbsoluteUri = $"{(_settings.BaseUrl ?? "/files").TrimEnd('/')}/{applicationId:N}/{fileId:N}/{Uri.EscapeDataString(fileName)}";

            file.Id = fileId;
            file.ApplicationId = applicationId;
            file.Name ??= fileName;
            file.OwnerId ??= actor?.UserId;
            file.CreateTracking(actor?.UserId ?? Guid.Empty);
            file.FileMetadataObject = metadata;
            return await _repository.AddAsync(file);
        }

        private static string SafeFileName(string? name)
        {
            var fileName = Path.GetFileName(name ?? string.Empty);
            foreach (var invalid in Path.GetInvalidFileNameChars()) fileName = fileName.Replace(invalid, '_');
            return string.IsNullOrWhiteSpace(fileName) || fileName is "." or ".." ? "file" : fileName;
        }
    }
}
