/*
 * Turns an inbound product-create change into a new catalogue item for the cloud actor's tenant.
 * HandleAsync reads the payload and fills the change's Subject and Summary for display. It then
 * rejects the change if that tenant already has a product with the payload's id. Otherwise it
 * checks the new barcodes against this store and builds a ProductUpsertRequest for
 * CatalogService.CreateAsync. The outcome is written onto the change itself through Status and
 * Detail, not returned.
 */
using System.Linq;
using PriveLio.Application.Catalog;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>
/// Applies a <c>product.create</c> change: adds one item to this store's catalogue.
/// </summary>
public sealed class ProductCreateHandler : IInboundChangeHandler
{
    public const string ChangeKind = "product.create";

    private readonly IStoreDb db;
    private readonly CatalogService catalog;

    public ProductCreateHandler(IStoreDb db, CatalogService catalog)
        => (this.db, this.catalog) = (db, catalog);

    public string Kind => ChangeKind;

    public async Task HandleAsync(InboundChange change, Actor cloud, CancellationToken ct)
    {
        ProductCreatePayload payload = CatalogChanges.Read<ProductCreatePayload>(change);

        // Without a subject in the payload, a display name is built from the title, or "A new
        // item" when that is null, together with the variant.
        change.Subject = payload.Subject ?? CatalogChanges.Display(payload.Title ?? "A new item", payload.Variant);
        IReadOnlyList<NewUnitPayload> units = payload.Units ?? Array.Empty<NewUnitPayload>();
        // For one unit with Code "BOX", Factor 12 and a retail price, this gives "new item: BOX ×"
        // then Qty(12), a space and the formatted price. With no units it is just "new item".
        change.Summary = "new item" + (units.Count == 0 ? string.Empty
            : ": " + string.Join(", ", units.Select(u => u.Code + " ×" + CatalogChanges.Qty(u.Factor) + (u.Retail is { } r ? " " + CatalogChanges.Money(r) : string.Empty))));

        // Idempotent: a create already applied here (the cloud retrying) is a no-op.
        string? already = await db.Products.AsNoTracking()
            .Where(x => x.Id == payload.ProductId && x.TenantId == cloud.TenantId)
            .Select(x => x.Sku).SingleOrDefaultAsync(ct);
        // The lookup matches both id and tenant, so only this tenant's product counts. The
        // existing SKU is quoted back to the user, and the change is recorded as Rejected rather
        // than silently dropped.
        if (already is not null)
        {
            change.Status = InboundChangeStatus.Rejected;
            change.Detail = "This item is already in this store's catalogue as " + already + ". Nothing was added; change it instead.";
            return;
        }

        // Barcodes from every unit are flattened into one list, and a null barcode list counts as
        // empty. This runs before anything is created.
        await CatalogChanges.RefuseTakenCodesAsync(
            db, cloud.TenantId, payload.ProductId, units.SelectMany(u => u.Barcodes ?? Array.Empty<string>()), ct);

        // Fields the payload cannot carry go in as null. A missing title becomes an empty string,
        // SoldLoose defaults to false and tax to 0, and a blank PctCode becomes null. Each unit
        // defaults to sellable and purchasable, and its name falls back to its code.
        ProductUpsertRequest request = new(
            Kind: CatalogChanges.Kind(payload.Kind),
            Title: payload.Title ?? string.Empty,
            Subtitle: null,
            UrduName: payload.UrduName,
            SearchNames: null,
            Brand: payload.Brand,
            Variant: payload.Variant,
            Category: payload.Category,
            ShelfLocation: null,
            AllowFractionalBase: payload.SoldLoose ?? false,
            Notes: null,
            Status: null,
            ExpectedVersion: null,
            Units: units.Select(u => new UnitInput(null, u.Code, u.Name ?? u.Code, u.Factor, u.IsBase,
                u.IsSellable ?? true, u.IsPurchasable ?? true, u.Retail, u.Wholesale, u.Barcodes)).ToList(),
            TaxRate: payload.TaxRate ?? 0m,
            PctCode: string.IsNullOrWhiteSpace(payload.PctCode) ? null : payload.PctCode,
            ReorderLevel: payload.ReorderLevel);

        // The payload's product id passed here is the same id the duplicate check above looks up.
        ProductDetailDto made = await catalog.CreateAsync(cloud, request, payload.ProductId, ct, false);
        change.Status = InboundChangeStatus.Applied;
        change.Detail = "Added as " + made.Sku + ". No stock yet: opening stock is entered on this PC as a purchase or a stock adjustment.";
    }
}
