/*
 * Defines the columns each import kind can fill and guesses which uploaded header fills each one.
 * For picks the field list for a kind, and Suggest walks that list in order, comparing each
 * field's aliases with the headers after both go through Normalize, so a field listed earlier wins
 * a header that a later field could also claim. OpeningStock is built by copying Products entries
 * through Product, which uses Single, so every key it names must appear exactly once in Products.
 * Static fields initialize in the order they are written, so Products must stay declared above
 * OpeningStock or Product would read a null list.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Operations;

namespace PriveLio.Application.Imports;

/// <summary>One column of an import, with the shop-owner words that name it.</summary>
/// <param name="Key">The stable name the commit asks about (product/customer/supplier import).</param>
/// <param name="Label">The name as it appears in the headers screen.</param>
/// <param name="Required">True when every row needs this column filled.</param>
/// <param name="Help">One line under the column, in shop words.</param>
/// <param name="Aliases">How other systems and other countries name the same field.</param>
public sealed record ImportField(string Key, string Label, bool Required, string Help, params string[] Aliases)
{
    /// <summary>
    /// Copies the key, label, required flag and help into the contract record; the aliases are not
    /// part of it, since only header matching uses them.
    /// </summary>
    public ImportFieldDto ToDto() => new(Key, Label, Required, Help);
}

/// <summary>
/// The columns an import screen can fill, per kind.
/// </summary>
public static class ImportFields
{
    /// <summary>
    /// The order of these entries is the order Suggest tries them, and within each entry the
    /// aliases are tried left to right. The aliases are already lower case with no spaces, but
    /// Suggest normalizes them anyway, so an alias written as "Item Name" would still match.
    /// </summary>
    public static readonly IReadOnlyList<ImportField> Products =
    [
        new("title", "Item name", true, "The item's name as the shop calls it.",
            "title", "name", "itemname", "item", "product", "productname", "description",
            "نام", "شے"),
        new("urduname", "Urdu name", false,
            "The name in Urdu script, shown beside the English name and searchable.",
            "urduname", "urdu", "nameinurdu", "اردو", "اردونام"),
        new("searchnames", "Other names", false,
            "Other names customers use, separated by commas (e.g. cheeni, shakar).",
            "othernames", "searchnames", "aliases", "alias", "alsocalled"),
        new("brand", "Brand / company", false, "Created if it does not exist yet.",
            "brand", "company", "manufacturer", "make", "کمپنی"),
        new("variant", "Variant / size", false,
            "What sets it apart from items of the same name: pack size, flavour, colour (e.g. 1 kg pouch, Rose).",
            "variant", "size", "flavour", "flavor", "colour", "color", "packing", "weight"),
        new("category", "Category", false, "",
            "category", "group", "department"),
        new("shelf", "Shelf / rack", false, "",
            "shelf", "rack", "location", "shelflocation"),
        new("unit", "Unit", false,
            "The unit stock is kept in: pc, kg, g, litre, ml, dozen, or your own word. Empty: piece.",
            "unit", "uom", "baseunit", "measure", "اکائی", "یونٹ"),
        new("kind", "Item type", false,
            "goods, or service for a charge with no stock (home delivery, carry bag). Empty: goods.",
            "type", "kind", "itemtype", "service"),
        new("trackexpiry", "Track expiry", false,
            "yes or no. Every purchase of the item then needs its expiry date. Empty: no.",
            "trackexpiry", "hasexpiry", "expirytracked"),
        new("loose", "Sold loose", false,
            "yes or no. Loose items are sold by weight or measure, in fractions (0.625 kg). Empty: yes for kg, g, litre, ml and metre, else no.",
            "loose", "soldloose", "khula", "weighed"),
        new("barcode", "Barcode / old item code", false,
            "Scans to this item. Your old item codes keep working on labels.",
            "barcode", "code", "itemcode", "ean", "upc", "oldcode", "sku", "کوڈ"),
        new("scalecode", "Scale item code (PLU)", false,
            "The item's number on the shop's scale (its PLU), up to 6 digits. Items sold loose by the KG or G can have one; counted items once the shop has a billing scale.",
            "scaleitemcode", "scalecode", "plu", "pluno", "plunumber", "scaleplu"),
        new("scalemode", "Scale sells it by", false,
            "As a billing scale's item list says (its Mode): 0 or weight (kg, sold loose), 1 or count, 2 or fixed (pieces). Sets the unit when the Unit column is empty.",
            "mode", "weighmode", "scalemode", "sellby", "soldby"),
        new("retail", "Retail price", false, "Per unit (a piece, a kg…). Rs and commas are fine.",
            "retailprice", "retail", "price", "saleprice", "mrp", "rate", "sellingprice",
            "قیمت"),
        new("wholesale", "Wholesale price", false, "",
            "wholesaleprice", "wholesale", "tradeprice"),
        new("cost", "Unit cost", false,
            "What one unit (a piece, a kg…) cost you. Needed when there is opening stock.",
            "cost", "costprice", "purchaseprice", "unitcost", "buyingprice",
            "avgcost", "averagecost", "اوسطلاگت"),
        new("qty", "Opening stock", false,
            "In the unit above (pieces, kg…), not cartons. Posted as opening stock at the unit cost.",
            "qty", "quantity", "stock", "openingstock", "onhand", "openingqty", "balance", "موجود"),
        new("reorder", "Reorder level", false,
            "At or below this much stock (in the unit above) the item shows as low.",
            "reorder", "reorderlevel", "minstock", "minimum", "min", "reorderqty", "reorderat",
            "دوبارہمنگوانےکیحد"),
        new("packname", "Pack name", false,
            "e.g. Carton, Box, Bag, Dozen. Leave empty if there is no pack.",
            "packname", "pack", "packunit", "carton"),
        new("packsize", "Units per pack", false,
            "How many of the unit one pack holds (e.g. 24 packets in a carton, 50 kg in a bag).",
            "packsize", "packqty", "perpack", "piecesperpack", "unitsperpack", "factor"),
        new("packprice", "Pack retail price", false,
            "Set separately; it need not be units × unit price.",
            "packprice", "packretail"),
        new("packbarcode", "Pack barcode", false, "", "packbarcode", "cartonbarcode"),
        new("taxrate", "Tax rate (%)", false,
            "The item's sales tax in percent, 0 to 100 (up to 4 decimals), added on top of its price. Empty: 0.",
            "taxrate", "tax", "taxpercent", "taxpercentage", "salestax", "salestaxrate", "gst", "gstrate", "gstpercent"),
        new("pctcode", "PCT code", false,
            "8 digits for FBR POS, dots allowed (e.g. 1701.9990). Empty: the default PCT code under Settings › FBR POS.",
            "pctcode", "pct", "pcthscode", "hscode", "hscodepct"),
        new("thirdschedule", "Third Schedule", false,
            "yes or no. A Third Schedule item is reported to FBR as one. Empty: no.",
            "thirdschedule", "3rdschedule", "thirdscheduleitem", "schedule3"),
        new("notes", "Notes", false, "",
            "notes", "remarks", "comment", "comments"),
    ];

    /// <summary>
    /// "balance" and "date" are loose aliases here. Because opening comes before openingdate, a
    /// sheet with both a "Balance" and a "Date" column gets one of each, and a lone "Date" column
    /// can only fill openingdate.
    /// </summary>
    public static readonly IReadOnlyList<ImportField> Customers =
    [
        new("name", "Name", true, "Person, business or institution.",
            "name", "customer", "customername", "party", "partyname", "نام", "گاہک"),
        new("phone", "Phone", false, "Customers with the same phone are treated as one.",
            "phone", "mobile", "cell", "contact", "phoneno", "mobileno", "phonenumber", "فون", "موبائل"),
        new("address", "Address", false, "", "address", "city", "area"),
        new("type", "Type", false, "retail, institution or wholesale.",
            "type", "kind", "customertype", "قسم"),
        new("pricetier", "Price tier", false, "retail or wholesale.",
            "pricetier", "tier", "prices"),
        new("creditlimit", "Credit limit", false, "Empty means no sales on account.",
            "creditlimit", "limit", "ادھارکیحد"),
        new("opening", "Opening balance (owes)", false, "What they owed before PriveLio.",
            "openingbalance", "balance", "opening", "due", "receivable", "amountdue", "owes", "بقایا"),
        new("openingdate", "Opening balance date", false, "Day-month-year. Empty uses the date chosen below.",
            "openingdate", "asof", "balancedate", "date"),
    ];

    /// <summary>
    /// For also returns this list for any kind other than the three it names. "company" names a
    /// supplier here, while in Products it names the brand.
    /// </summary>
    public static readonly IReadOnlyList<ImportField> Suppliers =
    [
        new("name", "Name", true, "Supplier or distributor.",
            "name", "supplier", "suppliername", "distributor", "company", "vendor", "party", "partyname"),
        new("phone", "Phone", false, "", "phone", "mobile", "cell", "contact", "phoneno"),
        new("address", "Address", false, "", "address", "city", "area"),
        new("opening", "Opening balance (owed to them)", false, "What the shop owed them before PriveLio.",
            "openingbalance", "balance", "opening", "payable", "due", "owed", "amountdue"),
        new("openingdate", "Opening balance date", false, "Day-month-year. Empty uses the date chosen below.",
            "openingdate", "asof", "balancedate", "date"),
        new("notes", "Notes", false, "", "notes", "remarks"),
    ];

    /// <summary>
    /// The opening-stock screen reuses the product vocabulary: the item is found by
    /// its code or its name, and its quantity and cost come from the product columns.
    /// Every alias is exactly the one the item screen accepts.
    /// </summary>
    public static readonly IReadOnlyList<ImportField> OpeningStock =
    [
        Product("title") with
        {
            Required = false,
            Help = "Finds the item by its name, with its variant and brand, when the row has no PLU, barcode or SKU.",
        },
        Product("variant") with
        {
            Help = "With the name: what sets the item apart from others of the same name (e.g. 1 kg pouch).",
        },
        Product("brand") with
        {
            Help = "With the name: the item's brand or company, as in PriveLio.",
        },
        Product("barcode") with
        {
            Label = "Barcode / SKU",
            Help = "Any code that scans to the item (its barcode, or your old item code), or its SKU (e.g. IT-MAIN-000042).",
        },
        Product("scalecode") with
        {
            Help = "The item's number on the shop's scale (its PLU); leading zeros do not matter. Finds the item first.",
        },
        Product("qty") with
        {
            Required = true,
            Help = "In the item's own unit (pieces, kg…), not cartons. Empty or 0: the row is skipped.",
        },
        Product("cost") with
        {
            Help = "What one unit (a piece, a kg…) cost you. Needed on every row with opening stock.",
        },
    ];

    /// <summary>The columns a kind uses.</summary>
    public static IReadOnlyList<ImportField> For(ImportKind kind) => kind switch
    {
        ImportKind.Products => Products,
        ImportKind.OpeningStock => OpeningStock,
        ImportKind.Customers => Customers,
        _ => Suppliers,
    };

    /// <summary>The product column with a given key (catalogue and stock share columns with different labels and helps).</summary>
    private static ImportField Product(string key) => Products.Single(f => f.Key == key);

    /// <summary>
    /// Best guesses at which header a column means, from an exact header name. Each
    /// header is used once, and a whole header is preferred to part of one. Halves
    /// of a joined header (such as "Barcode / SKU" in one cell) count as headers
    /// for this purpose only.
    /// </summary>
    public static Dictionary<string, int> Suggest(ImportKind kind, IReadOnlyList<string> headers)
    {
        // Maps a field key to a header column index. The used set holds the indexes already
        // claimed, so no column ever fills two fields.
        var suggestions = new Dictionary<string, int>();
        var used = new HashSet<int>();
        // Kept index for index with headers, so a position found in this list is a column number
        // in the file.
        var normalized = headers.Select(Normalize).ToList();
        // The parts of each header, split at " / ".
        var halves = headers.Select(h => h.Split(" / ").Select(Normalize).ToList()).ToList();

        // Fields are matched one at a time in list order, and each claims at most one column.
        foreach (var field in For(kind))
        {
            // Aliases are tried in declared order. For title with both "Name" and "Description"
            // columns, "name" comes first and takes the Name column, and Description is left
            // unclaimed.
            foreach (var alias in field.Aliases.Select(Normalize))
            {
                // Finds the first header equal to the alias. If that column is already claimed,
                // the alias is skipped at the used.Add check below, and its halves are not tried.
                var whole = normalized.FindIndex(h => h == alias);
                // The halves are searched only when there is no whole match, and only in headers
                // that split into two or more parts. "Barcode / SKU" normalizes to "barcodesku",
                // which matches nothing whole, but its halves "barcode" and "sku" do.
                // "Barcode/SKU" without spaces stays one part and matches neither. The default of
                // -1 means that no header fits.
                var cell = whole >= 0 ? whole
                    : Enumerable.Range(0, halves.Count).FirstOrDefault(
                        i => halves[i].Count > 1 && halves[i].Contains(alias) && !used.Contains(i), -1);
                // used.Add fails for a column already taken, so the search moves on to the field's
                // next alias.
                if (cell >= 0 && used.Add(cell))
                {
                    // Stops at the first alias that lands a free column. A field none of whose
                    // aliases match gets no key at all.
                    suggestions[field.Key] = cell;
                    break;
                }
            }
        }

        // With a scale's PLU column and a mode column, a header called just "Code"
        // is the scale's code, not a barcode.
        if ((kind == ImportKind.Products || kind == ImportKind.OpeningStock)
            && suggestions.ContainsKey("scalecode")
            && (suggestions.ContainsKey("scalemode") || normalized.Contains("mode"))
            && suggestions.TryGetValue("barcode", out var code) && normalized[code] == "code")
            suggestions.Remove("barcode");

        // Only matched fields appear, so a required field with no key here has no guessed column.
        // A "Code" column dropped from barcode above stays unclaimed, because every field has
        // already had its turn.
        return suggestions;
    }

    /// <summary>Lower case, no spaces or punctuation, Urdu letters kept.</summary>
    public static string Normalize(string text)
    {
        // The result is never longer than the input, so the input length is a safe starting
        // capacity.
        var builder = new System.Text.StringBuilder(text.Length);
        // Uses the invariant culture so the result is the same on any server locale.
        // char.IsLetterOrDigit keeps Urdu letters and digits but drops spaces, slashes, dots and
        // brackets. For example, "Item Name" becomes "itemname", and "Retail Price (Rs.)" becomes
        // "retailpricers", which equals no alias.
        foreach (var c in text.Trim().ToLowerInvariant())
            if (char.IsLetterOrDigit(c))
                builder.Append(c);
        // A header made only of punctuation gives an empty string. Every alias has letters, so an
        // empty header never matches one.
        return builder.ToString();
    }
}
