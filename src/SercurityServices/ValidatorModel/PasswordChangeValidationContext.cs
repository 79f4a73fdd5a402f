/*
 * Immutable input for validating a requested password change: target application, user and actor,
 * the candidate password, the change reason and request time.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

public sealed record PasswordChangeValidationContext
{
    public required Guid ApplicationId { get; init; }
    public required Guid UserId { get; init; }
    public required Guid ActorId { get; init; }
    public required string NewPassword { get; init; }
    /// <summary>
    /// UserName and Email are optional, so either may be null.
    /// </summary>
    public string UserName { get; init; }
    public string Email { get; init; }
    public required PasswordChangeReason Reason { get; init; }
    public required DateTimeOffset RequestedAt { get; init; }
}
