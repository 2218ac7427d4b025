/*
 * Builds the stock, product, reorder, slow-moving, movement, purchase, cashier, price, expiry,
 * missed-sale, held-bill, count and transfer reports as ReportDocument values. Each value has a
 * caption, a scope line, headline facts, one or more tables and an optional note. Every public
 * builder takes the report's data plus an optional DocumentWords, falls back to English, and
 * passes the words on through ReportDocs.Keep. Column lists and row cells are built side by side,
 * so each cell sits under the column at the same position. The small private helpers keep money,
 * counts, item names and "as of" wording formatted the same way in every report.
 */
using System.Globalization;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.ViewModels;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

/// <summary>
/// The stock, movement, yield and return reports as <see cref="ReportDocument"/>s, so the on-screen view, the CSV and
/// the printed page cannot disagree about what they say or which rows they have.
/// </summary>
public static class StockReportDocs
{
    /// <summary>
    /// Money facts get their text here, with an "Rs " prefix on Fmt.Money. Table money cells stay
    /// raw decimals instead, and their Money column kind decides how they are shown.
    /// </summary>
    private static string Rs(decimal amount) => "Rs " + Fmt.Money(amount);

    // Culture-neutral so a count always reads 1,250 and always parses as a number.
    private static string Count(int n) => n.ToString("#,##0", CultureInfo.InvariantCulture);

    // ------------------------------------------------------------------ columns

    private static ReportColumn Text(string header, float width = 1f) => new(header, ColumnKind.Text, width);
    /// <summary>
    /// Each factory pairs a header with a ColumnKind and a width, and the default width depends on
    /// the kind. Text and money default to 1, quantities to 0.7 and plain numbers to 0.6. Callers
    /// pass their own width to override the default.
    /// </summary>
    private static ReportColumn Money(string header, float width = 1f) => new(header, ColumnKind.Money, width);
    private static ReportColumn Qty(string header, float width = 0.7f) => new(header, ColumnKind.Quantity, width);
    private static ReportColumn Number(string header, float width = 0.6f) => new(header, ColumnKind.Number, width);
    /// <summary>
    /// Date columns always get width 0.9, and the header defaults to "Date". The product sales and
    /// purchase tabs rely on that default, while the translated reports pass a header of their own.
    /// </summary>
    private static ReportColumn When(string header = "Date") => new(header, ColumnKind.Date, 0.9f);

    /// <summary>
    /// Only a null variant drops the brackets. For example, "Shampoo" with "500ml" gives "Shampoo
    /// (500ml)", but an empty-string variant still adds " ()".
    /// </summary>
    private static string Item(string title, string? variant) => variant is null ? title : title + " (" + variant + ")";

    // ------------------------------------------------------------------ stock report

    public static ReportDocument Stock(
        IReadOnlyList<StockBalanceDto> rows,
        string filter,
        bool partial,
        bool withCost = true,
        DocumentWords? words = null,
        bool spreadsheet = false)
    {
        // A null words argument means English. Every builder below starts the same way, so the
        // captions, headers and notes all come from one DocumentWords.
        var w = words ?? DocumentWords.English;

        // The Urdu name column goes into a spreadsheet, and onto paper only when the words are Urdu.
        var withUrdu = (spreadsheet || w.HasUrdu) && rows.Any(r => !string.IsNullOrWhiteSpace(r.UrduName));
        // Columns go in the same order as the row cells built below. Each optional column (Urdu
        // name, unit, cost pair) is switched by the same flag as its cell spread in the row.
        // Changing one without the other shifts every cell after it under the wrong header.
        var columns = new List<ReportColumn>
        {
            Text(w[DocumentText.Item], 2.4f)
        };
        // The Urdu column sits right after the item. It appears only when at least one row has a
        // non-blank Urdu name, so an all-blank list gets no empty column.
        if (withUrdu) columns.Add(Text(w[ReportText.UrduName], 1.4f));
        columns.AddRange([
            Text(w[ReportText.Sku], 1f), Text(w[ReportText.State], 0.8f), Text(w[ReportText.Where], 1.4f), Qty(w[ReportText.OnHand], 0.7f)
        ]);
        // The bare base-unit code is a spreadsheet column only; the printed page has no width to spare for it.
        if (spreadsheet) columns.Add(Text(w[ReportText.Unit], 0.5f));
        // The reorder level comes after the optional unit column. That matches the row, where
        // r.ReorderLevel follows the unit spread.
        columns.Add(Qty(w[ReportText.ReorderAt], 0.7f));
        // The two cost columns stay last because the row's cost spread is the last cell group.
        // When withCost is false, both columns and both cells are absent.
        if (withCost)
        {
            columns.AddRange([Money(w[ReportText.AvgCost], 1f), Money(w[ReportText.Value], 1f)]);
        }

        // The caption is the translated stock title.
        var caption = w[ReportText.Stock];
        // An empty filter string reads as the "every item" wording. Any other filter text becomes
        // the scope line exactly as given.
        var scope = filter.Length == 0 ? w[ReportText.EveryItem] : filter;
        // With cost, the one fact is the summed value of the rows passed in. Without cost, it is
        // the row count, so a costless document carries no value anywhere. When partial is true,
        // the sum covers only the rows shown.
        IReadOnlyList<ReportFact> facts = withCost
            ? [new ReportFact(w[ReportText.StockAtCost], Rs(rows.Sum(r => r.Value)))]
            : [new ReportFact(w[ReportText.Rows], Count(rows.Count))];

        // The table has no title and one row per balance. The first-rows note is attached only
        // when the caller says the list is partial.
        return new ReportDocument(
            caption,
            scope,
            facts,
            [
                new ReportTable(null, columns,
                    rows.Select(r => (IReadOnlyList<object?>)
                    [
                        Item(r.Title, r.Variant),
                        .. withUrdu ? new object?[] { ReportDocs.UrduOf(r.UrduName) } : [],
                        r.Sku, StateText(r.State, w), r.Places, r.QtyBase,
                        .. spreadsheet ? new object?[] { r.BaseUnitCode } : [],
                        r.ReorderLevel,
                        // A zero average cost means nothing was ever priced in; it is left blank rather than shown
                        // as a confirmed 0.00.
                        .. withCost ? new object?[] { r.AverageCost == 0 ? null : Math.Round(r.AverageCost, 2), r.Value } : (object?[])[]
                    ]).ToList()),
            ],
            partial ? w.Sentence(ReportText.FirstRowsNote) : null,
            Words: ReportDocs.Keep(w));
    }

