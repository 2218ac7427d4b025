/*
 * Applies an inbound product-edit change to a product this tenant already has. HandleAsync loads
 * the local product with its units, rejects the change when the product is absent, and writes a
 * Summary via Describe. It then compares the local Version with the payload's BaseVersion. On a
 * mismatch it marks a Conflict and stores a JSON snapshot of the local item instead of applying
 * anything. On a match, ApplyAsync merges the payload's non-null fields over the current detail
 * and sends a full upsert to CatalogService.UpdateAsync. ApplyOverAsync reuses ApplyAsync to apply
 * the payload later, whatever the version.
 */
using System.Linq;
using System.Text.Json;
using PriveLio.Application.Catalog;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>
/// Applies a <c>product.edit</c> change: merges the named fields into an item this store already has.
/// </summary>
public sealed class ProductEditHandler : IInboundChangeHandler
{
    public const string ChangeKind = "product.edit";

    private readonly IStoreDb db;
    private readonly CatalogService catalog;

    public ProductEditHandler(IStoreDb db, CatalogService catalog)
        => (this.db, this.catalog) = (db, catalog);

    public string Kind => ChangeKind;

    public async Task HandleAsync(InboundChange change, Actor cloud, CancellationToken ct)
    {
        ProductEditPayload payload = CatalogChanges.Read<ProductEditPayload>(change);
        change.Subject = payload.Subject ?? "An item";

        // This is a read-only load: the actual write goes through the catalog service in
        // ApplyAsync.
        Product? mine = await db.Products.AsNoTracking().Include(x => x.Units)
            .SingleOrDefaultAsync(x => x.Id == payload.ProductId && x.TenantId == cloud.TenantId, ct);

        if (mine is null)
        {
            // Not a field conflict: this store does not have the item. Show it; do not touch it.
            change.Status = InboundChangeStatus.Rejected;
            change.Detail = "This item is not in this store's catalogue.";
            return;
        }

        // Mapping unit id to code lets Describe name existing packs by their code rather than
        // their id.
        change.Summary = Describe(payload, mine.Units.ToDictionary(u => u.Id, u => u.Code));

        // For example, a change made on BaseVersion 3 against a local Version 4 becomes a
        // Conflict, and nothing is written.
        if (mine.Version != payload.BaseVersion)
        {
            // Edited here after the cloud last read it. Nothing is applied; this PC's copy is kept with the change so the shopkeeper can choose.
            change.Status = InboundChangeStatus.Conflict;
            change.Detail = "Changed on this PC after the cloud saw it: the cloud's change was made on version " + payload.BaseVersion
                + ", this PC has version " + mine.Version + ". Nothing was applied. Choose which to keep.";
            // The snapshot is read through the catalog service and holds the fields and units the
            // shopkeeper would compare, including this PC's Version.
            ProductDetailDto overTheirs = await catalog.GetAsync(cloud, mine.Id, ct);
            change.LocalSnapshotJson = System.Text.Json.JsonSerializer.Serialize(new
            {
                overTheirs.Title,
                overTheirs.UrduName,
                overTheirs.Brand,
                overTheirs.Variant,
                overTheirs.Category,
                overTheirs.Status,
                overTheirs.TaxRate,
                overTheirs.PctCode,
                overTheirs.ReorderLevel,
                overTheirs.Version,
                Units = overTheirs.Units.Select(u => new { u.Id, u.Code, u.Name, u.Factor, u.IsSellable, u.IsPurchasable, u.RetailPrice, u.WholesalePrice, u.Barcodes }),
            }, ApiJson.Options);
            return;
        }

        // Applied is set only after ApplyAsync returns. If ApplyAsync throws, no status is set
        // here.
        await ApplyAsync(cloud, payload, ct);
        change.Status = InboundChangeStatus.Applied;
    }

    /// <summary>Applies the cloud's change in <paramref name="change"/> over what this PC holds, whatever its version. For when the shopkeeper chooses the cloud's value.</summary>
    public async Task ApplyOverAsync(InboundChange change, Actor actor, CancellationToken ct)
        => await ApplyAsync(actor, CatalogChanges.Read<ProductEditPayload>(change), ct);

