/*
 * Password composition checks: each returns false for null or empty input. Letters and digits are
 * tested with the Unicode-aware char tests, so non-ASCII letters count.
 */
namespace GALREVAN.SLibrary.Business.SercurityServices.Helper
{
    public static class StringValidationExtensions
    {
        public static bool HasUppercase(this string? input)
        {
            return !string.IsNullOrEmpty(input) && input.Any(char.IsUpper);
        }

        public static bool HasLowercase(this string? value)
        {
            return !string.IsNullOrEmpty(value) && value.Any(char.IsLower);
        }

        public static bool HasDigit(this string? value)
        {
            return !string.IsNullOrEmpty(value) && value.Any(char.IsDigit);
        }

        /// <summary>
        /// Only characters in the caller's set count; a null or empty set gives false.
        /// </summary>
        public static bool HasSpecialChar(this string? input, string? specialCharacters)
        {
            if (string.IsNullOrEmpty(input) || string.IsNullOrEmpty(specialCharacters))
            {
                return false;
            }

            return input.Any(specialCharacters.Contains);
        }
    }
}
