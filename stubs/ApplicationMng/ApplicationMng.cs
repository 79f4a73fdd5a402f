// Stand-in for the GALREVAN ApplicationMng platform module (not the real one): the applications, their store, and the after-saved interceptors a save runs.
using System.ComponentModel.DataAnnotations.Schema;
using GALREVAN.ApplicationMng.Business;
using GALREVAN.ApplicationMng.Business.Interceptors;
using GALREVAN.ApplicationMng.Business.Models;
using GALREVAN.ApplicationMng.DB;
using GALREVAN.ApplicationMng.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GALREVAN.ApplicationMng.Entities
{
    /// <summary>An application (tenant) of the platform.</summary>
    [Table("SystemApplications")]
    public class SystemApplication : BaseEntity
    {
        public string Code { get; set; } = string.Empty;
        public string? Name { get; set; }
        public string? Description { get; set; }
        public bool IsActive { get; set; } = true;
    }
}

namespace GALREVAN.ApplicationMng.Business.Models
{
    /// <summary>Paging and a text filter (on code and name) of an application list.</summary>
    public class ApplicationQueryModel : PaginationRequest
    {
    }
}

namespace GALREVAN.ApplicationMng.Business.Interceptors
{
    /// <summary>Runs, in ascending Order, after an application is saved; oldApplication is null for a new one.</summary>
    public interface IApplicationAfterSavedInterceptor
    {
        int Order { get; }

        Task Intercept(SystemApplication? oldApplication, SystemApplication updatedApplication, RequestUser actor);
    }
}

namespace GALREVAN.ApplicationMng.DB
{
    public class ApplicationMngStandInDbContext : DbContext
    {
        public ApplicationMngStandInDbContext(DbContextOptions<ApplicationMngStandInDbContext> options) : base(options) { }

        public DbSet<SystemApplication> SystemApplications => Set<SystemApplication>();
    }
}

namespace GALREVAN.ApplicationMng.Business
{
    public interface IApplicationRepository
    {
        /// <summary>One page of the applications, by code.</summary>
        Task<List<SystemApplication>> ListAsync(ApplicationQueryModel query);

        Task<SystemApplication?> FindAsync(Guid id);

        Task<SystemApplication?> FindByCodeAsync(string code);

        /// <summary>Inserts the application (an empty Id gets a new one) or updates the stored row.</summary>
        Task<SystemApplication> SaveAsync(SystemApplication application, Guid actorId);
    }

    public class ApplicationRepository : IApplicationRepository
    {
        private readonly ApplicationMngStandInDbContext _db;

        public ApplicationRepository(ApplicationMngStandInDbContext db) => _db = db;

        public Task<List<SystemApplication>> ListAsync(ApplicationQueryModel query)
        {
            var applications = _db.SystemApplications.AsNoTracking();
            if (!string.IsNullOrWhiteSpace(query.FullTextSearch))
            {
                var text = query.FullTextSearch.Trim().ToLower();
                applications = applications.Where(x => x.Code.ToLower().Contains(text) || (x.Name != null && x.Name.ToLower().Contains(text)));
            }
            var size = Math.Max(query.PageSize ?? 20, 1);
            return applications.OrderBy(x => x.Code)
                .Skip((Math.Max(query.CurrentPage ?? 1, 1) - 1) * size).Take(size).ToListAsync();
        }

        public Task<SystemApplication?> FindAsync(Guid id) =>
            _db.SystemApplications.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id);

        public Task<SystemApplication?> FindByCodeAsync(string code)
        {
            var value = (code ?? string.Empty).Trim().ToLower();
            return _db.SystemApplications.AsNoTracking().FirstOrDefaultAsync(x => x.Code.ToLower() == value);
        }

        public async Task<SystemApplication> SaveAsync(SystemApplication application, Guid actorId)
        {
            var stored = application.Id == Guid.Empty ? null : await _db.SystemApplications.FirstOrDefaultAsync(x => x.Id == application.Id);
            if (stored == null)
            {
                if (application.Id == Guid.Empty) application.Id = Guid.NewGuid();
                application.CreateTracking(actorId);
                _db.SystemApplications.Add(application);
            }
            else
            {
                application.CreatedByUserId ??= stored.CreatedByUserId;
                application.CreatedOnDate ??= stored.CreatedOnDate;
                application.UpdateTracking(actorId);
                if (!ReferenceEquals(stored, application)) _db.Entry(stored).CurrentValues.SetValues(application);
            }
            await _db.SaveChangesAsync();
            return application;
        }
    }

    public interface IApplicationService
    {
        Task<SystemApplication?> FindAsync(Guid id);

        Task<SystemApplication?> FindByCodeAsync(string code);

        /// <summary>
        /// Saves the application (its code unique, ignoring case), then runs every registered
        /// IApplicationAfterSavedInterceptor in ascending Order with the application as it was
        /// before (null when new), as saved, and the actor.
        /// </summary>
        Task<SystemApplication> SaveAsync(SystemApplication application, RequestUser actor);
    }

    /// <summary>Serves the ApplicationMng interface and the Identity one the sign-in uses.</summary>
    public class ApplicationService : IApplicationService, GALREVAN.Identity.Business.IApplicationService
    {
        private readonly IApplicationRepository _repository;
        private readonly IEnumerable<IApplicationAfterSavedInterceptor> _afterSavedInterceptors;

        public ApplicationService(IApplicationRepository repository, IEnumerable<IApplicationAfterSavedInterceptor> afterSavedInterceptors)
        {
            _repository = repository;
            _afterSavedInterceptors = afterSavedInterceptors;
        }

        public Task<SystemApplication?> FindAsync(Guid id) => _repository.FindAsync(id);

        public Task<SystemApplication?> FindByCodeAsync(string code) => _repository.FindByCodeAsync(code);

        public async Task<SystemApplication> SaveAsync(SystemApplication application, RequestUser actor)
        {
            if (string.IsNullOrWhiteSpace(application.Code)) throw new ArgumentException("CodeIsEmpty");
            var old = application.Id == Guid.Empty ? null : await _repository.FindAsync(application.Id);
            var sameCode = await _repository.FindByCodeAsync(application.Code);
            if (sameCode != null && sameCode.Id != application.Id) throw new ArgumentException("CodeUsed");
            var saved = await _repository.SaveAsync(application, actor.UserId);
            foreach (var interceptor in _afterSavedInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(old, saved, actor);
            return saved;
        }
    }

    public static class ApplicationMngStandInExtensions
    {
        /// <summary>The application store and services; the product registers its after-saved interceptors itself.</summary>
        public static IServiceCollection AddApplicationMngStandIn(this IServiceCollection services)
        {
            services.AddDbContext<ApplicationMngStandInDbContext>();
            services.TryAddScoped<IApplicationRepository, ApplicationRepository>();
            services.TryAddScoped<ApplicationService>();
            services.TryAddScoped<GALREVAN.Identity.Business.IApplicationService>(sp => sp.GetRequiredService<ApplicationService>());
            services.TryAddScoped<IApplicationService>(sp => sp.GetRequiredService<ApplicationService>());
            return services;
        }
    }
}
