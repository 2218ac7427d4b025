/*
 * Reads and saves five groups of store settings held on the one StoreSettings row: barcode rules,
 * item defaults, the expired-sale rule, the quick-add mode and the prices-include-tax switch. Each
 * read checks the "store.configure" permission and maps the row through a static ...Of method,
 * which swaps stored values it does not accept for fixed fallbacks. Each save checks the
 * permission, validates the request before any write, then inside uow.WriteAsync reloads the
 * tracked row, checks that group's version with Expect, snapshots the old values, applies the new
 * ones, bumps the version and audits before and after. The answer is then re-read through the
 * matching read method. Barcode saves also use Numbering for the SKU counter, and
 * ScaleLabelService to keep an own EAN-13 prefix apart from weighed-label layouts.
 */
using PriveLio.Application.Posting;
using PriveLio.Application.Scales;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Scales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// <summary>The store's product settings: barcode rules, item defaults, expiry handling, quick-add and whether
/// prices include tax. Each group is saved against its own version and audited.</summary>
public sealed class ProductSettingsService
{
    private readonly IStoreDb db; private readonly UnitOfWork uow; private readonly Audit audit;
    private readonly Numbering numbering; private readonly ScaleLabelService scaleLabels;

    public ProductSettingsService(IStoreDb db, UnitOfWork uow, Audit audit, Numbering numbering, ScaleLabelService scaleLabels)
    { this.db = db; this.uow = uow; this.audit = audit; this.numbering = numbering; this.scaleLabels = scaleLabels; }

