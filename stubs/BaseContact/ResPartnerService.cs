// Stand-in for the GALREVAN BaseContact platform module (not the real one): the contact service and its interceptors.
using GALREVAN.BaseContact.Business.ResPartners.Interceptors;
using GALREVAN.BaseService.DB;
using GALREVAN.BaseService.Entities;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.Framework.Common.Extensions;
using GALREVAN.Framework.DB.Extensions;
using GALREVAN.Metadata.Models.Query;
using GALREVAN.ResContacts.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace GALREVAN.BaseContact.Business.ResPartners.Interceptors
{
    /// <summary>Runs, in Order, before contacts are written; it may change them.</summary>
    public interface IRespartnerBeforeSaveInterceptor
    {
        int Order { get; }
        Task Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor);
    }

    /// <summary>Runs, in Order, after contacts were written.</summary>
    public interface IRespartnerAfterSavedInterceptor
    {
        int Order { get; }
        Task Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor);
    }

    /// <summary>Runs, in Order, after contacts were deleted.</summary>
    public interface IRespartnerAfterDeletedInterceptor
    {
        int Order { get; }
        Task Intercept(Guid applicationId, IEnumerable<ResPartnerEntity> resPartners, RequestUser actor);
    }
}

namespace GALREVAN.BaseContact.Business.ResPartners
{
    public interface IResPartnerService
    {
        /// <summary>The application's contact of that id, or null (deleted contacts are not found).</summary>
        Task<ResPartnerEntity?> FindAsync(Guid applicationId, Guid id);

        Task<List<ResPartnerEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids);

        /// <summary>One page of the application's contacts that pass the query's filters.</summary>
        Task<Pagination<ResPartnerEntity>> GetAllAsync(Guid applicationId, ResPartnerQueryModel query);

        /// <summary>The content of the page GetAllAsync gives, without the counts.</summary>
        Task<List<ResPartnerEntity>> ListAllAsync(Guid applicationId, ResPartnerQueryModel query);

        /// <summary>Creates or updates a contact: before-save interceptors, the write, after-saved interceptors.</summary>
        Task<ResPartnerEntity> SaveAsync(Guid applicationId, ResPartnerEntity resPartner, RequestUser actor);

