/*
 * Applies an FBR POS reporting change sent from the cloud through the SettingsChangeHandler base
 * class, reading and saving through FiscalService. Fields lists eight keys, two switches and six
 * text values, each with a phrase that describes the new value, and Forbidden answers the key
 * token with a message. CurrentAsync gives the stored version and values, and SaveAsync writes a
 * full request built from the change and the stored settings.
 */
using PriveLio.Application.Fiscal;
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Settings;

/// <summary>FBR POS reporting as a change from the cloud may set it; the access token never travels this way.</summary>
public sealed class FbrSettingsChangeHandler(FiscalService fiscal) : SettingsChangeHandler
{
    public const string ChangeKind = "settings.fbr";
    public override string Kind => ChangeKind;
    protected override string Subject => "FBR POS settings";

    protected override string? Forbidden(string key) => key is "token"
        ? "FBR's access token is pasted in PriveLio on a PC of the shop (Settings › FBR POS). PriveLio Cloud does not carry it."
        : null;

    protected override IReadOnlyDictionary<string, Field> Fields => Known;

    /// <summary>
    /// connection is described as the Fiscal Component only for the exact value fiscal_component,
    /// and environment as production only for production. Any other value, null included, reads as
    /// the online API or as sandbox.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Field> Known = new Dictionary<string, Field>
    {
        ["enabled"] = new(FieldType.Bool, v => $"FBR POS reporting {OnOff(v)}"),
        ["connection"] = new(FieldType.Text, v => v is "fiscal_component" ? "through the Fiscal Component" : "through FBR's online API"),
        ["environment"] = new(FieldType.Text, v => v is "production" ? "FBR production" : "FBR sandbox"),
        ["posId"] = new(FieldType.Text, v => Quoted("POS ID", v)),
        ["ntn"] = new(FieldType.Text, v => Quoted("NTN", v)),
        ["strn"] = new(FieldType.Text, v => Quoted("STRN", v)),
        ["posFee"] = new(FieldType.Bool, v => $"POS service fee {OnOff(v)}"),
        ["defaultPctCode"] = new(FieldType.Text, v => Quoted("default PCT code", v)),
    };

    protected override async Task<(int Version, IReadOnlyDictionary<string, object?> Values)> CurrentAsync(Actor actor, CancellationToken ct)
    {
        var f = await fiscal.FbrPosAsync(actor, ct);
        return (f.Version, new Dictionary<string, object?>
        {
            ["enabled"] = f.Enabled, ["connection"] = f.Connection, ["environment"] = f.Environment, ["posId"] = f.PosId,
            ["ntn"] = f.Ntn, ["strn"] = f.Strn, ["posFee"] = f.PosFee, ["defaultPctCode"] = f.DefaultPctCode,
        });
    }

    protected override async Task SaveAsync(Actor actor, IReadOnlyDictionary<string, object?> c, CancellationToken ct)
    {
        var cur = await fiscal.FbrPosAsync(actor, ct);
        // Where both the change and the stored setting give null, connection falls back to online,
        // environment to sandbox, and posId and defaultPctCode to empty strings. The argument
        // after posId is always null, and the stored version is sent along.
        await fiscal.SaveFbrPosAsync(actor, new SaveFbrPosSettingsRequest(
            Pick(c, "enabled", cur.Enabled), Pick(c, "connection", cur.Connection) ?? "online",
            Pick(c, "environment", cur.Environment) ?? "sandbox", Pick(c, "posId", cur.PosId) ?? string.Empty, null,
            Pick(c, "ntn", cur.Ntn), Pick(c, "strn", cur.Strn), Pick(c, "posFee", cur.PosFee),
            Pick(c, "defaultPctCode", cur.DefaultPctCode) ?? string.Empty, cur.Version), ct);
    }
}
