/*
 * Adds validation, mapping, audit tracking and logging on top of the frequency definition
 * repository. Each public method checks its arguments before calling the repository, and reads
 * return FrequencyDefinitionModel copies made by ToModel. Update and delete load a tracked entity
 * through FindForUpdateAsync, change or remove it, and then commit with SaveChangesAsync. Create
 * stages a new entity with Add before its commit. A missing row raises KeyNotFoundException before
 * anything is changed. Each write logs only after its save completes.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.FrequencyDefinitions.Model;
using GALREVAN.SLibrary.Entities.Enum;

namespace GALREVAN.SLibrary.Business.FrequencyDefinitions.Service;

public sealed class FrequencyDefinitionService(
    IFrequencyDefinitionRepository repository,
    ILogger<FrequencyDefinitionService> logger) : IFrequencyDefinitionService
{
    private readonly IFrequencyDefinitionRepository _repository = repository;

    private readonly ILogger<FrequencyDefinitionService> _logger = logger;

    public async Task<IEnumerable<FrequencyDefinitionModel>> GetAllAsync(
        Guid applicationId,
        CancellationToken cancellationToken = default)
    {
        ValidateApplicationId(applicationId);

        IEnumerable<GALREVAN.SLibrary.Entities.FrequencyDefinition> entities = await _repository.GetAllAsync(
            applicationId,
            cancellationToken);

        // Select is deferred, so the models are built each time the caller enumerates the result.
        return entities.Select(ToModel);
    }

    public async Task<Pagination<FrequencyDefinitionModel>> FilterAsync(
        Guid applicationId,
        FrequencyDefinitionQueryModel queryModel,
        CancellationToken cancellationToken = default)
    {
        ValidateApplicationId(applicationId);
        ArgumentNullException.ThrowIfNull(queryModel);

        Pagination<GALREVAN.SLibrary.Entities.FrequencyDefinition> pagination = await _repository.FilterAsync(
            applicationId,
            queryModel,
            cancellationToken);

        // CurrentPage and PageSize come from the request, defaulting to 1 and 20. The counts and
        // totals come from the repository result.
        return new Pagination<FrequencyDefinitionModel>
        {
            CurrentPage = queryModel.CurrentPage ?? 1,
            PageSize = queryModel.PageSize ?? 20,
            NumberOfRecords = pagination.NumberOfRecords,
            TotalRecords = pagination.TotalRecords,
            TotalPages = pagination.TotalPages,
            Content = pagination.Content.Select(ToModel).ToList()
        };
    }

    public async Task<FrequencyDefinitionModel> GetByIdAsync(
        Guid applicationId,
        Guid id,
        CancellationToken cancellationToken = default)
    {
        ValidateApplicationId(applicationId);

        // A missing or foreign id surfaces as KeyNotFoundException from the private FindAsync.
        GALREVAN.SLibrary.Entities.FrequencyDefinition entity = await FindAsync(
            applicationId,
            id,
            cancellationToken);

        return ToModel(entity);
    }

    public async Task<FrequencyDefinitionModel> CreateAsync(
        Guid applicationId,
        FrequencyDefinitionModel model,
        RequestUser actor,
        CancellationToken cancellationToken = default)
    {
        ValidateContext(applicationId, model, actor);

        // ToEntity takes ApplicationId from the argument and never copies the model's Id. The Id
        // stays empty, so Add assigns a new Guid.
        GALREVAN.SLibrary.Entities.FrequencyDefinition entity = ToEntity(applicationId, model);
        entity.CreateTracking(actor.UserId);
        entity.UpdateTracking(actor.UserId);

        _repository.Add(entity);
        await _repository.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Frequency definition created. Id: {Id}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
            entity.Id,
            applicationId,
            actor.UserId);

        // The returned model carries the Id assigned by Add.
        return ToModel(entity);
    }

    public async Task<FrequencyDefinitionModel> UpdateAsync(
        Guid applicationId,
        Guid id,
        FrequencyDefinitionModel model,
        RequestUser actor,
        CancellationToken cancellationToken = default)
    {
        // The empty-id check runs before the other validation and before any database call.
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Frequency definition ID is required.", nameof(id));
        }

        ValidateContext(applicationId, model, actor);

        // The entity is tracked, so the field changes made by MapToEntity are picked up by
        // SaveChangesAsync. Id, ApplicationId and the creation fields keep their stored values.
        GALREVAN.SLibrary.Entities.FrequencyDefinition entity = await FindForUpdateAsync(
            applicationId,
            id,
            cancellationToken);
        MapToEntity(model, entity);
        entity.UpdateTracking(actor.UserId);

        await _repository.SaveChangesAsync(cancellationToken);

        _logger.LogInformation(
            "Frequency definition updated. Id: {Id}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
            entity.Id,
            applicationId,
            actor.UserId);

        return ToModel(entity);
    }

    public async Task DeleteAsync(
        Guid applicationId,
        Guid id,
        RequestUser actor,
        CancellationToken cancellationToken = default)
    {
        if (id == Guid.Empty)
        {
            throw new ArgumentException("Frequency definition ID is required.", nameof(id));
        }

        ValidateApplicationId(applicationId);
        ValidateActor(actor);

        // A missing row throws here, before Remove, so nothing is staged for deletion.
        GALREVAN.SLibrary.Entities.FrequencyDefinition entity = await FindForUpdateAsync(
            applicationId,
            id,
            cancellationToken);

        _repository.Remove(entity);
        await _repository.SaveChangesAsync(cancellationToken);

        // This logs the id argument, because the entity has already been removed.
        _logger.LogInformation(
            "Frequency definition deleted. Id: {Id}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
            id,
            applicationId,
            actor.UserId);
    }

    private async Task<GALREVAN.SLibrary.Entities.FrequencyDefinition> FindAsync(
        Guid applicationId,
        Guid id,
        CancellationToken cancellationToken)
    {
        // Turns the repository's null into KeyNotFoundException, so callers always receive an
        // entity.
        return await _repository.FindAsync(applicationId, id, cancellationToken)
               ?? throw new KeyNotFoundException("Frequency definition was not found.");
    }

    private async Task<GALREVAN.SLibrary.Entities.FrequencyDefinition> FindForUpdateAsync(
        Guid applicationId,
        Guid id,
        CancellationToken cancellationToken)
    {
        return await _repository.FindForUpdateAsync(applicationId, id, cancellationToken)
               ?? throw new KeyNotFoundException("Frequency definition was not found.");
    }

    /// <summary>
    /// Shared by create and update. A model passes only with a non-blank Description, UnitsPerIssue
    /// and IssuesPerUnit both above zero, and at least one of them equal to 1. For example, 3 and 1
    /// passes, 1 and 4 passes, and 2 and 3 fails. Unit may be null; otherwise it must be a defined
    /// FrequencyUnit value.
    /// </summary>
    private static void ValidateContext(
        Guid applicationId,
        FrequencyDefinitionModel model,
        RequestUser actor)
    {
        ValidateApplicationId(applicationId);
        ArgumentNullException.ThrowIfNull(model);
        ValidateActor(actor);

        if (string.IsNullOrWhiteSpace(model.Description))
        {
            throw new ArgumentException(
                "Frequency definition description is required.",
                nameof(model));
        }

        if (model.UnitsPerIssue <= 0)
        {
            throw new ArgumentException(
                "UnitsPerIssue must be greater than zero.",
                nameof(model));
        }

        if (model.IssuesPerUnit <= 0)
        {
            throw new ArgumentException(
                "IssuesPerUnit must be greater than zero.",
                nameof(model));
        }

        if (model.UnitsPerIssue != 1 && model.IssuesPerUnit != 1)
        {
            throw new ArgumentException(
                "Either UnitsPerIssue or IssuesPerUnit must equal one.",
                nameof(model));
        }

        // This message is a bare code string and carries no parameter name, unlike the checks
        // above.
        if (model.Unit is not null &&
            !Enum.IsDefined(typeof(FrequencyUnit), model.Unit.Value))
        {
            throw new ArgumentException(
                "InvalidFrequencyUnit");
        }
    }

    private static void ValidateApplicationId(Guid applicationId)
    {
        if (applicationId == Guid.Empty)
        {
            throw new ArgumentException("Application ID is required.", nameof(applicationId));
        }
    }

    private static void ValidateActor(RequestUser actor)
    {
        ArgumentNullException.ThrowIfNull(actor);

        if (actor.UserId == Guid.Empty)
        {
            throw new ArgumentException("Actor user ID is required.", nameof(actor));
        }
    }

    private static void MapToEntity(
        FrequencyDefinitionModel model,
        GALREVAN.SLibrary.Entities.FrequencyDefinition entity)
    {
        // Description cannot be null here, because both callers run ValidateContext first.
        // Trimming stores "  Weekly " as "Weekly".
        entity.Description = model.Description.Trim();
        // Only these five fields are copied. Id, ApplicationId and the tracking fields stay as
        // they already are on the entity.
        entity.DisplayOrder = model.DisplayOrder;
        entity.Unit = model.Unit;
        entity.UnitsPerIssue = model.UnitsPerIssue;
        entity.IssuesPerUnit = model.IssuesPerUnit;
    }

    private static GALREVAN.SLibrary.Entities.FrequencyDefinition ToEntity(
        Guid applicationId,
        FrequencyDefinitionModel model)
    {
        GALREVAN.SLibrary.Entities.FrequencyDefinition entity = new()
        {
            ApplicationId = applicationId
        };

        MapToEntity(model, entity);
        return entity;
    }

    private static FrequencyDefinitionModel ToModel(GALREVAN.SLibrary.Entities.FrequencyDefinition entity)
    {
        // Returns a new model object, so callers never receive the tracked entity itself.
        return new FrequencyDefinitionModel
        {
            Id = entity.Id,
            ApplicationId = entity.ApplicationId,
            Description = entity.Description,
            DisplayOrder = entity.DisplayOrder,
            Unit = entity.Unit,
            UnitsPerIssue = entity.UnitsPerIssue,
            IssuesPerUnit = entity.IssuesPerUnit,
            CreatedByUserId = entity.CreatedByUserId,
            CreatedOnDate = entity.CreatedOnDate,
            LastModifiedByUserId = entity.LastModifiedByUserId,
            LastModifiedOnDate = entity.LastModifiedOnDate
        };
    }
}
