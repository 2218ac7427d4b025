using System.Text.Json;
using System.Text.Json.Nodes;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Settings;

public abstract class SettingsChangeHandler : IInboundChangeHandler
{
    protected enum FieldType { Bool, Int, Text }

    /// <summary>
    /// One setting a change may carry: its type, and how it reads in a
    /// change's summary.
    /// </summary>
    protected sealed record Field(FieldType Type, Func<object?, string> Describe);

    public abstract string Kind { get; }
    public string ResolvePermission => "store.configure";

    protected abstract string Subject { get; }
    protected abstract IReadOnlyDictionary<string, Field> Fields { get; }

    /// <summary>
    /// Any key that may not appear in a change of this kind, with the reason,
    /// or null. Checked before a key is looked up among the known settings.
    /// </summary>
    protected virtual string? Forbidden(string key) => null;

    /// <summary>Where this shop's settings stand, with a value for each field.</summary>
    protected abstract Task<(int Version, IReadOnlyDictionary<string, object?> Values)> CurrentAsync(Actor actor, CancellationToken ct);
    protected abstract Task SaveAsync(Actor actor, IReadOnlyDictionary<string, object?> changes, CancellationToken ct);

    public async Task HandleAsync(InboundChange change, Actor cloud, CancellationToken ct)
    {
        change.Subject = Subject;
        var (baseVersion, changes) = Parse(change);
        change.Summary = Describe(changes);

        var (version, current) = await CurrentAsync(cloud, ct);

        // A change made on a version this PC has since moved past is not
        // applied on top; it is held, with this PC's values, for the owner
        // to choose from.
        if (version != baseVersion)
        {
            var local = Describe(changes.Keys.ToDictionary(k => k, k => current.GetValueOrDefault(k)));
            change.Status = InboundChangeStatus.Conflict;
            change.Detail =
                $"Changed on this PC after the cloud saw them: the cloud's change was made on version {baseVersion}, this PC has version {version}. " +
                $"This PC has {local}. Nothing was applied. Choose which to keep.";
            change.LocalSnapshotJson = JsonSerializer.Serialize(current, ApiJson.Options);
            return;
        }

        await SaveAsync(cloud, changes, ct);
        change.Status = InboundChangeStatus.Applied;
    }

    public Task ApplyOverAsync(InboundChange change, Actor actor, CancellationToken ct) =>
        SaveAsync(actor, Parse(change).Changes, ct);

    /// <summary>A key not in the payload means "leave it as it is".</summary>
    protected static T Pick<T>(IReadOnlyDictionary<string, object?> changes, string key, T current) =>
        changes.TryGetValue(key, out var v) ? (T)v! : current;

    protected static string OnOff(object? v) => v is true ? "on" : "off";
    protected static string Quoted(string label, object? v) => v is string s && s.Length > 0 ? $"{label} \"{s}\"" : $"no {label}";

    private (int BaseVersion, IReadOnlyDictionary<string, object?> Changes) Parse(InboundChange change)
    {
        JsonObject root;
        try { root = JsonNode.Parse(change.PayloadJson) as JsonObject ?? throw new JsonException("not an object"); }
        catch (JsonException) { throw new DomainException("cloud_change.unreadable", "The change from the cloud could not be read."); }

        if (root["baseVersion"] is not JsonValue bv || !bv.TryGetValue<int>(out var baseVersion))
            throw new DomainException("cloud_change.unreadable", "The change from the cloud does not say which version of the settings it was made on.");

        var changes = new Dictionary<string, object?>();
        foreach (var (key, node) in root)
        {
            if (key is "baseVersion" or "subject") continue;
            if (Forbidden(key) is { } reason) throw new DomainException("cloud_change.forbidden_field", reason);
            if (!Fields.TryGetValue(key, out var field))
                throw new DomainException("cloud_change.unknown_setting", $"This version of PriveLio does not know the setting '{key}'. Update the store PC, then make the change again.");
            changes[key] = Read(key, field.Type, node);
        }

        if (changes.Count == 0) throw new DomainException("cloud_change.empty", "The change from the cloud changes no setting.");

        return (baseVersion, changes);
    }

    private static object? Read(string key, FieldType type, JsonNode? node)
    {
        // A null text field blanks it; a null number or flag cannot be read.
        if (node is null)
            return type == FieldType.Text ? null : throw Unreadable(key);

        if (node is not JsonValue v) throw Unreadable(key);

        return false switch
        {
            _ when type == FieldType.Bool && v.TryGetValue<bool>(out var b) => b,
            _ when type == FieldType.Int && v.TryGetValue<int>(out var i) => i,
            _ when type == FieldType.Text && v.TryGetValue<string>(out var s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim(),
            _ => throw Unreadable(key),
        };
    }

    private static DomainException Unreadable(string key) => new("cloud_change.unreadable", $"The change from the cloud has an unreadable value for '{key}'.");

    private string Describe(IReadOnlyDictionary<string, object?> values) =>
        string.Join("; ", Fields.Where(f => values.ContainsKey(f.Key)).Select(f => f.Value.Describe(values[f.Key])));
}
