/*
 * Extension readers that pull typed values out of a JSON object by property name, deserializing
 * with the shared ApiJson.Options. A property that is absent or holds JSON null counts as missing
 * throughout. The required readers, which are built on Get, throw in that case. The OrNull and
 * fallback variants check Has first and return null or the fallback instead.
 */
using System.Collections.Generic;
using System.Text.Json;
using PriveLio.Contracts;

namespace PriveLio.Application.Restore;

/// <summary>
/// Readers for the JSON documents the portable events carry.
/// </summary>
internal static class Payload
{
    /// <summary>
    /// Treating JSON null like an absent property is what lets each OrNull reader return null in
    /// both cases.
    /// </summary>
    public static bool Has(this JsonElement p, string name)
        => p.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);

    public static T Get<T>(this JsonElement p, string name)
    {
        // A missing property raises KeyNotFoundException. If the value is present but the
        // serializer turns it into null, the result is a FormatException instead.
        var v = p.TryGetProperty(name, out var e) && e.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            ? e
            : throw new KeyNotFoundException($"{name} is missing.");
        return JsonSerializer.Deserialize<T>(v, ApiJson.Options)
            ?? throw new FormatException($"{name} is empty.");
    }

    /// <summary>
    /// For a value type T, default is zero rather than null, so Opt&lt;int&gt; cannot tell a
    /// missing property from an explicit 0.
    /// </summary>
    public static T? Opt<T>(this JsonElement p, string name)
        => p.TryGetProperty(name, out var v) && v.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null)
            ? JsonSerializer.Deserialize<T>(v, ApiJson.Options)
            : default;

    public static Guid Id(this JsonElement p, string name = "id") => p.Get<Guid>(name);
    public static Guid? GuidOrNull(this JsonElement p, string name) => p.Has(name) ? p.Get<Guid>(name) : null;

    public static string Str(this JsonElement p, string name) => p.Get<string>(name);
    public static string? StrOrNull(this JsonElement p, string name) => p.Has(name) ? p.Get<string>(name) : null;

    /// <summary>
    /// The fallback covers only an absent or null property. A present value that is not a number
    /// still throws from Get.
    /// </summary>
    public static decimal Dec(this JsonElement p, string name, decimal fallback = 0)
        => p.Has(name) ? p.Get<decimal>(name) : fallback;
    public static decimal? DecOrNull(this JsonElement p, string name) => p.Has(name) ? p.Get<decimal>(name) : null;

    public static int Int(this JsonElement p, string name, int fallback = 0) => p.Has(name) ? p.Get<int>(name) : fallback;
    public static bool Bool(this JsonElement p, string name, bool fallback = false) => p.Has(name) ? p.Get<bool>(name) : fallback;

    public static DateOnly Date(this JsonElement p, string name) => p.Get<DateOnly>(name);
    public static DateOnly? DateOrNull(this JsonElement p, string name) => p.Has(name) ? p.Get<DateOnly>(name) : null;

    /// <summary>
    /// A timestamp from one of the JSON documents, always handed back as UTC so that it can
    /// go into a timestamptz column whose mapping will not take a non-UTC DateTime at all.
    /// </summary>
    public static DateTime Time(this JsonElement p, string name)
        => DateTime.SpecifyKind(p.Get<DateTime>(name).ToUniversalTime(), DateTimeKind.Utc);

    public static DateTime? TimeOrNull(this JsonElement p, string name)
        => p.Has(name) ? p.Time(name) : null;

    /// <summary>
    /// Any value other than an array yields an empty sequence rather than an exception. This
    /// includes an absent property, null or an object.
    /// </summary>
    public static IEnumerable<JsonElement> Each(this JsonElement p, string name)
        => p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Array
            ? v.EnumerateArray()
            : Enumerable.Empty<JsonElement>();
}
