/*
 * Violations accumulate in a mutable result. Validity depends only on severity, so warnings alone
 * leave a result valid. Merge combines separate policy checks into one result.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

public sealed record PasswordPolicyViolation
{
    public required string Code { get; init; }
    public required PasswordPolicyViolationSeverity Severity { get; init; }
    public IReadOnlyDictionary<string, object> Parameters { get; init; }
        = new Dictionary<string, object>();
}

public sealed class PasswordPolicyValidationResult
{
    private readonly List<PasswordPolicyViolation> _violations
        = new();

    public IReadOnlyCollection<PasswordPolicyViolation> Violations
        => _violations.AsReadOnly();

    /// <summary>
    /// All returns true on an empty list, so Success() and any result without Error entries are
    /// valid.
    /// </summary>
    public bool IsValid
        => _violations.All(x =>
            x.Severity != PasswordPolicyViolationSeverity.Error);

    public bool HasWarnings
        => _violations.Any(x =>
            x.Severity == PasswordPolicyViolationSeverity.Warning);

    public static PasswordPolicyValidationResult Success()
        => new();

    public void Add(PasswordPolicyViolation violation)
    {
        ArgumentNullException.ThrowIfNull(violation);
        _violations.Add(violation);
    }

    public void Merge(PasswordPolicyValidationResult other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // Appends the other result's violations in order and keeps duplicates.
        _violations.AddRange(other.Violations);
    }
}
