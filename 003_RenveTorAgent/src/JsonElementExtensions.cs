/*
 * Reads named properties from a JSON object, giving null or a caller's default when a property is
 * absent or of the wrong kind, and throwing when a required integer is missing.
 */
using System.Text.Json;

namespace RenveTor.Agent;

internal static class JsonElementExtensions
{
    public static string? GetString(this JsonElement e, string prop)
    {
        if (!e.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.String) return null;
        return v.GetString();
    }

    public static string? GetStringOrNull(this JsonElement e, string prop)
    {
        // With no kind check, a JSON null gives null, but a number or object makes GetString
        // throw.
        if (!e.TryGetProperty(prop, out var v)) return null;
        return v.GetString();
    }

    public static int GetInt(this JsonElement e, string prop)
    {
        if (!e.TryGetProperty(prop, out var v)) throw new ArgumentException($"Propriété manquante : {prop}");
        return v.GetInt32();
    }

    public static int GetIntOrDefault(this JsonElement e, string prop, int defaultValue)
    {
        // A quoted "5" returns the default, while a number too large for Int32 or with a fraction
        // still makes GetInt32 throw.
        if (!e.TryGetProperty(prop, out var v) || v.ValueKind != JsonValueKind.Number) return defaultValue;
        return v.GetInt32();
    }
}
