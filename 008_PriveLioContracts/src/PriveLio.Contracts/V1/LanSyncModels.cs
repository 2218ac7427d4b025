/*
 * Records describing a person's per-PC access rules, the input for saving them, and the state of a
 * cloud copy. PersonPcRulesDto turns its rule list into a readable sentence through Describe and
 * compares its list by content.
 */
namespace PriveLio.Contracts.V1;

public sealed record PersonPcRulesDto(
    Guid StaffId,
    string DisplayName,
    string Role,
    bool OnlyAllowedPcs,
    IReadOnlyList<PersonPcRuleDto> Pcs,
    int Version)
{
    /// <summary>
    /// Pcs is compared element by element and in order, so two records holding separate but equal
    /// lists still count as equal.
    /// </summary>
    public bool Equals(PersonPcRulesDto? other) =>
        other is not null && StaffId == other.StaffId && DisplayName == other.DisplayName && Role == other.Role
        && OnlyAllowedPcs == other.OnlyAllowedPcs && Version == other.Version && Pcs.SequenceEqual(other.Pcs);

    /// <summary>
    /// Hashing only the list count keeps equal records hashing alike without walking the list.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(StaffId, OnlyAllowedPcs, Version, Pcs.Count);

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasRules => OnlyAllowedPcs || Pcs.Any(p => p.Rule != "role");

    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary => Describe(OnlyAllowedPcs, Pcs);

    public static string Describe(bool onlyAllowed, IReadOnlyList<PersonPcRuleDto> pcs)
    {
        var allowed = pcs.Where(p => p.Allowed).Select(p => p.Name).ToList();
        var blocked = pcs.Where(p => p.Rule == "block").Select(p => p.Name).ToList();
        var extra = pcs.Where(p => p.Rule == "allow" && !p.RoleAllows).Select(p => p.Name).ToList();

        if (onlyAllowed)
            return allowed.Count == 0 ? "On no PC (nothing is allowed for them)" : $"Only on {Join(allowed)}";

        var parts = new List<string>();
        if (blocked.Count > 0) parts.Add($"not on {Join(blocked)}");
        if (extra.Count > 0) parts.Add($"also on {Join(extra)}");
        // For example, blocked A plus extra B and C gives "Not on A; also on B and C", because
        // only the first letter of the joined text is uppercased.
        return parts.Count == 0 ? "As their role allows" : char.ToUpperInvariant(parts[0][0]) + string.Join("; ", parts)[1..];
    }

    private static string Join(IReadOnlyList<string> names) =>
        names.Count == 1 ? names[0] : $"{string.Join(", ", names.Take(names.Count - 1))} and {names[^1]}";
}

public sealed record PersonPcRuleInput(Guid DeviceId, string Rule);

public sealed record SavePersonPcRulesRequest(
    bool OnlyAllowedPcs,
    IReadOnlyList<PersonPcRuleInput> Pcs,
    int ExpectedVersion);

public sealed record CloudCopyStatusDto(
    bool On,
    string State,
    string Message,
    DateTime? LastCopyAtUtc = null,
    string? LastCopyFile = null,
    long? LastCopyBytes = null,
    string? UploadingFile = null,
    long UploadedBytes = 0,
    long UploadingBytes = 0,
    string? Error = null,
    long? QuotaBytes = null,
    long? UsedBytes = null,
    int Waiting = 0);
