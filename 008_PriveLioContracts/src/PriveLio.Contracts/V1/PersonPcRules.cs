namespace PriveLio.Contracts.V1;

// Which rows of the PC access list a given person shows and carries.
//
// PriveLio.Contracts does not otherwise depend on PriveLio.Core, and the wire
// must stay free of enums anyway — so the rule a row carries is the stable
// string a PC already stores and round-trips.
public static class PersonPcRules
{
    // What the level decides here. The only rule a Guest can carry.
    public const string Role  = "role";

    public const string Allow = "allow";
    public const string Block = "block";

    public static string Label(string rule) => rule switch
    {
        Allow => "Allowed here",
        Block => "Blocked here",
        _     => "As their role allows",
    };

    public static IReadOnlyList<string> All { get; } = [Role, Allow, Block];
}

// One PC on the access list, as the PCs screen already loads it. A PC that
// has never come and never pulled the list has no row, so "Allowed here" is
// never served to a PC the firm has no record of.
public sealed record PersonPcRuleDto(
    Guid   DeviceId,
    string Name,
    bool   IsStorePc,
    string Rule,
    // Whether the person's level lets them sign in here at all. False settles
    // it — no rule they carry can change it.
    bool   RoleAllows,
    // RoleAllows, narrowed by the rule. What this row promises on that PC.
    bool   Allowed);
