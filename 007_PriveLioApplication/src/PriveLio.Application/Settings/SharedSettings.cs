using System.Globalization;
using System.Text.Json;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Settings;

// Every shared setting is described once, here. The settings page, the settings DTO
// and the sales screen all read these same descriptions.

/// <summary>
/// One setting: its key, what it holds, its label, whether it may be empty, and the
/// words its choice codes are shown as.
/// </summary>
/// <param name="Nullable">True when an empty value means "none".</param>
/// <param name="Choices">The word shown for each code the setting may hold.</param>
public sealed record SharedField(
    string Key,
    SharedFieldType Type,
    string Label,
    bool Nullable = false,
    IReadOnlyDictionary<string, string>? Choices = null)
{
    /// <summary>
    /// The audit line's rendering of one value. A code with no matching choice is
    /// shown quoted, as it is held.
    /// </summary>
    public string Describe(object? value) => value switch
    {
        null => Label + ": none",
        bool on => Label + ": " + (on ? "on" : "off"),
        string key when Choices is not null && Choices.TryGetValue(key, out string? word) => Label + ": " + word,
        string key => Label + ": \"" + key + "\"",
        decimal n => Label + ": " + SharedSections.Dec(n),
        _ => Label + ": " + System.Convert.ToString(value, CultureInfo.InvariantCulture),
    };
}

/// <summary>
/// What a section is read from: the tenant's settings row, the tenant, and the branch
/// when there is one. <see cref="Branch"/> is null for a source that is not a branch.
/// </summary>
public sealed record SharedSource(
    StoreSettings Settings,
    Tenant Tenant,
    Branch? Branch);

/// <summary>
/// One shared concern: its fields, its names, how it is versioned and how it is read.
/// </summary>
public sealed record SharedSection(
    string Key,
    string Title,
    string Page,
    string AuditAction,
    string BranchOwn,
    IReadOnlyList<SharedField> Fields,
    Func<StoreSettings, int> Version,
    Func<SharedSource, IReadOnlyDictionary<string, object?>> Read,
    IReadOnlyList<string>? AddedLater = null)
{
    public SharedField? Field(string key) => Fields.FirstOrDefault(f => f.Key == key);

    /// <summary>
    /// The activity log's words for the given values: each field of this section that
    /// is present, described in field order and joined with "; ".
    /// </summary>
    public string Describe(IReadOnlyDictionary<string, object?> values) =>
        string.Join("; ", Fields.Where(f => values.ContainsKey(f.Key)).Select(f => f.Describe(values[f.Key])));
}