    /// <summary>Sellable, damaged or returned: the one part of a stock line that does not read the same in Urdu.</summary>
    public static string StateText(StockStateDto state, DocumentWords w) => !w.HasUrdu
        ? state.ToString()
        : state switch { StockStateDto.Sellable => w[ReportText.Sellable], StockStateDto.Damaged => w[ReportText.Damaged], _ => state.ToString() };

    // ------------------------------------------------------------------ one product, every place

    public static ReportDocument Product(
        ProductDetailDto p, ProductStockDto s, string tab, IReadOnlyList<StockMovementRowDto> movements, IReadOnlyList<ProductHistoryRowDto> history, bool withCost = true)
    {
        // On hand is shown as a Fmt.Qty quantity followed by the base unit code, so the fact names
        // its unit.
        var facts = new List<ReportFact> { new("On hand", Fmt.Qty(s.OnHand) + " " + s.BaseUnitCode) };
        // Stock at cost is added only with cost, keeping the facts and the stock-by-place table
        // consistent about cost.
        if (withCost) facts.Add(new ReportFact("Stock at cost", Rs(s.Value)));
        // A missing last-sold date reads "never". A present one uses the dd-MM-yyyy pattern with
        // the invariant culture, so it reads the same on any machine.
        facts.Add(new ReportFact("Last sold", s.LastSoldOn?.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) ?? "never"));

        // Stock by place first, then the tab the reader had open.
        var tables = new List<ReportTable>
        {
            withCost
                ? new ReportTable("Stock by place",
                [
                    Text("Place", 1.6f), Qty("Sellable", 0.7f), Qty("Damaged", 0.7f), Money("Stock at cost", 1f)
                ], s.Places.Select(x => (IReadOnlyList<object?>)[x.Location, x.Sellable, x.Damaged, x.Value]).ToList(),
                [(string?)"Total", s.Sellable, s.Damaged, s.Value])
                : new ReportTable("Stock by place",
                [
                    Text("Place", 1.6f), Qty("Sellable", 0.7f), Qty("Damaged", 0.7f)
                ], s.Places.Select(x => (IReadOnlyList<object?>)[x.Location, x.Sellable, x.Damaged]).ToList(),
                [(string?)"Total", s.Sellable, s.Damaged]),
        };

        // Only three tab values add a second table: "movements", "sales" and "purchases". Any
        // other tab, or an empty list for the chosen tab, leaves the document with the
        // stock-by-place table alone. Cases are tried top to bottom.
        switch (tab)
        {
            // This movements layout, with the Value column, matches only when cost is allowed. The
            // next case catches the same tab without cost, so that order must stay.
            case "movements" when movements.Count > 0 && withCost:
                tables.Add(new ReportTable("Recent movements",
                [
                    Text("When", 1f), Text("Movement", 1.2f), Text("Document", 1f), Text("Place", 0.9f), Qty("Qty", 0.6f),
                    Money("Value", 1f), Text("By", 0.9f)
                ], movements.Select(m => (IReadOnlyList<object?>)[Fmt.LocalTime(m.OccurredAtUtc), ReportDocs.MovementType(m.Type, m.State), m.SourceNumber,
                    m.LocationName, m.QtyBase, m.Value, m.StaffName]).ToList()));
                break;

            // This is the same movements table without the Value column and its cell. Both lists
            // drop it together, so Qty is followed directly by By.
            case "movements" when movements.Count > 0:
                tables.Add(new ReportTable("Recent movements",
                [
                    Text("When", 1f), Text("Movement", 1.2f), Text("Document", 1f), Text("Place", 0.9f), Qty("Qty", 0.6f),
                    Text("By", 0.9f)
                ], movements.Select(m => (IReadOnlyList<object?>)[Fmt.LocalTime(m.OccurredAtUtc), ReportDocs.MovementType(m.Type, m.State), m.SourceNumber,
                    m.LocationName, m.QtyBase, m.StaffName]).ToList()));
                break;

            // The sales quantity is one text cell joining the Fmt.Qty amount and the sale's unit
            // code, so its column is Text rather than Qty. A zero discount is left blank.
            case "sales" when history.Count > 0:
                tables.Add(new ReportTable("Bills",
                [
                    When(), Text("Bill", 1f), Text("Customer", 1.4f), Text("Cashier", 1f), Text("Qty", 0.7f), Money("Price", 1f),
                    Text("Price from", 1f), Money("Discount", 1f), Money("Net", 1f)
                ], history.Select(h => (IReadOnlyList<object?>)[(object?)h.BusinessDate, h.Number, h.Party, h.By,
                    Fmt.Qty(h.Qty) + " " + h.UnitCode, h.UnitPrice, h.PriceSource, h.Discount == 0 ? null : h.Discount, h.Net]).ToList()));
                break;

            // The purchase quantity text gains " + n free" only when FreeQty is above zero. For
            // example, 10 paid and 2 free in PCS reads "10 PCS + 2 free", with the numbers as
            // Fmt.Qty renders them.
            case "purchases" when history.Count > 0:
                tables.Add(new ReportTable("Purchases",
                [
                    When(), Text("Bill", 1f), Text("Supplier", 1.6f), Text("Qty", 0.8f), Money("Unit cost", 1f), Money("Discount", 1f), Money("Net", 1f)
                ], history.Select(h => (IReadOnlyList<object?>)[(object?)h.BusinessDate, h.Number, h.Party,
                    Fmt.Qty(h.Qty) + " " + h.UnitCode + (h.FreeQty > 0 ? " + " + Fmt.Qty(h.FreeQty) + " free" : string.Empty),
                    h.UnitPrice, h.Discount == 0 ? null : h.Discount, h.Net]).ToList()));
                break;
        }

