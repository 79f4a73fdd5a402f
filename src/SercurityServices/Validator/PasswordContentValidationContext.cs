/*
 * Holds the password, plus optional user name and email, passed to the content validator.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.Validator
{
    public sealed record PasswordContentValidationContext
    {
        public required string Password { get; init; }
        public string? UserName { get; init; }
        public string? Email { get; init; }
    }
}
