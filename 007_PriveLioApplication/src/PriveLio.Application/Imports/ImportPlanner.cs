/*
 * Turns the rows of an imported spreadsheet into a per-row plan for products, opening stock or
 * parties (customers and others), without writing anything. Plan walks the rows in order and hands
 * each one to the planner for the import kind. Every row gets a RowReader that reads cells through
 * the column mapping and appends its errors, warnings and notes to one shared issue list.
 * Dictionaries created in Plan live across all rows, so a later row can be refused or flagged for
 * repeating an earlier one. Each row ends as New (to import), Exists (skipped), or Error.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Operations;

namespace PriveLio.Application.Imports;

/// <summary>
/// Plans an import of the shop's spreadsheet.
/// <para>
/// <b>Pure.</b> It reads the data rows, the confirmed column mapping and the database's existing records, and
/// returns the rows to import, the rows to leave and what it found wrong or odd. <b>It writes nothing.</b>
/// </para>
/// </summary>
public static partial class ImportPlanner
{
    /// <summary>Dates are written day-month-year, or year-month-day, always with a four-digit year.</summary>
    private static readonly string[] DateFormats = ["dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "dd.MM.yyyy", "d.M.yyyy"];

    /// <summary>
    /// Builds the whole plan in one pass. The plans come back in sheet order, and every message in
    /// the issue list carries its row number.
    /// </summary>
    public static Result Plan(
        ImportKind kind,
        IReadOnlyList<CsvRecord> dataRows,
        IReadOnlyDictionary<string, int> mapping,
        ImportOptionsDto options,
        ExistingRecords existing,
        DateOnly today)
    {
        // One list for the whole sheet: each RowReader appends to it, so messages stay in row
        // order.
        List<ImportIssueDto> issues = [];
        List<RowPlan> rows = new(dataRows.Count);

        // Each of these maps a key to the number of the first row that claimed it, which the
        // duplicate messages quote. They are shared across rows, so their contents depend on the
        // order of the rows.
        Dictionary<string, int> seenKeys = [];
        Dictionary<string, int> seenBarcodes = [];
        Dictionary<string, int> seenPhones = [];
        Dictionary<string, int> seenNames = [];
        // Scale item codes already taken in the spreadsheet, so two items cannot answer to one number at the scale.
        Dictionary<string, int> seenScaleCodes = [];
        // Stock items already taken in the spreadsheet, so one cannot be opened with stock twice.
        Dictionary<Guid, int> seenItems = [];

        foreach (var record in dataRows)
        {
            // A fresh reader per row resets HasErrors, while the issue list and the seen-maps
            // carry over.
            var row = new RowReader(record, mapping, issues);

            // Any kind other than Products or OpeningStock goes to PlanParty, which applies
            // customer-only rules only when the kind is Customers.
            rows.Add(kind switch
            {
                ImportKind.Products => PlanProduct(row, existing, seenKeys, seenBarcodes, seenScaleCodes),
                ImportKind.OpeningStock => PlanOpeningStock(row, existing, seenItems),
                _ => PlanParty(kind, row, options, existing, seenPhones, seenNames, today),
            });
        }

        return new Result(rows, issues);
    }

    private static RowPlan PlanProduct(
        RowReader row,
        ExistingRecords existing,
        Dictionary<string, int> seenKeys,
        Dictionary<string, int> seenBarcodes,
        Dictionary<string, int> seenScaleCodes)
    {
        const decimal one = 1m;

        // ---- What is read off the row ---------------------------------------------------------

        var title = row.Text("title");
        // The row is not stopped here. Every field is checked first, so one pass reports all of a
        // row's errors before the HasErrors check further down.
        if (title is null)
            row.Error("title", "The item name is empty.");

        var isService = false;
        // A blank or unmapped type leaves the item as goods. Only a recognised service word makes
        // it a non-stock item.
        if (row.Text("kind") is { Length: > 0 } kind)
            switch (ImportFields.Normalize(kind))
            {
                case "goods" or "stock" or "item" or "product":
                    break;
                case "service" or "charge" or "nonstock" or "servicecharge":
                    isService = true;
                    break;
                default:
                    row.Error("kind", $"Item type '{kind}' is not goods or service.");
                    break;
            }

        var trackExpiry = false;
        if (row.Text("trackexpiry") is { Length: > 0 } track)
            switch (ImportFields.Normalize(track))
            {
                case "yes" or "true" or "1" or "y":
                    trackExpiry = true;
                    break;
                case "no" or "false" or "0" or "n":
                    break;
                default:
                    row.Error("trackexpiry", $"Track expiry '{track}' is not yes or no.");
                    break;
            }

        // Null means the sheet gave no scale mode. true means the scale sells it by weight, false
        // means by count or at a fixed price.
        bool? byWeightFromMode = null;
        if (row.Text("scalemode") is { Length: > 0 } mode)
            switch (ImportFields.Normalize(mode))
            {
                case "0" or "weight" or "byweight" or "weighed" or "kg":
                    byWeightFromMode = true;
                    break;
                case "1" or "2" or "count" or "bycount" or "piece" or "fixed" or "fixedprice" or "pcs":
                    byWeightFromMode = false;
                    break;
                default:
                    row.Error("scalemode", $"Scale mode '{mode}' is not 0 (by weight), 1 (by count) or 2 (at a fixed price).");
                    break;
            }

        // When the unit column is blank, the scale mode picks one: weight gives "kg" and count
        // gives "pc". With neither given, BaseUnit falls back to pieces.
        var unitText = row.Text("unit") ?? (byWeightFromMode is { } weigh ? (weigh ? "kg" : "pc") : null);
        var (unitCode, unitName, loose) = BaseUnit(unitText);

        // Only an explicit non-weight unit can fail here, for example mode 0 with unit "pcs". A
        // blank unit with mode 0 already became kg.
        if (byWeightFromMode == true && unitCode is not ("KG" or "G"))
            row.Error("scalemode", $"The scale sells it by weight (mode 0), so its unit is kg or g, not {unitName}.");

        // Loose selling defaults to true for measured units (kg, g, litre, ml, metre) and never
        // for services. The loose column overrides this either way, and an explicit yes on a
        // service is refused just below.
        var soldLoose = loose && !isService;
        if (row.Text("loose") is { Length: > 0 } looseText)
            switch (ImportFields.Normalize(looseText))
            {
                case "yes" or "true" or "1" or "y" or "loose" or "khula" or "کھلا":
                    soldLoose = true;
                    break;
                case "no" or "false" or "0" or "n" or "pack" or "packed":
                    soldLoose = false;
                    break;
                default:
                    row.Error("loose", $"Sold loose '{looseText}' is not yes or no.");
                    break;
            }

        var retail = row.Money("retail");
        var wholesale = row.Money("wholesale");
        var cost = row.Money("cost");
        var openingQty = row.Quantity("qty");

        if (isService)
        {
            if (soldLoose)
                row.Error("loose", "A service or charge is not sold loose.");
            if (openingQty is > 0)
                row.Error("qty", "A service or charge has no opening stock.");
            if (trackExpiry)
                row.Error("trackexpiry", "A service or charge has no expiry date.");
            if (row.Text("packname") is not null || row.Text("packsize") is not null)
                row.Error("packname", "A service or charge has no packs.");
        }

        // An item not sold loose must open with a whole count: 2.5 pieces is refused, 2.5 kg sold
        // loose is allowed.
        if (openingQty is { } qty && !soldLoose && qty != decimal.Truncate(qty))
            row.Error("qty", $"Opening stock of an item not sold loose is a whole number ({unitName}).");

        // A quantity of zero or none needs no cost, so cost may reach the plan as null.
        if (openingQty is > 0 && cost is null)
            row.Error("cost", "Opening stock needs a unit cost, so stock and profit are valued correctly.");

        var reorderLevel = row.Quantity("reorder");
        if (reorderLevel is < 0)
            row.Error("reorder", "The reorder level cannot be below zero.");

        List<UnitInput> units = [];
        var barcode = row.Text("barcode");
        // The base unit always comes first, with factor 1, and carries the retail and wholesale
        // prices and the main barcode.
        units.Add(new UnitInput(null, unitCode, unitName, one, true, true, true, retail, wholesale,
            barcode is null ? [] : [barcode]));

        var packName = row.Text("packname");
        var packSize = row.Quantity("packsize");
        var packRetail = row.Money("packprice");
        var packBarcode = row.Text("packbarcode");

        // Only all-digit codes of 8, 12 or 13 characters are check-digit tested. Shorter or
        // lettered codes, such as a shop's own codes, pass unchecked.
        foreach (var (field, scanned) in new[] { ("barcode", barcode), ("packbarcode", packBarcode) })
            if (scanned is { Length: 8 or 12 or 13 } && scanned.All(char.IsAsciiDigit)
                && Barcodes.Classify(scanned) == BarcodeKind.BadCheckDigit)
                row.Error(field, $"Barcode {scanned}: the check digit is wrong. Check the digits printed under the bars.");

        // Giving any one pack column turns on pack checks, so a stray pack price without a name or
        // size is an error rather than ignored.
        if (packName is not null || packSize is not null || packRetail is not null || packBarcode is not null)
        {
            if (packName is null)
                row.Error("packname", "Pack details are given but the pack name is empty (e.g. Carton).");
            // A size of 1 would duplicate the base unit, so it is refused along with null, zero
            // and negative sizes. The else branch only runs when packSize is a usable number,
            // which makes the null-forgiving access safe.
            if (packSize is null or <= 0 || packSize == one)
                row.Error("packsize", $"Units per pack must be more than 0 and not 1 (how many {unitName} one pack holds).");
            else if (!soldLoose && packSize != decimal.Truncate(packSize!.Value))
                row.Error("packsize", $"A pack of an item not sold loose holds a whole number of {unitName}.");

            // The pack unit is added only when both name and size are usable. Any error above has
            // already marked the row, so it returns as Error before this list is used.
            if (packName is not null && packSize is > 0 && packSize != one)
            {
                var packCode = PackCode(packName);

                // A pack code equal to the base code gets a "2" suffix, e.g. unit "box" gives BOX
                // and a pack named "Box" becomes BOX2.
                units.Add(new UnitInput(
                    null,
                    packCode == unitCode ? packCode + "2" : packCode,
                    packName,
                    packSize.Value,
                    false,
                    true,
                    true,
                    packRetail,
                    null,
                    packBarcode is null ? [] : [packBarcode]));
            }
        }

        var taxRate = row.TaxRate("taxrate");

        string? pctCodeDigits = null;
        // The assignment inside the condition keeps the normalized digits. A filled code that
        // NormalizePct rejects (returns null) is an error, and a blank one stays null.
        if (row.Text("pctcode") is { Length: > 0 } pctCodeText &&
            (pctCodeDigits = Fiscal.PralInvoice.NormalizePct(pctCodeText)) is null)
            row.Error("pctcode", $"PCT code '{pctCodeText}' is not 8 digits (dots allowed, e.g. 1701.9990). Leave it empty to use the default one.");

        // Null here means the sheet did not say, which is kept apart from an explicit no.
        bool? thirdSchedule = null;
        if (row.Text("thirdschedule") is { Length: > 0 } thirdText)
            switch (ImportFields.Normalize(thirdText))
            {
                case "yes" or "true" or "1" or "y" or "thirdschedule" or "3rdschedule":
                    thirdSchedule = true;
                    break;
                case "no" or "false" or "0" or "n":
                    thirdSchedule = false;
                    break;
                default:
                    row.Error("thirdschedule", $"Third Schedule '{thirdText}' is not yes or no.");
                    break;
            }

        // The item's number on the scale. Only an item sold loose by KG or G may have one, unless the shop keeps a
        // billing scale.
        string? scaleCode = null;
        if (row.Text("scalecode") is { Length: > 0 } scaleText)
        {
            // A valid code has at most six ASCII digits and must not normalize to "0". The stored
            // value is the normalized form, so later duplicate checks compare normalized codes.
            if (scaleText.Length > 6 || !scaleText.All(char.IsAsciiDigit) || Scales.ScaleLabelService.NormalizeItemCode(scaleText) == "0")
                row.Error("scalecode", $"Scale item code '{scaleText}' is not the item's number on the scale (its PLU): 1 to 6 digits, not 0.");
            else if (isService)
                row.Error("scalecode", "A service or charge is not sold on a scale.");
            else if (!(soldLoose && unitCode is "KG" or "G") && !existing.HasBillingScale)
                row.Error("scalecode", "Only an item sold loose by the KG or G can have a scale item code, until the shop adds a billing scale (Settings › Scales).");
            else
                scaleCode = Scales.ScaleLabelService.NormalizeItemCode(scaleText);
        }

        // Stopping before the key is registered keeps a broken row from also triggering "same as
        // row N" errors on later rows.
        if (row.HasErrors)
            return new RowPlan(row.Number, PlanStatus.Error, title ?? "(no name)", null);

        // ---- The skip key ---------------------------------------------------------------------

        var variant = row.Text("variant");
        var brand = row.Text("brand");
        // title is non-null here, since a null title added an error and returned above.
        var key = Key(title!, variant, brand);

        // The first row with a name/variant/brand wins. Each later one is an error, not a second
        // item.
        if (seenKeys.TryGetValue(key, out var firstRow))
        {
            row.Error("title", $"Same name, variant and brand as row {firstRow}.");
            return new RowPlan(row.Number, PlanStatus.Error, title!, null);
        }

        // The key is claimed before the database checks, so a repeat of a row that is later
        // skipped as existing is still refused.
        seenKeys[key] = row.Number;

        if (scaleCode is not null)
        {
            // Two rows with one scale code are refused outright: at the scale the number must pick
            // exactly one item.
            if (seenScaleCodes.TryGetValue(scaleCode, out var firstScaleRow))
            {
                row.Error("scalecode", $"Scale item code {scaleCode} is also on row {firstScaleRow}. Each item on the scale has its own number.");
                return new RowPlan(row.Number, PlanStatus.Error, title!, null);
            }

            seenScaleCodes[scaleCode] = row.Number;
        }

        // The same barcode on two rows is pointed out, not refused.
        foreach (var code in new[] { barcode, packBarcode }.OfType<string>())
        {
            if (seenBarcodes.TryGetValue(code, out var rowWithIt))
                row.Warning("barcode", $"Barcode {code} is also on row {rowWithIt}. Scanning it will ask which item.");
            else
                seenBarcodes[code] = row.Number;
        }

        var label = Describe(title!, variant, brand, retail, openingQty, unitCode, scaleCode);

        // A name/variant/brand already in the database means the row is skipped, not updated. This
        // runs before the scale-code check, so a known product is never refused for its code.
        if (existing.ProductKeys.TryGetValue(key, out var clash))
        {
            row.Info($"Already in PriveLio as {clash}; skipped.");
            return new RowPlan(row.Number, PlanStatus.Exists, label, null);
        }

        // Either the unit or the pack barcode being known is enough to skip. Only the first one
        // found is named in the note.
        if (new[] { barcode, packBarcode }.OfType<string>().FirstOrDefault(existing.Barcodes.Contains) is { } takenBarcode)
        {
            row.Info($"Barcode {takenBarcode} already scans to an item in PriveLio; skipped.");
            return new RowPlan(row.Number, PlanStatus.Exists, label, null);
        }

        // Unlike a name match, a scale code held by another stored item is an error, because
        // importing would give one number to two items.
        if (scaleCode is not null && existing.ScaleCodes.TryGetValue(scaleCode, out var takenScaleWith))
        {
            row.Error("scalecode", $"Scale item code {scaleCode} is already on {takenScaleWith}. Each item on the scale has its own number.");
            return new RowPlan(row.Number, PlanStatus.Error, label, null);
        }

        // A missing price is allowed: the row stays New and only gets a warning.
        if (retail is null)
            row.Warning("retail", "No retail price: the item cannot be sold until a price is set.");
        // The reorder level is kept only for goods and only when above zero. The opening quantity
        // defaults to 0 when blank.
        return new RowPlan(row.Number, PlanStatus.New, label, new ProductPlan(
            new ProductUpsertRequest(
                isService ? ProductKindDto.NonStock : ProductKindDto.Goods,
                title!,
                null,
                row.Text("urduname"),
                row.Text("searchnames"),
                brand,
                variant,
                row.Text("category"),
                row.Text("shelf"),
                soldLoose,
                row.Text("notes"),
                null,
                null,
                units,
                taxRate,
                pctCodeDigits,
                thirdSchedule,
                reorderLevel is > 0 && !isService ? reorderLevel : null,
                scaleCode,
                trackExpiry,
                null,
                null,
                null,
                null),
            openingQty ?? 0m,
            cost));
    }

    /// <summary>
    /// The unit code and its name, from the spreadsheet's word, in English or Urdu. The flag says whether the unit
    /// is a measure, so an item in it is sold loose.
    /// </summary>
    internal static (string Code, string Name, bool FromList) BaseUnit(string? text)
    {
        // Null gives pieces. An unlisted word becomes its own unit: "Box" gives code BOX (through
        // PackCode), name "Box", and a false measure flag. Only KG, G, L, ML and M return true.
        return text is null
            ? ("PCS", "Piece", false)
            : ImportFields.Normalize(text) switch
            {
                "pc" or "no" or "pcs" or "nos" or "عدد" or "piece" or "pieces" or "each" or "adad" or "" =>
                    ("PCS", "Piece", false),
                "kg" or "kgs" or "کلو" or "kilo" or "kilogram" or "kilograms" or "کلوگرام" =>
                    ("KG", "Kilogram", true),
                "gm" or "gms" or "grams" or "gram" or "گرام" or "g" =>
                    ("G", "Gram", true),
                "ltr" or "litre" or "liter" or "litres" or "liters" or "لیٹر" or "l" =>
                    ("L", "Litre", true),
                "ml" or "millilitre" or "milliliter" or "millilitres" or "milliliters" =>
                    ("ML", "Millilitre", true),
                "mtr" or "metre" or "meter" or "metres" or "meters" or "میٹر" or "m" =>
                    ("M", "Metre", true),
                "dz" or "dzn" or "dozen" or "درجن" => ("DZN", "Dozen", false),
                "pkt" or "packet" or "pack" or "پیکٹ" or "packets" => ("PKT", "Packet", false),
                _ => (PackCode(text), text.Trim(), false),
            };
    }

    /// <summary>Opening stock onto existing items: never a new item, because an item's SKU, tax and category are not on that spreadsheet.</summary>
    private static RowPlan PlanOpeningStock(RowReader row, ExistingRecords existing, Dictionary<Guid, int> seenItems)
    {
        var title = row.Text("title");
        var variant = row.Text("variant");
        var brand = row.Text("brand");
        var barcode = row.Text("barcode");
        var scaleCode = row.Text("scalecode");

        // Only the parts that are present are joined, e.g. title and brand give "Sugar · Brand".
        var namePart = string.Join(" · ", new[] { title, variant, brand }.OfType<string>());
        // The label falls back to the scale code, then the barcode, so a row with no name still
        // shows something.
        var label = namePart.Length > 0
            ? namePart
            : scaleCode is not null
                ? "PLU " + scaleCode
                : barcode ?? "(no name)";

        var qty = row.Quantity("qty");
        // A row whose quantity failed to parse has errors, so it goes on to the error path rather
        // than being skipped here.
        if (!row.HasErrors && qty is null or 0)
        {
            // A blank quantity is the answer for a row that only re-announces the item, so say so rather than fail it.
            row.Info("No opening stock on this row; skipped.");
            return new RowPlan(row.Number, PlanStatus.Exists, label, null);
        }

        var cost = row.Money("cost");

        // The row names the item by its scale item code, else by the barcode or SKU it scans as, else by its name,
        // variant and brand.
        StockItem? item = null;
        string? scannedUnit = null;
        // The field starts as scalecode and changes with the lookup branch taken, so the later
        // duplicate error points at the column that found the item.
        var field = "scalecode";

        if (scaleCode is not null)
        {
            // Normalizing first lets "0042"-style and "42"-style codes find the same stored item,
            // if NormalizeItemCode treats them alike.
            var normalized = Scales.ScaleLabelService.NormalizeItemCode(scaleCode);
            if (scaleCode.Length > 6 || !scaleCode.All(char.IsAsciiDigit) || normalized == "0")
                row.Error(field, $"Scale item code '{scaleCode}' is not the item's number on the scale (its PLU): 1 to 6 digits, not 0.");
            else if (!existing.ItemsByScaleCode.TryGetValue(normalized, out item))
                row.Error(field, $"No item with scale item code {normalized} in PriveLio: import it with Import products first.");
        }
        else if (barcode is not null)
        {
            // A code can match several items, or one item through a pack unit. The tuple's second
            // value names the unit the code belongs to.
            field = "barcode";
            if (!existing.ItemsByCode.TryGetValue(barcode, out var codeMatches))
                row.Error(field, $"No item in PriveLio scans as {barcode} or has it as its SKU: import it with Import products first.");
            else if (codeMatches.Count > 1)
                row.Error(field, $"{barcode} is on more than one item: {string.Join(", ", codeMatches.Select(match => match.Item1.Label))}. Give the item's SKU instead.");
            else
                (item, scannedUnit) = codeMatches[0];
        }
        else if (title is not null)
        {
            field = "title";
            // Uses the same Key as product import, so a name typed with different spacing or case
            // matches only as far as ImportFields.Normalize evens it out.
            if (!existing.ItemsByKey.TryGetValue(Key(title, variant, brand), out var named))
                row.Error(field, $"No item '{namePart}' in PriveLio (by its name, variant and brand): import it with Import products first.");
            else if (named.Count > 1)
                row.Error(field, $"More than one item in PriveLio is named '{namePart}': {string.Join(", ", named.Select(candidate => candidate.Label))}. Give the item's SKU or PLU instead.");
            else
                item = named[0];
        }
        else
            row.Error("title", "The row has no PLU, barcode, SKU or item name to find the item by.");

        // Only one of these two errors can apply. Services are refused first, so the whole-number
        // rule is tested only on stocked items.
        if (item is not null && !item.Stocked)
            row.Error("qty", $"{item.Label} is a service or charge: it has no opening stock.");
        else if (item is not null && !item.Loose && qty is { } counted && counted != decimal.Truncate(counted))
            row.Error("qty", $"{item.Label} is not sold loose: its opening stock is a whole number ({item.UnitCode}).");

        if (qty is > 0 && cost is null)
            row.Error("cost", "Opening stock needs a unit cost, so stock and profit are valued correctly.");

        // Past this guard, item, quantity and cost are all non-null. The quantity is above zero,
        // because blank or zero returned earlier and negatives are refused by ParseNumber.
        if (row.HasErrors || item is null || qty is not { } openedQty || cost is not { } openedCost)
            return new RowPlan(row.Number, PlanStatus.Error, item?.Label ?? label, null);

        // A repeat of the same item is not a fresh count: the sheet would silently be one of the counts.
        if (seenItems.TryGetValue(item.Id, out var firstRow))
        {
            // The item is claimed only after a row passes all checks, so a failed row does not
            // block a later correct row for the same item.
            row.Error(field, $"{item.Label} is also on row {firstRow}. An item has one opening stock: put it on one row.");
            return new RowPlan(row.Number, PlanStatus.Error, item.Label, null);
        }

        seenItems[item.Id] = row.Number;

        // e.g. quantity 2.5 and cost 1250 give "… · opening 2.5 KG at Rs 1,250.00".
        label = $"{item.Name} · {item.Sku} · opening {Quantity(openedQty)} {item.UnitCode} at Rs "
            + $"{openedCost.ToString("#,##0.00", CultureInfo.InvariantCulture)}";

        // The item was registered just above, so a repeat row for an already-opened item is still
        // reported as a duplicate.
        if (item.OpeningQty > 0)
        {
            // Writing it again would add it again: say so rather than corrupt the stock by re-running it.
            row.Info(
                $"{item.Label} already has opening stock ({Quantity(item.OpeningQty)} {item.UnitCode}); skipped, so it is never added twice. "
                    + "Correct it under Stock adjustments › Correct opening stock.");
            return new RowPlan(row.Number, PlanStatus.Exists, label, null);
        }

        // Existing stock only warns: the opening amount is added on top rather than replacing it.
        if (item.OnHand > 0)
            row.Warning("qty", $"{item.Label} has {Quantity(item.OnHand)} {item.UnitCode} in stock already (bought or entered before): this opening stock adds to it.");

        // The quantity is always taken in the base unit, even when the barcode belongs to a pack.
        // The warning stops a count of cartons being read as pieces.
        if (scannedUnit is not null)
            row.Warning("barcode", $"{barcode} is the barcode of the item's {scannedUnit}: opening stock is in its own unit ({item.UnitCode}), not by the {scannedUnit}.");

        return new RowPlan(row.Number, PlanStatus.New, label, new OpeningStockPlan(item.Id, item.BaseUnitId, item.Label, openedQty, openedCost));
    }

    /// <summary>A quantity without a trailing zero: 2 reads as 2, not 2.000.</summary>
    private static string Quantity(decimal qty) =>
        qty.ToString("0.###", CultureInfo.InvariantCulture);

    private static RowPlan PlanParty(
        ImportKind kind,
        RowReader row,
        ImportOptionsDto options,
        ExistingRecords existing,
        Dictionary<string, int> seenPhones,
        Dictionary<string, int> seenNames,
        DateOnly today)
    {
        // Only Customers get type, price tier, credit limit and phone-based matching. Any other
        // party kind ignores those columns.
        var isCustomer = kind == ImportKind.Customers;

        var name = row.Text("name");
        if (name is null)
            row.Error("name", "The name is empty.");

        string? type = null;
        // Only the text before " / " is matched, so a two-language cell like "Wholesale / …" still
        // reads as its first word.
        if (isCustomer && row.Text("type") is { } typeText)
            switch (ImportFields.Normalize(typeText.Split(" / ")[0]))
            {
                case "retail" or "walkin" or "individual" or "پرچون":
                    type = "retail";
                    break;
                case "institution" or "institute" or "office" or "school" or "hotel" or "business" or "company" or "college" or "ادارہ":
                    type = "institution";
                    break;
                case "wholesale" or "dealer" or "wholesaler" or "shop" or "تھوک":
                    type = "wholesale";
                    break;
                default:
                    row.Error("type", $"Type '{typeText}' is not retail, institution or wholesale.");
                    break;
            }

        var tier = PriceTierDto.Retail;
        if (isCustomer && row.Text("pricetier") is { } tierText)
            switch (ImportFields.Normalize(tierText.Split(" / ")[0]))
            {
                case "retail" or "پرچون":
                    break;
                case "wholesale" or "trade" or "تھوک":
                    tier = PriceTierDto.Wholesale;
                    break;
                default:
                    row.Error("pricetier", $"Price tier '{tierText}' is not retail or wholesale.");
                    break;
            }

        var creditLimit = isCustomer ? row.Money("creditlimit") : null;

        var opening = row.Money("opening") ?? 0m;
        // The sheet-wide option date, else today, applies to every row. A row's own date replaces
        // it only if it parses and is not after today.
        var openingDate = options.OpeningDate ?? today;
        if (row.Text("openingdate") is { } dateText)
        {
            if (TryDate(dateText, out var asOf) && asOf <= today)
                openingDate = asOf;
            else
                row.Error("openingdate", $"'{dateText}' is not a past date written day-month-year.");
        }

        var phone = row.Text("phone");

        // Errors here stop the row without adding a key, so one bad value does not also cascade.
        if (row.HasErrors)
            return new RowPlan(row.Number, PlanStatus.Error, name ?? "(no name)", null);

        // phoneKey can be empty when the phone cell has no digits, which every check below treats
        // as no phone.
        var phoneKey = phone is null ? null : Digits().Replace(phone, string.Empty);
        var nameKey = ImportFields.Normalize(name!);

        // Two parties nobody can tell apart afterwards are refused.
        if (phoneKey is { Length: > 0 } && seenPhones.TryGetValue(phoneKey, out var firstPhoneRow))
        {
            row.Error("phone", $"Phone {phone} is also on row {firstPhoneRow}.");
            return new RowPlan(row.Number, PlanStatus.Error, name!, null);
        }

        // Two customers may share a name when this row has a phone. For other kinds, a repeated
        // name is always refused.
        if (seenNames.TryGetValue(nameKey, out var firstNameRow) &&
            !(phoneKey is { Length: > 0 } && isCustomer))
        {
            row.Error("name", $"Same name as row {firstNameRow}.");
            return new RowPlan(row.Number, PlanStatus.Error, name!, null);
        }

        if (phoneKey is { Length: > 0 })
            seenPhones[phoneKey] = row.Number;
        // TryAdd keeps the first row's number, so later messages name the earliest row with that
        // name.
        seenNames.TryAdd(nameKey, row.Number);

        // With an opening balance, the label says "owes" for a customer and "owed" for others,
        // formatted with thousands separators and two decimals.
        var label = opening > 0
            ? $"{name}{(phone is null ? string.Empty : " · " + phone)} · {(isCustomer ? "owes" : "owed")} Rs {opening.ToString("#,##0.00", CultureInfo.InvariantCulture)}"
            : name + (phone is null ? string.Empty : " · " + phone);

        // A customer with a phone is matched against the database by phone only. All others are
        // matched by normalized name.
        if (isCustomer && phoneKey is { Length: > 0 } ? existing.PartyPhones.Contains(phoneKey) : existing.PartyNames.Contains(nameKey))
        {
            row.Info($"Already in PriveLio{(isCustomer && phoneKey is { Length: > 0 } ? " (phone " + phone + ")" : string.Empty)}; skipped. Enter its opening balance on its account if needed.");
            return new RowPlan(row.Number, PlanStatus.Exists, label, null);
        }

        var plan = new PartyPlan(name!, phone, row.Text("address"), type, tier, creditLimit, row.Text("notes"), opening, openingDate);

        return new RowPlan(row.Number, PlanStatus.New, label, plan);
    }

    /// <summary>The skip key for a product: name + variant + brand, looked up in <see cref="ExistingRecords.ProductKeys"/>.</summary>
    public static string Key(string title, string? variant, string? brand) =>
        $"{ImportFields.Normalize(title)}|{ImportFields.Normalize(variant ?? string.Empty)}|{ImportFields.Normalize(brand ?? string.Empty)}";

    /// <summary>Telephone digits only, so a number written with dashes or with spaces is the same person.</summary>
    public static string PhoneKey(string phone) => Digits().Replace(phone, string.Empty);

    /// <summary>
    /// The pack's unit code: up to six letters or digits of its name, upper case.
    /// </summary>
    private static string PackCode(string packName)
    {
        // Keeps only ASCII letters and digits, upper-cased, and at most six of them: "Carton (24)"
        // gives CARTON.
        var code = new string([.. packName.Where(char.IsAsciiLetterOrDigit).Select(char.ToUpperInvariant).Take(6)]);

        // An empty result, or PCS, which would clash with the base piece unit, becomes PACK.
        return code is "" or "PCS" ? "PACK" : code;
    }

    private static string Describe(string title, string? variant, string? brand, decimal? retail, decimal? qty, string unit, string? scaleCode)
    {
        // Builds the preview label: name parts, then the price per unit, the opening quantity and
        // the PLU, each only when present, joined with " · ".
        List<string> words = [title];
        if (variant is not null)
            words.Add(variant);
        if (brand is not null)
            words.Add(brand);
        if (retail is { } price)
            words.Add($"Rs {price.ToString("#,##0.00", CultureInfo.InvariantCulture)} per {unit}");
        if (qty is > 0)
            words.Add($"opening {qty.Value.ToString("0.###", CultureInfo.InvariantCulture)} {unit}");
        if (scaleCode is not null)
            words.Add($"PLU {scaleCode}");
        return string.Join(" · ", words);
    }

    /// <summary>
    /// The text is trimmed and must match one listed format exactly. The year-first format starts
    /// with four digits, so it never overlaps a day-first one.
    /// </summary>
    private static bool TryDate(string text, out DateOnly date) =>
        DateOnly.TryParseExact(text.Trim(), DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>
    /// Matches every character that is not 0–9, so replacing with empty leaves only digits: "12-34
    /// 56" becomes "123456".
    /// </summary>
    [GeneratedRegex("[^0-9]")]
    private static partial Regex Digits();

    /// <summary>
    /// What the import would do, row by row.
    /// </summary>
    public sealed record Result(IReadOnlyList<RowPlan> Plans, IReadOnlyList<ImportIssueDto> Issues);

    /// <summary>Reads one data row through the column mapping and records what is wrong or odd with it.</summary>
    private sealed class RowReader(CsvRecord record, IReadOnlyDictionary<string, int> mapping, List<ImportIssueDto> issues)
    {
        /// <summary>
        /// The row number comes from the record, so messages use the sheet's own numbering.
        /// </summary>
        public int Number => record.Row;

        /// <summary>
        /// Set only by Error. Warnings and notes leave the row importable.
        /// </summary>
        public bool HasErrors { get; private set; }

        /// <summary>
        /// A column the mapping does not include reads as null, the same as a missing cell. Present
        /// cells are trimmed.
        /// </summary>
        public string? Text(string key) =>
            mapping.TryGetValue(key, out var column) ? record.Cell(column)?.Trim() : null;

        /// <summary>
        /// Money allows two decimals and quantities three, both through ParseNumber.
        /// </summary>
        public decimal? Money(string key) => ParseNumber(key, 2, "Rs amounts have at most two decimals.");

        public decimal? Quantity(string key) => ParseNumber(key, 3, "Quantities have at most three decimals.");

        public decimal? TaxRate(string key)
        {
            var text = Text(key);
            if (text is not { Length: > 0 })
                return null;

            // A trailing or leading % is dropped, so "17.5%" reads as 17.5. Thousands separators
            // are not accepted here.
            if (!decimal.TryParse(text.Replace("%", string.Empty, StringComparison.Ordinal).Trim(),
                    NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rate))
            {
                Error(key, $"Tax rate '{text}' is not a number.");
                return null;
            }

            // Math.Round(rate, 4) differs from rate only when there is a fifth decimal, e.g.
            // 17.12345 is refused.
            if (rate < 0 || rate > 100 || Math.Round(rate, 4) != rate)
            {
                Error(key, $"Tax rate '{text}' must be a percentage from 0 to 100, with at most 4 decimals.");
                return null;
            }

            return rate;
        }

        /// <summary>
        /// Every error both marks the row and adds an issue, so a row's Error status always has at
        /// least one message behind it.
        /// </summary>
        public void Error(string field, string message)
        {
            HasErrors = true;
            issues.Add(new ImportIssueDto(record.Row, "error", field, message));
        }

        public void Warning(string field, string message) =>
            issues.Add(new ImportIssueDto(record.Row, "warning", field, message));

        public void Info(string message) =>
            issues.Add(new ImportIssueDto(record.Row, "info", null, message));

        private decimal? ParseNumber(string key, int scale, string tooPrecise)
        {
            var text = Text(key);
            if (text is null)
                return null;

            // "Rs." is removed before "Rs", so "Rs. 1,250" becomes "1250" rather than leaving a
            // stray dot that would fail to parse.
            var cleaned = text
                .Replace("PKR", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("Rs.", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("Rs", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace(",", string.Empty)
                .Trim();

            // Only a sign and a decimal point are allowed after cleaning. Any other character,
            // such as a space inside the number, fails.
            if (!decimal.TryParse(cleaned, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value))
            {
                Error(key, $"'{text}' is not a number.");
                return null;
            }

            // A negative value is refused even though the sign was accepted by the parse, so every
            // number that comes back is zero or above.
            if (value < 0)
            {
                Error(key, $"'{text}' is negative.");
                return null;
            }

            // Rounding changes the value only when it has too many decimals: 12.345 at scale 2
            // rounds away from itself and is refused.
            if (value != Math.Round(value, scale))
            {
                Error(key, $"'{text}': {tooPrecise}");
                return null;
            }

            return value;
        }
    }
}
