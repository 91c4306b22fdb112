/*
 * Reads and writes the JSON files for the stores using two option sets. Both match property names
 * ignoring case and write indented output. LoadOrDefault swallows every failure and returns the
 * fallback, TryLoad reports failure through an error message, and Save lets exceptions reach the
 * caller.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BRIRIBEX.Services;

/// <summary>Wspólna obsługa plików JSON z kontraktu macOS.</summary>
internal static class JsonFileStore
{
    /// <summary>
    /// Has no naming policy, so properties are written under their declared .NET names. Used
    /// whenever callers pass no options.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        Converters = { new TolerantDateTimeOffsetConverter() },
    };

    /// <summary>
    /// Writes camelCase property names. LicenseStore reads and writes license files with these
    /// options.
    /// </summary>
    internal static readonly JsonSerializerOptions CamelCaseOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Converters = { new TolerantDateTimeOffsetConverter() },
    };

    public static T LoadOrDefault<T>(string path, T fallback, JsonSerializerOptions? options = null)
    {
        try
        {
            if (!File.Exists(path)) return fallback;
            var value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), options ?? Options);
            return value ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    public static void Save<T>(string path, T value, JsonSerializerOptions? options = null)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, JsonSerializer.Serialize(value, options ?? Options));
    }

    public static bool TryLoad<T>(string path, out T? value, out string? error,
        JsonSerializerOptions? options = null)
    {
        value = default;
        error = null;
        try
        {
            if (!File.Exists(path))
            {
                error = "File does not exist: " + path;
                return false;
            }
            value = JsonSerializer.Deserialize<T>(File.ReadAllText(path), options ?? Options);
            // A file whose JSON root is the literal null deserializes to null and is reported as
            // containing no data.
            if (value == null)
            {
                error = "File contains no data: " + path;
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = "Could not read JSON file '" + path + "': " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads nullable DateTimeOffset values: a null token stays null and ISO 8601 strings are read
    /// directly. Other strings go through DateTimeOffset.Parse with the invariant culture, and a
    /// blank string gives null. Text that won't parse throws, which TryLoad and LoadOrDefault turn
    /// into a failed load.
    /// </summary>
    private sealed class TolerantDateTimeOffsetConverter : JsonConverter<DateTimeOffset?>
    {
        public override DateTimeOffset? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null) return null;
            if (reader.TryGetDateTimeOffset(out var value)) return value;
            var text = reader.GetString();
            return string.IsNullOrWhiteSpace(text) ? null : DateTimeOffset.Parse(text,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind);
        }

        public override void Write(Utf8JsonWriter writer, DateTimeOffset? value, JsonSerializerOptions options)
        {
            if (value.HasValue) writer.WriteStringValue(value.Value);
            else writer.WriteNullValue();
        }
    }
}
