using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvdaFen.Integrity;

/// <summary>
/// Strict typed reads from a parsed JSON object: absent, null, loosely typed and impossible values
/// all come back as "not there", never as defaults. The lenient read — GetString/GetInt64/GetGuid
/// straight on TryGetProperty's result — throws or accepts shapes the file does not plainly state;
/// here a value the file does not plainly state reads as missing.
/// </summary>
public static partial class StrictJson
{
    /// <summary>The property's value when it is present and a JSON string; null when absent, null-valued, or shaped otherwise.</summary>
    public static string? StringField(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind is not JsonValueKind.String)
        {
            return null;
        }

        try
        {
            return element.GetString();
        }
        catch (InvalidOperationException)
        {
            return null; // unpaired-surrogate strings do not decode
        }
    }

    /// <summary>
    /// The property's value when it is present and a JSON number written in exact integer form
    /// (no fractional part, no exponent — 5.0 and 5e2 are not read as 5) and inside the
    /// int64 range; null otherwise. The token's shape is checked against a regex before it is parsed.
    /// </summary>
    public static long? IntegerField(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var element) || element.ValueKind is not JsonValueKind.Number)
        {
            return null;
        }

        // The token exactly as written, e.g. "5.0" or "5e2", so its shape can be checked before
        // parsing.
        var token = element.GetRawText();

        // The regex also rejects leading zeros and a plus sign; 9223372036854775808 matches it but
        // fails TryParse, giving null.
        return IntegerToken().IsMatch(token) && long.TryParse(
                token, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;
    }

    /// <summary>
    /// The property's value when it is present and a JSON string holding exactly the canonical
    /// hyphenated form (no braces, no urn prefix — Guid.TryParse accepts "{...}", bare hex and
    /// more); null otherwise.
    /// </summary>
    public static Guid? GuidField(JsonElement root, string name)
    {
        var text = StringField(root, name);

        // The regex guarantees the "D" form, so ParseExact cannot throw here.
        return text is not null && GuidText().IsMatch(text) ? Guid.ParseExact(text, "D") : null;
    }

    /// <summary>The property as a 32-byte hash (64 hex characters, case-insensitive); null when absent or malformed.</summary>
    public static byte[]? HashField(JsonElement root, string name)
    {
        var text = StringField(root, name);

        // 64 hex characters always decode to exactly 32 bytes.
        return text is not null && HashText().IsMatch(text) ? Convert.FromHexString(text) : null;
    }

    /// <summary>The property as standard base64 bytes; null when absent or malformed.</summary>
    public static byte[]? Base64Field(JsonElement root, string name)
    {
        var text = StringField(root, name);

        // Length and alphabet checks reject whitespace, URL-safe '-' and '_', and unpadded input
        // that FromBase64String would tolerate or throw on; an empty string decodes to zero bytes.
        return text is not null && text.Length % 4 is 0 && Base64Text().IsMatch(text)
            ? Convert.FromBase64String(text)
            : null;
    }

    // Source-generated regexes, compiled at build time.
    [GeneratedRegex("^-?(0|[1-9][0-9]*)\\z")]
    private static partial Regex IntegerToken();

    /// <summary>
    /// \z rather than $, because $ also matches before a trailing newline.
    /// </summary>
    [GeneratedRegex("^[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\\z")]
    private static partial Regex GuidText();

    [GeneratedRegex("^[0-9a-fA-F]{64}\\z")]
    private static partial Regex HashText();

    [GeneratedRegex("^[A-Za-z0-9+/]*={0,2}\\z")]
    private static partial Regex Base64Text();
}
