using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Application.Posting;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

/// <summary>Prices to labels: each printed sheet has its own numbers set at the time.</summary>
public sealed class LabelService
{
    private readonly CatalogService catalog;
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly IClock clock;

    public const int MaxLabels = 2000;

    public LabelService(CatalogService catalog, IStoreDb db, UnitOfWork uow, IClock clock)
    {
        this.catalog = catalog; this.db = db; this.uow = uow; this.clock = clock;
    }

    /// <summary>Labels for the chosen units: every unit prints with the code it carries, and
    /// a unit without a code of its own refuses rather than printing a lie.</summary>
    public async Task<IReadOnlyList<LabelDto>> PrepareAsync(Actor actor, LabelRequest r, CancellationToken ct)
        => (await JobAsync(actor, r, ct)).Labels;

    /// <summary>The labels and the paper to print them on — the worksheet prints whatever
    /// this returns, so what appears is what comes off the printer.
    /// <para>Printing a label with a price records that price, so a later price change can
    /// be found on the labels already printed.</para></summary>
    public async Task<LabelJobDto> JobAsync(Actor actor, LabelRequest r, CancellationToken ct)
    {
        actor.Require("stock.view");

        var store = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var layout = PriveLio.Application.Settings.LabelSettingsService.Of(store).Find(r.Layout)
            ?? throw new DomainException("label.layout_unknown",
                "Choose one of the shop's label layouts (Settings › Barcode labels).");
        if (r.Items is not { Count: > 0 })
            throw new DomainException("label.empty", "Add at least one item to print labels for.");
        if (r.Items.Any(i => i.Copies is < 1 or > 500) || r.Items.Sum(i => i.Copies) > MaxLabels)
            throw new DomainException("label.too_many",
                $"Print 1 to 500 labels per item and at most {MaxLabels:#,##0} at a time.");
        // Skipping a used label and moving the sheet along the printer are one operation, so
        // a skip has to be positions that actually exist on the sheet.
        if (r.SkipPositions < 0 || r.SkipPositions > layout.PerPage - 1)
            throw new DomainException("label.skip_invalid", layout.IsSheet
                ? $"A sheet has {layout.PerPage} labels: skip 0 to {layout.PerPage - 1} of them."
                : "A roll has no used labels to skip.");
        // The worksheet previews what this returns, so a nonsense move must refuse here,
        // where the page could be corrected, rather than reach the print as it appears.
        if (!LabelCalibration.OffsetOk(r.OffsetXMm) || !LabelCalibration.OffsetOk(r.OffsetYMm)
            || !LabelCalibration.GapOk(r.GapMm))
            throw new DomainException("label.calibration_invalid",
                $"A label can be moved by up to {15m:0} mm each way, " +
                $"and the gap on a roll is 0 to {15m:0} mm.");

        // Price the items, and write the record of what each one bore in the same stroke.
        var (labels, products) = await LabelsAsync(actor, layout, store, r.Items, r.ShowPrice, r.PackedOn, ct);
        if (r.ShowPrice)
        {
            // A layout with no price on it leaves nothing to remember. The record is written
            // once per item, with the wholesale price only when the layout prints it.
            var fields = layout.Elements ?? Array.Empty<LabelElementDto>();
            var printsRetail = !layout.IsDesigned || fields.Any(e => e.Kind == "price");
            var printsWholesale = layout.IsDesigned && fields.Any(e => e.Kind == "wholesale");
            var now = clock.UtcNow;
            var printed = r.Items
                .Select(i =>
                {
                    var uid = i.UnitId ?? products[i.ProductId].Units.Single(u => u.IsBase).Id;
                    var u = products[i.ProductId].Units.Single(x => x.Id == uid);
                    return (i.ProductId, ProductUnitId: uid,
                        RetailPrice: (decimal?)u.RetailPrice,
                        WholesalePrice: printsWholesale ? u.WholesalePrice : null, i.Copies);
                })
                .Where(l => printsRetail || l.WholesalePrice is not null)
                .Select(l => new LabelPrint
                {
                    Id = Guid.NewGuid(),
                    TenantId = actor.TenantId,
                    ProductId = l.ProductId,
                    ProductUnitId = l.ProductUnitId,
                    Price = l.RetailPrice ?? 0,
                    RetailPrinted = printsRetail,
                    WholesalePrice = l.WholesalePrice,
                    Copies = l.Copies,
                    StaffId = actor.StaffId,
                    PrintedAtUtc = now,
                })
                .ToList();
            if (printed.Count > 0)
            {
                await uow.WriteAsync(async () =>
                {
                    db.LabelPrints.AddRange(printed);
                    await Task.CompletedTask;
                    return true;
                }, ct);
            }
        }
        return new LabelJobDto(layout, labels,
            layout.IsSheet ? r.SkipPositions : 0, r.OffsetXMm, r.OffsetYMm, r.GapMm,
            await ShopNameAsync(store, ct));
    }

