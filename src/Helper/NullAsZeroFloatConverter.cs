/*
 * Reads a JSON float, treating null as 0 and a numeric string as its invariant-culture value, and
 * otherwise reading a normal JSON number; writes the value back as a plain JSON number.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALREVAN.SLibrary.Business.Helper;
public class NullAsZeroFloatConverter : JsonConverter<float>
{
    public override float Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return 0; // Null json -> 0
        }

        // Thousands separators are allowed, so "1,234.5" reads as 1234.5.
        if (reader.TokenType == JsonTokenType.String && float.TryParse(reader.GetString(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var val))
            return val; // Đọc chuỗi thành số nếu có thể

        return reader.GetSingle(); // Đọc JSON float bình thường
    }

    public override void Write(Utf8JsonWriter writer, float value, JsonSerializerOptions options)
    {
        writer.WriteNumberValue(value);
    }
}
