// Stand-in for the GALREVAN BaseCategory platform module (not the real one): categories (reader types, archive types …) with metadata, stored in [dbo].[BaseCategories], and their save with its URL hook.
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json;
using GALREVAN.BaseCategory.Business.Categories;
using GALREVAN.BaseCategory.DB;
using GALREVAN.Framework.Entities.Assets.Categories;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.UrlMng.Business;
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

        /// <summary>Stores the category (a new one when its Id is empty or not stored), then the URL that IUrlGenerator&lt;BaseCategoryEntity&gt; gives it.</summary>
        Task<BaseCategoryEntity> SaveAsync(Guid applicationId, BaseCategoryEntity category, RequestUser actor);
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
        private readonly IUrlGenerator<BaseCategoryEntity> _urlGenerator;
        private readonly IUrlMngService _urlMngService;

        public BaseCategoryService(BaseCategoryDbContext dbContext, IUrlGenerator<BaseCategoryEntity> urlGenerator, IUrlMngService urlMngService)
        {
            _dbContext = dbContext;
            _urlGenerator = urlGenerator;
            _urlMngService = urlMngService;
        }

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

        public async Task<BaseCategoryEntity> SaveAsync(Guid applicationId, BaseCategoryEntity category, RequestUser actor)
        {
            var stored = await _dbContext.BaseCategories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == category.Id && x.ApplicationId == applicationId);
            category.ApplicationId = applicationId;
            if (stored == null)
            {
                if (category.Id == Guid.Empty) category.Id = Guid.NewGuid();
                category.CreateTracking(actor.UserId);
                _dbContext.BaseCategories.Add(category);
            }
            else
            {
                (category.CreatedByUserId, category.CreatedOnDate) = (stored.CreatedByUserId, stored.CreatedOnDate);
                category.UpdateTracking(actor.UserId);
                _dbContext.BaseCategories.Update(category);
            }
            await _dbContext.SaveChangesAsync();

            // The after-saved URL hook, as the node and collection saves run theirs.
            await new BaseUrlInterceptor<BaseCategoryEntity>(_urlGenerator, _urlMngService).Intercept(applicationId, stored == null ? null! : Unpack(stored), category, actor);
            return category;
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
