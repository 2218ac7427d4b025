/*
 * Applies a business-details change sent from the cloud to the shop's store profile, through the
 * SettingsChangeHandler base class. Fields names the four keys a change may set, each as text with
 * a phrase that describes the new value, and Forbidden answers phone, address and city with a
 * message instead. CurrentAsync gives the profile's version and those four values, and SaveAsync
 * writes a whole profile back.
 */
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Settings;

/// <summary>The shop-wide business details a change from the cloud may carry; phone, address and city stay each branch's own.</summary>
public sealed class BusinessSettingsChangeHandler(StoreProfileService profiles) : SettingsChangeHandler
{
    public const string ChangeKind = "settings.business";
    public override string Kind => ChangeKind;
    protected override string Subject => "Business details";

    /// <summary>
    /// Every key other than phone, address and city gets null here.
    /// </summary>
    protected override string? Forbidden(string key) => key is "phone" or "address" or "city"
        ? "Phone, address and city stay each branch's own: change them in PriveLio on a PC of that branch."
        : null;

    protected override IReadOnlyDictionary<string, Field> Fields => Known;

    private static readonly IReadOnlyDictionary<string, Field> Known = new Dictionary<string, Field>
    {
        ["shopName"] = new(FieldType.Text, v => Quoted("name on receipts", v)),
        ["legalName"] = new(FieldType.Text, v => Quoted("registered name", v)),
        ["ntn"] = new(FieldType.Text, v => Quoted("NTN", v)),
        ["email"] = new(FieldType.Text, v => Quoted("email", v)),
    };

    protected override async Task<(int Version, IReadOnlyDictionary<string, object?> Values)> CurrentAsync(Actor actor, CancellationToken ct)
    {
        var b = await profiles.BusinessAsync(actor, ct);
        return (b.Version, new Dictionary<string, object?>
        {
            ["shopName"] = b.ShopName, ["legalName"] = b.LegalName, ["ntn"] = b.Ntn, ["email"] = b.Email,
        });
    }

    /// <summary>
    /// Re-reads the profile so that phone, address and city go back exactly as stored. The four
    /// changeable fields go through Pick together with their stored value, and the stored version
    /// travels with the request.
    /// </summary>
    protected override async Task SaveAsync(Actor actor, IReadOnlyDictionary<string, object?> c, CancellationToken ct)
    {
        var cur = await profiles.BusinessAsync(actor, ct);
        await profiles.SaveBusinessAsync(actor, new SaveBusinessProfileRequest(
            Pick(c, "shopName", cur.ShopName), Pick(c, "legalName", cur.LegalName), cur.Phone,
            Pick(c, "email", cur.Email), cur.Address, cur.City, Pick(c, "ntn", cur.Ntn), cur.Version), ct);
    }
}
