/*
 * Defines the stored authorization record plus lenient readers that pull typed values from a
 * JsonElement, returning an empty string, zero, false or null instead of throwing when a property
 * is absent or unparseable. Iso builds on S, and both date helpers convert to machine-local time.
 */
using System.Globalization;
using System.Text.Json;

namespace DalsaBex.Service.Fusion;

public sealed record FusionAuthRecord(
    string Plataforma,
    bool Ativa,
    int Modo,
    string UserCode,
    string AuthorizationCode,
    string AccessToken,
    string RefreshToken,
    DateTime? TokenExpiracao,
    string QueueKey);

public static class FusionJson
{
    /// <summary>
    /// Non-string values return their raw JSON text, so the number 12 gives "12".
    /// </summary>
    public static string S(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return "";

        return v.ValueKind == JsonValueKind.String
            ? v.GetString()?.Trim() ?? ""
            : v.ToString().Trim();
    }

    /// <summary>
    /// JSON numbers are read exactly; otherwise the text is parsed with the invariant culture, so
    /// the string "12.50" gives 12.50 and unparseable text gives 0.
    /// </summary>
    public static decimal D(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v))
            return 0m;

        if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var value))
            return value;

        return decimal.TryParse(
            v.ToString(),
            NumberStyles.Any,
            CultureInfo.InvariantCulture,
            out value)
                ? value
                : 0m;
    }

    /// <summary>
    /// A fraction such as 1.5 fails TryGetInt64 and its text fails long.TryParse as well, so it
    /// yields 0.
    /// </summary>
    public static long L(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v))
            return 0;

        if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var value))
            return value;

        return long.TryParse(v.ToString(), out value) ? value : 0;
    }

    /// <summary>
    /// Returns true for JSON true or a string that bool.TryParse reads as true, such as "True";
    /// everything else gives false.
    /// </summary>
    public static bool B(JsonElement e, string name)
    {
        if (!e.TryGetProperty(name, out var v))
            return false;

        if (v.ValueKind == JsonValueKind.True)
            return true;

        return v.ValueKind != JsonValueKind.False &&
            bool.TryParse(v.ToString(), out var value) && value;
    }

    /// <summary>
    /// Text without an offset is treated as UTC and then converted to local time; missing or
    /// unparseable text gives null.
    /// </summary>
    public static DateTime? Iso(JsonElement e, string name)
    {
        var texto = S(e, name);

        return DateTimeOffset.TryParse(
            texto,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal,
            out var data)
                ? data.LocalDateTime
                : null;
    }

    /// <summary>
    /// Zero or negative seconds mean no value and give null.
    /// </summary>
    public static DateTime? Unix(long seconds)
        => seconds > 0
            ? DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime
            : null;
}
