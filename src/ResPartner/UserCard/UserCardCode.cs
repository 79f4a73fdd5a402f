/*
 * Splits a card code such as "A-09" into a prefix and a number, which callers can use to compare
 * or continue code sequences.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace GALREVAN.SLibrary.Business.ResPartner.UserCard;

public static class UserCardCode
{
    /// <summary>Splits a code into its prefix and trailing number, e.g. A-09 -> (A, 9).</summary>
    public static (string Prefix, long Number)? Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var code = value.Trim();
        // The prefix is greedy, so "LIB-2024-007" gives ("LIB-2024", 7).
        var match = Regex.Match(code, @"^(.*[\p{L}\p{N}])[^\p{L}\p{N}]+([0-9]+)$");

        if (!match.Success)
            match = Regex.Match(code, @"^(\p{L}*)([0-9]+)$");

        // Runs of digits too long for a long fail to parse and give null.
        return match.Success && long.TryParse(
            match.Groups[2].Value,
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var number)
            ? (match.Groups[1].Value, number)
            : null;
    }
}