    /// <summary>A sheet drawn for checking a layout: one label for the chosen product, so the
    /// preview shows how the fields fit the page.</summary>
    public async Task<LabelJobDto> PreviewAsync(Actor actor, LabelPreviewRequest r, CancellationToken ct)
    {
        actor.Require("stock.view");
        // Cleaned and checked the way saving checks it.
        var layout = PriveLio.Application.Settings.LabelSettingsService.Clean(
            r.Layout ?? throw new DomainException("validation.failed", "Send the layout to preview."));
        var problems = PriveLio.Application.Settings.LabelSettingsService.Validate([layout], layout.Id);
        if (problems.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", problems);
        var store = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var labels = (await LabelsAsync(actor, layout, store,
            new[] { new LabelItemInput(r.ProductId, r.UnitId, 1) }, showPrice: true,
            packedOn: r.PackedOn, ct)).Labels;
        return new LabelJobDto(layout, labels, 0, 0m, 0m, 0m, await ShopNameAsync(store, ct));
    }

    /// <summary>The labels for the given items, priced from the catalog, together with the
    /// products they were priced from.</summary>
    private async Task<(List<LabelDto> Labels, Dictionary<Guid, ProductSummaryDto> Products)> LabelsAsync(
        Actor actor, LabelLayoutDto layout, StoreSettings store, IReadOnlyList<LabelItemInput> items,
        bool showPrice, DateOnly? packedOn, CancellationToken ct)
    {
        var products = (await catalog.SummariesAsync(actor,
            items.Select(i => i.ProductId).Distinct().ToList(), ct))
            .ToDictionary(p => p.Id);
        // Only the codes the layout's barcode stamps call for are worked out at all.
        var fields = layout.Elements ?? Array.Empty<LabelElementDto>();
        var barcode = layout.IsDesigned
            ? fields.Where(e => e.Kind == "barcode").Select(e => e.Symbology).Distinct().ToList()
            : new List<string>();
        // A product's stock lot is looked up only when a stamp asks for the expiry date.
        var wantsExpiry = fields.Any(e => e.Kind == "date" && e.Date == "expiry");
        // The packing date defaults to today's business date.
        var packed = packedOn ?? clock.BusinessDate(clock.UtcNow);

        var labels = new List<LabelDto>(items.Count);
        foreach (var item in items)
        {
            var p = products.GetValueOrDefault(item.ProductId)
                ?? throw new NotFoundException("Product", item.ProductId);
            var unitId = item.UnitId
                ?? p.Units.Single(u => u.IsBase).Id;
            var unit = item.UnitId is null
                ? p.Units.Single(u => u.IsBase)
                : p.Units.SingleOrDefault(u => u.Id == unitId)
                  ?? throw new DomainException("uom.unknown", $"That unit does not belong to '{p.Title}'.");

            Dictionary<string, LabelCodeDto>? codes = null;
            string code, symbology, caption;
            if (!layout.IsDesigned)
            {
                (code, symbology) = CodeFor(p, unit, layout.Barcode);
                caption = code;
            }
            else
            {
                codes = new Dictionary<string, LabelCodeDto>();
                foreach (var type in barcode)
                    codes[type] = type == "auto" ? Auto(CodeFor(p, unit, "auto")) : CodeOfType(p, unit, type);
                try
                {
                    (code, symbology) = CodeFor(p, unit, layout.Barcode);
                }
                catch (DomainException)
                {
                    code = string.Empty;
                    symbology = "none";
                }
                caption = barcode.Count > 0 ? codes[barcode[0]].Code : CodeFor(p, unit, "none").Item1;
            }

            var detail = string.Join(" · ", (new[] { p.Variant, p.Brand })
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            var lot = wantsExpiry && p.TrackExpiry ? await LotAsync(store, p, item, ct) : null;
            labels.Add(new LabelDto(
                p.Title, detail.Length == 0 ? null : detail,
                unit.IsBase ? null : unit.Name,
                showPrice ? unit.RetailPrice : null,
                code, symbology, caption,
                item.Copies,
                string.IsNullOrWhiteSpace(p.UrduName) ? null : p.UrduName.Trim(),
                p.Sku, showPrice ? unit.WholesalePrice : null, unit.Name,
                lot?.ExpiryDate, lot?.BatchNo, packed, codes));
        }
        return (labels, products);
    }

    /// <summary>The batch a printed product marks itself with — the one the operator named,
    /// when they named one, and otherwise the lot sold first.</summary>
    private async Task<StockLot> LotAsync(
        StoreSettings store, ProductSummaryDto p, LabelItemInput item, CancellationToken ct)
    {
        var lots = await db.StockLots.AsNoTracking()
            .Where(l => l.ProductId == p.Id).ToListAsync(ct);
        if (item.ExpiryDate is not null || !string.IsNullOrWhiteSpace(item.BatchNo))
        {
            var key = Lots.Key(item.ExpiryDate, item.BatchNo);
            return lots.FirstOrDefault(l => l.LotKey == key)
                ?? throw new DomainException("label.lot_unknown",
                    $"'{p.Title}' has no stock lot {Lots.Words(item.ExpiryDate, item.BatchNo)}. " +
                    "Choose one of its lots, or leave it to the lot sold first.");
        }
        // First at the till, so the label a customer reads agrees with what rings up.
        var available = lots.Where(l => l.LocationId == store.DefaultLocationId).ToList();
        return Lots.Fefo(available).FirstOrDefault() ?? Lots.Fefo(lots).FirstOrDefault();
    }

    private async Task<string> ShopNameAsync(StoreSettings store, CancellationToken ct)
        => !string.IsNullOrWhiteSpace(store.ReceiptHeader)
            ? store.ReceiptHeader!.Trim()
            : await db.Tenants.AsNoTracking().Where(t => t.Id == store.TenantId)
                .Select(t => t.Name).SingleAsync(ct);

    /// <summary>Labels already printed whose price has since been changed: the newest print
    /// per unit against the catalog's current price.</summary>
    public async Task<LabelRefreshDto> RefreshAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("stock.view");
        return new(await StaleAsync(db, actor.TenantId, clock.BusinessDate(clock.UtcNow), ct));
    }

    /// <summary>Labels already printed whose price has since been changed. Newest print per
    /// unit against the catalog's current price, oldest print first.</summary>
    internal static async Task<List<LabelRefreshRowDto>> StaleAsync(
        IStoreDb db, Guid tenantId, DateOnly today, CancellationToken ct)
    {
        var recent = await db.LabelPrints.AsNoTracking()
            .Where(l => l.TenantId == tenantId)
            .ToListAsync(ct);
        var latest = recent.GroupBy(l => l.ProductUnitId)
            .Select(g => g.OrderByDescending(l => l.PrintedAtUtc).First())
            .ToList();
        if (latest.Count == 0) return new();
        var ids = latest.Select(l => l.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking().Include(p => p.Units).Include(p => p.Prices)
            .Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);

        var rows = new List<LabelRefreshRowDto>();
        foreach (var l in latest.OrderBy(l => l.PrintedAtUtc))
        {
            var p = products.GetValueOrDefault(l.ProductId);
            var unit = p?.Units.SingleOrDefault(u => u.Id == l.ProductUnitId);
            if (p is null || unit is null) continue;
            // Only a price that was printed on the stickers moves them.
            decimal? Current(PriceTier tier) => p.Prices
                .Where(x => x.ProductUnitId == unit.Id && x.Tier == tier && x.EffectiveFrom <= today
                            && (x.EffectiveTo == null || x.EffectiveTo >= today))
                .OrderByDescending(x => x.EffectiveFrom).ThenByDescending(x => x.CreatedAtUtc)
                .Select(x => (decimal?)x.Price).FirstOrDefault();
            var retail = Current(PriceTier.Retail);
            var buy = l.WholesalePrice is not null ? Current(PriceTier.Wholesale) : null;
            if ((!l.RetailPrinted || retail == l.Price)
                && (l.WholesalePrice is null || l.WholesalePrice == buy)) continue;
            rows.Add(new LabelRefreshRowDto(p.Id, unit.Id, p.Sku, p.Title, p.Variant, unit.Code,
                l.Price, retail, l.PrintedAtUtc, Math.Max(1, l.Copies),
                l.WholesalePrice, l.WholesalePrice is not null ? buy : null, l.RetailPrinted));
        }
        return rows;
    }

    /// <summary>The printing code of a unit: a valid EAN-13 among its barcodes for preference
    /// (a 12-digit UPC-A widened with a leading zero), else the SKU on the base unit, else a
    /// printable text code as Code 128. "none" keeps the code's text and prints no barcode.</summary>
    private static (string, string) CodeFor(ProductSummaryDto p, UnitDto unit, string barcode)
    {
        if (barcode == "none")
        {
            // If nothing on the unit prints, leave the text line empty rather than unprinted.
            try { return (CodeFor(p, unit, "auto").Item1, "none"); }
            catch (DomainException) { return (string.Empty, "none"); }
        }
        if (barcode == "code128")
        {
            // The base unit prints its SKU; any other unit needs a printable code of its own.
            if (unit.IsBase) return (p.Sku, "code128");
            var own = unit.Barcodes.FirstOrDefault(c => c.All(ch => ch is >= ' ' and <= '~'));
            if (own is null)
                throw new DomainException("label.no_code",
                    $"The {unit.Name} of '{p.Title}' has no barcode of its own. " +
                    "Add one to the product, or print labels for single pieces.");
            return (own, "code128");
        }
        if (unit.IsBase)
        {
            // The SKU stands in for a base unit that carries no EAN-13 of its own.
            var own = unit.Barcodes.Select(AsEan13).FirstOrDefault(c => c is not null);
            if (own is not null) return (own, "ean13");
            return (p.Sku, "code128");
        }
        var a = unit.Barcodes.Select(AsEan13).FirstOrDefault(c => c is not null);
        if (a is not null) return (a, "ean13");
        // Otherwise the first printable text code the unit carries.
        var text = unit.Barcodes.FirstOrDefault(c => c.All(ch => ch is >= ' ' and <= '~'));
        if (text is null)
            throw new DomainException("label.no_code",
                $"The {unit.Name} of '{p.Title}' has no barcode of its own. " +
                "Add one to the product, or print labels for single pieces.");
        return (text, "code128");
    }

    /// <summary>The code chosen automatically, under the symbology it was chosen in.</summary>
    private static LabelCodeDto Auto((string Code, string Symbology) chosen) =>
        new(chosen.Code, chosen.Symbology);

    /// <summary>The code of one kind of code, for a stamp that carries this unit's barcode in
    /// its own symbology. Refuses when the unit has no code of that kind.</summary>
    private static LabelCodeDto CodeOfType(ProductSummaryDto p, UnitDto unit, string type)
    {
        // Every match is restricted to a valid code of its own type: digits only, and the
        // GS1 check digit, because a code that reads correctly is the whole point of asking
        // for one. Asking for a digits-only symbology must never turn a text code into a
        // reading the shopkeeper did not write.
        var number = unit.Barcodes;
        var code = type switch
        {
            "ean13" => number.FirstOrDefault(Barcodes.IsValidEan13)
                       ?? number.Select(AsEan13).FirstOrDefault(c => c is not null),
            "ean8" => number.FirstOrDefault(Barcodes.IsValidEan8),
            "upca" => number.FirstOrDefault(Barcodes.IsValidUpcA),
            // A case needs 14 digits; a shorter GTIN is padded to 14 with leading zeros.
            "itf14" => number.FirstOrDefault(Barcodes.IsValidGtin14)
                       ?? (number.FirstOrDefault(Barcodes.IsValidEan13) ?? number.FirstOrDefault(Barcodes.IsValidUpcA)
                           ?? number.FirstOrDefault(Barcodes.IsValidEan8))?.PadLeft(14, '0'),
            // Any printable character reads in Code 128.
            "code128" => TextCode(p, unit, c => c.All(ch => ch is >= (char)32 and <= (char)126)),
            // Code 39 covers less than Code 128.
            "code39" => TextCode(p, unit, IsCode39),
            "qr" => CodeFor(p, unit, "auto").Item1,
            _ => null
        };
        if (code is null)
            throw new DomainException("label.no_code",
                $"{(unit.IsBase ? $"'{p.Title}'" : $"The {unit.Name} of '{p.Title}'")} has no " +
                $"{LabelSymbology.Words(type)} barcode." +
                (type == "code39"
                    ? " Code 39 takes capital letters, digits, spaces and - . $ / + % only."
                    : " Add one to the product, choose Automatic for this barcode, or print it on another layout."));
        return new LabelCodeDto(code, type);
    }

    private static string? TextCode(ProductSummaryDto p, UnitDto unit, Func<string, bool> fits)
        => !unit.IsBase ? unit.Barcodes.FirstOrDefault(fits)
        : fits(p.Sku) ? p.Sku
        : unit.Barcodes.FirstOrDefault(fits);

    /// <summary>Whether a code fits Code 39: 1 to 40 characters, only capital letters,
    /// digits, space and - . $ / + %. Nothing is re-cased into a different code than the
    /// one the cashier types.</summary>
    private static bool IsCode39(string text) =>
        text.Length is >= 1 and <= 40
        && text.All(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9')
            or ' ' or '-' or '.' or '$' or '/' or '+' or '%');

    /// <summary>A 12-digit UPC-A code is a valid EAN-13 with a leading zero, so the printed
    /// code gets the zero when that number is a real EAN-13 — digit for digit the same scan.
    /// Anything that is not a valid EAN-13 gives null.</summary>
    private static string? AsEan13(string code)
    {
        var digits = code.Length == 12 && code.All(char.IsAsciiDigit) ? "0" + code : code;
        return Barcodes.IsValidEan13(digits) ? digits : null;
    }
}
