/*
 * Validates numbering pattern requests, maps between NumberingPatternModel and the
 * NumberingPattern entity, and performs reads and writes through INumberingPatternRepository.
 * Every public method first rejects an empty application id, and write methods also need an actor
 * with a non-empty user id. Create and update share one sequence: field checks, then
 * NumberingPatternHelper token checks, then per-counter checks for the tokens used, then a label
 * uniqueness query, and finally mapping and saving. Bad input throws ArgumentException, a missing
 * pattern throws KeyNotFoundException, and a duplicate label throws InvalidOperationException.
 * Successful writes log the pattern id, the application id and the actor id.
 */
using Microsoft.Extensions.Logging;
using GALREVAN.Framework.Business;
using GALREVAN.Framework.Common;
using GALREVAN.SLibrary.Business.NumberingPatterns.Helper;
using GALREVAN.SLibrary.Business.NumberingPatterns.Model;
using GALREVAN.SLibrary.Entities;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Service;
    public sealed class NumberingPatternService : INumberingPatternService
    {
        private readonly INumberingPatternRepository _repository;
        private readonly ILogger<NumberingPatternService> _logger;

        public NumberingPatternService(
            INumberingPatternRepository repository,
            ILogger<NumberingPatternService> logger)
        {
            _repository = repository;
            _logger = logger;
        }

        /// <summary>
        /// Select is deferred, so each entity is mapped to a model only when the caller enumerates
        /// the result.
        /// </summary>
        public async Task<IEnumerable<NumberingPatternModel>> GetAllAsync(
            Guid applicationId,
            CancellationToken cancellationToken = default)
        {
            ValidateApplicationId(applicationId);

            IEnumerable<NumberingPattern> entities = await _repository.GetAllAsync(
                applicationId,
                cancellationToken);

            return entities.Select(ToModel);
        }

        public async Task<Pagination<NumberingPatternModel>> FilterAsync(
            Guid applicationId,
            NumberingPatternQueryModel queryModel,
            CancellationToken cancellationToken = default)
        {
            ValidateApplicationId(applicationId);

            Pagination<NumberingPattern> pagination = await _repository.FilterAsync(
                applicationId,
                queryModel,
                cancellationToken);

            // CurrentPage and PageSize are copied from the request, defaulting to 1 and 20 when
            // null. The record counts, page total and content come from the repository result.
            return new Pagination<NumberingPatternModel>()
            {
                CurrentPage = queryModel.CurrentPage ?? 1,
                PageSize = queryModel.PageSize ?? 20,
                NumberOfRecords = pagination.NumberOfRecords,
                TotalRecords = pagination.TotalRecords,
                TotalPages = pagination.TotalPages,
                Content = pagination.Content.Select(ToModel).ToList()
            };
        }

        /// <summary>
        /// Reads through the untracked lookup. An id that is missing, or that belongs to another
        /// application, throws KeyNotFoundException.
        /// </summary>
        public async Task<NumberingPatternModel> GetByIdAsync(
            Guid applicationId,
            Guid id,
            CancellationToken cancellationToken = default)
        {
            ValidateApplicationId(applicationId);

            NumberingPattern entity = await FindAsync(applicationId, id, cancellationToken);

            return ToModel(entity);
        }

        public async Task<NumberingPatternModel> CreateAsync(
            Guid applicationId,
            NumberingPatternModel model,
            RequestUser actor,
            CancellationToken cancellationToken = default)
        {
            // The checks run from cheapest to costliest: required fields, then the NumberingMethod
            // tokens, then the counters for the tokens actually used, then the uniqueness query.
            // Invalid input therefore fails before any database call.
            ValidateContext(applicationId, model, actor);

            NumberingPatternHelper.ValidateTokens(model.NumberingMethod);
            var usedTokens = NumberingPatternHelper.GetUsedTokens(model.NumberingMethod);
            ValidateCounters(model, usedTokens);

            await EnsureUniqueLabelAsync(
                applicationId,
                model.Label,
                excludedId: null,
                cancellationToken: cancellationToken);

            NumberingPattern entity = ToEntity(applicationId, model);

            // Both the creation and the modification tracking calls receive the actor's id.
            entity.CreateTracking(actor.UserId);
            entity.UpdateTracking(actor.UserId);

            _repository.Add(entity);
            await _repository.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Numbering pattern created. Id: {Id}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
                entity.Id,
                applicationId,
                actor.UserId);

            return ToModel(entity);
        }

        public async Task<NumberingPatternModel> UpdateAsync(
            Guid applicationId,
            Guid id,
            NumberingPatternModel model,
            RequestUser actor,
            CancellationToken cancellationToken = default)
        {
            // ValidateContext does not look at the pattern id, so an empty id is rejected here
            // first.
            if (id == Guid.Empty)
            {
                throw new ArgumentException("Numbering pattern ID is required.", nameof(id));
            }

            ValidateContext(applicationId, model, actor);

            NumberingPatternHelper.ValidateTokens(model.NumberingMethod);
            var usedTokens = NumberingPatternHelper.GetUsedTokens(model.NumberingMethod);
            ValidateCounters(model, usedTokens);

            // The entity is loaded before the uniqueness check, so an unknown id reports
            // KeyNotFoundException even if the label would also clash. Passing id as excludedId
            // lets the pattern keep its current label.
            NumberingPattern entity = await FindForUpdateAsync(applicationId, id, cancellationToken);

            await EnsureUniqueLabelAsync(
                applicationId,
                model.Label,
                excludedId: id,
                cancellationToken: cancellationToken);

            // The tracked entity is changed in place, and SaveChangesAsync persists these changes
            // with no explicit update call. Only modification tracking is refreshed, and creation
            // tracking is left as it was.
            MapToEntity(model, entity);
            entity.UpdateTracking(actor.UserId);

            await _repository.SaveChangesAsync(cancellationToken);

            _logger.LogInformation(
                "Numbering pattern updated. Id: {Id}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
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
            ValidateApplicationId(applicationId);
            ValidateActor(actor);

            // The entity is loaded through the tracked lookup, so a missing id throws
            // KeyNotFoundException before anything is removed.
            NumberingPattern entity = await FindForUpdateAsync(applicationId, id, cancellationToken);

            _repository.Remove(entity);
            await _repository.SaveChangesAsync(cancellationToken);

            // The log uses the id argument rather than entity.Id, since the entity has been
            // removed by this point.
            _logger.LogInformation(
                "Numbering pattern deleted. Id: {Id}, ApplicationId: {ApplicationId}, ActorId: {ActorId}",
                id,
                applicationId,
                actor.UserId);
        }

        private async Task EnsureUniqueLabelAsync(
            Guid applicationId,
            string label,
            Guid? excludedId,
            CancellationToken cancellationToken)
        {
            // The label is trimmed before the comparison to match how MapToEntity stores it. For
            // example, "  Main " collides with an existing "Main".
            bool exists = await _repository.LabelExistsAsync(
                applicationId,
                label.Trim(),
                excludedId,
                cancellationToken);

            if (exists)
            {
                throw new InvalidOperationException("A numbering pattern with the same label already exists.");
            }
        }

        private async Task<NumberingPattern> FindAsync(
            Guid applicationId,
            Guid id,
            CancellationToken cancellationToken)
        {
            NumberingPattern? entity = await _repository.FindAsync(
                applicationId,
                id,
                cancellationToken);

            return entity ?? throw new KeyNotFoundException("Numbering pattern was not found.");
        }

        private async Task<NumberingPattern> FindForUpdateAsync(
            Guid applicationId,
            Guid id,
            CancellationToken cancellationToken)
        {
            NumberingPattern? entity = await _repository.FindForUpdateAsync(
                applicationId,
                id,
                cancellationToken);

            return entity ?? throw new KeyNotFoundException("Numbering pattern was not found.");
        }

        /// <summary>
        /// All three IssuesPerStep values must be positive here, even for counters whose token does
        /// not appear in NumberingMethod. StepValue is checked only in ValidateCounter.
        /// </summary>
        private static void ValidateContext(
            Guid applicationId,
            NumberingPatternModel model,
            RequestUser actor)
        {
            ValidateApplicationId(applicationId);
            ArgumentNullException.ThrowIfNull(model);
            ValidateActor(actor);

            if (string.IsNullOrWhiteSpace(model.Label))
            {
                throw new ArgumentException("Numbering pattern label is required.", nameof(model));
            }

            if (string.IsNullOrWhiteSpace(model.Description))
            {
                throw new ArgumentException("Numbering pattern description is required.", nameof(model));
            }

            if (string.IsNullOrWhiteSpace(model.NumberingMethod))
            {
                throw new ArgumentException("Numbering method is required.", nameof(model));
            }

            if (model.XIssuesPerStep <= 0)
            {
                throw new ArgumentException(
                    "XIssuesPerStep must be greater than zero.",
                    nameof(model));
            }

            if (model.YIssuesPerStep <= 0)
            {
                throw new ArgumentException(
                    "YIssuesPerStep must be greater than zero.",
                    nameof(model));
            }

            if (model.ZIssuesPerStep <= 0)
            {
                throw new ArgumentException(
                    "ZIssuesPerStep must be greater than zero.",
                    nameof(model));
            }
        }

        /// <summary>
        /// Only counters whose token letter is in the set from GetUsedTokens are checked. For a
        /// method that uses only X, a negative YStepValue passes, while YIssuesPerStep has already
        /// been required to be positive by ValidateContext.
        /// </summary>
        private static void ValidateCounters(
            NumberingPatternModel model,
            HashSet<char> usedTokens)
        {
            if (usedTokens.Contains('X'))
            {
                ValidateCounter('X', model.XStepValue, model.XIssuesPerStep);
            }

            if (usedTokens.Contains('Y'))
            {
                ValidateCounter('Y', model.YStepValue, model.YIssuesPerStep);
            }

            if (usedTokens.Contains('Z'))
            {
                ValidateCounter('Z', model.ZStepValue, model.ZIssuesPerStep);
            }
        }

        /// <summary>
        /// A StepValue of zero is accepted, and only negative values are rejected.
        /// </summary>
        private static void ValidateCounter(
            char token,
            int stepValue,
            int issuesPerStep)
        {
            if (stepValue < 0)
            {
                // The triple braces produce a literal brace pair around the token, so token 'X'
                // gives the message "StepValue of token {X} cannot be negative."
                throw new ArgumentException(
                    $"StepValue of token {{{token}}} cannot be negative.");
            }

            if (issuesPerStep <= 0)
            {
                throw new ArgumentException(
                    $"IssuesPerStep of token {{{token}}} must be greater than zero.");
            }
        }

        private static void ValidateApplicationId(Guid applicationId)
        {
            if (applicationId == Guid.Empty)
            {
                throw new ArgumentException("Application ID is required.", nameof(applicationId));
            }
        }

        /// <summary>
        /// Checks that the actor is present and has a non-empty user id, so that tracking fields
        /// and logs always get a real user id.
        /// </summary>
        private static void ValidateActor(RequestUser actor)
        {
            ArgumentNullException.ThrowIfNull(actor);

            if (actor.UserId == Guid.Empty)
            {
                throw new ArgumentException("Actor user ID is required.", nameof(actor));
            }
        }

        /// <summary>
        /// Copies every editable field from the model onto the entity. The label, description and
        /// numbering method are trimmed, and the optional counter labels are trimmed or stay null.
        /// Id, ApplicationId and tracking fields are left untouched, so an update cannot move a
        /// pattern to another application.
        /// </summary>
        private static void MapToEntity(
            NumberingPatternModel model,
            NumberingPattern entity)
        {
            entity.Label = model.Label.Trim();
            entity.Description = model.Description.Trim();
            entity.NumberingMethod = model.NumberingMethod.Trim();
            entity.Order = model.Order;

            entity.XLabel = model.XLabel?.Trim();
            entity.XStepValue = model.XStepValue;
            entity.XIssuesPerStep = model.XIssuesPerStep;
            entity.XCycleStartValue = model.XCycleStartValue;
            entity.XCycleEndValue = model.XCycleEndValue;
            entity.XValueFormat = model.XValueFormat;

            entity.YLabel = model.YLabel?.Trim();
            entity.YStepValue = model.YStepValue;
            entity.YIssuesPerStep = model.YIssuesPerStep;
            entity.YCycleStartValue = model.YCycleStartValue;
            entity.YCycleEndValue = model.YCycleEndValue;
            entity.YValueFormat = model.YValueFormat;

            entity.ZLabel = model.ZLabel?.Trim();
            entity.ZStepValue = model.ZStepValue;
            entity.ZIssuesPerStep = model.ZIssuesPerStep;
            entity.ZCycleStartValue = model.ZCycleStartValue;
            entity.ZCycleEndValue = model.ZCycleEndValue;
            entity.ZValueFormat = model.ZValueFormat;
        }

        private static NumberingPattern ToEntity(
            Guid applicationId,
            NumberingPatternModel model)
        {
            // The required text fields start as empty placeholders, and MapToEntity overwrites
            // them with the trimmed model values on the next step.
            var entity = new NumberingPattern
            {
                ApplicationId = applicationId,
                Label = string.Empty,
                Description = string.Empty,
                NumberingMethod = string.Empty
            };

            MapToEntity(model, entity);
            return entity;
        }

        /// <summary>
        /// Copies every stored field back, including Id, ApplicationId and the creation and
        /// modification tracking fields, so callers see the values held on the entity after saving.
        /// </summary>
        private static NumberingPatternModel ToModel(NumberingPattern entity)
        {
            return new NumberingPatternModel
            {
                Id = entity.Id,
                ApplicationId = entity.ApplicationId,
                Label = entity.Label,
                Description = entity.Description,
                NumberingMethod = entity.NumberingMethod,
                Order = entity.Order,

                XLabel = entity.XLabel,
                XStepValue = entity.XStepValue,
                XIssuesPerStep = entity.XIssuesPerStep,
                XCycleStartValue = entity.XCycleStartValue,
                XCycleEndValue = entity.XCycleEndValue,
                XValueFormat = entity.XValueFormat,

                YLabel = entity.YLabel,
                YStepValue = entity.YStepValue,
                YIssuesPerStep = entity.YIssuesPerStep,
                YCycleStartValue = entity.YCycleStartValue,
                YCycleEndValue = entity.YCycleEndValue,
                YValueFormat = entity.YValueFormat,

                ZLabel = entity.ZLabel,
                ZStepValue = entity.ZStepValue,
                ZIssuesPerStep = entity.ZIssuesPerStep,
                ZCycleStartValue = entity.ZCycleStartValue,
                ZCycleEndValue = entity.ZCycleEndValue,
                ZValueFormat = entity.ZValueFormat,

                CreatedByUserId = entity.CreatedByUserId,
                CreatedOnDate = entity.CreatedOnDate,
                LastModifiedByUserId = entity.LastModifiedByUserId,
                LastModifiedOnDate = entity.LastModifiedOnDate
            };
        }
    }
