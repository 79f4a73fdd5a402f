/*
 * Two severities; a default-initialized value is 0, which names neither.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

public enum PasswordPolicyViolationSeverity
{
    Warning = 1,
    Error = 2
}
