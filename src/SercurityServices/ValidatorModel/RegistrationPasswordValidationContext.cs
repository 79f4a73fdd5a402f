/*
 * Carries the inputs for a registration password check: application id and password are required,
 * while actor, user name and email are optional.
 */
using System;

namespace GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

public sealed record RegistrationPasswordValidationContext
{
    public required Guid ApplicationId { get; init; }

    public Guid? ActorId { get; init; }

    public required string Password { get; init; }

    public string? UserName { get; init; }

    public string? Email { get; init; }
}
