/*
 * Manages card templates for one application and moves them through a Draft, Published and
 * Archived lifecycle. SaveAsync validates the request, creates a new draft or loads an existing
 * template, copies the fields over and saves. Status and version change only through Publish,
 * Unpublish and Archive. Each lifecycle method loads the template through FindAsync, which throws
 * when it is missing, and saves only when the status actually changes, so repeated calls leave the
 * template as it is. Results are mapped to response models rather than returned as entities.
 */
using GALREVAN.Framework.Business;
using GALREVAN.SLibrary.Business.CardTemplate.Models;
using GALREVAN.SLibrary.Entities;
using System.Text.Json;

namespace GALREVAN.SLibrary.Business.CardTemplate;

public sealed class CardTemplateService : ICardTemplateService
{
    private readonly ICardTemplateRepository _repository;

    public CardTemplateService(ICardTemplateRepository repository)
    {
        _repository = repository;
    }

    public async Task<IEnumerable<CardTemplateResponseModel>> ListAsync(Guid applicationId)
    {
        var templates = await _repository.ListAsync(applicationId);
        return templates.Select(MapToResponse).ToList();
    }

    public async Task<CardTemplateResponseModel> GetByIdAsync(Guid applicationId, Guid templateId)
    {
        var template = await FindAsync(applicationId, templateId);
        return MapToResponse(template);
    }

    public async Task<CardTemplateResponseModel> SaveAsync(Guid applicationId, Guid? templateId, CardTemplateRequestModel model, RequestUser actor)
    {
        Validate(model);
        // A given id must exist in this application, or KeyNotFoundException is thrown. No id
        // creates a new Draft with a fresh TemplateId.
        var template = templateId.HasValue
            ? await FindAsync(applicationId, templateId.Value)
            : new Entities.CardTemplate { TemplateId = Guid.NewGuid(), ApplicationId = applicationId, Status = CardTemplateStatus.Draft };

        // Only new templates are added. Existing ones come from FindAsync, take the assignments
        // below and then go through the single save.
        if (!templateId.HasValue) await _repository.AddAsync(template);
        template.Name = model.Name.Trim();
        template.WidthMm = model.WidthMm;
        template.HeightMm = model.HeightMm;
        // Validate has already rejected a blank DesignJson, so the null-forgiving assignment
        // holds.
        template.DesignJson = model.DesignJson!;
        template.BackDesignJson = model.BackDesignJson;
        template.ThumbnailUrl = model.ThumbnailUrl;
        await _repository.SaveChangesAsync();
        return MapToResponse(template);
    }

    public async Task<CardTemplateResponseModel> PublishAsync(Guid applicationId, Guid templateId)
    {
        var template = await FindAsync(applicationId, templateId);
        // An archived template can never be published. An already Published template is returned
        // unchanged, with no version bump.
        if (template.Status == CardTemplateStatus.Archived) throw new InvalidOperationException("An archived card template cannot be published.");
        if (template.Status == CardTemplateStatus.Draft)
        {
            template.Status = CardTemplateStatus.Published;
            // Version grows only on a Draft-to-Published step, so unpublishing and publishing
            // again produces a new version.
            template.Version++;
            template.PublishedOnDate = DateTime.UtcNow;
            await _repository.SaveChangesAsync();
        }
        return MapToResponse(template);
    }

    public async Task<CardTemplateResponseModel> UnpublishAsync(Guid applicationId, Guid templateId)
    {
        var template = await FindAsync(applicationId, templateId);
        if (template.Status == CardTemplateStatus.Published)
        {
            // Returning to Draft keeps the version and PublishedOnDate from the last publish.
            template.Status = CardTemplateStatus.Draft;
            await _repository.SaveChangesAsync();
        }
        return MapToResponse(template);
    }

    public async Task<CardTemplateResponseModel> ArchiveAsync(Guid applicationId, Guid templateId)
    {
        var template = await FindAsync(applicationId, templateId);
        // Any non-archived status can be archived, and none of these methods moves a template out
        // of Archived.
        if (template.Status != CardTemplateStatus.Archived)
        {
            template.Status = CardTemplateStatus.Archived;
            await _repository.SaveChangesAsync();
        }
        return MapToResponse(template);
    }

    public async Task<CardTemplateResponseModel?> GetActiveTemplateAsync(Guid applicationId, string? templateIdOrName = null)
    {
        // The repository decides which template counts as active, and a null result is passed
        // through when none is found.
        var template = await _repository.GetActiveTemplateAsync(applicationId, templateIdOrName);
        return template == null ? null : MapToResponse(template);
    }

    private async Task<Entities.CardTemplate> FindAsync(Guid applicationId, Guid templateId) => await _repository.GetByIdAsync(applicationId, templateId) ?? throw new KeyNotFoundException("Card template was not found.");

    private static void Validate(CardTemplateRequestModel model)
    {
        // Dimensions only need to be positive; there is no upper bound.
        if (string.IsNullOrWhiteSpace(model.Name)) throw new ArgumentException("Card template name is required.");
        if (model.WidthMm <= 0 || model.HeightMm <= 0)
            throw new ArgumentException("Card template dimensions must be greater than zero.");
        ValidateJson(model.DesignJson, nameof(model.DesignJson));
        ValidateJson(model.BackDesignJson, nameof(model.BackDesignJson));
    }

    /// <summary>
    /// A blank DesignJson is an error, but a blank BackDesignJson is allowed. Non-blank text must
    /// parse and have an object root: "[]" parses but is rejected, while "{" fails to parse and its
    /// JsonException is wrapped in an ArgumentException that names the property.
    /// </summary>
    private static void ValidateJson(string? value, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            if (propertyName == nameof(CardTemplateRequestModel.DesignJson)) throw new ArgumentException("Card template design is required.");
            return;
        }
        try
        {
            using var document = JsonDocument.Parse(value);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                throw new ArgumentException("Card template design must be a JSON object.");
        }
        catch (JsonException ex)
        {
            throw new ArgumentException($"{propertyName} must be valid JSON.", ex);
        }
    }

    private static CardTemplateResponseModel MapToResponse(Entities.CardTemplate template) => new()
    {
        TemplateId = template.TemplateId,
        Name = template.Name,
        WidthMm = template.WidthMm,
        HeightMm = template.HeightMm,
        DesignJson = template.DesignJson,
        BackDesignJson = template.BackDesignJson,
        ThumbnailUrl = template.ThumbnailUrl,
        Version = template.Version,
        Status = (CardTemplateStatus)template.Status,
        PublishedOnDate = template.PublishedOnDate
    };
}
