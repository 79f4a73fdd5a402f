using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.CardTemplate.Models;
using System.Text.Json;

namespace GALREVAN.SLibrary.Business.CardTemplate;

public interface ICardTemplateService
{
    /// <summary>
    /// Every lookup is scoped by application, so a template id from another application is treated
    /// as not found.
    /// </summary>
    Task<IEnumerable<CardTemplateResponseModel>> ListAsync(Guid applicationId);
    Task<CardTemplateResponseModel> GetByIdAsync(Guid applicationId, Guid templateId);
    /// <summary>
    /// A null template id creates a new draft template; a value updates the existing one and leaves
    /// its status and version alone. A nullable templateId lets one method serve both new and existing templates.
    /// </summary>
    Task<CardTemplateResponseModel> SaveAsync(Guid applicationId, Guid? templateId, CardTemplateRequestModel model, RequestUser actor);
    /// <summary>
    /// Publish, unpublish and archive move a template between CardTemplateStatus values.
    /// </summary>
    Task<CardTemplateResponseModel> PublishAsync(Guid applicationId, Guid templateId);
    Task<CardTemplateResponseModel> UnpublishAsync(Guid applicationId, Guid templateId);
    Task<CardTemplateResponseModel> ArchiveAsync(Guid applicationId, Guid templateId);
    /// <summary>
    /// The service returns null when no active template matches.
    /// </summary>
    Task<CardTemplateResponseModel> GetActiveTemplateAsync(Guid applicationId, string? templateIdOrName = null);
}
