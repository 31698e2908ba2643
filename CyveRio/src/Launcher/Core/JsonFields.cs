/*
 * Parses a byte buffer into a JsonDocument whose root must be an object, then reads typed fields
 * out of it. Every malformed, missing, mistyped or out-of-range value becomes an
 * InvalidDataException that names the field. Callers parse once with ParseObject, keep and dispose
 * the returned document, and pass its root element to the readers. The Required readers are built
 * on the Optional ones, and those are built on TryGet, so a property set to JSON null reads as
 * absent everywhere.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace CyveRio.Launcher.Core;

/// <summary>
/// Reads fields out of the launcher's small JSON files. Every problem is an
/// <see cref="InvalidDataException"/> that names the field.
/// </summary>
internal static class JsonFields
{
    public static JsonDocument ParseObject(ReadOnlyMemory<byte> json, string what)
    {
        JsonDocument doc;
        try
        {
            // DocumentOptions caps nesting at 16 levels. Deeper input fails here as a
            // JsonException and comes out as InvalidDataException labelled with what.
            doc = JsonDocument.Parse(json, DocumentOptions);
        }
        catch (JsonException e)
        {
            throw new InvalidDataException($"{what} is not valid JSON: {e.Message}");
        }
        if (doc.RootElement.ValueKind != JsonValueKind.Object)
        {
            // No reference to the document leaves this method on this path, so it is disposed here
            // before throwing. On success the caller owns it instead.
            doc.Dispose();
            throw new InvalidDataException($"{what} is not a JSON object.");
        }
        return doc;
    }

    /// <summary>A property set to null counts as absent.</summary>
    public static bool TryGet(JsonElement obj, string name, out JsonElement value)
        => obj.TryGetProperty(name, out value) && value.ValueKind != JsonValueKind.Null;

    public static string RequiredString(JsonElement obj, string name)
        => OptionalString(obj, name) ?? throw new InvalidDataException($"\"{name}\" is missing.");

    public static string? OptionalString(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var element))
            return null;
        if (element.ValueKind != JsonValueKind.String)
            throw new InvalidDataException($"\"{name}\" is not a string.");
        return element.GetString();
    }

    public static long RequiredInt64(JsonElement obj, string name, long min, long max)
    {
        if (!TryGet(obj, name, out var element))
            throw new InvalidDataException($"\"{name}\" is missing.");
        // TryGetInt64 fails for fractions such as 1.5 and for numbers beyond long's range. Both
        // report "not a whole number" and are never rounded or wrapped.
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt64(out var value))
            throw new InvalidDataException($"\"{name}\" is not a whole number.");
        // Both bounds are inclusive: with min 0 and max 10, the value 10 passes and 11 fails with
        // "is 11, outside 0..10."
        if (value < min || value > max)
            throw new InvalidDataException($"\"{name}\" is {value}, outside {min}..{max}.");
        return value;
    }

    public static JsonElement RequiredArray(JsonElement obj, string name)
        => OptionalArray(obj, name) ?? throw new InvalidDataException($"\"{name}\" is missing.");

    public static JsonElement? OptionalArray(JsonElement obj, string name)
    {
        if (!TryGet(obj, name, out var element))
            return null;
        if (element.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"\"{name}\" is not a list.");
        return element;
    }

    /// <summary>A time without an offset is read as UTC.</summary>
    public static DateTimeOffset? OptionalTimestamp(JsonElement obj, string name)
    {
        var text = OptionalString(obj, name);
        if (text is null)
            return null;
        // Text with an explicit offset keeps that offset. Only text without one is taken as UTC.
        if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value))
            throw new InvalidDataException($"\"{name}\" is not a date and time.");
        return value;
    }

    public static string Text(string value, string name, int maxLength, bool allowEmpty)
    {
        // The checks run in order, so an empty string fails as empty before its length is checked.
        // char.IsControl also rejects tabs and newlines.
        if (!allowEmpty && value.Length == 0)
            throw new InvalidDataException($"\"{name}\" is empty.");
        if (value.Length > maxLength)
            throw new InvalidDataException($"\"{name}\" is longer than {maxLength} characters.");
        if (value.Any(char.IsControl))
            throw new InvalidDataException($"\"{name}\" contains control characters.");
        return value;
    }

    public static readonly JsonDocumentOptions DocumentOptions = new() { MaxDepth = 16 };
}