        // The product's own name, with its variant, becomes the caption.
        var name = Item(p.Title, p.Variant);
        // The scope line joins SKU, brand and category with a middle dot. Only nulls are dropped,
        // so an empty string stays in and still gets a separator.
        var bag = string.Join(" · ", new[] { p.Sku, p.Brand ?? p.Brand, p.Category }.Where(x => x is not null));
        // The note is a reorder-level sentence with the base unit when a level is set, and no note
        // otherwise.
        return new ReportDocument(name, bag, facts, tables,
            s.ReorderLevel is { } level ? $"Reorder level {Fmt.Qty(level)} {s.BaseUnitCode}." : null);
    }

    /// <summary>
    /// The reports with no SKU column of their own use this form, which appends " · SKU" to the
    /// item name.
    /// </summary>
    private static string Item(string title, string? variant, string sku) => Item(title, variant) + " · " + sku;

    /// <summary>"as of" a day, in the language's own wording.</summary>
    private static string AsOf(DateOnly day, DocumentWords w, bool lower = false) =>
        w.Phrase(lower ? ReportText.AsOfLower : ReportText.AsOf, day.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture));

    // ------------------------------------------------------------------ low stock / reorder

    public static ReportDocument LowStock(LowStockDto r, bool withCost = true, DocumentWords? words = null)
    {
        // The note built just below uses these words. It starts with the general low-stock note.
        // The quantity caveat is added only when some row sold nothing in the last 30 days, and
        // the cost caveat only with cost.
        var w = words ?? DocumentWords.English;

        // The caveats that go with the suggested quantities.
        var note = w.Sentence(ReportText.LowStockNote)
                   + (r.Rows.Any(row => row.SoldLast30Days == 0) ? " " + w.Sentence(ReportText.LowStockQuantityNote) : string.Empty)
                   + (withCost ? " " + w.Sentence(ReportText.LowStockCostNote) : string.Empty);

        // The columns end with last supplier, then last cost only with cost. The row cells below
        // end the same way, with the cost spread last.
        List<ReportColumn> columns =
        [
            Text(w[DocumentText.Item], 2.2f), Text(w[ReportText.Brand], 1.1f), Qty(w[ReportText.OnHand], 0.6f), Qty(w[ReportText.ReorderAt], 0.6f), Qty(w[ReportText.Sold30Days], 0.7f),
            Qty(w[ReportText.Suggested], 0.7f), Text(w[ReportText.LastSupplier], 1.2f)
        ];
        // Last cost is the final column. That matches the row, where the withCost spread closes
        // the cell list.
        if (withCost) columns.Add(Money(w[ReportText.LastCost], 0.7f));

        // The caption is the translated low-stock and reorder title.
        var caption = w[ReportText.LowStockAndReorder];
        // The scope line is the report's as-of day in the language's own wording, not a date
        // range.
        var range = AsOf(r.AsOf, w);
        // Both versions carry the below-level and sold-out counts. Only the costed version adds
        // the suggested order valued at last cost, through Rs.
        IReadOnlyList<ReportFact> facts = withCost
            ? [
                new ReportFact(w[ReportText.AtOrBelowReorderLevel], Count(r.BelowLevel)), new ReportFact(w[ReportText.SoldOutStillSelling], Count(r.SoldOut)),
                new ReportFact(w[ReportText.SuggestedOrderAtLastCost], Rs(r.SuggestedValue))
            ]
            : [new ReportFact(w[ReportText.AtOrBelowReorderLevel], Count(r.BelowLevel)), new ReportFact(w[ReportText.SoldOutStillSelling], Count(r.SoldOut))];

        // There is one untitled table, followed by the combined note built above.
        return new ReportDocument(
            caption,
            range,
            facts,
            [
                new ReportTable(null, columns,
                    r.Rows.Select(x => (IReadOnlyList<object?>)
                    [
                        Item(x.Title, x.Variant, x.Sku), x.Brand, x.OnHand, x.ReorderLevel, x.SoldLast30Days,
                        x.Suggested, x.LastSupplier, .. withCost ? new object?[] { x.LastCost } : []
                    ]).ToList()),
            ],
            note,
            Words: ReportDocs.Keep(w));
    }

    // ------------------------------------------------------------------ slow moving

    public static ReportDocument SlowMoving(SlowMovingDto r, DocumentWords? words = null)
    {
        // The scope line joins the "not sold for N days" phrase with a lower-case "as of" day, for
        // example "… 90 … · as of …".
        var w = words ?? DocumentWords.English;

        // The total row blanks the columns that do not add up. These are brand, the two dates and
        // days idle. On hand goes through ReportDocs.QtyTotal keyed on each row's base unit, and
        // value takes r.TotalValue from the report rather than a sum of the rows.
        return new ReportDocument(
            w[ReportText.SlowMoving],
            w.Phrase(ReportText.NotSoldForDays, r.Days.ToString(CultureInfo.InvariantCulture)) + " · " + AsOf(r.AsOf, w, lower: true),
            [
                new ReportFact(w[ReceiptText.Items], Count(r.Rows.Count)), new ReportFact(w[ReportText.NeverSold], Count(r.NeverSold)), new ReportFact(w[ReportText.ValueAtCost], Rs(r.TotalValue))
            ],
            [
                new ReportTable(null,
                [
                    Text(w[DocumentText.Item], 2.4f), Text(w[ReportText.Brand], 1.1f), Qty(w[ReportText.OnHand], 0.6f), Money(w[ReportText.Value], 0.8f),
                    When(w[ReportText.LastSold]), Number(w[DocumentText.Days], 0.5f), When(w[ReportText.LastReceived])
                ], r.Rows.Select(x => (IReadOnlyList<object?>)
                    [
                        Item(x.Title, x.Variant, x.Sku), x.Brand, x.OnHand, x.Value, x.LastSoldOn, x.DaysIdle,
                        x.LastReceivedOn
                    ]).ToList(), [(string?)w[DocumentText.TotalRow], null, ReportDocs.QtyTotal(r.Rows, x => x.BaseUnitCode, x => x.OnHand), r.TotalValue, null, null, null]),
            ],
            w.Sentence(ReportText.SlowMovingNote),
            Words: ReportDocs.Keep(w));
    }

    // ------------------------------------------------------------------ stock in and out

    public static ReportDocument StockInOut(StockInOutDto r, DocumentWords? words = null)
    {
        // Words default to English, as in the other builders.
        var w = words ?? DocumentWords.English;

        // The stock in and stock out facts come from ReportDocs.UnitQuantities over the report's
        // In and Out values. Every quantity column in the total row goes through Total, and the
        // unit column total is blank.
        return new ReportDocument(
            w[ReportText.StockInAndOut],
            w.Range(r.From, r.To),
            [
                new ReportFact(w[ReceiptText.Items], Count(r.Rows.Count)), new ReportFact(w[ReportText.StockIn], ReportDocs.UnitQuantities(r.In)), new ReportFact(w[ReportText.StockOut], ReportDocs.UnitQuantities(r.Out))
            ],
            [
                new ReportTable(null,
                [
                    Text(w[DocumentText.Item], 2.4f), Text(w[ReportText.Unit], 0.5f), Qty(w[ReportText.Opening], 0.7f), Qty(w[ReportText.StockIn], 0.7f),
                    Qty(w[ReportText.StockOut], 0.7f), Qty(w[ReportText.OfWhichSold], 0.7f), Qty(w[ReportText.Closing], 0.7f)
                ], r.Rows.Select(x => (IReadOnlyList<object?>)
                    [
                        Item(x.Title, x.Variant, x.Sku), x.BaseUnitCode, x.Opening, x.In, x.Out, x.Sold, x.Closing
                    ]).ToList(), [(string?)w[DocumentText.TotalRow], null, Total(r.Rows, x => x.Opening), Total(r.Rows, x => x.In), Total(r.Rows, x => x.Out), Total(r.Rows, x => x.Sold),
                    Total(r.Rows, x => x.Closing)]),
            ],
            w.Sentence(ReportText.StockInOutNote), Words: ReportDocs.Keep(w));
    }

    /// <summary>
    /// This is shorthand for ReportDocs.QtyTotal keyed on each stock-in-out row's base unit code.
    /// It returns object? so the total cell takes whatever QtyTotal yields.
    /// </summary>
    private static object? Total(IReadOnlyList<StockInOutRowDto> rows, Func<StockInOutRowDto, decimal> qty) => ReportDocs.QtyTotal(rows, x => x.BaseUnitCode, qty);

    // ------------------------------------------------------------------ purchases by item

    public static ReportDocument PurchasesByTitle(PurchasesByTitleDto r, DocumentWords? words = null)
    {
        // Words default to English, as in the other builders.
        var w = words ?? DocumentWords.English;

        // In the total row, bills and net cost come from the report's own totals r.Bills and
        // r.Net, not from summing rows. Paid and free quantities go through QtyTotal keyed on base
        // unit. Cost per unit and supplier are blank.
        return new ReportDocument(
            w[ReportText.PurchasesByItem],
            w.Range(r.From, r.To),
            [new ReportFact(w[ReportText.Bills], Count(r.Bills)), new ReportFact(w[ReportText.Bought], Rs(r.Net))],
            [
                new ReportTable(null,
                [
                    Text(w[DocumentText.Item], 2.3f), Text(w[ReportText.Brand], 1f), Number(w[ReportText.Bills], 0.5f), Qty(w[ReportText.PaidQty], 0.6f),
                    Qty(w[ReportText.FreeQty], 0.6f), Money(w[ReportText.Cost], 0.8f), Money(w[ReportText.CostPerUnit], 0.7f), Text(w[ReportText.LastSupplier], 1.1f)
                ], r.Rows.Select(x => (IReadOnlyList<object?>)
                    [
                        Item(x.Title, x.Variant, x.Sku), x.Brand, x.Bills, x.PaidQty, x.FreeQty, x.Net, x.CostPerUnit,
                        x.LastSupplier
                    ]).ToList(), [(string?)w[DocumentText.TotalRow], null, r.Bills, ReportDocs.QtyTotal(r.Rows, x => x.BaseUnitCode, x => x.PaidQty), ReportDocs.QtyTotal(r.Rows, x => x.BaseUnitCode, x => x.FreeQty), r.Net, null, null]),
            ],
            w.Sentence(ReportText.PurchasesByItemNote), Words: ReportDocs.Keep(w));
    }

    // ------------------------------------------------------------------ sales by cashier

    public static ReportDocument SalesByCashier(SalesByCashierDto r, DocumentWords? words = null)
    {
        var w = words ?? DocumentWords.English;
        // Only the exact value "counter" turns the caption and first column into counters. Any
        // other By value reads as a cashier report.
        var counter = r.By == "counter";

        // In the total row, bills and net come from the report. Sales, discounts, return count and
        // returned value are summed from the rows. The average bill is left blank, since it is not
        // a sum.
        return new ReportDocument(
            w[counter ? ReportText.SalesByCounter : ReportText.SalesByCashier],
            w.Range(r.From, r.To),
            [new ReportFact(w[ReportText.Bills], Count(r.Bills)), new ReportFact(w[ReportText.NetSales], Rs(r.Net))],
            [
                new ReportTable(null,
                [
                    Text(w[counter ? ReportText.Counter : ReceiptText.Cashier], 1.6f), Number(w[ReportText.Bills], 0.6f), Money(w[ReportText.SalesBeforeReturns], 1f), Money(w[ReportText.Discounts], 1f), Number(w[ReportText.Returns], 0.6f),
                    Money(w[ReportText.Returned], 1f), Money(w[ReportText.NetSales], 1f), Money(w[ReportText.AverageBill], 1f)
                ], r.Rows.Select(x => (IReadOnlyList<object?>)
                    [
                        x.Name, x.Bills, x.Sales, x.Discounts, x.Returns, x.ReturnsTotal, x.Net, x.AverageBill
                    ]).ToList(), [(string?)w[DocumentText.TotalRow], r.Bills, r.Rows.Sum(x => x.Sales), r.Rows.Sum(x => x.Discounts), r.Rows.Sum(x => x.Returns), r.Rows.Sum(x => x.ReturnsTotal), r.Net, null]),
            ],
            w.Sentence(ReportText.SalesByCashierNote), Words: ReportDocs.Keep(w));
    }

    // ------------------------------------------------------------------ where prices moved

    /// <summary>The wire value as the page shows it: the till speaks the term it printed on the bill.</summary>
    public static string SourceText(string source) => source == "standard_price" ? "List price, discounted" : PriceSources.Text(source);

    /// <summary>
    /// The wire value as a printed report says it, in Urdu where the words are Urdu.
    /// </summary>
    public static string SourceText(string source, DocumentWords w) =>
        !w.HasUrdu ? SourceText(source)
        : w[source switch
        {
            "standard_price" => ReportText.ListPriceDiscounted,
            "customer_contract" => ReportText.ContractPrice,
            "tier_price" => ReportText.WholesalePrice,
            "derived_from_base_unit" => ReportText.FromTheUnitPrice,
            "manual_override" => ReportText.ChangedAtTheTill,
            "price_list" => ReportText.PriceList,
            "quantity_break" => ReportText.QuantityPrice,
            "promotion" => ReportText.Promotion,
            "order" => ReportText.PriceAgreedOnTheOrder,
            _ => ReportText.ListPrice,
        }];

    public static ReportDocument PriceChanges(PriceChangesDto r, DocumentWords? words = null)
    {
        // The note gets a leading "newest n of total" phrase only when fewer rows came back than
        // r.Total. For example, 200 rows of 1350 gives the phrase with "200" and "1,350". The
        // Lines fact always counts r.Total, so it covers lines the table does not show.
        var w = words ?? DocumentWords.English;

        // Named for what it is: the newest sales-time exceptions, not every price that moved.
        var note = (r.Rows.Count < r.Total ? w.Phrase(ReportText.NewestLines, r.Rows.Count.ToString("#,##0", CultureInfo.InvariantCulture), r.Total.ToString("#,##0", CultureInfo.InvariantCulture)) + " " : string.Empty)
                   + w.Sentence(ReportText.PriceChangesNote);

        // The by-source table has a total row from the report's totals. The lines table has none.
        // In a line, a below-cost marker follows the price source, a zero discount is blank, and
        // the reason falls back to PriceNote when DiscountReason is null.
        return new ReportDocument(
            w[ReportText.PriceChanges],
            w.Range(r.From, r.To),
            [
                new ReportFact(w[ReportText.Lines], Count(r.Total)), new ReportFact(w[ReportText.Discounts], Rs(r.Discounts)), new ReportFact(w[ReportText.GivenOffListPrices], Rs(r.Given)),
                new ReportFact(w[ReportText.SoldBelowCost], Count(r.BelowCost))
            ],
            [
                new ReportTable(w[ReportText.ByPriceSource],
                [
                    Text(w[ReportText.Price], 1.6f), Number(w[ReportText.Lines], 0.6f), Money(w[ReportText.Discounts], 1f), Money(w[ReportText.GivenOffList], 1f)
                ], r.BySource.Select(x => (IReadOnlyList<object?>)
                    [
                        SourceText(x.PriceSource, w), x.Lines, x.Discount, x.Given
                    ]).ToList(), [(string?)w[DocumentText.TotalRow], r.Total, r.Discounts, r.Given]),

                new ReportTable(w[ReportText.Lines],
                [
                    When(w[ReceiptText.Date]), Text(w[DocumentText.BillColumn], 1f), Text(w[ReceiptText.Cashier], 0.9f), Text(w[DocumentText.Item], 2f), Text(w[ReceiptText.Qty], 0.6f), Money(w[ReportText.ListPrice], 0.8f),
                    Money(w[ReportText.SoldAt], 0.8f), Text(w[ReportText.PriceFrom], 1.1f), Money(w[ReceiptText.Discount], 0.8f), Text(w[ReceiptText.Reason], 1.2f), Money(w[ReportText.Given], 0.8f)
                ], r.Rows.Select(x => (IReadOnlyList<object?>)
                    [
                        (object?)x.BusinessDate, x.Number, x.Cashier, x.Description + " · " + x.Sku,
                        Fmt.Qty(x.Qty) + " " + x.UnitCode, x.ListPrice, x.UnitPrice, SourceText(x.PriceSource, w) + (x.BelowCost ? " · " + w[ReportText.BelowCost] : string.Empty), x.Discount == 0 ? null : x.Discount,
                        x.DiscountReason ?? x.PriceNote, x.Given
                    ]).ToList()),
            ],
            note, Words: ReportDocs.Keep(w));
    }

    // ------------------------------------------------------------------ near expiry

    /// <summary>"3 days left", "expires tomorrow", "2 days ago" - the same wording the near-expiry list gives the reader.</summary>
    public static string DaysWords(int daysLeft, DocumentWords w) => !w.HasUrdu
        ? NearExpiryRow.DaysWords(daysLeft)
        : daysLeft switch
        {
            < -1 => w.Phrase(ReportText.ExpiredDaysAgo, (-daysLeft).ToString(CultureInfo.InvariantCulture)),
            -1 => w[ReportText.ExpiredYesterday],
            0 => w[ReportText.ExpiresToday],
            1 => w[ReportText.ExpiresTomorrow],
            _ => w.Phrase(ReportText.DaysLeft, daysLeft.ToString(CultureInfo.InvariantCulture)),
        };

    /// <summary>
    /// One row is built per dated batch. Items with no known expiry appear only as the count in the
    /// third fact, never as table rows.
    /// </summary>
    public static ReportDocument NearExpiry(NearExpiryDto r, DocumentWords? words = null)
    {
        // Words default to English, as in the other builders.
        var w = words ?? DocumentWords.English;

        // The item cell appends " · places" when Places is set. The When column is the DaysWords
        // text for DaysLeft, so it reads the same as the on-screen near-expiry list.
        return new ReportDocument(
            w[ReportText.NearExpiry],
            w.Phrase(ReportText.WithinDaysOrExpired, r.Days.ToString(CultureInfo.InvariantCulture)) + " · " + AsOf(r.AsOf, w, lower: true),
            [new ReportFact(w[ReportText.Dates], Count(r.Rows.Count)), new ReportFact(w[ReportText.AlreadyExpired], Count(r.Expired)), new ReportFact(w[ReportText.NoKnownDate], Count(r.Unknown.Count))],
            [
                new ReportTable(null,
                [
                    Text(w[DocumentText.Item], 2.4f), When(w[ReportText.ExpiryDate]), Text(w[ReportText.Batch], 0.8f), Text(w[ReportText.When], 1f), Qty(w[ReportText.InStock], 0.8f), Text(w[ReportText.Unit], 0.5f),
                    Text(w[ReportText.ReceivedOn], 1f)
                ], r.Rows.Select(x => (IReadOnlyList<object?>)
                    [
                        Item(x.Title, x.Variant, x.Sku) + (x.Places is { } p ? " · " + p : string.Empty), x.ExpiryDate, x.BatchNo, DaysWords(x.DaysLeft, w), x.EstimatedQty,
                        x.BaseUnitCode, x.ReceiptNumber
                    ]).ToList()),
            ],
            w.Sentence(ReportText.NearExpiryNote), Words: ReportDocs.Keep(w));
    }

    // ------------------------------------------------------------------ missed sales

    public static ReportDocument MissedSales(MissedSalesDto r, DocumentWords? words = null)
    {
        // Words default to English, as in the other builders.
        var w = words ?? DocumentWords.English;

        // Times asked is the report's Total, while different things is the row count. A zero
        // quantity is left blank, and price uses a plain Number column rather than Money.
        return new ReportDocument(
            w[ReportText.MissedSales],
            w.Range(r.From, r.To),
            [new ReportFact(w[ReportText.TimesAsked], Count(r.Total)), new ReportFact(w[ReportText.DifferentThings], Count(r.Rows.Count))],
            [
                new ReportTable(null,
                [
                    Text(w[ReportText.AskedFor], 2.4f), Text(w[ReportText.Sku], 1f), Number(w[ReportText.Times], 0.5f), Qty(w[ReceiptText.Qty], 0.6f), Number(w[ReportText.OutOfStock], 0.7f), Number(w[ReportText.NotKept], 0.7f),
                    Number(w[ReportText.Price], 0.5f), When(w[ReportText.LastAsked])
                ], r.Rows.Select(x => (IReadOnlyList<object?>)[x.Text, x.Sku, x.Times, x.Qty == 0 ? null : x.Qty, x.OutOfStock, x.NotStocked, x.Price, x.LastAskedOn]).ToList()),
            ],
            w.Sentence(ReportText.MissedSalesNote), Words: ReportDocs.Keep(w));
    }

    // ------------------------------------------------------------------ discarded held bills

    public static ReportDocument DiscardedHeldBills(DiscardedHeldBillsDto r, DocumentWords? words = null)
    {
        // Words default to English, as in the other builders.
        var w = words ?? DocumentWords.English;

        // The "by the shop's rule" fact counts held bills whose DiscardHow is exactly "automatic".
        // In a row, a missing close time is blank, and items read "Title x qty" joined by commas.
        // An approver is added in brackets after the discarder, and a later sale number after the
        // reason.
        return new ReportDocument(
            w[ReportText.DiscardedHeldBills],
            w.Range(r.From, r.To),
            [new ReportFact(w[ReportText.Discarded], Count(r.Items.Count)), new ReportFact(w[ReportText.Value], Rs(r.Value)), new ReportFact(w[ReportText.ByTheShopsRule], Count(r.Items.Count(i => i.DiscardHow == "automatic")))],
            [
                new ReportTable(null,
                [
                    Text(w[ReportText.Discarded], 1f), Text(w[ReportText.Counter], 0.5f), Text(w[ReportText.CustomerAndNote], 1.5f), Text(w[ReceiptText.Items], 2.2f), Money(w[ReportText.Value], 0.8f), Text(w[ReportText.HeldBy], 0.8f),
                    Text(w[ReportText.DiscardedBy], 1f), Text(w[ReportText.Why], 1.6f)
                ], r.Items.Select(i => (IReadOnlyList<object?>)[i.ClosedAtUtc is { } closedAt ? Fmt.LocalTime(closedAt) : (string?)null, i.CounterCode, i.CustomerName + (i.Note is { } note ? " (" + note + ")" : string.Empty),
                    string.Join(", ", i.Lines.Select(l => l.Title + " x " + Fmt.Qty(l.Qty))), i.Value, i.HeldBy, (i.DiscardedBy ?? string.Empty) + (i.ApprovedBy is { } who ? " (" + w.Phrase(ReportText.ApprovedByName, who) + ")" : string.Empty), (i.DiscardReason ?? string.Empty) + (i.SaleNumber is { } sold ? " " + w.Phrase(ReportText.LaterSoldAs, sold) : string.Empty)]).ToList()),
            ],
            w.Sentence(ReportText.DiscardedHeldBillsNote), Words: ReportDocs.Keep(w));
    }

    // ------------------------------------------------------------------ stock counts

    public static string CountStatus(string status) => CountStatus(status, DocumentWords.English);

    /// <summary>
    /// Three known statuses map to translated words. Any other status goes to ReportDocs.Words, so
    /// a new server status still prints something.
    /// </summary>
    public static string CountStatus(string status, DocumentWords w) => status switch
    {
        "counting" => w[ReportText.Counting],
        "posted" => w[ReportText.Posted],
        "cancelled" => w[ReportText.Cancelled],
        _ => ReportDocs.Words(status),
    };

    /// <summary>
    /// Words default to English in this overload too, via the caller or the fallback below.
    /// </summary>
    public static ReportDocument StockCounts(IReadOnlyList<StockCountDto> counts, string filter, DocumentWords? words = null)
    {
        // Words default to English, as in the other builders.
        var w = words ?? DocumentWords.English;

        // An empty filter reads as "latest sheets". The found and missing facts sum gain and loss
        // over every sheet passed in, whatever its status, including sheets still being counted.
        return new ReportDocument(
            w[ReportText.StockCounts],
            filter.Length == 0 ? w[ReportText.LatestSheets] : filter,
            [
                new ReportFact(w[ReportText.Sheets], Count(counts.Count)), new ReportFact(w[ReportText.Found], Rs(counts.Sum(c => c.GainValue))), new ReportFact(w[ReportText.Missing], Rs(counts.Sum(c => c.LossValue)))
            ],
            [
                new ReportTable(null,
                [
                    Text(w[ReportText.Sheet], 1f), Text(w[ReportText.Name], 1.6f), Text(w[ReportText.Place], 0.9f), Text(w[ReportText.Status], 0.7f), Text(w[ReportText.Started], 1f), Number(w[ReportText.Lines], 0.6f),
                    Number(w[ReportText.CountedItems], 0.6f), Number(w[ReportText.Differ], 0.6f), Money(w[ReportText.Found], 1f), Money(w[ReportText.Missing], 1f)
                ], counts.Select(c => (IReadOnlyList<object?>)
                    [
                        c.Number, c.Name, c.Location, CountStatus(c.Status, w), Fmt.LocalTime(c.CreatedAtUtc), c.Lines, c.Counted,
                        c.WithVariance, c.GainValue, c.LossValue
                    ]).ToList()),
            ], Words: ReportDocs.Keep(w));
    }

    public static ReportDocument StockCount(StockCountDto c, IReadOnlyList<StockCountLineDto> lines, DocumentWords? words = null, DateTime? printedAtUtc = null)
    {
        // Words default to English, as in the other builders.
        var w = words ?? DocumentWords.English;
        // Only the exact status "counting" counts as open. Posted, cancelled or any other status
        // is treated as closed.
        var open = c.Status == "counting";
        // Status and "counted of lines" always come first. For example, 40 counted of 120 lines
        // fills the CountedOf phrase with "40" and "120".
        List<ReportFact> facts =
        [
            new ReportFact(w[ReportText.Status], CountStatus(c.Status, w)),
            new ReportFact(w[ReportText.Lines], w.Phrase(ReportText.CountedOf, c.Counted.ToString(CultureInfo.InvariantCulture), c.Lines.ToString(CultureInfo.InvariantCulture)))
        ];

        // A sheet still being counted gets the time it was printed, since its numbers can still change; only a
        // closed sheet shows what was found and what was missing.
        if (open && printedAtUtc is { } printed)
        {
            // The printed time is added only for an open sheet, and only when the caller passes
            // one.
            facts.Add(new ReportFact(w[ReportText.PrintedAt], Fmt.LocalTime(printed)));
        }

        // Found and missing values appear only on a closed sheet, after status and lines.
        if (!open)
        {
            facts.Add(new ReportFact(w[ReportText.Found], Rs(c.GainValue)));
            facts.Add(new ReportFact(w[ReportText.Missing], Rs(c.LossValue)));
        }

        // Each count line shows book quantity now, the counted quantity, book quantity at count
        // time, and the variance. A zero value is left blank.
        var table = new ReportTable(null,
        [
            Text(w[DocumentText.Item], 2.4f), Text(w[ReportText.Sku], 1f), Text(w[ReportText.Unit], 0.5f), Qty(w[ReportText.OnRecord], 0.7f), Qty(w[ReportText.CountedQty], 0.7f), Qty(w[ReportText.AtCount], 0.7f),
            Qty(w[ReportText.Difference], 0.7f), Money(w[ReportText.Value], 1f)
        ], lines.Select(l => (IReadOnlyList<object?>)
            [
                l.Description, l.Sku, l.BaseUnitCode, l.BookNow, l.Counted, l.BookAtCount,
                l.Variance, l.Value == 0 ? null : l.Value
            ]).ToList());

        // The place is one of the parts of the scope line built below.
        var location = c.Location;
        // The caption is the count-sheet phrase around the sheet's name.
        string subject = w.Phrase(ReportText.CountSheet, c.Name);
        // Number, place, who started it, and when and by whom it was posted.
        var bag = string.Join(" · ", new[] { c.Number, location, c.CreatedBy is { } by ? w.Phrase(ReportText.StartedBy, by) : null,
            c.PostedAtUtc is { } at ? w.Phrase(ReportText.PostedAt, Fmt.LocalTime(at)) + (c.PostedBy is { } who ? " " + w.Phrase(ReportText.ByName, who) : string.Empty) : null }
            .Where(x => x is not null));
        // An open sheet carries the counting note; a closed one its reason.
        var note = open ? w.Sentence(ReportText.CountSheetNote) : c.Reason;
        // There is a single table, plus the note chosen above. On a closed sheet, that note is the
        // sheet's Reason and may be null.
        return new ReportDocument(subject, bag, facts, [table], note, Words: ReportDocs.Keep(w));
    }

    // ------------------------------------------------------------------ transfers

    /// <summary>One row of the transfers list: kind, route, status, and what the books show for it.</summary>
    public sealed record TransferRow(string When, string Number, string Kind, string From, string To, string Status, int Lines, decimal? Value);

    /// <summary>
    /// One line of a transfer. <paramref name="BaseUnitCode"/> is the code the quantity total adds up by; null is a
    /// line with no base unit to total against.
    /// </summary>
    public sealed record TransferLine(string Item, string Sku, string QtyText, decimal BaseQty, decimal Value, string ReceivedText, string? BaseUnitCode);

    /// <summary>
    /// The caller supplies rows already turned into display text, along with the count of transfers
    /// still waiting to be counted in.
    /// </summary>
    public static ReportDocument Transfers(IReadOnlyList<TransferRow> rows, string filter, int waiting, DocumentWords? words = null)
    {
        // Words default to English, as in the other builders.
        var w = words ?? DocumentWords.English;

        // The filter becomes the scope line as given, even when empty, with no fallback wording.
        // The transfer count is grouped ("1,250"), while the waiting count uses plain digits. A
        // null Value leaves its money cell empty.
        return new ReportDocument(
            w[ReportText.Transfers],
            filter,
            [new ReportFact(w[ReportText.Transfers], rows.Count.ToString("#,##0", CultureInfo.InvariantCulture)),
            new ReportFact(w[ReportText.WaitingToBeCountedIn], waiting.ToString(CultureInfo.InvariantCulture))],
            [
                new ReportTable(null,
                [
                    new ReportColumn(w[ReportText.When], ColumnKind.Text, 1f), new ReportColumn(w[ReportText.Number], ColumnKind.Text, 1f), new ReportColumn(w[DocumentText.Kind], ColumnKind.Text, 0.9f),
                    new ReportColumn(w[ReportText.From], ColumnKind.Text, 1.2f), new ReportColumn(w[ReportText.To], ColumnKind.Text, 1.2f), new ReportColumn(w[ReportText.Status], ColumnKind.Text, 0.8f),
                    new ReportColumn(w[ReportText.Lines], ColumnKind.Number, 0.5f), new ReportColumn(w[ReportText.Value], ColumnKind.Money, 0.8f)
                ],
                rows.Select(r => (IReadOnlyList<object?>)[r.When, r.Number, r.Kind, r.From, r.To, r.Status, r.Lines, r.Value]).ToList()),
            ],
            w.Sentence(ReportText.TransfersNote), Words: ReportDocs.Keep(w));
    }

    /// <summary>
    /// The caller builds the facts and lines, and this method only lays them out under translated
    /// headers.
    /// </summary>
    public static ReportDocument Transfer(string number, string kindAndStatus, IReadOnlyList<ReportFact> facts, IReadOnlyList<TransferLine> lines, DocumentWords? words = null)
    {
        // Words default to English, as in the other builders.
        var w = words ?? DocumentWords.English;

        // The total row blanks the item, SKU, Qty text and Received cells, and always sums Value.
        // Base quantity is totalled by unit when every line has a unit. Failing that, a single
        // line shows its own BaseQty. For example, two lines where one has no unit leave the total
        // blank. An empty list passes the All test, so QtyTotal gets no lines.
        return new ReportDocument(
            w.Phrase(ReportText.TransferNumber, number),
            kindAndStatus,
            facts,
            [
                new ReportTable(null,
                [
                    new ReportColumn(w[DocumentText.Item], ColumnKind.Text, 2.4f), new ReportColumn(w[ReportText.Sku], ColumnKind.Text, 1f), new ReportColumn(w[ReceiptText.Qty], ColumnKind.Text, 0.8f),
                    new ReportColumn(w[ReportText.BaseQty], ColumnKind.Quantity, 0.7f), new ReportColumn(w[ReportText.Value], ColumnKind.Money, 0.8f), new ReportColumn(w[ReportText.Received], ColumnKind.Text, 1f)
                ],
                lines.Select(l => (IReadOnlyList<object?>)[l.Item, l.Sku, l.QtyText, l.BaseQty, l.Value, l.ReceivedText]).ToList(),
                // A quantity total only where every line has a base unit, or where there is just the one line.
                [(string?)w[DocumentText.TotalRow], null, null,
                    lines.All(l => l.BaseUnitCode is not null) ? ReportDocs.QtyTotal(lines, l => l.BaseUnitCode, l => l.BaseQty)
                        : lines.Count == 1 ? lines[0].BaseQty : null,
                    lines.Sum(l => l.Value), null]),
            ],
            Words: ReportDocs.Keep(w));
    }
}
