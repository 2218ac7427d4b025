using System.Globalization;
using System.Security.Cryptography;
using PriveLio.Application.Identity;
using PriveLio.Application.Posting;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Hardware;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

/// <summary>
/// Item setup at the till: naming a thing that was just scanned. The
/// cashier types the name, the price and the unit, and the item is saved in
/// the same breath.
///
/// Everything the cashier may get wrong is caught before the save: a missing
/// or malformed barcode, a price of 0, an unknown unit, a pack that cannot be
/// told apart from its pieces.
///
/// Stock on hand, keyed for the item that was just saved, goes into the books
/// through the normal "Opening stock" adjustment. It needs the amount on hand,
/// what one unit in it cost the shop, and permission for both the save and the
/// adjustment. Nothing here invents a cost.
/// </summary>
public sealed partial class QuickAddService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly CommandGuard guard;
    private readonly CatalogService catalog;
    private readonly ApprovalService approvals;
    private readonly Audit audit;
    private readonly StockAdjustmentService adjustments;

    public QuickAddService(
        IStoreDb db, UnitOfWork uow, CommandGuard guard, CatalogService catalog,
        ApprovalService approvals, Audit audit, StockAdjustmentService adjustments)
    {
        this.db = db;
        this.uow = uow;
        this.guard = guard;
        this.catalog = catalog;
        this.approvals = approvals;
        this.audit = audit;
        this.adjustments = adjustments;
    }

    public const string CommandType = "catalog.quick_add";
    public const string BarcodeCommandType = "catalog.quick_add_barcode";

    public const string ServiceUnitCode = "EA";

    /// <summary>
    /// Save the item the cashier just typed, opening stock with one "Opening stock"
    /// adjustment at most.
    ///
    /// IDEMPOTENT: a replayed offline row returns the saved item's id without
    /// saving it or adjusting anything a second time, keyed by the client's
    /// command id. The opening adjustment uses a stable command id derived
    /// from that same client command id.
    /// </summary>
    public async Task<ProductDetailDto> AddAsync(Actor actor, QuickAddItemRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");
        var hash = RequestHash.Of(r);
        var id = await uow.WriteAsync(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId, CommandType, hash, ct) is { } existing)
                return existing;

            await EnsureOnAsync(ct);
            var item = Validate(r);

            var approval = await ApprovalAsync(actor, r.ApprovalId,
                ApprovalSubjects.QuickAdd(r), item.Barcode, ct, withStock: item.Stock is not null);

            var input = Request(item, r.Price);
            var by = approval is null ? actor.StaffName : actor.StaffName + ", approved by " + approval.ApproverName;

            var product = await catalog.CreateAsync(actor, input, Ids.New(), ct,
                false, by);

            // Opening stock is counted in the unit the scanned barcode names,
            // or in the base unit when no unit carries that code.
            StockAdjustmentDto? opening = null;
            if (item.Stock is { } stock)
            {
                var unit = product.Units.FirstOrDefault(u => u.Barcodes.Contains(item.Barcode))
                    ?? product.Units.Single(u => u.IsBase);
                opening = await adjustments.PostAsync(
                    approval?.Actor ?? actor, new PostStockAdjustmentRequest(
                        OpeningCommand(r.CommandId),
                        AdjustmentKindDto.Opening,
                        [new StockAdjustmentLineInput(
                            product.Id, unit.Id, stock.Qty, stock.UnitCost, StockStateDto.Sellable,
                            null, null, null, null)],
                        Reason: $"Opening stock of {item.Name}, added at the till (barcode {item.Barcode})"),
                    ct);
            }

            audit.Record(actor, actor.TenantId, "product.quick_add", "product", product.Id,
                null,
                new
                {
                    product.Sku, barcode = item.Barcode, item.Name, urduName = item.Urdu,
                    price = r.Price, unit = item.Unit, category = item.Category, product.TaxRate,
                    pack = item.Pack is null ? null : new
                    {
                        code = item.Pack.Code, name = item.Pack.Name,
                        pieces = item.Pack.Pieces, piecePrice = item.Pack.PiecePrice,
                    },
                    stock = item.Stock is null ? null : new
                    {
                        qty = item.Stock.Qty, unitCost = item.Stock.UnitCost,
                        adjustment = opening?.Number, valueTotal = opening?.ValueTotal,
                    },
                    approvedBy = approval?.ApproverName, device = actor.DeviceName,
                });

            // Only the positive result is memoised.
            guard.Record(actor, r.CommandId, CommandType, hash, "product", product.Id);

            // The approval is spent only once the item has been saved.
            approval?.Complete("product", product.Id);
            return product.Id;
        }, ct);
        return await catalog.GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Put a barcode on an item the shop already has, right at the till.
    ///
    /// IDEMPOTENT by command id, like `AddAsync`: a replayed offline row
    /// re-barcodes nothing.
    /// </summary>
    public async Task<ProductDetailDto> AddBarcodeAsync(
        Actor actor, QuickAddBarcodeRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");
        var hash = RequestHash.Of(r);
        var id = await uow.WriteAsync(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId, BarcodeCommandType, hash, ct) is { } existing)
                return existing;

            await EnsureOnAsync(ct);
            var barcode = CheckBarcode(r.Barcode, new Dictionary<string, object>());
            if (r.ProductId == Guid.Empty || r.UnitId == Guid.Empty)
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?>
                    { ["productId"] = "Choose the item the code belongs to." });

            var approval = await ApprovalAsync(actor, r.ApprovalId,
                ApprovalSubjects.QuickAddBarcode(r), barcode, ct, withStock: false);
            var by = approval is null ? actor.StaffName : actor.StaffName + ", approved by " + approval.ApproverName;

            var name = await catalog.AddBarcodeAtTillAsync(
                actor, r.ProductId, r.UnitId, barcode, r.ExpectedVersion, by, ct);

            audit.Record(actor, actor.TenantId, "product.quick_add_barcode", "product", r.ProductId,
                null,
                new
                {
                    barcode, item = name, approvedBy = approval?.ApproverName, device = actor.DeviceName,
                });

            // Only the positive result is memoised: a retry after a failure
            // re-attempts it.
            guard.Record(actor, r.CommandId, BarcodeCommandType, hash, "product", r.ProductId);
            approval?.Complete("product", r.ProductId);
            return r.ProductId;
        }, ct);
        return await catalog.GetAsync(actor, id, ct);
    }

    private async Task EnsureOnAsync(CancellationToken ct)
    {
        if (await RoleGrants.QuickAddModeAsync(db, ct) == "off")
            throw new DomainException("quick_add.off",
                "This shop does not add items at the till (Settings › Products › Adding items at the till). " +
                "Add the item in Catalog, or note it as asked for (Ctrl+M).");
    }

    /// <summary>
    /// Proof of EVERY permission the work needs: adding an item at the till
    /// and, where stock is involved, putting stock on hand. A cashier who
    /// holds both needs no approval; otherwise the approval's actor must hold
    /// every missing one.
    /// </summary>
    private async Task<ApprovalUse?> ApprovalAsync(Actor actor, Guid? approvalId,
        string subject, string barcode, CancellationToken ct, bool withStock)
    {
        var needed = new List<string>();
        if (!actor.Can(CommandType)) needed.Add(CommandType);
        if (withStock && !actor.Can("stock.adjust")) needed.Add("stock.adjust");
        if (needed.Count == 0) return null;

        var approval = await approvals.UseAsync(actor, approvalId, "catalog_quick_add", subject, ct);
        if (needed.FirstOrDefault(p => approval is null || !approval.Actor.Can(p)) is { } missing)
            throw new PermissionDeniedException(missing,
                missing == CommandType
                    ? "Adding an item at the till needs a manager in this shop (Settings › Products). A manager can approve this item with their PIN."
                    : "Putting this item's stock on hand into the books needs someone who may adjust stock. A manager can approve the item and its stock with their PIN.",
                new Dictionary<string, object?>
                { ["barcode"] = barcode, ["permissions"] = needed });
        return approval;
    }

    /// <summary>A stable opening-stock id for one quick-add request.</summary>
    internal static Guid OpeningCommand(Guid commandId) =>
        new(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"quick_add.opening|{commandId:N}"))[..16]);

    private static string CheckBarcode(string? raw, Dictionary<string, object?> errors)
    {
        var barcode = (raw ?? string.Empty).Trim();
        string? problem = barcode.Length switch
        {
            0 => "Scan the item's barcode.",
            > 48 => "A barcode is one code without spaces, up to 48 characters.",
            _ when barcode.Any(char.IsWhiteSpace) => "A barcode is one code without spaces, up to 48 characters.",
            _ => null,
        };
        if (problem is not null)
        {
            errors["barcode"] = problem;
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        }
        return barcode;
    }

    private static Item Validate(QuickAddItemRequest r)
    {
        var errors = new Dictionary<string, object?>();

        // A barcode is one code with no spaces in it.
        var barcode = (r.Barcode ?? string.Empty).Trim();
        if (barcode.Length == 0)
            errors["barcode"] = "Scan the item's barcode.";
        else if (barcode.Length > 48 || barcode.Any(char.IsWhiteSpace))
            errors["barcode"] = "A barcode is one code without spaces, up to 48 characters.";

        var name = (r.Name ?? string.Empty).Trim();
        if (name.Length == 0) errors["name"] = "Enter the item's name, as the shop calls it.";
        else if (name.Length > 120)
            errors["name"] = "Keep the name to 120 characters.";

        var urdu = string.IsNullOrWhiteSpace(r.UrduName) ? null : r.UrduName.Trim();
        if (urdu is not null && urdu.Length > 120)
            errors["urduName"] = "Keep the Urdu name to 120 characters.";

        if (!IsPrice(r.Price)) errors["price"] = "Enter the price in rupees: above 0, with at most 2 decimals.";

        var unit = (r.Unit ?? string.Empty).Trim().ToLowerInvariant();
        if (!QuickAddItemRequest.Units.Contains(unit))
            errors["unit"] = "Choose a piece, loose by the kg, a pack or a service.";

        var category = string.IsNullOrWhiteSpace(r.Category) ? null : r.Category.Trim();
        if (category is not null && category.Length > 60)
            errors["category"] = "Keep the category to 60 characters.";

        QuickAddPackDto? pack = null;
        if (unit == "pack") pack = ValidatePack(r.Pack, errors);
        else if (r.Pack is not null)
            errors["pack"] = "Only a pack has a pack size: choose \"A pack\", or leave the pack out.";

        var stock = ValidateStock(r.Stock, unit, errors);

        if (errors.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        return new Item(barcode, name, urdu, category, unit, pack, stock);
    }

    /// <summary>
    /// The pack as the shop sells it: its own code and how many pieces
    /// make it.
    /// </summary>
    private static QuickAddPackDto? ValidatePack(QuickAddPackDto? pack, Dictionary<string, object?> errors)
    {
        if (pack is null)
        {
            errors["packCode"] = "Choose the pack (a carton, a dozen, a box…) and how many pieces it holds.";
            return null;
        }
        var code = (pack.Code ?? string.Empty).Trim().ToUpperInvariant();
        if (code.Length is 0 or > 8 || !code.All(char.IsAsciiLetterOrDigit))
            errors["packCode"] = "The pack's code is 1 to 8 English letters or digits, such as CTN or DZN.";
        else if (code == "PCS")
            errors["packCode"] = "PCS is the piece itself: choose another code for the pack, such as CTN.";

        var packName = string.IsNullOrWhiteSpace(pack.Name) ? null : pack.Name.Trim();
        if (packName is not null && packName.Length > 40)
            errors["packName"] = "Keep the pack's name to 40 characters.";

        if (pack.Pieces < 2m || pack.Pieces > 10000m || decimal.Truncate(pack.Pieces) != pack.Pieces)
            errors["packPieces"] = $"Enter how many pieces one pack holds: a whole number from 2 to {10000.ToString("#,##0", CultureInfo.InvariantCulture)}.";
        if (pack.PiecePrice is { } piecePrice && !IsPrice(piecePrice))
            errors["piecePrice"] = "Enter the price of one piece in rupees (above 0, at most 2 decimals), or leave it blank.";
        return new QuickAddPackDto(code, packName, pack.Pieces, pack.PiecePrice);
    }

    /// <summary>
    /// What the shop is opening the shelf with, the cost included.
    /// </summary>
    private static QuickAddStockDto? ValidateStock(QuickAddStockDto? stock, string unit, Dictionary<string, object?> errors)
    {
        if (stock is null) return null;

        if (unit == "service")
        {
            errors["stockQty"] = "A service has no stock: leave the quantity on hand out.";
            return null;
        }

        var measured = unit == "kg";
        var scale = unit switch { "kg" => "kg", "pack" => "packs", _ => "pieces" };
        if (stock.Qty <= 0m || stock.Qty > 1000000m
            || Math.Round(stock.Qty, 3) != stock.Qty
            || (!measured && decimal.Truncate(stock.Qty) != stock.Qty))
            errors["stockQty"] = measured
                ? "Enter how many kg are on hand now, the one being sold included: above 0, up to 3 decimals."
                : $"Enter how many {scale} are on hand now, the one being sold included: a whole number, 1 or more.";

        if (stock.UnitCost is not { } cost || !IsPrice(cost))
            errors["unitCost"] = $"Enter what one {(measured ? "kg" : scale == "packs" ? "pack" : "piece")} cost the shop, in rupees (above 0, at most 2 decimals). PriveLio does not guess a cost.";

        return stock;
    }

    /// <summary>
    /// The catalog request for one checked till item: its base unit carries the
    /// scanned code, or, for a pack, the pack does and the piece is sold on its
    /// own only when it has a price.
    /// </summary>
    private static ProductUpsertRequest Request(Item item, decimal price)
    {
        var (code, name, loose) = item.Unit switch
        {
            QuickAddItemRequest.Kilogram => ("KG", "Kilogram", true),
            QuickAddItemRequest.Service => (ServiceUnitCode, "Each", false),
            _ => ("PCS", "Piece", false),
        };
        List<UnitInput> units = item.Pack is not { } pack
            ? [new UnitInput(null, code, name, 1m, true, true, true, price, null, [item.Barcode])]
            : [new UnitInput(null, code, name, 1m, true, pack.PiecePrice is not null, true, pack.PiecePrice, null, []),
               new UnitInput(null, pack.Code, pack.Name ?? pack.Code, pack.Pieces, false, true, true, price, null, [item.Barcode])];
        return new ProductUpsertRequest(
            item.Unit == QuickAddItemRequest.Service ? ProductKindDto.NonStock : ProductKindDto.Goods,
            item.Name, null, item.Urdu, null, null, null, item.Category, null, loose, null, null, null, units);
    }

    /// <summary>A price: above 0, at most 2 decimals, within the ceiling.</summary>
    private static bool IsPrice(decimal price) =>
        price > 0m && Math.Round(price, 2) == price && price <= 100000000m;

    /// <summary>
    /// One validated till item. <paramref name="Pack"/> is the pack as the
    /// shop sells it, <paramref name="Stock"/> what the shop is opening the
    /// shelf with; both are null unless the cashier filled them in.
    /// </summary>
    private sealed record Item(
        string Barcode,
        string Name,
        string? Urdu,
        string? Category,
        string Unit,
        QuickAddPackDto? Pack,
        QuickAddStockDto? Stock = null);
}
