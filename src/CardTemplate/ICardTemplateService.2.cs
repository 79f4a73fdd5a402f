using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.CardTemplate.Models;

namespace GALREVAN.SLibrary.Business.CardTemplate;

public interface ICardTemplateService
{
    Task<IEnumerable<CardTemplateResponseModel>> ListAsync(Guid applicationId);
    Task<CardTemplateResponseModel> GetByIdAsync(Guid applicationId, Guid templateId);
    /// <summary>
    /// A nullable templateId lets one method serve both new and existing templates.
    /// </summary>
    Task<CardTemplateResponseModel> SaveAsync(Guid applicationId, Guid? templateId, CardTemplateRequestModel model, RequestUser actor);
    /// <summary>
    /// Publish, unpublish and archive move a template between CardTemplateStatus values.
    /// </summary>
    Task<CardTemplateResponseModel> PublishAsync(Guid applicationId, Guid templateId);
    Task<CardTemplateResponseModel> UnpublishAsync(Guid applicationId, Guid templateId);
    Task<CardTemplateResponseModel> ArchiveAsync(Guid applicationId, Guid templateId);
    Task<CardTemplateResponseModel> GetActiveTemplateAsync(Guid applicationId, string templateIdOrName = null);
}
