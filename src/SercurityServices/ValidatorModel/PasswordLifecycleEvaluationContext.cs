/*
 * Immutable input for evaluating a user's password lifecycle, carrying the loaded user entity plus
 * actor and evaluation time.
 */
using GALREVAN.Identity.DB.Entities;

namespace GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

public sealed record PasswordLifecycleEvaluationContext
{
    public required Guid ApplicationId { get; init; }
    public required IdmUser User { get; init; }
    public required Guid ActorId { get; init; }
    public required DateTimeOffset EvaluatedAt { get; init; }
}
