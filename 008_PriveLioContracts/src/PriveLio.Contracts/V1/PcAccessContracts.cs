namespace PriveLio.Contracts.V1;

/// <summary>
/// How a computer is used — what an account on it may reach. The spoken choice is "a till or an office
/// computer" (see concepts/devices); the value is what the server reads and keeps.
/// </summary>
public static class PcUses
{
    public const string TillAndOffice = "till_and_office";
    public const string Till = "till";
    public const string Office = "office";

    public static string Label(string use) => use switch
    {
        Till => "Till only",
        Office => "Back office only",
        _ => "Till and back office",
    };

    public static IReadOnlyList<string> All { get; } = [TillAndOffice, Till, Office];
}

/// <summary>
/// The staff roles a computer's access is drawn over — one per capability branch of
/// <c>capabilities.ts</c>. A computer's roles choose from these.
/// </summary>
public static class StaffRoles
{
    public static string Label(string role) => role switch
    {
        "owner" => "Owners",
        "manager" => "Managers",
        "cashier" => "Cashiers",
        "accountant" => "Accountants",
        "warehouse" => "Warehouse staff",
        "auditor" => "Auditors",
        _ => role,
    };

    public static IReadOnlyList<string> All { get; } = ["owner", "manager", "cashier", "accountant", "warehouse", "auditor"];
}

/// <summary>
/// One computer and who may use it: which computer, what it is for (a till, an office computer,
/// or both), which staff roles may sit at it, and optionally when it was last seen.
///
/// The edit form and the backoffice table both read this shape: one row per computer, a
/// list of roles on it.
/// </summary>
public sealed partial record PcAccessDto(
    Guid DeviceId, string Name, bool IsStorePc, string Use,
    IReadOnlyList<string> Roles, DateTime? LastSeenAtUtc = null)
{
    public bool Equals(PcAccessDto? other) =>
        other != null && DeviceId == other.DeviceId && Name == other.Name && IsStorePc == other.IsStorePc
            && Use == other.Use && LastSeenAtUtc == other.LastSeenAtUtc && Roles.SequenceEqual(other.Roles);

    // The pills are the identity; the word is not — that one is set on the computer itself.
    public override int GetHashCode() => HashCode.Combine(DeviceId, Use, Roles.Count);

    /// <summary>What the computer is for and which roles may use it, e.g. "Till only, for Managers and Cashiers".</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary => $"{PcUses.Label(Use)}, for {(Roles.Count == 0 ? "no role" : string.Join(", ", Roles.Select(StaffRoles.Label)))}";

    /// <summary>Whether this computer may be used by a staff member holding <paramref name="role"/>.</summary>
    public bool Allows(string role) => (IsStorePc && role == "owner")
        || Roles.Contains(role, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Every computer's access settings, and optionally the per-person rules. One shape for
/// every reader — the computers grid, the edit form, the backoffice list.
/// </summary>
public sealed record PcAccessSettingsDto(
    IReadOnlyList<PcAccessDto> Pcs, int Version, IReadOnlyList<PersonPcRulesDto>? People = null)
{
    /// <summary>Every computer, roles on it.</summary>
    public IReadOnlyList<PcAccessDto> Pcs { get; init; } = Pcs;

    /// <summary>
    /// What each person may do on each computer. Null and empty compare the same, so an answer
    /// whose reader did not ask for them reads the same as one with no staff.
    /// </summary>
    public IReadOnlyList<PersonPcRulesDto>? People { get; init; } = People;

    /// <summary>The settings with no computers at all.</summary>
    public static PcAccessSettingsDto Default { get; } = new([], 0);

    public bool Equals(PcAccessSettingsDto? other) =>
        other != null && Version == other.Version && Pcs.SequenceEqual(other.Pcs)
            && (People ?? []).SequenceEqual(other.People ?? []);

    public override int GetHashCode() => HashCode.Combine(Version, Pcs.Count, People?.Count ?? 0);

    /// <summary>
    /// The rules for one staff member, by id. Null when the answer carries no people, or the
    /// person is not among them.
    /// </summary>
    public PersonPcRulesDto? PersonFor(Guid staffId) => People?.FirstOrDefault(p => p.StaffId == staffId);

    /// <summary>
    /// The row a form is editing against — by id where it has one, otherwise the store's PC.
    /// </summary>
    public PcAccessDto? For(Guid? deviceId) => deviceId is { } id
        ? Pcs.FirstOrDefault(p => p.DeviceId == id)
        : Pcs.FirstOrDefault(p => p.IsStorePc);
}

/// <summary>One computer's access — what the edit form sends: which computer, what it is for, and the roles allowed on it.</summary>
public sealed record PcAccessInput(Guid DeviceId, string Use, IReadOnlyList<string> Roles);
