/*
 * Keeps scale-label layouts as JSON on the single store settings row, and reads scanned scale
 * codes against them. SaveAsync trims and validates the submitted layouts, rejects any active
 * layout whose prefix would match existing 13-character item barcodes, then writes inside the unit
 * of work under a version check and records an audit entry. ActiveAsync turns the stored JSON into
 * profiles for the active layouts. ReadAsync uses those profiles to match and parse a code and to
 * find the product by its normalized scale item code, and ToDto turns that pair into a quantity or
 * an error message.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Scales;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Scales;

public sealed class ScaleLabelService(IStoreDb db, UnitOfWork uow, Audit audit)
{
    /// <summary>
    /// Web defaults are used both to write and to read ScaleLabelsJson, so the stored property
    /// names and the parsed ones match.
    /// </summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    // ---- settings ----

    public async Task<ScaleLabelSettingsDto> GetAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        // SingleAsync throws unless exactly one settings row is visible. The version returned here
        // is what a client sends back as ExpectedVersion.
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return new(Read(s), s.ScaleLabelsVersion);
    }

    public async Task<ScaleLabelSettingsDto> SaveAsync(Actor actor, SaveScaleLabelSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Values are trimmed before validation and before storage, so "Loose " and "Loose" are
        // treated as the same name.
        var layouts = (r.Layouts ?? [])
            .Select(l => l with { Name = l.Name?.Trim() ?? "", Prefix = l.Prefix?.Trim() ?? "" })
            .ToList();
        var errors = new Dictionary<string, object?>();
        for (var i = 0; i < layouts.Count; i++)
        {
            // Errors are collected per layout under keys such as "layouts.2.prefix", with "name"
            // used when the exception gives no field. This lets every bad layout be reported in
            // one response.
            try { ScaleLabels.Validate(ToProfile(layouts[i])); }
            catch (DomainException e) { errors[$"layouts.{i}.{e.Details.GetValueOrDefault("field") ?? "name"}"] = e.Message; }
        }
        // Names are compared ignoring case, so "Loose" and "loose" count as duplicates.
        if (layouts.Select(l => l.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() != layouts.Count)
            errors["layouts"] = "Give each layout its own name.";
        if (errors.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        var active = layouts.Where(l => l.Active).Select(ToProfile).ToList();
        // Set-level rules apply only to active layouts, so an inactive layout can be saved even if
        // it would clash.
        ScaleLabels.ValidateSet(active);

        // A trader cannot switch on a layout that would swallow their item codes —
        // the scale reader could never find the item at the till.
        foreach (var p in active)
        {
            // Only 13-character barcodes are checked, and at most three are fetched, which is
            // enough to name examples in the message.
            var rows = await db.ProductBarcodes.AsNoTracking()
                .Where(b => b.TenantId == actor.TenantId
                            && b.Code.Length == 13
                            && b.Code.StartsWith(p.Prefix))
                .Join(db.Products.AsNoTracking(), b => b.ProductId, x => x.Id, (b, x) => new { b.Code, x.Sku })
                .Take(3)
                .ToListAsync(ct);
            if (rows.Count > 0)
                throw new DomainException("scale_label.barcode_overlap",
                    $"\"{p.Name}\" would read item barcodes as scale labels: {string.Join(", ", rows.Select(c => $"{c.Code} ({c.Sku})"))}. Give the layout another prefix, or change those barcodes first.",
                    new Dictionary<string, object?> { ["layout"] = p.Name, ["barcodes"] = rows.Select(c => c.Code).ToList() });
        }

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            // The stored version must still equal the one the client loaded. Otherwise the save
            // fails instead of overwriting another person's change.
            if (s.ScaleLabelsVersion != r.ExpectedVersion)
                throw new ConflictException("concurrency.version_mismatch",
                    "These settings were changed by someone else. Reload and try again.",
                    new Dictionary<string, object?> { ["expected"] = r.ExpectedVersion, ["current"] = s.ScaleLabelsVersion });
            var before = Read(s);
            s.ScaleLabelsJson = JsonSerializer.Serialize(layouts, Json);
            // The increment makes any later save that still carries the old version fail the check
            // above.
            s.ScaleLabelsVersion++;
            audit.Record(actor, actor.TenantId, "settings.scale_labels", "store_settings",
                s.TenantId, before, layouts);
            return true;
        }, ct);
        // The settings are read again after the write, so the response carries the new version.
        return await GetAsync(actor, ct);
    }

    /// <summary>Active layouts, as the scanner reads them. Returns an empty
    /// list when none are active, which makes the reader silent.</summary>
    public async Task<IReadOnlyList<ScaleLabelProfile>> ActiveAsync(CancellationToken ct)
    {
        var json = await db.StoreSettings.AsNoTracking().Select(s => s.ScaleLabelsJson).SingleAsync(ct);
        return Read(json).Where(l => l.Active).Select(ToProfile).ToList();
    }

    // ---- reading ----

    public async Task<(ScaleLabel Label, Product? Product)?> ReadAsync(Actor actor, string code, CancellationToken ct)
    {
        // A null profile means no active layout matches, which is different from a matched label
        // with no product behind it.
        var profile = ScaleLabels.Find(await ActiveAsync(ct), code);
        if (profile is null) return null;
        var label = ScaleLabels.Parse(profile, code);
        var itemCode = NormalizeItemCode(label.ItemCode);
        var product = await db.Products.AsNoTracking().Include(p => p.Units)
            .SingleOrDefaultAsync(p => p.TenantId == actor.TenantId && p.ScaleItemCode == itemCode, ct);
        return (label, product);
    }

    public static ScaleLabelReadDto ToDto(ScaleLabel label, Product? product)
    {
        string? error = null;
        decimal? qty = null;
        // Checks run in order: a missing product first, then a price-only label, then a failed
        // conversion into the product's base unit.
        if (product is null)
            error = $"No item has scale item code {NormalizeItemCode(label.ItemCode)}. Set it on the item (Catalog › the item › Scale item code).";
        else if (label.Kind == ScaleLabelKind.Price)
            error = "This label prints only a price, so its weight is not known. Enter the weight shown on the label, or weigh the pack.";
        else
            try { qty = label.QuantityIn(product.BaseUnit.Code); }
            catch (DomainException e) { error = e.Message; }
        return new(label.ProfileName,
            label.Kind == ScaleLabelKind.Weight ? "weight" : "price",
            label.ItemCode, label.WeightKg, label.Price, qty, error);
    }

    /// <summary>Label digits carry leading zeros; the item code stored on the
    /// product does not. Keep one form for comparison and storage.</summary>
    public static string NormalizeItemCode(string digits)
    {
        // For example, "00420" becomes "420", and "000" becomes "0" so that an all-zero code is
        // not left empty.
        var t = digits.Trim().TrimStart('0');
        return t.Length == 0 ? "0" : t;
    }

    // ---- mapping ----

    public static ScaleLabelProfile ToProfile(ScaleLabelLayoutDto l) => new(
        l.Name, l.Prefix, l.ItemCodeLength, l.ValueLength,
        l.Kind?.Trim().ToLowerInvariant() switch
        {
            "weight" => ScaleLabelKind.Weight,
            "price" => ScaleLabelKind.Price,
            _ => ScaleLabelKind.Free,
        },
        l.ValueDecimals,
        l.WeightUnit?.Trim().ToLowerInvariant() == "g" ? ScaleWeightUnit.Grams : ScaleWeightUnit.Kilograms,
        l.ValueCheckDigit);

    static IReadOnlyList<ScaleLabelLayoutDto> Read(StoreSettings s) => Read(s.ScaleLabelsJson);

    /// <summary>
    /// Blank JSON, or JSON that deserializes to null, gives an empty list rather than an error.
    /// </summary>
    static IReadOnlyList<ScaleLabelLayoutDto> Read(string json) =>
        string.IsNullOrWhiteSpace(json) ? [] : JsonSerializer.Deserialize<List<ScaleLabelLayoutDto>>(json, Json) ?? [];
}
