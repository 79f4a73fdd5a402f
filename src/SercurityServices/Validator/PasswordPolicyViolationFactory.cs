/*
 * Builds password policy violation records from a code, optional parameters and a severity that
 * defaults to Error.
 */
using System.Collections.Generic;
using GALREVAN.SLibrary.Business.SercurityServices.ValidatorModel;

namespace GALREVAN.SLibrary.Business.SercurityServices.Validator;

internal static class PasswordPolicyViolationFactory
{
    public static PasswordPolicyViolation Create(
        string code,
        IReadOnlyDictionary<string, object?>? parameters = null,
        PasswordPolicyViolationSeverity severity = PasswordPolicyViolationSeverity.Error)
    {
        // A null parameters argument is replaced by a new empty dictionary, so violations built
        // here never carry null Parameters.
        return new PasswordPolicyViolation
        {
            Code = code,
            Severity = severity,
            Parameters = parameters ?? new Dictionary<string, object?>()
        };
    }
}
