/*
 * Card template storage contract. All reads are scoped to one application, and writes return the
 * entity.
 */
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.CardTemplate;

public interface ICardTemplateRepository
{
    Task<IEnumerable<Entities.CardTemplate>> ListAsync(Guid applicationId);
    Task<Entities.CardTemplate> GetByIdAsync(Guid applicationId, Guid templateId);
    /// <summary>
    /// templateIdOrName defaults to null, so callers may omit it.
    /// </summary>
    Task<Entities.CardTemplate> GetActiveTemplateAsync(Guid applicationId, string templateIdOrName = null);
    Task<Entities.CardTemplate> AddAsync(Entities.CardTemplate entity);
    Task<Entities.CardTemplate> UpdateAsync(Entities.CardTemplate entity);
    Task SaveChangesAsync();
}