        /// <summary>Marks the contacts deleted, runs the after-deleted interceptors and returns them.</summary>
        Task<List<ResPartnerEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor);
    }

    public class ResPartnerService : IResPartnerService
    {
        protected readonly BaseServiceDbContext DbContext;
        protected readonly IEnumerable<IRespartnerBeforeSaveInterceptor> BeforeSaveInterceptors;
        protected readonly IEnumerable<IRespartnerAfterSavedInterceptor> AfterSavedInterceptors;
        protected readonly IEnumerable<IRespartnerAfterDeletedInterceptor> AfterDeletedInterceptors;
        protected readonly ILogger<ResPartnerService> Logger;

        public ResPartnerService(
            BaseServiceDbContext dbContext,
            IEnumerable<IRespartnerBeforeSaveInterceptor> beforeSaveInterceptors,
            IEnumerable<IRespartnerAfterSavedInterceptor> afterSavedInterceptors,
            IEnumerable<IRespartnerAfterDeletedInterceptor> afterDeletedInterceptors,
            ILogger<ResPartnerService> logger)
        {
            DbContext = dbContext;
            BeforeSaveInterceptors = beforeSaveInterceptors;
            AfterSavedInterceptors = afterSavedInterceptors;
            AfterDeletedInterceptors = afterDeletedInterceptors;
            Logger = logger;
        }

        private IQueryable<ResPartnerEntity> Partners(Guid applicationId) =>
            DbContext.ResPartners.AsNoTracking().Where(x => x.ApplicationId == applicationId && !x.IsDeleted);

        public virtual Task<ResPartnerEntity?> FindAsync(Guid applicationId, Guid id) =>
            Partners(applicationId).FirstOrDefaultAsync(x => x.Id == id);

        public virtual Task<List<ResPartnerEntity>> ListByIdsAsync(Guid applicationId, IEnumerable<Guid> ids)
        {
            var list = ids.Distinct().ToList();
            return Partners(applicationId).Where(x => list.Contains(x.Id)).ToListAsync();
        }

        public virtual async Task<Pagination<ResPartnerEntity>> GetAllAsync(Guid applicationId, ResPartnerQueryModel query)
        {
            var page = Math.Max(query.CurrentPage ?? 1, 1);
            var size = Math.Max(query.PageSize ?? 20, 1);
            var sort = string.IsNullOrWhiteSpace(query.Sort) ? "-CreatedOnDate" : query.Sort;
            var source = Partners(applicationId);
            if (!string.IsNullOrWhiteSpace(query.Type))
                source = source.Where(x => x.Type == query.Type);
            var codes = query.Codes?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            if (codes is { Count: > 0 })
                source = source.Where(x => x.Code != null && codes.Contains(x.Code));
            if (query.ToDate.HasValue)
                source = source.Where(x => x.Date <= query.ToDate);

            var texts = query.ListTextSearch?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList() ?? new List<string>();
            var fullText = query.FullTextSearch?.Trim();
            var hasMetadataFilter = query.MetaDataQueries?.Any(x => x.Filters?.Count > 0) == true;
            if (texts.Count == 0 && string.IsNullOrEmpty(fullText) && !hasMetadataFilter)
                return await source.GetPagedAsync(page, size, sort);

            // Text and metadata filters are evaluated on the loaded contacts, case-insensitively.
            var matches = (await source.ToListAsync())
                .Where(x => (texts.Count == 0 || texts.Any(t => ContainsText(x, t)))
                            && (string.IsNullOrEmpty(fullText) || ContainsText(x, fullText))
                            && MetadataFilterEvaluator.Matches(x.MetadataContentObjs, query.MetaDataQueries))
                .AsQueryable().ApplySorting(sort).ToList();
            return new Pagination<ResPartnerEntity>(matches.Skip((page - 1) * size).Take(size), matches.Count, page, size);
        }

        public virtual async Task<List<ResPartnerEntity>> ListAllAsync(Guid applicationId, ResPartnerQueryModel query) =>
            (await GetAllAsync(applicationId, query)).Content.ToList();

        private static bool ContainsText(ResPartnerEntity partner, string text) =>
            new[] { partner.Code, partner.Name, partner.Email, partner.PhoneNumber }
                .Any(x => x != null && x.Contains(text, StringComparison.OrdinalIgnoreCase));

        public virtual async Task<ResPartnerEntity> SaveAsync(Guid applicationId, ResPartnerEntity resPartner, RequestUser actor)
        {
            resPartner.ApplicationId = applicationId;
            if (resPartner.Id == Guid.Empty) resPartner.Id = Guid.NewGuid();
            var batch = new[] { resPartner };
            foreach (var interceptor in BeforeSaveInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(applicationId, batch, actor);

            var now = DateTime.Now;
            var stored = await DbContext.ResPartners.FirstOrDefaultAsync(x => x.Id == resPartner.Id);
            if (stored == null)
            {
                resPartner.CreatedOnDate = now;
                resPartner.CreatedByUserId = actor.UserId;
                resPartner.LastModifiedOnDate = now;
                resPartner.LastModifiedByUserId = actor.UserId;
                stored = DbContext.ResPartners.Add(resPartner).Entity;
            }
            else
            {
                if (stored.ApplicationId != applicationId)
                    throw new InvalidOperationException("ResPartnerNotFound");
                // The creation audit and the deleted mark stay as stored.
                resPartner.CreatedOnDate = stored.CreatedOnDate;
                resPartner.CreatedByUserId = stored.CreatedByUserId;
                resPartner.IsDeleted = stored.IsDeleted;
                resPartner.LastModifiedOnDate = now;
                resPartner.LastModifiedByUserId = actor.UserId;
                DbContext.Entry(stored).CurrentValues.SetValues(resPartner);
            }
            await DbContext.SaveChangesAsync();
            DbContext.Entry(stored).State = EntityState.Detached;
            Logger.LogInformation("Saved ResPartner {Id} ({Type} {Code}) of application {ApplicationId}",
                resPartner.Id, resPartner.Type, resPartner.Code, applicationId);

            foreach (var interceptor in AfterSavedInterceptors.OrderBy(x => x.Order))
                await interceptor.Intercept(applicationId, batch, actor);
            return resPartner;
        }

        public virtual async Task<List<ResPartnerEntity>> DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, RequestUser actor)
        {
            var list = ids.Distinct().ToList();
            var partners = await DbContext.ResPartners
                .Where(x => x.ApplicationId == applicationId && !x.IsDeleted && list.Contains(x.Id))
                .ToListAsync();
            foreach (var partner in partners)
            {
                partner.IsDeleted = true;
                partner.LastModifiedOnDate = DateTime.Now;
                partner.LastModifiedByUserId = actor.UserId;
            }
            await DbContext.SaveChangesAsync();
            foreach (var partner in partners)
                DbContext.Entry(partner).State = EntityState.Detached;
            Logger.LogInformation("Deleted {Count} ResPartner(s) of application {ApplicationId}", partners.Count, applicationId);

            if (partners.Count > 0)
                foreach (var interceptor in AfterDeletedInterceptors.OrderBy(x => x.Order))
                    await interceptor.Intercept(applicationId, partners, actor);
            return partners;
        }
    }
}
