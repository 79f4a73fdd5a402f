// Stand-in for the GALREVAN Metadata platform module (not the real one): meta classes (field sets such as "marc21-mapping"), stored in [dbo].[MetaClasses].
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Metadata.DB;
using GALREVAN.Metadata.Models.MetaClasses;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Framework.Entities.Metadata
{
    /// <summary>A named set of metadata fields of an application; MetaFields is stored as JSON in MetaFieldsJson.</summary>
    [Table("MetaClasses")]
    public class MetaClass : BaseEntity
    {
        public Guid ApplicationId { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? MetaFieldsJson { get; set; }

        [NotMapped]
        public List<MetaField>? MetaFields { get; set; }
    }
}

namespace GALREVAN.Metadata.Models
{
    /// <summary>Paging of metadata listings.</summary>
    public class MetadataQueryModel
    {
        public int? CurrentPage { get; set; }
        public int? PageSize { get; set; }
    }
}

namespace GALREVAN.Metadata.Models.MetaClasses
{
    /// <summary>A meta class listing, by codes (compared case-insensitively).</summary>
    public class MetaClassQueryModel : GALREVAN.Metadata.Models.MetadataQueryModel
    {
        public List<string>? Codes { get; set; }
    }
}

namespace GALREVAN.Metadata.DB
{
    public class MetadataDbContext : DbContext
    {
        public MetadataDbContext(DbContextOptions<MetadataDbContext> options) : base(options) { }

        public DbSet<MetaClass> MetaClasses => Set<MetaClass>();
    }
}

namespace GALREVAN.Metadata.Business
{
    public interface IMetaClassService
    {
        /// <summary>The application's meta class with that code (case-insensitive), or null.</summary>
        Task<MetaClass?> FindByCodeAsync(Guid applicationId, string code);

        /// <summary>The application's meta classes, by code, one page when PageSize is given.</summary>
        Task<List<MetaClass>> ListAllAsync(Guid applicationId, MetaClassQueryModel query);

        /// <summary>Inserts (empty or unknown Id) or updates the meta class with its fields.</summary>
        Task<MetaClass> SaveAsync(Guid applicationId, MetaClass metaClass);
    }

    public class MetaClassService : IMetaClassService
    {
        private readonly MetadataDbContext _dbContext;

        public MetaClassService(MetadataDbContext dbContext) => _dbContext = dbContext;

        public async Task<MetaClass?> FindByCodeAsync(Guid applicationId, string code)
        {
            var lowered = code.Trim().ToLower();
            var metaClass = await _dbContext.MetaClasses.AsNoTracking()
                .FirstOrDefaultAsync(x => x.ApplicationId == applicationId && x.Code != null && x.Code.ToLower() == lowered);
            return metaClass == null ? null : Unpack(metaClass);
        }

        public async Task<List<MetaClass>> ListAllAsync(Guid applicationId, MetaClassQueryModel query)
        {
            var source = _dbContext.MetaClasses.AsNoTracking().Where(x => x.ApplicationId == applicationId);
            var codes = query.Codes?.Select(x => x.Trim().ToLower()).ToList();
            if (codes is { Count: > 0 }) source = source.Where(x => x.Code != null && codes.Contains(x.Code.ToLower()));
            source = source.OrderBy(x => x.Code);
            if (query.PageSize.HasValue)
                source = source.Skip((Math.Max(query.CurrentPage ?? 1, 1) - 1) * query.PageSize.Value).Take(query.PageSize.Value);
            return (await source.ToListAsync()).Select(Unpack).ToList();
        }

        public async Task<MetaClass> SaveAsync(Guid applicationId, MetaClass metaClass)
        {
            var exists = metaClass.Id != Guid.Empty && await _dbContext.MetaClasses.AnyAsync(x => x.Id == metaClass.Id);
            if (metaClass.Id == Guid.Empty) metaClass.Id = Guid.NewGuid();
            metaClass.ApplicationId = applicationId;
            metaClass.MetaFieldsJson = JsonSerializer.Serialize(metaClass.MetaFields ?? new List<MetaField>());
            metaClass.LastModifiedOnDate = DateTime.UtcNow;
            metaClass.CreatedOnDate ??= metaClass.LastModifiedOnDate;
            if (exists) _dbContext.MetaClasses.Update(metaClass);
            else _dbContext.MetaClasses.Add(metaClass);
            await _dbContext.SaveChangesAsync();
            _dbContext.ChangeTracker.Clear();
            return metaClass;
        }

        private static MetaClass Unpack(MetaClass metaClass)
        {
            metaClass.MetaFields = string.IsNullOrWhiteSpace(metaClass.MetaFieldsJson)
                ? new List<MetaField>()
                : JsonSerializer.Deserialize<List<MetaField>>(metaClass.MetaFieldsJson);
            return metaClass;
        }
    }

    public static class MetadataServiceCollectionExtensions
    {
        /// <summary>IMetaClassService over MetadataDbContext (no provider: the host points it at the shared database), and IMetadataValidator.</summary>
        public static IServiceCollection AddMetadataStandIn(this IServiceCollection services)
        {
            services.AddDbContext<MetadataDbContext>();
            services.AddScoped<IMetaClassService, MetaClassService>();
            services.AddSingleton<GALREVAN.Metadata.Common.Validators.IMetadataValidator, GALREVAN.Metadata.Common.Validators.MetadataValidator>();
            return services;
        }
    }
}

namespace GALREVAN.Metadata.Common.Validators
{
    /// <summary>Checks metadata fields before they are stored.</summary>
    public interface IMetadataValidator
    {
        /// <summary>Throws ArgumentException("MetaFieldNameRequired") when a field has no name.</summary>
        void Validate(IEnumerable<MetaField>? fields);
    }

    public class MetadataValidator : IMetadataValidator
    {
        public void Validate(IEnumerable<MetaField>? fields)
        {
            if (fields?.Any(x => string.IsNullOrWhiteSpace(x.FieldName)) == true)
                throw new ArgumentException("MetaFieldNameRequired");
        }
    }
}