    /// <summary>
    /// The product is re-read through the catalog service so the merge starts from the current
    /// state, not the detail compared in HandleAsync. ApplyAsync then validates the edits, checks
    /// barcodes and sends a complete request.
    /// </summary>
    private async Task ApplyAsync(Actor actor, ProductEditPayload payload, CancellationToken ct)
    {
        ProductDetailDto have = await catalog.GetAsync(actor, payload.ProductId, ct);
        IReadOnlyList<UnitEditPayload> edits = payload.Units ?? Array.Empty<UnitEditPayload>();

        // Every pack the change names must be on the item here; a new pack needs a code and a size.
        foreach (UnitEditPayload e in edits)
        {
            // Both checks throw a DomainException before any barcode check or write happens.
            if (e.UnitId is { } named && have.Units.All(u => u.Id != named))
            {
                throw new DomainException("cloud_change.unknown_unit", "The change names a pack or unit this item does not have here.");
            }
            if (e.UnitId is null && (string.IsNullOrWhiteSpace(e.Code) || e.Factor is null))
            {
                throw new DomainException("cloud_change.unreadable", "A new pack in the change has no code or size.");
            }
        }

        // A barcode the cloud adds must be free *here*: two products would both scan to the same pack at the till.
        await CatalogChanges.RefuseTakenCodesAsync(
            db, actor.TenantId, payload.ProductId, edits.SelectMany(u => u.AddBarcodes ?? Array.Empty<string>()), ct);

        // Existing units keep their order. The first edit with a matching UnitId overrides only
        // its non-null fields. Code and IsBase are never changed, and units no edit names pass
        // through unchanged, so an edit cannot remove a pack. Barcodes are appended: existing
        // ["111"] plus AddBarcodes ["222"] gives ["111", "222"].
        List<UnitInput> units = have.Units.Select(u =>
        {
            UnitEditPayload? edit = edits.FirstOrDefault(x => x.UnitId == u.Id);
            return edit is null
                ? new UnitInput(u.Id, u.Code, u.Name, u.Factor, u.IsBase, u.IsSellable, u.IsPurchasable, u.RetailPrice, u.WholesalePrice, u.Barcodes)
                : new UnitInput(u.Id, u.Code, edit.Name ?? u.Name,
                    edit.Factor ?? u.Factor, u.IsBase, edit.IsSellable ?? u.IsSellable, edit.IsPurchasable ?? u.IsPurchasable,
                    edit.Retail ?? u.RetailPrice, edit.Wholesale ?? u.WholesalePrice, [.. u.Barcodes, .. edit.AddBarcodes ?? Array.Empty<string>()]);
        }).ToList();
        // New packs are added after existing ones and never as the base unit. Factor is non-null
        // here because the validation loop throws otherwise.
        units.AddRange(edits.Where(e => e.UnitId is null).Select(e => new UnitInput(null, e.Code, e.Name ?? e.Code,
            e.Factor!.Value, false, e.IsSellable ?? true, e.IsPurchasable ?? true, e.Retail, e.Wholesale, e.AddBarcodes)));

        // ExpectedVersion is the version just read, not the payload's BaseVersion, which is what
        // lets ApplyOverAsync write over a newer local copy.
        await catalog.UpdateAsync(actor, payload.ProductId, new ProductUpsertRequest(
            Kind: have.Kind, Title: payload.Title ?? have.Title, Subtitle: have.Subtitle,
            UrduName: payload.UrduName ?? have.UrduName, SearchNames: have.SearchNames, Brand: payload.Brand ?? have.Brand,
            Variant: payload.Variant ?? have.Variant, Category: payload.Category ?? have.Category, ShelfLocation: have.ShelfLocation,
            AllowFractionalBase: have.AllowFractionalBase, Notes: have.Notes, Status: payload.Status ?? have.Status,
            ExpectedVersion: have.Version, Units: units, TaxRate: payload.TaxRate, PctCode: payload.PctCode,
            ReorderLevel: payload.ReorderLevel), ct);
    }

    /// <summary>The changed fields in words, for the list and <see cref="InboundChange.Summary"/>.</summary>
    private static string Describe(ProductEditPayload p, IReadOnlyDictionary<Guid, string> codes)
    {
        // Each non-null field in the payload adds one phrase, and the phrases are joined with ";
        // ".
        List<string> parts = new();
        if (p.Title is not null) parts.Add("name \"" + p.Title + "\"");
        if (p.UrduName is not null) parts.Add("Urdu name " + p.UrduName);
        if (p.Brand is not null) parts.Add("brand " + p.Brand);
        if (p.Variant is not null) parts.Add("variant " + p.Variant);
        if (p.Category is not null) parts.Add("category " + p.Category);
        if (p.Status is not null) parts.Add(p.Status);
        if (p.TaxRate is { } tax) parts.Add("tax " + CatalogChanges.Percent(tax));
        // An empty PctCode is shown as returning to the default code rather than as a blank code.
        if (p.PctCode is not null) parts.Add(p.PctCode.Length == 0 ? "default PCT code" : "PCT code " + p.PctCode);
        // A reorder level of 0 is worded as having none.
        if (p.ReorderLevel is { } level) parts.Add(level == 0 ? "no reorder level" : "reorder at " + CatalogChanges.Qty(level));
        foreach (UnitEditPayload e in p.Units ?? Array.Empty<UnitEditPayload>())
        {
            // An existing pack is named from the local code map, or "?" if its id is not there. A
            // new pack uses its own Code.
            string code = e.UnitId is { } id ? codes.GetValueOrDefault(id, "?") : e.Code ?? "?";
            // For a new pack with Code "CTN" and Factor 24, this reads "new pack CTN of " followed
            // by Qty(24). A missing factor is shown as 0.
            if (e.UnitId is null) parts.Add($"new pack {code} of {CatalogChanges.Qty(e.Factor ?? 0)}");
            else if (e.Factor is { } f) parts.Add($"{code} holds {CatalogChanges.Qty(f)}");
            // Only existing packs get a rename phrase, because a new pack's name is not described.
            if (e.UnitId is not null && e.Name is not null) parts.Add($"{code} named \"{e.Name}\"");
            if (e.IsSellable is { } sold) parts.Add(sold ? code + " sold" : code + " not sold");
            if (e.IsPurchasable is { } bought) parts.Add(bought ? code + " bought" : code + " not bought");
            if (e.Retail is { } retail) parts.Add("retail " + code + " " + CatalogChanges.Money(retail));
            if (e.Wholesale is { } wholesale) parts.Add("wholesale " + code + " " + CatalogChanges.Money(wholesale));
            foreach (string ean in e.AddBarcodes ?? Array.Empty<string>()) parts.Add($"barcode {ean} on {code}");
        }
        string summary = parts.Count == 0 ? "no changes" : string.Join("; ", parts);
        // The text is capped at 1000 characters, so a 1200-character summary keeps its first 1000.
        return summary.Length <= 1000 ? summary : summary[..1000];
    }
}
