using System.Globalization;
using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.NameSilo.Api;

/// <summary>Reads a NameSilo reply's values as the types the domain query and results use.</summary>
/// <remarks>Values may arrive as JSON strings or numbers, and flags as the words <c>Yes</c>/<c>No</c>, so a flag is compared to its word rather than decoded as a boolean. A group that holds several entries, one entry, or none comes in different shapes, so a reader is given any of them as a list.</remarks>
internal static class NameSiloJson
{
    /// <summary>The spelling of a date NameSilo uses, such as <c>2023-02-15</c>, read as UTC.</summary>
    private const string DateFormat = "yyyy-MM-dd";

    /// <summary>The value of a member as text, or <c>null</c> when it is absent or not a JSON string or number.</summary>
    public static string? Text(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out JsonElement value))
        {
            return null;
        }

        // Numbers come back as their raw JSON text, so 300 and "300" read the same. Booleans, null
        // and nested values give null.
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            _ => null,
        };
    }

    /// <summary>The value of a member as a number, or <c>null</c> when it is absent or not an integer.</summary>
    public static int? Integer(JsonElement element, string name)
        => int.TryParse(Text(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value)
            ? value
            : null;

    /// <summary>The value of a member as an amount, or <c>null</c> when it is absent or not a number.</summary>
    public static decimal? Amount(JsonElement element, string name)
        => decimal.TryParse(Text(element, name), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value)
            ? value
            : null;

    /// <summary>The value of a member as the instant it names, or <c>null</c> when it is absent or not in that spelling.</summary>
    public static DateTimeOffset? Date(JsonElement element, string name)
        => DateTime.TryParseExact(
            Text(element, name), DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value)
            ? new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc))
            : null;

    /// <summary>Reads a NameSilo <c>Yes</c>/<c>No</c> flag, or <c>null</c> when the member is absent or says neither.</summary>
    public static bool? Flag(JsonElement element, string name)
    {
        string? value = Text(element, name);
        // The comparison ignores case, so yes and YES also read as true. Anything other than the
        // two words gives null.
        if (string.Equals(value, "Yes", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return string.Equals(value, "No", StringComparison.OrdinalIgnoreCase) ? false : null;
    }

    /// <summary>The values of a member as a list: an array's entries, a single object or string as one entry, and anything else as none.</summary>
    public static IReadOnlyList<JsonElement> Items(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out JsonElement value))
        {
            return [];
        }

        // A single object or string counts as one entry. null, a number or a boolean gives an
        // empty list.
        return value.ValueKind switch
        {
            JsonValueKind.Array => Many(value),
            JsonValueKind.Object or JsonValueKind.String => [value],
            _ => [],
        };
    }

    /// <summary>The text of a group's entries, skipping any entry that is not a non-empty string.</summary>
    public static IReadOnlyList<string> Texts(JsonElement element, string name)
    {
        List<string> values = [];
        foreach (JsonElement item in Items(element, name))
        {
            // Non-string entries and empty strings are dropped rather than returned as blanks.
            if (item.ValueKind == JsonValueKind.String && item.GetString() is { Length: > 0 } value)
            {
                values.Add(value);
            }
        }

        return values;
    }

    private static IReadOnlyList<JsonElement> Many(JsonElement array)
    {
        List<JsonElement> items = [];
        foreach (JsonElement item in array.EnumerateArray())
        {
            items.Add(item);
        }

        return items;
    }
}
