// Stand-in for the GALREVAN UrlMng platform module (not the real one): friendly URLs of objects, stored in [dbo].[Urls].
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.UrlMng.DB;
using GALREVAN.UrlMng.Entities;
using GALREVAN.UrlMng.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace GALREVAN.UrlMng.Entities
{
    /// <summary>The URL of one object (ObjectType + ObjectId) of an application.</summary>
    [Table("Urls")]
    public class UrlEntity
    {
        public Guid Id { get; set; }
        public Guid ApplicationId { get; set; }
        public string ObjectType { get; set; } = string.Empty;
        public string ObjectId { get; set; } = string.Empty;
        public string Uri { get; set; } = string.Empty;
        public Guid? CreatedByUserId { get; set; }
        public DateTime CreatedOnDate { get; set; }
        public Guid? LastModifiedByUserId { get; set; }
        public DateTime LastModifiedOnDate { get; set; }
    }
}

namespace GALREVAN.UrlMng.Models
{
    public class UrlModel
    {
        public string ObjectType { get; set; } = string.Empty;
        public string ObjectId { get; set; } = string.Empty;
        public string Uri { get; set; } = string.Empty;
    }
}

namespace GALREVAN.UrlMng.DB
{
    public class UrlMngDbContext : DbContext
    {
        public UrlMngDbContext(DbContextOptions<UrlMngDbContext> options) : base(options) { }

        public DbSet<UrlEntity> Urls => Set<UrlEntity>();
    }
}

namespace GALREVAN.UrlMng.Business
{
    public interface IUrlMngService
    {
        /// <summary>Stores the object's URL, replacing the one it had (object types compare case-insensitively).</summary>
        Task<UrlEntity> SaveAsync(Guid applicationId, UrlModel model, RequestUser actor);

        Task<UrlEntity?> FindByObjectAsync(Guid applicationId, string objectType, string objectId);
    }

    public class UrlMngService : IUrlMngService
    {
        private readonly UrlMngDbContext _dbContext;

        public UrlMngService(UrlMngDbContext dbContext) => _dbContext = dbContext;

        public async Task<UrlEntity> SaveAsync(Guid applicationId, UrlModel model, RequestUser actor)
        {
            var now = DateTime.UtcNow;
            var url = await Find(applicationId, model.ObjectType, model.ObjectId).FirstOrDefaultAsync();
            if (url == null)
            {
                url = new UrlEntity
                {
                    Id = Guid.NewGuid(),
                    ApplicationId = applicationId,
                    ObjectType = model.ObjectType,
                    ObjectId = model.ObjectId,
                    CreatedByUserId = actor?.UserId,
                    CreatedOnDate = now,
                };
                _dbContext.Urls.Add(url);
            }
            url.Uri = model.Uri;
            url.LastModifiedByUserId = actor?.UserId;
            url.LastModifiedOnDate = now;
            await _dbContext.SaveChangesAsync();
            return url;
        }

        public Task<UrlEntity?> FindByObjectAsync(Guid applicationId, string objectType, string objectId) =>
            Find(applicationId, objectType, objectId).AsNoTracking().FirstOrDefaultAsync();

        private IQueryable<UrlEntity> Find(Guid applicationId, string objectType, string objectId)
        {
            var type = objectType.ToLower();
            return _dbContext.Urls.Where(x => x.ApplicationId == applicationId && x.ObjectType.ToLower() == type && x.ObjectId == objectId);
        }
    }

    public interface IUrlGenerator<T>
    {
        /// <summary>The URL of the entity, or null when it gets none.</summary>
        string? GenerateUri(string objectType, T entity);
    }

    /// <summary>
    /// Default URL: "/{slug of Code, else Name}.{extension}", the extension from
    /// "ApplicationIntegrationSettings:DefaultSetting:ApplicationSettings:UriExtension" (default html).
    /// </summary>
    public class UrlGenerator<T> : IUrlGenerator<T>
    {
        protected IUrlMngService UrlMngService { get; }
        protected IConfiguration Configuration { get; }

        public UrlGenerator(IUrlMngService urlMngService, IConfiguration configuration)
        {
            UrlMngService = urlMngService;
            Configuration = configuration;
        }

        public virtual string? GenerateUri(string objectType, T entity)
        {
            var source = new[] { "Code", "Name" }
                .Select(name => typeof(T).GetProperty(name)?.GetValue(entity) as string)
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
            var slug = Utils.ConvertToUrl(source);
            if (slug.Length == 0) return null;
            var extension = Configuration["ApplicationIntegrationSettings:DefaultSetting:ApplicationSettings:UriExtension"];
            return $"/{slug}.{(string.IsNullOrWhiteSpace(extension) ? "html" : extension.Trim().TrimStart('.'))}";
        }
    }

    /// <summary>After-save hook that stores the URL the generator gives the saved entity (under ObjectType and the entity's Id).</summary>
    public class BaseUrlInterceptor<T>
    {
        protected IUrlGenerator<T> UrlGenerator { get; }
        protected IUrlMngService UrlMngService { get; }

        public string ObjectType { get; set; } = typeof(T).Name;

        public BaseUrlInterceptor(IUrlGenerator<T> urlGenerator, IUrlMngService urlMngService)
        {
            UrlGenerator = urlGenerator;
            UrlMngService = urlMngService;
        }

        public virtual async Task Intercept(Guid applicationId, T oldEntity, T updatedEntity, RequestUser actor)
        {
            var uri = UrlGenerator.GenerateUri(ObjectType, updatedEntity);
            var objectId = typeof(T).GetProperty("Id")?.GetValue(updatedEntity)?.ToString();
            if (string.IsNullOrWhiteSpace(uri) || string.IsNullOrWhiteSpace(objectId)) return;
            await UrlMngService.SaveAsync(applicationId, new UrlModel { ObjectType = ObjectType, ObjectId = objectId, Uri = uri }, actor);
        }
    }

    public static class UrlMngServiceCollectionExtensions
    {
        /// <summary>IUrlMngService over UrlMngDbContext (no provider: the host points it at the shared database) and the default IUrlGenerator&lt;T&gt;.</summary>
        public static IServiceCollection AddUrlMngStandIn(this IServiceCollection services)
        {
            services.AddDbContext<UrlMngDbContext>();
            services.AddScoped<IUrlMngService, UrlMngService>();
            services.AddScoped(typeof(IUrlGenerator<>), typeof(UrlGenerator<>));
            return services;
        }
    }
}
