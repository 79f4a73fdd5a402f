using System.Globalization;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.Framework.Entities.Metadata.Enums;
using GALREVAN.SLibrary.Models;

namespace GALREVAN.SLibrary.Common.LibraryHelper;

/// <summary>
/// Helpers for registering copies (ĐKCB): their codes, the copy nodes built from a record, and
/// the date fields of the metadata that goes with them.
/// </summary>
public static partial class LibraryHelper
{
    private const string DateFormat = "yyyy-MM-dd";
    private const string DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";

    private static readonly string[] KnownDateFormats =
    {
        "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-dd HH:mm:ss",
        "dd/MM/yyyy", "dd/MM/yyyy HH:mm:ss", "d/M/yyyy", "d/M/yyyy H:mm:ss"
    };

    /// <summary>
    /// The codes of count copies: Prefix, the number padded with zeros to Padding digits, Suffix.
    /// For example Prefix "VV", NumberNext 8, NumberIncrement 2, Padding 4 and count 3 give
    /// VV0008, VV0010 and VV0012. An increment below 1 counts as 1.
    /// </summary>
    public static List<string> GenerateCodes(LotModel model, int count)
    {
        ArgumentNullException.ThrowIfNull(model);

        var increment = Math.Max(1, model.NumberIncrement);
        var padding = Math.Max(0, model.Padding);
        var codes = new List<string>(Math.Max(0, count));
        for (var i = 0; i < count; i++)
        {
            var number = (model.NumberNext + (long)i * increment).ToString(CultureInfo.InvariantCulture);
            codes.Add($"{model.Prefix?.Trim()}{number.PadLeft(padding, '0')}{model.Suffix?.Trim()}");
        }

        return codes;
    }

    /// <summary>
    /// Writes the value of every Date field as yyyy-MM-dd and of every DateTime field as
    /// yyyy-MM-ddTHH:mm:ss, whatever form it was read in (ISO, dd/MM/yyyy, or the current
    /// culture's). A blank value becomes null; a value that is not a date is left as it is.
    /// </summary>
    public static void NormalizeDateMetaFields(List<MetaField>? fields)
    {
        if (fields == null) return;

        foreach (var field in fields)
        {
            if (field.FieldType != MetafieldTypeEnum.Date && field.FieldType != MetafieldTypeEnum.DateTime) continue;

            if (string.IsNullOrWhiteSpace(field.FieldValues))
            {
                field.FieldValues = null;
                continue;
            }

            if (TryParseDate(field.FieldValues.Trim(), out var value))
            {
                field.FieldValues = value.ToString(
                    field.FieldType == MetafieldTypeEnum.Date ? DateFormat : DateTimeFormat,
                    CultureInfo.InvariantCulture);
            }
        }
    }

    private static bool TryParseDate(string text, out DateTime value) =>
        DateTime.TryParseExact(text, KnownDateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out value)
        || DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out value)
        || DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.RoundtripKind, out value);
}
