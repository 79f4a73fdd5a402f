/*
 * Validates numbering-method strings and extracts the placeholders they use. Placeholders are
 * brace-wrapped names found by one shared regex. ValidateTokens rejects malformed braces, strings
 * with no placeholder, and names other than X, Y and Z. GetUsedTokens only collects the recognised
 * letters.
 */
using System.Text.RegularExpressions;

namespace GALREVAN.SLibrary.Business.NumberingPatterns.Helper;

public static class NumberingPatternHelper
{
    private static readonly HashSet<string> AllowedTokens = new(StringComparer.Ordinal)
    {
        "X", "Y", "Z"
    };

    private static readonly Regex TokenRegex = new(@"\{([^{}]+)\}", RegexOptions.Compiled);

    public static void ValidateTokens(string numberingMethod)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(numberingMethod);

        var matches = TokenRegex.Matches(numberingMethod);

        // Each regex match uses exactly one '{' and one '}', so a brace count that differs from
        // the match count means a stray or nested brace. For example, "{X" has one brace and no
        // matches, and "{{X}}" has two open braces and one match.
        var openBraces = numberingMethod.Count(x => x == '{');
        var closeBraces = numberingMethod.Count(x => x == '}');
        if (openBraces != matches.Count || closeBraces != matches.Count)
        {
            throw new ArgumentException("Numbering method contains malformed token syntax.", nameof(numberingMethod));
        }

        var usedTokens = matches.Select(x => x.Groups[1].Value).ToList();
        if (usedTokens.Count == 0)
        {
            throw new ArgumentException("Numbering method must contain at least one token: {X}, {Y}, or {Z}.", nameof(numberingMethod));
        }

        // Names are compared ordinally, so "{x}" or "{ X }" count as unsupported, and Distinct
        // lists each bad name once.
        var unsupported = usedTokens.Where(x => !AllowedTokens.Contains(x)).Distinct().ToList();
        if (unsupported.Count > 0)
        {
            throw new ArgumentException(
                $"Numbering method contains unsupported token(s): {string.Join(", ", unsupported.Select(x => "{" + x + "}"))}. Only {{X}}, {{Y}}, and {{Z}} are supported.",
                nameof(numberingMethod));
        }
    }

    /// <summary>
    /// Performs no validation: repeated placeholders collapse to one letter and unrecognised names
    /// are dropped.
    /// </summary>
    public static HashSet<char> GetUsedTokens(string numberingMethod)
    {
        return TokenRegex
            .Matches(numberingMethod)
            .Select(x => x.Groups[1].Value)
            .Where(x => x is "X" or "Y" or "Z")
            .Select(x => x[0])
            .ToHashSet();
    }
}
