using System.Text;
using System.Text.Json;

namespace PelneNo.Publisher;

/// <summary>
/// Reads a Nexus script's answer, {"key":[{"field":"value",…},…],…}, into rows of string fields.
/// </summary>
internal static class JsonReader
{
    /// <summary>
    /// With partial, the text was cut short: every key whose array closed before the cut is
    /// returned and the rest is dropped. Whole text of another shape throws JsonException.
    /// </summary>
    internal static Dictionary<string, List<Dictionary<string, string>>> Parse(string text, bool partial = false)
    {
        var result = new Dictionary<string, List<Dictionary<string, string>>>(StringComparer.Ordinal);
        // A reader that is not given the final block stops at the cut instead of throwing.
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text), isFinalBlock: !partial, state: default);
        if (!reader.Read()) return result;
        Expect(ref reader, JsonTokenType.StartObject);
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var key = reader.GetString()!;
            if (!reader.Read()) return result;
            Expect(ref reader, JsonTokenType.StartArray);
            var rows = new List<Dictionary<string, string>>();
            while (true)
            {
                if (!reader.Read()) return result;
                if (reader.TokenType == JsonTokenType.EndArray) break;
                Expect(ref reader, JsonTokenType.StartObject);
                var row = new Dictionary<string, string>(StringComparer.Ordinal);
                while (true)
                {
                    if (!reader.Read()) return result;
                    if (reader.TokenType == JsonTokenType.EndObject) break;
                    var field = reader.GetString()!;
                    if (!reader.Read()) return result;
                    Expect(ref reader, JsonTokenType.String);
                    row[field] = reader.GetString()!;
                }
                rows.Add(row);
            }
            result[key] = rows;
        }
        // Anything after the closing brace, such as a second object, is refused by this Read.
        if (!partial && (reader.TokenType != JsonTokenType.EndObject || reader.Read()))
            throw new JsonException("The ProScore report was not one JSON object.");
        return result;
    }

    private static void Expect(ref Utf8JsonReader reader, JsonTokenType type)
    {
        if (reader.TokenType != type)
            throw new JsonException($"The ProScore report has {reader.TokenType} where {type} belongs.");
    }
}
