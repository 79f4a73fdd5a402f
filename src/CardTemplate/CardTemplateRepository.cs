/*
 * Reads and writes card templates for one application through the shared EF Core context, and
 * every query filters by the application id. The listing and active-template lookups use
 * no-tracking queries, while GetByIdAsync returns a tracked entity that can be changed and then
 * persisted. AddAsync and UpdateAsync only stage changes in the context, and nothing reaches the
 * database until SaveChangesAsync is called.
 */
using Microsoft.EntityFrameworkCore;
using GALREVAN.SLibrary.DB;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CardTemplate
{
    public class CardTemplateRepository : ICardTemplateRepository
    {
        private readonly SLibraryDbContext _dbContext;

        public CardTemplateRepository(SLibraryDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        /// <summary>
        /// Templates come back with the newest PublishedOnDate first, and equal dates are ordered
        /// by Name. The results are detached from the context.
        /// </summary>
        public async Task<IEnumerable<Entities.CardTemplate>> ListAsync(Guid applicationId)
        {
            return await _dbContext.CardTemplates
                .AsNoTracking()
                .Where(template => template.ApplicationId == applicationId)
                .OrderByDescending(template => template.PublishedOnDate)
                .ThenBy(template => template.Name)
                .ToListAsync();
        }

        public async Task<Entities.CardTemplate?> GetByIdAsync(Guid applicationId, Guid templateId)
        {
            return await _dbContext.CardTemplates
                .FirstOrDefaultAsync(template =>
                    template.ApplicationId == applicationId && template.TemplateId == templateId);
        }

        /// <summary>
        /// Falls back in steps: text that parses as a Guid is tried as a template id, then the same
        /// text is tried as a name, then the latest Published template, and finally the latest
        /// template of any status. For example "Default" skips the id step and, if no template has
        /// that name, yields the latest published one. Null comes back only when the application
        /// has no templates at all.
        /// </summary>
        public async Task<Entities.CardTemplate?> GetActiveTemplateAsync(Guid applicationId, string? templateIdOrName = null)
        {
            if (!string.IsNullOrWhiteSpace(templateIdOrName))
            {
                if (Guid.TryParse(templateIdOrName, out var templateId))
                {
                    var byId = await _dbContext.CardTemplates
                        .AsNoTracking()
                        .FirstOrDefaultAsync(t => t.ApplicationId == applicationId && t.TemplateId == templateId);
                    if (byId != null) return byId;
                }
                // This step is also reached when the text parses as a Guid but no template has
                // that id.
                var byName = await _dbContext.CardTemplates
                    .AsNoTracking()
                    .FirstOrDefaultAsync(t => t.ApplicationId == applicationId && t.Name == templateIdOrName);
                if (byName != null) return byName;
            }

            var published = await _dbContext.CardTemplates
                .AsNoTracking()
                .Where(t => t.ApplicationId == applicationId && t.Status == Models.CardTemplateStatus.Published)
                .OrderByDescending(t => t.PublishedOnDate)
                .FirstOrDefaultAsync();
            if (published != null) return published;

            return await _dbContext.CardTemplates
                .AsNoTracking()
                .Where(t => t.ApplicationId == applicationId)
                .OrderByDescending(t => t.PublishedOnDate)
                .FirstOrDefaultAsync();
        }

        public async Task<Entities.CardTemplate> AddAsync(Entities.CardTemplate entity)
        {
            await _dbContext.CardTemplates.AddAsync(entity);
            return entity;
        }

        /// <summary>
        /// Update marks the entity as modified in the context without a database call, so it
        /// returns an already completed task.
        /// </summary>
        public Task<Entities.CardTemplate> UpdateAsync(Entities.CardTemplate entity)
        {
            _dbContext.CardTemplates.Update(entity);
            return Task.FromResult(entity);
        }

        public async Task SaveChangesAsync()
        {
            await _dbContext.SaveChangesAsync();
        }
    }
}
