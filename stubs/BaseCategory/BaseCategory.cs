// Stand-in for the GALREVAN BaseCategory platform module (not the real one): categories (reader types, archive types …) with metadata, stored in [dbo].[BaseCategories].
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.BaseCategory.Business.Categories;
using GALREVAN.BaseCategory.DB;
using GALREVAN.Framework.Entities.Assets.Categories;
using GALREVAN.Framework.Entities.Metadata;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.Framework.Entities.Assets.Categories
{
    /// <summary>A category of a type ("reader-type" …); MetadataContentObjs is stored as JSON in MetadataContent.</summary>
    [Table("BaseCategories")]
    public class BaseCategoryEntity : BaseEntity
    {
        public Guid ApplicationId { get; set; }
        public string? Type { get; set; }
        public string? Code { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public Guid? ParentId { get; set; }
        public int SortOrder { get; set; }
        public bool IsDeleted { get; set; }
        public string? MetadataContent { get; set; }

        [NotMapped]
        public List<MetaField>? MetadataContentObjs { get; set; }
    }
}

namespace GALREVAN.BaseCategory.DB
{
    public class BaseCategoryDbContext : DbContext
    {
        public BaseCategoryDbContext(DbContextOptions<BaseCategoryDbContext> options) : base(options) { }

        public DbSet<BaseCategoryEntity> BaseCategories => Set<BaseCategoryEntity>();

        /// <summary>Categories added or changed with MetadataContentObjs set get it written to MetadataContent.</summary>
        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default)
        {
            foreach (var entry in ChangeTracker.Entries<BaseCategoryEntity>()
                         .Where(e => e.State is EntityState.Added or EntityState.Modified && e.Entity.MetadataContentObjs != null))
                entry.Entity.MetadataContent = JsonSerializer.Serialize(entry.Entity.MetadataContentObjs);
            return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
        }
    }
}

namespace GALREVAN.BaseCategory.Business
{
    public interface IBaseCategoryService
    {
        /// <summary>The category of that type with that id (deleted ones too), or null. Types compare case-insensitively.</summary>
        Task<BaseCategoryEntity?> FindAsync(Guid applicationId, string type, Guid id);

        /// <summary>The application's categories of that type that are not deleted, by sort order and code.</summary>
        Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type);
    }

    public static class BaseCategoryServiceCollectionExtensions
    {
        /// <summary>IBaseCategoryService over BaseCategoryDbContext (no provider: the host points it at the shared database).</summary>
        public static IServiceCollection AddBaseCategoryStandIn(this IServiceCollection services)
        {
            services.AddDbContext<BaseCategoryDbContext>();
            services.AddScoped<IBaseCategoryService, BaseCategoryService>();
            return services;
        }
    }
}

namespace GALREVAN.BaseCategory.Business.Categories
{
    public class BaseCategoryService : GALREVAN.BaseCategory.Business.IBaseCategoryService
    {
        private readonly BaseCategoryDbContext _dbContext;

        public BaseCategoryService(BaseCategoryDbContext dbContext) => _dbContext = dbContext;

        public async Task<BaseCategoryEntity?> FindAsync(Guid applicationId, string type, Guid id)
        {
            var lowered = type.ToLower();
            var category = await _dbContext.BaseCategories.AsNoTracking()
                .FirstOrDefaultAsync(x => x.Id == id && x.ApplicationId == applicationId && x.Type != null && x.Type.ToLower() == lowered);
            return category == null ? null : Unpack(category);
        }

        public async Task<IEnumerable<BaseCategoryEntity>> ListAllAsync(Guid applicationId, string type)
        {
            var lowered = type.ToLower();
            var categories = await _dbContext.BaseCategories.AsNoTracking()
                .Where(x => x.ApplicationId == applicationId && !x.IsDeleted && x.Type != null && x.Type.ToLower() == lowered)
                .OrderBy(x => x.SortOrder).ThenBy(x => x.Code)
                .ToListAsync();
            return categories.Select(Unpack).ToList();
        }

        private static BaseCategoryEntity Unpack(BaseCategoryEntity category)
        {
            category.MetadataContentObjs = string.IsNullOrWhiteSpace(category.MetadataContent)
                ? new List<MetaField>()
                : JsonSerializer.Deserialize<List<MetaField>>(category.MetadataContent);
            return category;
        }
    }
}