    /// <summary>The barcode rules, with the number, SKU and barcode the next product would get.</summary>
    public async Task<BarcodeRulesDto> BarcodesAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        // SingleAsync needs exactly one visible settings row: none or several throws instead of
        // falling back to defaults.
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var dto = BarcodesOf(s);
        // NextSkuAsync takes the branch entity rather than its id, so the settings row's branch is
        // loaded here.
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        // The rules passed in are the mapped ones from BarcodesOf, not the raw row, so the preview
        // follows the same fallbacks the screen shows.
        var (number, sku, barcode) = await numbering.NextSkuAsync(s.TenantId, branch, dto, advance: false, ct);
        // BarcodesOf leaves the three Next fields null; this copy fills them with the preview.
        dto = dto with { NextNumber = number, NextSku = sku, NextBarcode = barcode };
        return dto;
    }

    public async Task<BarcodeRulesDto> SaveBarcodesAsync(Actor actor, SaveBarcodeRulesRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Every field is checked before anything is thrown, so the caller gets all problems in one
        // response rather than only the first.
        Dictionary<string, object> errors = [];
        var prefixProblem = BarcodeRulesDto.SkuPrefixProblem(r.SkuPrefix);
        if (prefixProblem is not null) errors["skuPrefix"] = prefixProblem;
        // The pattern rejects 3 and 9 and accepts 4 through 8.
        if (r.SkuDigits is < 4 or > 8)
            errors["skuDigits"] = "Choose 4 to 8 digits for the running number.";
        // The value is trimmed and lower-cased before the check and before it is stored, so "
        // EAN13 " is saved as "ean13".
        var own = (r.OwnBarcode ?? string.Empty).Trim().ToLowerInvariant();
        if (!BarcodeRulesDto.OwnBarcodeChoices.Contains(own)) errors["ownBarcode"] = "Use sku or ean13.";
        var duplicates = (r.Duplicates ?? string.Empty).Trim().ToLowerInvariant();
        if (!BarcodeRulesDto.DuplicateChoices.Contains(duplicates)) errors["duplicates"] = "Use allow or refuse.";
        var current = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // When the request leaves the prefix null, the stored prefix is checked and kept.
        var eanPrefix = (r.OwnBarcodePrefix ?? current.OwnBarcodePrefix).Trim();
        // Only a valid prefix gets the scale check, and only when own barcodes are EAN-13. A
        // sample code with running number 1 is built from the prefix and matched against the
        // active layouts; a match means the till would read the store's own barcodes as weighed
        // labels.
        if (!BarcodeRulesDto.OwnBarcodePrefixes.Contains(eanPrefix))
            errors["ownBarcodePrefix"] = "Choose 20 to 29: the numbers kept for barcodes a shop makes itself.";
        else if (own == "ean13"
                 && ScaleLabels.Find(await scaleLabels.ActiveAsync(ct), BarcodeRulesDto.EanOf(eanPrefix, 1)) is { } weighed)
            errors["ownBarcodePrefix"] =
                $"{eanPrefix} is read by the scale-label layout \"{weighed.Name}\" (prefix {weighed.Prefix}): the till would take these barcodes "
                + "for weighed labels. Choose another prefix, or change the layout's (Settings › Scales).";
        // This count is only for validation. The write re-reads it inside the transaction at the
        // counter step.
        var countNow = await numbering.SkuCountAsync(current.TenantId, current.BranchId, ct);
        // The next number may equal the current count but not go below it, and may not exceed
        // 9,999,999,999. With the count at 120, 119 is refused and 120 passes.
        if (r.NextNumber is { } n && (n < countNow || n > 9_999_999_999))
            errors["nextNumber"] = n < countNow
                ? $"The count stands at {countNow}: the next number can only move on, so a number already given is never given again."
                : "That number is too large.";
        // Nothing has been written yet, so a failed check leaves the settings and the counter as
        // they were.
        if (errors.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        // The lambda does all reads and changes inside the unit of work. Its true is only the
        // result value and is not used here.
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            // The version check comes before any field is touched, so a conflict leaves the
            // tracked row unchanged.
            Expect(s.BarcodeRulesVersion, r.ExpectedVersion);
            var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
            var count = await numbering.SkuCountAsync(s.TenantId, s.BranchId, ct);
            // Version is zeroed in both audit snapshots, so the record compares the rules and the
            // count and never shows the version bump as a change.
            var before = new { Rules = BarcodesOf(s) with { Version = 0 }, Count = count };
            // The prefix was checked at the validation step and is stored in its cleaned form.
            s.SkuPrefix = BarcodeRulesDto.CleanSkuPrefix(r.SkuPrefix);
            s.SkuDigits = r.SkuDigits; s.OwnBarcode = own; s.OwnBarcodePrefix = eanPrefix; s.DuplicateBarcodes = duplicates;
            // The counter only moves forward. With the count at 120, a request of 150 sets it to
            // 150, while 120 or no value leaves it alone.
            if (r.NextNumber is { } next && next > count)
            {
                await numbering.SetSkuCountAsync(s.TenantId, branch, next, ct);
                count = next;
            }
            // The version goes up on every save, even one that changes nothing, so an older copy
            // of these rules can no longer be saved.
            s.BarcodeRulesVersion++;
            audit.Record(actor, actor.TenantId, "settings.barcodes", "store_settings", s.TenantId,
                before, new { Rules = BarcodesOf(s) with { Version = 0 }, Count = count });
            return true;
        }, ct);
        // Re-reading checks the permission again and rebuilds the next-SKU preview from the rules
        // and counter just saved.
        return await BarcodesAsync(actor, ct);
    }

    /// <summary>The barcode rules as a stored settings row presents them.</summary>
    public static BarcodeRulesDto BarcodesOf(StoreSettings s) => new(
        BarcodeRulesDto.SkuPrefixProblem(s.SkuPrefix) is null ? BarcodeRulesDto.CleanSkuPrefix(s.SkuPrefix) : "IT",
        s.SkuDigits >= 4 && s.SkuDigits <= 8 ? s.SkuDigits : 6,
        BarcodeRulesDto.OwnBarcodeChoices.Contains(s.OwnBarcode) && BarcodeRulesDto.OwnBarcodePrefixes.Contains(s.OwnBarcodePrefix) ? s.OwnBarcode : "sku",
        BarcodeRulesDto.OwnBarcodePrefixes.Contains(s.OwnBarcodePrefix) ? s.OwnBarcodePrefix : "20",
        BarcodeRulesDto.DuplicateChoices.Contains(s.DuplicateBarcodes) ? s.DuplicateBarcodes : "allow",
        s.BarcodeRulesVersion,
        null, null, null);

    /// <summary>What a new product starts with: the tax rate, reorder levels and reorder quantities.</summary>
    public async Task<ItemDefaultsDto> ItemDefaultsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return ItemDefaultsOf(s);
    }

    public async Task<ItemDefaultsDto> SaveItemDefaultsAsync(Actor actor, SaveItemDefaultsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        Dictionary<string, object> errors = [];
        // Rounding to 4 places and comparing catches extra decimals: 7.125 passes, while 7.12345
        // rounds to 7.1235 and is refused.
        if (r.TaxRate is < 0 or > 100 || decimal.Round(r.TaxRate, 4) != r.TaxRate)
            errors["taxRate"] = "The tax rate is a percentage from 0 to 100, with at most 4 decimal places.";
        // Comparing with Truncate demands a whole number: 12.5 truncates to 12, differs, and is
        // refused. A null level is not checked.
        if (r.ReorderLevel is { } reorderLevel && (reorderLevel < 0 || reorderLevel > 1_000_000 || reorderLevel != decimal.Truncate(reorderLevel)))
            errors["reorderLevel"] = "Enter a whole number of units (0 or blank for none), e.g. 12.";
        // Loose quantities allow up to 3 decimals: 2.5 passes, and 2.5005 rounds to 2.501 and is
        // refused.
        if (r.ReorderLevelLoose is { } reorderLevelLoose && (reorderLevelLoose < 0 || reorderLevelLoose > 1_000_000 || decimal.Round(reorderLevelLoose, 3) != reorderLevelLoose))
            errors["reorderLevelLoose"] = "Enter a quantity with at most 3 decimals (0 or blank for none), e.g. 5 or 2.5.";
        if (r.ReorderQuantity is { } reorderQuantity && (reorderQuantity < 0 || reorderQuantity > 1_000_000 || reorderQuantity != decimal.Truncate(reorderQuantity)))
            errors["reorderQuantity"] = "Enter a whole number of units to order (0 or blank for none), e.g. 24.";
        if (r.ReorderQuantityLoose is { } restockLoose && (restockLoose < 0 || restockLoose > 1_000_000 || decimal.Round(restockLoose, 3) != restockLoose))
            errors["reorderQuantityLoose"] = "Enter a quantity to order with at most 3 decimals (0 or blank for none), e.g. 25 or 12.5.";
        if (errors.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            // A stale ExpectedVersion throws here, before the old values are snapshotted or
            // changed.
            Expect(s.ItemDefaultsVersion, r.ExpectedVersion);
            var before = ItemDefaultsOf(s) with { Version = 0 };
            s.ItemDefaultTaxRate = r.TaxRate;
            // Both reorder levels are always overwritten. Zero or null is stored as null, so
            // leaving a level out clears it.
            s.ItemDefaultReorderQty = r.ReorderLevel is > 0 ? r.ReorderLevel : null;
            s.ItemDefaultReorderLooseQty = r.ReorderLevelLoose is > 0 ? r.ReorderLevelLoose : null;
            // Unlike the levels, a restock quantity changes only when the request carries one.
            // Null keeps the stored value, and 0 clears it to null.
            if (r.ReorderQuantity is { } restockQuantity)
                s.ItemDefaultRestockQty = restockQuantity > 0 ? restockQuantity : null;
            if (r.ReorderQuantityLoose is { } restockLooseQuantity)
                s.ItemDefaultRestockLooseQty = restockLooseQuantity > 0 ? restockLooseQuantity : null;
            // Only the item-defaults version moves; the other groups' versions on the same row
            // stay as they were.
            s.ItemDefaultsVersion++;
            audit.Record(actor, actor.TenantId, "settings.item_defaults", "store_settings", s.TenantId,
                before, ItemDefaultsOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await ItemDefaultsAsync(actor, ct);
    }

    /// <summary>The item defaults as a stored settings row presents them.</summary>
    public static ItemDefaultsDto ItemDefaultsOf(StoreSettings s) => new(
        TaxRate: s.ItemDefaultTaxRate is >= 0 and <= 100 ? s.ItemDefaultTaxRate : 0,
        ReorderLevel: s.ItemDefaultReorderQty is > 0 ? s.ItemDefaultReorderQty : null,
        ReorderLevelLoose: s.ItemDefaultReorderLooseQty is > 0 ? s.ItemDefaultReorderLooseQty : null,
        Version: s.ItemDefaultsVersion,
        ReorderQuantity: s.ItemDefaultRestockQty is > 0 ? s.ItemDefaultRestockQty : null,
        ReorderQuantityLoose: s.ItemDefaultRestockLooseQty is > 0 ? s.ItemDefaultRestockLooseQty : null);

    /// <summary>What the store does when a lot is sold with its expiry date past.</summary>
    public async Task<ExpirySettingsDto> ExpiryAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return ExpiryOf(s);
    }

    public async Task<ExpirySettingsDto> SaveExpiryAsync(Actor actor, SaveExpirySettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // A null rule becomes an empty string before the trim, so a missing field ends in the same
        // validation error as an unknown word.
        var rule = (r.ExpiredSale ?? string.Empty).Trim().ToLowerInvariant();
        // This is the only check, so the error is thrown at once with a one-entry dictionary.
        if (!ExpirySettingsDto.Choices.Contains(rule))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["expiredSale"] = "Use allow, warn, approval or block." });
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.ExpiryVersion, r.ExpectedVersion);
            var before = ExpiryOf(s) with { Version = 0 };
            // Only the expired-sale rule is written. AlertNearExpiryDays appears in ExpiryOf but
            // is not changed by this save.
            s.ExpiredSale = rule;
            s.ExpiryVersion++;
            audit.Record(actor, actor.TenantId, "settings.expiry", "store_settings", s.TenantId,
                before, ExpiryOf(s) with { Version = 0 });
            return true;
        }, ct);
        // The re-read returns the new version, which the client must send with its next save.
        return await ExpiryAsync(actor, ct);
    }

    /// <summary>The expiry settings as a stored settings row presents them: an unknown word falls back to
    /// allow.</summary>
    public static ExpirySettingsDto ExpiryOf(StoreSettings s) =>
        new(ExpirySettingsDto.Choices.Contains(s.ExpiredSale) ? s.ExpiredSale : "allow",
            s.ExpiryVersion, s.AlertNearExpiryDays);

    /// <summary>Whether the till shows its quick-add form, and to whom.</summary>
    public async Task<QuickAddSettingsDto> QuickAddAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return QuickAddOf(s);
    }

    public async Task<QuickAddSettingsDto> SaveQuickAddAsync(Actor actor, SaveQuickAddSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Normalised the same way as the expiry rule: trimmed, lower-cased, and null treated as
        // empty.
        var mode = (r.Mode ?? string.Empty).Trim().ToLowerInvariant();
        if (!QuickAddSettingsDto.Choices.Contains(mode))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["mode"] = "Use off, managers or cashiers." });
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            // Quick-add has its own version, so a save here does not conflict with an earlier save
            // of barcodes or expiry.
            Expect(s.QuickAddVersion, r.ExpectedVersion);
            var before = QuickAddOf(s) with { Version = 0 };
            // The cleaned mode is stored, so QuickAddModeOf reads it back unchanged.
            s.QuickAddMode = mode;
            s.QuickAddVersion++;
            audit.Record(actor, actor.TenantId, "settings.quick_add", "store_settings", s.TenantId,
                before, QuickAddOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await QuickAddAsync(actor, ct);
    }

    /// <summary>The quick-add mode and the version it was saved at.</summary>
    public static QuickAddSettingsDto QuickAddOf(StoreSettings s) =>
        new(QuickAddModeOf(s.QuickAddMode), s.QuickAddVersion);

    /// <summary>A quick-add mode the till knows; anything else falls back to off.</summary>
    public static string QuickAddModeOf(string stored) =>
        QuickAddSettingsDto.Choices.Contains(stored ?? string.Empty) ? stored : "off";

    /// <summary>Whether the shelf prices already carry the tax.</summary>
    public async Task<TaxPricesSettingsDto> TaxPricesAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return TaxPricesOf(s);
    }

    public async Task<TaxPricesSettingsDto> SaveTaxPricesAsync(Actor actor, SaveTaxPricesRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // No request check runs before the write; the switch is copied onto the row as given.
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.TaxPricesVersion, r.ExpectedVersion);
            var before = TaxPricesOf(s) with { Version = 0 };
            // Only the switch is written here; prices already stored on products are not touched
            // by this save.
            s.PricesIncludeTax = r.PricesIncludeTax;
            s.TaxPricesVersion++;
            audit.Record(actor, actor.TenantId, "settings.tax_prices", "store_settings", s.TenantId,
                before, TaxPricesOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await TaxPricesAsync(actor, ct);
    }

    /// <summary>The tax/prices switch as a stored settings row presents it.</summary>
    public static TaxPricesSettingsDto TaxPricesOf(StoreSettings s) =>
        new(PricesIncludeTax: s.PricesIncludeTax, Version: s.TaxPricesVersion);

    /// <summary>The version a settings save was based on must still be the one stored, so that two people
    /// do not overwrite each other silently.</summary>
    public static void Expect(int current, int expected)
    {
        // If the stored version is 5 and the client read 4, someone saved in between. The
        // ConflictException carries expected 4 and current 5, and the client must reload before
        // saving again.
        if (current != expected)
            throw new ConflictException("concurrency.version_mismatch",
                "These settings were changed by someone else. Reload and try again.",
                new Dictionary<string, object> { ["expected"] = expected, ["current"] = current });
    }
}
