/*
 * Builds printable report documents from the data the API returns. The covered reports include
 * supplier and customer lists, purchases, shifts and X/Z reports, the cash book, stock movements
 * and adjustments, daily sales, profit and loss, stock value, aging, brand and sales analytics.
 * Each builder resolves its words, defaulting to English, and then assembles title, subtitle,
 * facts, tables and an optional note into a ReportDocument. Every table row is an object array
 * whose order must match its column list, and each total row follows the same order. Shared
 * helpers such as Tender, SettlementText, MovementText, MovementType and QtyTotal turn codes and
 * quantities into printed text for several builders, and most of them are public so other callers
 * print the same wording. The class is static and keeps no state of its own.
 */
using System.Globalization;
using PriveLio.Contracts.V1;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

/// <summary>
/// The bridge from the shapes the API serves to the one report format the
/// back office prints, so the column kinds and widths live in one place.
/// </summary>
public static class ReportDocs
{
    /// <summary>
    /// Facts are plain strings, so their amounts are formatted here with the currency prefix. Table
    /// money cells instead carry the raw decimal and are left to the column's Money kind.
    /// </summary>
    private static string Rs(decimal amount) => "Rs " + Fmt.Money(amount);

    /// <summary>Bilingual words the document prints with, or none at all.</summary>
    internal static DocumentWords? Keep(DocumentWords w) => w.HasUrdu ? w : null;

    /// <summary>A tender's name, in Urdu too when the words carry it.</summary>
    internal static string Tender(TenderDto? tender, DocumentWords w) => tender is not { } t ? "—" : w.HasUrdu ? w.Tender(t) : Fmt.Tender(t);

    /// <summary>
    /// Day, month and four-digit year joined by hyphens. The invariant culture keeps the digits and
    /// separators the same whatever the machine's locale is.
    /// </summary>
    private static string Date(DateOnly d) => d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture);

    /// <summary>
    /// English-only wording of a date span: no bound, one bound, or both. A span whose two ends are
    /// the same day collapses to a single date. The bilingual builders call w.Range instead.
    /// </summary>
    public static string Range(DateOnly? from, DateOnly? to) => (from, to) switch
    {
        (null, null) => "All dates",
        ({ } a, { } b) when a == b => Date(a),
        ({ } a, { } b) => $"{Date(a)} to {Date(b)}",
        ({ } a, _) => $"From {Date(a)}",
        (_, { } b) => $"Up to {Date(b)}",
    };

    /// <summary>A closed set of codes shown as a word — "on_hand" reads as "On hand".</summary>
    public static string Words(string code)
        => code.Length == 0 ? code : char.ToUpperInvariant(code[0]) + code[1..].Replace('_', ' ');

    /// <summary>
    /// A column helper where the width is a relative weight against the other columns. It defaults
    /// to 1, and values like 2 or .6f make a column wider or narrower.
    /// </summary>
    private static ReportColumn Text(string header, float width = 1) => new(header, ColumnKind.Text, width);
    /// <summary>
    /// Money columns always take weight 1, so callers who need another width construct the
    /// ReportColumn directly.
    /// </summary>
    private static ReportColumn Money(string header) => new(header, ColumnKind.Money, 1);
    /// <summary>
    /// Date columns default to the English header "Date", but every builder here passes a
    /// translated header.
    /// </summary>
    private static ReportColumn When(string header = "Date") => new(header, ColumnKind.Date, 1);

    /// <summary>
    /// The account statement has its own builder. This entry point only forwards to it, so the
    /// options and words reach StatementReport.Build unchanged.
    /// </summary>
    public static ReportDocument Statement(StatementDto s, StatementOptions? options = null, DocumentWords? words = null)
    {
        // Passes through a null options or words value as given, leaving the default choice to the
        // builder.
        return StatementReport.Build(s, options, words);
    }

    /// <summary>Zero stays out of a register: a purchase without a discount carries no discount line.</summary>
    private static decimal? Nonzero(decimal d) => d == 0 ? null : d;

    // ---- Register lists ---------------------------------------------------

    public static ReportDocument Suppliers(SupplierListDto list, string filter, DocumentWords? words = null)
    {
        // A null words value falls back to English. Keep(w) at the end attaches the words to the
        // document only when they carry Urdu.
        var w = words ?? DocumentWords.English;
        // Three list-wide totals become facts. Each supplier row then lists name, contact, phone,
        // balance owed, advance and open claims, in the same order as the six columns.
        return new ReportDocument(
            w[ReportText.Suppliers], filter,
            new[]
            {
                new ReportFact(w[DocumentText.ShopOwes], Rs(list.Payable)),
                new ReportFact(w[ReportText.AdvancesWithSuppliers], Rs(list.Advances)),
                new ReportFact(w[ReportText.OpenReturnClaims], Rs(list.OpenClaims)),
            },
            new[]
            {
                new ReportTable(null,
                    new[]
                    {
                        Text(w[ReportText.Supplier], 2),
                        Text(w[ReportText.Contact], 1.4f),
                        Text(w[ReportText.Phone]),
                        Money(w[ReportText.WeOwe]), Money(w[ReportText.Advance]), Money(w[ReportText.Claims]),
                    },
                    list.Items.Select(s => (IReadOnlyList<object?>)new object?[]
                        { s.Name, s.ContactPerson, s.Phone, s.Balance, s.Advance, s.OpenClaims }).ToList()),
            }, Words: Keep(w));
    }

    /// <summary>
    /// Same shape as the supplier list, but for khata customers, with a receivable and an advances
    /// fact.
    /// </summary>
    public static ReportDocument Customers(CustomerListDto list, string filter, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The Type cell is translated through ReportText.Kind in bilingual mode. Otherwise the raw
        // code is turned into a word by Words, so "on_hand" would print as "On hand". The credit
        // column shows LimitInForce.
        return new ReportDocument(
            w[ReportText.KhataCustomers], filter,
            new[]
            {
                new ReportFact(w[ReportText.UdhaarToCollect], Rs(list.Receivable)),
                new ReportFact(w[ReportText.AdvancesHeld], Rs(list.Advances)),
            },
            new[]
            {
                new ReportTable(null,
                    new[]
                    {
                        Text(w[ReceiptText.Customer], 2), Text(w[ReportText.Code], .7f), Text(w[ReportText.Phone]), Text(w[ReportText.Type], .8f),
                        Money(w[ReportText.CreditLimit]), Money(w[ReportText.Owes]), Money(w[ReportText.Advance]),
                    },
                    list.Items.Select(c => (IReadOnlyList<object?>)new object?[]
                    {
                        c.Name, c.Code, c.Phone, w.HasUrdu ? ReportText.Kind(c.Kind, w) : Words(c.Kind), c.LimitInForce, c.Balance, c.Advance,
                    }).ToList()),
            }, Words: Keep(w));
    }

    /// <summary>
    /// Lists purchase bills with a count fact and money facts taken from the list's own totals.
    /// </summary>
    public static ReportDocument Purchases(PurchaseListDto list, string filter, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The facts come from list-wide figures in the DTO, while the footer row sums only the
        // items in this list and is labelled as this page. The two can therefore differ when the
        // list is paged. The Bills fact writes the count with invariant digits.
        return new ReportDocument(
            w[ReportText.Purchases], filter,
            new[]
            {
                new ReportFact(w[ReportText.Bills], list.Total.ToString(CultureInfo.InvariantCulture)),
                new ReportFact(w[DocumentText.Billed], Rs(list.BilledTotal)),
                new ReportFact(w[ReportText.PaidWithTheBills], Rs(list.PaidAtReceipt)),
                new ReportFact(w[ReportText.StillDue], Rs(list.Due)),
            },
            new[]
            {
                new ReportTable(null,
                    new[]
                    {
                        When(w[ReceiptText.Date]), Text(w[DocumentText.BillColumn], 1.2f), Text(w[ReportText.Supplier], 2), Text(w[ReportText.TheirBillNo]),
                        new(w[ReportText.Lines], ColumnKind.Count, .5f), Money(w[DocumentText.Total]), Money(w[DocumentText.Paid]), Money(w[DocumentText.Due]),
                    },
                    list.Items.Select(p => (IReadOnlyList<object?>)new object?[]
                        { p.BusinessDate, p.Number, p.SupplierName, p.SupplierInvoiceNo, p.LineCount, p.Total, p.PaidAtReceipt, p.Due }).ToList(),
                    new object?[] { w[ReportText.ThisPage], null, null, null, list.Items.Sum(p => p.LineCount), list.Items.Sum(p => p.Total), list.Items.Sum(p => p.PaidAtReceipt), list.Items.Sum(p => p.Due) }),
            }, Words: Keep(w));
    }

    /// <summary>
    /// One purchase bill, with facts, an items table, an optional settlements table and a subtitle.
    /// </summary>
    public static ReportDocument Purchase(PurchaseDto p, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The supplier's own bill number prints as a dash when it is missing.
        var facts = new List<ReportFact>
        {
            new(w[ReportText.Supplier], p.SupplierName),
            new(w[ReportText.TheirBillNo], p.SupplierInvoiceNo ?? "—"),
            new(w[DocumentText.Total], Rs(p.Total)),
            new(w[ReportText.StillDue], Rs(p.Due)),
        };

        // Each line shows description with SKU, unit, quantity, free quantity, cost, discount and
        // net. A zero free quantity or discount becomes null so its cell stays blank. In the total
        // row, free quantities are totalled only over lines that have some. With no free lines at
        // all, QtyTotal then returns null and the cell is blank rather than showing 0.
        var tables = new List<ReportTable>
        {
            new(w[ReceiptText.Items],
                new[]
                {
                    Text(w[DocumentText.Item], 2.4f), Text(w[ReportText.Unit], .6f), new(w[ReceiptText.Qty], ColumnKind.Quantity, .6f), new(w[ReportText.Free], ColumnKind.Quantity, .6f),
                    Money(w[ReportText.UnitCost]), Money(w[ReceiptText.Discount]), Money(w[ReportText.Net]),
                },
                p.Lines.Select(l => (IReadOnlyList<object?>)new object?[]
                {
                    $"{l.Description} ({l.Sku})", l.UnitCode, l.Qty, l.FreeQty == 0 ? null : l.FreeQty, l.UnitCost, Nonzero(l.Discount), l.Net,
                }).ToList(),
                new object?[]
                {
                    w[DocumentText.TotalRow], null, QtyTotal(p.Lines, l => l.UnitCode, l => l.Qty), QtyTotal(p.Lines.Where(l => l.FreeQty != 0), l => l.UnitCode, l => l.FreeQty),
                    null, p.DiscountTotal, p.Total,
                }),
        };

        // The pattern is false both for a null list and for an empty one, so a bill with nothing
        // paid against it gets no second table.
        if (p.Settlements is { Count: > 0 } settlements)
        {
            // Each settlement row shows date, document, how it was paid (through SettlementText)
            // and amount. The footer sums the amounts of the listed settlements.
            tables.Add(new ReportTable(w[ReportText.PaidAgainstThisBill],
                new[] { When(w[ReceiptText.Date]), Text(w[DocumentText.Document], 1.2f), Text(w[ReportText.How]), Money(w[DocumentText.Amount]) },
                settlements.Select(s => (IReadOnlyList<object?>)new object?[]
                    { s.Date, s.DocumentNumber, SettlementText(s.SourceType, w), s.Amount }).ToList(),
                new object?[] { w[DocumentText.TotalRow], null, null, settlements.Sum(s => s.Amount) }));
        }

        // The business date always leads. The staff name and purchase order number are appended
        // with " · " only when present, so a bill with neither shows just the date.
        string subtitle = Date(p.BusinessDate)
            + (p.StaffName is not null ? " · " + w.Phrase(ReportText.EnteredBy, p.StaffName) : string.Empty)
            + (p.PurchaseOrderNumber is not null ? " · " + w.Phrase(ReportText.Against, p.PurchaseOrderNumber) : string.Empty);

        // The bill's notes become the document note.
        return new ReportDocument(w.Phrase(ReportText.PurchaseNumber, p.Number), subtitle, facts, tables, p.Notes, Words: Keep(w));
    }

    /// <summary>
    /// English wording for callers that print outside a document.
    /// </summary>
    public static string SettlementText(string sourceType) => SettlementText(sourceType, DocumentWords.English);

    /// <summary>One settlement row's meaning as a word.</summary>
    public static string SettlementText(string sourceType, DocumentWords w) => sourceType switch
    {
        "paid_with_bill" => w[ReportText.PaidWithTheBill],
        "supplier_payment" => w[ReportText.PaymentToSupplier],
        "customer_receipt" => w[ReportText.PaymentReceived],
        "supplier_credit" or "supplier_credit_note" => w[ReportText.SuppliersCreditNote],
        "sale_return" => w[ReportText.Return],
        "sale_void" => w[ReportText.VoidedBill],
        "opening_balance" => w[ReportText.OpeningBalanceCorrection],
        _ => Words(sourceType),
    };

    /// <summary>
    /// Lists shifts with no facts and one wide table.
    /// </summary>
    public static ReportDocument Shifts(IReadOnlyList<ShiftDto> shifts, string filter, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // Open and close times are converted with Fmt.LocalTime. A shift with no close time shows
        // the word for "Open" in that column. Cash figures pass through as they are, so nullable
        // values on an open shift leave blank cells.
        return new ReportDocument(
            w[ReportText.Shifts], filter,
            Array.Empty<ReportFact>(),
            new[]
            {
                new ReportTable(null,
                    new[]
                    {
                        Text(w[ReportText.Shift], 1.3f), Text(w[ReceiptText.Cashier]), Text(w[ReportText.Counter], .6f), new(w[ReportText.Opened], ColumnKind.Text, 1.1f), new(w[ReportText.Closed], ColumnKind.Text, 1.1f),
                        Money(w[ReportText.OpeningCash]), Money(w[ReportText.Expected]), Money(w[ReportText.Counted]), Money(w[ReportText.ShortOver]),
                    },
                    shifts.Select(s => (IReadOnlyList<object?>)new object?[]
                    {
                        s.Number, s.StaffName, s.CounterCode, Fmt.LocalTime(s.OpenedAtUtc),
                        s.ClosedAtUtc is { } c ? Fmt.LocalTime(c) : w[ReportText.Open], s.OpeningFloat, s.ExpectedCash, s.CountedCash, s.Variance,
                    }).ToList()),
            }, w.Sentence(ReportText.ShiftsNote), Words: Keep(w));
    }

    /// <summary>The printed X and Z: figures the staff see filled in at the till.</summary>
    public static ReportDocument ShiftReport(ShiftReportDto r, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The shift record carries the cash figures and status, while the report record carries
        // the sales, returns, voids and tender breakdowns.
        var s = r.Shift;
        // Only the exact status "closed" counts as closed. Any other status is printed as a
        // running X report.
        var closed = s.Status == "closed";

        // Each fact pairs a count with its money total, for example "12 · Rs 8,400".
        var facts = new List<ReportFact>
        {
            new(w[ReportText.Bills], $"{s.SalesCount} · {Rs(r.SalesTotal)}"),
            new(w[ReportText.Returns], $"{r.ReturnsCount} · {Rs(r.ReturnsTotal)}"),
        };
        // Voids show only on a shift that had any.
        if (r.VoidsCount > 0)
        {
            // Voids get a fact only when the count is above zero, so a shift with none shows no
            // voids fact.
            facts.Add(new(w[DocumentText.Voided], $"{r.VoidsCount} · {Rs(r.VoidsTotal)}"));
        }
        // Expected, counted and difference only mean something once the drawer is counted, so they
        // appear only on a closed shift.
        if (closed)
        {
            // A missing expected figure prints as Rs 0 rather than leaving a gap.
            facts.Add(new(w[ReportText.ExpectedCash], Rs(s.ExpectedCash ?? 0)));
            // A missing counted figure likewise prints as Rs 0.
            facts.Add(new(w[ReportText.Counted], Rs(s.CountedCash ?? 0)));
            // The label carries the sign and the amount is absolute. For example, a variance of
            // -150 prints as Short with Rs 150 and +40 prints as Over with Rs 40. A zero or null
            // variance takes the Difference label with Rs 0.
            facts.Add(new(s.Variance < 0 ? w[ReportText.Short] : s.Variance > 0 ? w[ReportText.Over] : w[ReportText.Difference], Rs(Math.Abs(s.Variance ?? 0))));
        }

        // Tables are added in print order: tenders, then the drawer, then other cash.
        var tables = new List<ReportTable>();

        // Rows cover the distinct tenders seen in either list, using the tender type's own
        // equality, so a tender that only refunded still gets a row. For example, cash collected
        // 1,000 and 500 and refunded 200 gives 1,500, 200 and 1,300. The footer repeats the same
        // sums over all tenders.
        tables.Add(new ReportTable(w[ReportText.CollectedLessRefunds],
            new[] { Text(w[ReportText.Tender], 1.6f), Money(w[ReportText.Collected]), Money(w[ReportText.Refunded]), Money(w[ReportText.Net]) },
            r.Collected.Select(c => c.Tender).Union(r.Refunded.Select(c => c.Tender))
                .Select(t =>
                {
                    // Sums every collected entry for this tender, since a tender may appear more
                    // than once in the list.
                    var got = r.Collected.Where(c => c.Tender == t).Sum(c => c.Amount);
                    // Sums the refunds for the same tender. The result is zero when the tender
                    // only collected.
                    var back = r.Refunded.Where(c => c.Tender == t).Sum(c => c.Amount);
                    // Net is collected less refunded, matching the column order tender, collected,
                    // refunded, net.
                    return (IReadOnlyList<object?>)new object?[] { Tender(t, w), got, back, got - back };
                }).ToList(),
            new object?[]
            {
                w[DocumentText.TotalRow], r.Collected.Sum(c => c.Amount), r.Refunded.Sum(c => c.Amount),
                r.Collected.Sum(c => c.Amount) - r.Refunded.Sum(c => c.Amount),
            }));

        // The drawer working needs both a closed shift and a cash summary. The footer shows the
        // shift's own ExpectedCash rather than a sum of the lines above it.
        if (closed && s.Summary is { } sum)
        {
            // The first column has an empty header because its cells are the labels DrawerLines
            // produces.
            tables.Add(new ReportTable(w[ReportText.CashDrawer],
                new[] { Text(string.Empty, 2), Money(w[DocumentText.Amount]) },
                DrawerLines(s, sum, w).Select(l => (IReadOnlyList<object?>)new object?[] { l.Label, l.Amount }).ToList(),
                new object?[] { w[ReportText.ExpectedInDrawer], s.ExpectedCash }));
        }
        // The other-cash table appears only when there are lines to show.
        if (r.CashLines.Count > 0)
        {
            // Nonzero leaves the unused side of each line blank, so a line shows either money in
            // or money out.
            tables.Add(new ReportTable(w[ReportText.OtherCashInOut],
                new[] { new ReportColumn(w[ReportText.Time], ColumnKind.Text, .9f), Text(w[DocumentText.Document], 1.1f), Text(w[DocumentText.Details], 2), Money(w[DocumentText.MoneyIn]), Money(w[DocumentText.MoneyOut]) },
                r.CashLines.Select(l => (IReadOnlyList<object?>)new object?[] { Fmt.LocalTime(l.PostedAtUtc), l.DocumentNumber, l.Memo, Nonzero(l.In), Nonzero(l.Out) }).ToList()));
        }

        // The subtitle reads counter, staff, opened time, and then either the closed time or the
        // still-open word.
        string subtitle = $"{r.CounterName} · {s.StaffName} · {w.Phrase(ReportText.OpenedAt, Fmt.LocalTime(s.OpenedAtUtc))}"
            + (s.ClosedAtUtc is { } at ? " · " + w.Phrase(ReportText.ClosedAt, Fmt.LocalTime(at)) : " · " + w[ReportText.StillOpen]);
        // A closed shift prints its own notes, which may be null. An open one always prints the
        // fixed sentence for an open shift.
        string? note = closed ? r.Notes : w.Sentence(ReportText.ShiftOpenNote);
        // The same builder titles the document as a Z report when closed and as a shift (X) report
        // otherwise, each with the shift number.
        return new ReportDocument(w.Phrase(closed ? ReportText.ZReport : ReportText.ShiftReport, s.Number), subtitle, facts, tables, note,
            Words: Keep(w));
    }

    /// <summary>The drawer's working: opening float, every movement, expected.</summary>
    public static IReadOnlyList<(string Label, decimal Amount)> DrawerLines(ShiftDto s, ShiftCashSummaryDto c, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The opening float is always the first line, even when it is zero. Every later line is
        // added only when it is nonzero.
        var lines = new List<(string, decimal)>
        {
            (w[ReportText.OpeningCash], s.OpeningFloat),
        };
        // A local helper that captures lines and w. It translates the label and drops zero
        // amounts.
        void add(ReceiptWord label, decimal amount)
        {
            // Skipping zeros keeps the working short, so a shift with no supplier payments shows
            // no such line.
            if (amount != 0)
            {
                // Labels are translated once, at the point the line is added.
                lines.Add((w[label], amount));
            }
        }
        add(ReportText.CashSales, c.CashSales);
        // Refunds left the drawer, so the summary's amount is negated to read as a deduction.
        add(ReportText.CashRefunds, -c.CashRefunds);
        // Khata recoveries and customer advances each get their own line.
        add(ReportText.KhataReceived, c.CashRecoveries);
        // Customer advances, already net of advances refunded, are added as received cash.
        add(ReportText.AdvancesLessRefunded, c.CashAdvances);
        // Supplier payments were paid out of the drawer, so they are negated.
        add(ReportText.PaidToSuppliers, -c.CashSupplierPayments);
        // Purchases paid in cash are also money out, so they are negated.
        add(ReportText.PurchasesPaidInCash, -c.CashPurchases);
        // Expenses are negated as cash out.
        add(ReportText.Expenses, -c.CashExpenses);
        // The amount is negated: a positive value taken to the bank lowers the drawer, and a
        // negative one (cash brought back) raises it.
        add(ReportText.ToOrFromBank, -c.CashToBank);
        // A drawing is cash the owner took out; capital put in is cash
        // the owner added. Neither is a till sale.
        add(ReportText.OwnerTookCash, -c.OwnerTook);
        // Capital the owner puts in keeps its sign, as money into the drawer.
        add(ReportText.OwnerPutInCash, c.OwnerPutIn);
        // Anything the summary does not break down appears under a single other line, with its
        // sign as given.
        add(DocumentText.KindOther, c.OtherCash);
        // The returned list is only the working. Nothing here sums it, and ShiftReport prints the
        // expected total from the shift itself.
        return lines;
    }

    // ---- The owner's books ------------------------------------------------

    public static ReportDocument Expenses(IReadOnlyList<CashMovementDto> rows, string filter, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // Spent sums the amount of every row whose kind is exactly "expense".
        decimal spent = rows.Where(r => r.Kind == "expense").Sum(r => r.Amount);
        // Bank deposits and withdrawals are summed by kind in the same way. The owner facts are
        // appended after the three fixed facts. In the By column, the staff name is followed by an
        // approved-by phrase when an approver is set.
        return new ReportDocument(
            w[ReportText.ExpensesAndBank], filter,
            new[]
            {
                new ReportFact(w[ReportText.Spent], Rs(spent)),
                new ReportFact(w[ReportText.ToTheBank], Rs(rows.Where(r => r.Kind == "bank_deposit").Sum(r => r.Amount))),
                new ReportFact(w[ReportText.FromTheBank], Rs(rows.Where(r => r.Kind == "bank_withdrawal").Sum(r => r.Amount))),
            }.Concat(OwnerFacts(rows, w)).ToArray(),
            new[]
            {
                new ReportTable(null,
                    new[]
                    {
                        When(w[ReceiptText.Date]), Text(w[ReportText.Number], 1.1f), Text(w[DocumentText.What]), Text(w[ReportText.PaidTo], 1.2f), Text(w[ReportText.PaidWith]),
                        Text(w[ReportText.Reference]), Text(w[ReportText.By]), Money(w[DocumentText.Amount]),
                    },
                    rows.Select(r => (IReadOnlyList<object?>)new object?[]
                    {
                        r.BusinessDate, r.Number, MovementText(r, w), r.Payee, PaidWith(r, w), r.Reference,
                        r.StaffName + (r.ApprovedBy is { } approver ? " (" + w.Phrase(ReportText.ApprovedByName, approver) + ")" : string.Empty),
                        r.Amount,
                    }).ToList()),
            }, Words: Keep(w));
    }

    /// <summary>
    /// Yields owner facts lazily. Concat followed by ToArray in Expenses runs it once.
    /// </summary>
    private static IEnumerable<ReportFact> OwnerFacts(IReadOnlyList<CashMovementDto> rows, DocumentWords w)
    {
        // Only rows with no Void attached count toward what the owner took.
        decimal took = rows.Where(r => r.Kind == "owner_drawing" && r.Void is null).Sum(r => r.Amount);
        // The same rule applies to capital put in.
        decimal put = rows.Where(r => r.Kind == "owner_capital" && r.Void is null).Sum(r => r.Amount);
        // The fact appears only when the sum is nonzero, so a period without drawings adds
        // nothing.
        if (took != 0)
        {
            // Uses the same wording as the drawer line for an owner drawing.
            yield return new ReportFact(w[ReportText.OwnerTookCash], Rs(took));
        }
        // Capital gets its own fact under the same nonzero rule.
        if (put != 0)
        {
            // Uses the same wording as the drawer line for capital put in.
            yield return new ReportFact(w[ReportText.OwnerPutInCash], Rs(put));
        }
    }

    /// <summary>
    /// English wording for callers outside a document.
    /// </summary>
    public static string MovementText(CashMovementDto m) => MovementText(m, DocumentWords.English);

    /// <summary>What a cash movement was: the expense's category, or the kind of move.</summary>
    public static string MovementText(CashMovementDto m, DocumentWords w) => m.Kind switch
    {
        "expense" => m.CategoryName ?? w[ReportText.Expense],
        "bank_deposit" => w[ReportText.CashToBank],
        "money_transfer" => w[ReportText.BetweenAccounts],
        "owner_drawing" => w[ReportText.OwnerTookCash],
        "owner_capital" => w[ReportText.OwnerPutInCash],
        _ => w[ReportText.CashFromBank],
    };

    /// <summary>The named account behind a row that has one: a transfer's
    /// direction, or the account an expense, bank or owner line used.
    /// Otherwise one word for the tender.</summary>
    public static string PaidWith(CashMovementDto m) => PaidWith(m, DocumentWords.English);

    /// <summary>
    /// Arms are tried in order. A transfer shows its direction through AccountDocs.Direction. An
    /// expense with an account shows its tender and the account. A bank deposit or withdrawal with
    /// an account always shows cash and that account, whatever its tender. An owner line with an
    /// account shows its tender and account. Any row without an account falls to the tender alone.
    /// </summary>
    public static string PaidWith(CashMovementDto m, DocumentWords w) => m.Kind switch
    {
        "money_transfer" => AccountDocs.Direction(m, w),
        _ when m.MoneyAccount is { } expenseAccount && m.Kind == "expense" => $"{Tender(m.Tender, w)} · {expenseAccount}",
        "bank_deposit" or "bank_withdrawal" when m.MoneyAccount is { } drawer => $"{w[ReceiptText.Cash]} · {drawer}",
        "owner_drawing" or "owner_capital" when m.MoneyAccount is { } owned => $"{Tender(m.Tender, w)} · {owned}",
        _ => Tender(m.Tender, w),
    };

    /// <summary>
    /// Lists stock movements, with or without a value column.
    /// </summary>
    public static ReportDocument StockMovements(
        IReadOnlyList<StockMovementRowDto> rows, string filter, bool partial, bool withCost = true, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // withCost picks between two tables whose row arrays differ only by the Value cell. Any
        // column added to one must be added to both, in step with its row array. A partial list
        // adds the note saying only the first rows are shown.
        return new ReportDocument(
            w[ReportText.StockMovements], filter,
            Array.Empty<ReportFact>(),
            new[]
            {
                withCost
                    ? new ReportTable(null,
                        new[] { new ReportColumn(w[ReportText.When], ColumnKind.Text, 1), Text(w[DocumentText.Item], 2.2f), Text(w[ReportText.Movement]), Text(w[DocumentText.Document], 1.1f), Text(w[ReportText.Place], .9f), new(w[ReceiptText.Qty], ColumnKind.Quantity, .6f), Money(w[ReportText.Value]), Text(w[ReportText.By], .9f) },
                        rows.Select(m => (IReadOnlyList<object?>)new object?[]
                        {
                            Fmt.LocalTime(m.OccurredAtUtc), ItemText(m.Title, m.Variant, m.Sku), MovementType(m.Type, m.State, w), m.SourceNumber, m.LocationName, m.QtyBase, m.Value, m.StaffName,
                        }).ToList())
                    : new ReportTable(null,
                        new[] { new ReportColumn(w[ReportText.When], ColumnKind.Text, 1), Text(w[DocumentText.Item], 2.2f), Text(w[ReportText.Movement]), Text(w[DocumentText.Document], 1.1f), Text(w[ReportText.Place], .9f), new(w[ReceiptText.Qty], ColumnKind.Quantity, .6f), Text(w[ReportText.By], .9f) },
                        rows.Select(m => (IReadOnlyList<object?>)new object?[]
                        {
                            Fmt.LocalTime(m.OccurredAtUtc), ItemText(m.Title, m.Variant, m.Sku), MovementType(m.Type, m.State, w), m.SourceNumber, m.LocationName, m.QtyBase, m.StaffName,
                        }).ToList()),
            }, partial ? w.Sentence(ReportText.FirstRowsDatesNote) : null, Words: Keep(w));
    }

    /// <summary>Title, the variant that tells two kinds of one title apart,
    /// and the code that pins it.</summary>
    public static string ItemText(string title, string? variant, string sku)
        => (variant is null ? title : $"{title} ({variant})") + " · " + sku;

    /// <summary>The movement's type and, unless the stock is sellable, its
    /// state as one phrase; an unknown code reads through <see cref="Words"/>.</summary>
    public static string MovementType(string type, StockStateDto state) => MovementType(type, state, DocumentWords.English);

    /// <summary>
    /// Combines the movement kind with the stock state as one phrase.
    /// </summary>
    public static string MovementType(string type, StockStateDto state, DocumentWords w)
    {
        // Known movement codes are translated. Any other code falls back to Words, so an unknown
        // snake_case code still prints readably.
        var kind = type switch
        {
            "sale" => w[ReportText.MoveSale],
            "customer_return" => w[ReportText.MoveCustomerReturn],
            "purchase_receipt" => w[ReportText.MovePurchaseReceipt],
            "supplier_return" => w[ReportText.MoveSupplierReturn],
            "adjustment" => w[ReportText.MoveAdjustment],
            "opening_balance" => w[ReportText.MoveOpeningBalance],
            "count_adjustment" => w[ReportText.MoveCountAdjustment],
            "state_change" => w[ReportText.MoveStateChange],
            "transfer_out" => w[ReportText.MoveTransferOut],
            "transfer_in" => w[ReportText.MoveTransferIn],
            "later_charge" => w[ReportText.MoveLaterCharge],
            "later_charge_void" => w[ReportText.MoveLaterChargeVoid],
            "opening_correction" => w[ReportText.MoveOpeningCorrection],
            "supplier_return_void" => w[ReportText.MoveSupplierReturnVoid],
            _ => Words(type),
        };
        // Sellable stock adds nothing. Damaged and quarantined stock are translated. Any other
        // enum value is lowercased and passed through Words.
        var detail = state switch
        {
            StockStateDto.Sellable => null,
            StockStateDto.Damaged => w[ReportText.Damaged],
            StockStateDto.Quarantined => w[ReportText.Quarantined],
            _ => Words(state.ToString().ToLowerInvariant()),
        };
        // For example, a sale of damaged stock prints as the sale word followed by the damaged
        // word in brackets, while a sellable sale prints the kind alone.
        return kind + (detail is null ? string.Empty : " (" + detail + ")");
    }

    /// <summary>
    /// Lists stock adjustments with a count and total value.
    /// </summary>
    public static ReportDocument Adjustments(IReadOnlyList<StockAdjustmentDto> rows, string filter, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The count fact uses invariant digits. The value fact sums ValueTotal over every row. The
        // Lines column counts each adjustment's lines rather than summing quantities.
        return new ReportDocument(
            w[ReportText.StockAdjustments], filter,
            new[]
            {
                new ReportFact(w[ReportText.Adjustments], rows.Count.ToString(CultureInfo.InvariantCulture)),
                new ReportFact(w[ReportText.Value], Rs(rows.Sum(a => a.ValueTotal))),
            },
            new[]
            {
                new ReportTable(null,
                    new[]
                    {
                        When(w[ReceiptText.Date]), Text(w[ReportText.Number], 1.1f), Text(w[DocumentText.Kind]), Text(w[ReceiptText.Reason], 2.2f),
                        new(w[ReportText.Lines], ColumnKind.Count, .5f), Text(w[ReportText.By]), Money(w[ReportText.Value]),
                    },
                    rows.Select(a => (IReadOnlyList<object?>)new object?[]
                    {
                        a.BusinessDate, a.Number, AdjustmentKind(a.Kind, w), a.Reason, a.Lines.Count, a.StaffName, a.ValueTotal,
                    }).ToList()),
            }, Words: Keep(w));
    }

    /// <summary>
    /// English wording for callers outside a document.
    /// </summary>
    public static string AdjustmentKind(AdjustmentKindDto kind) => AdjustmentKind(kind, DocumentWords.English);

    /// <summary>
    /// Every enum value not named above, not just one, prints as marked damaged.
    /// </summary>
    public static string AdjustmentKind(AdjustmentKindDto kind, DocumentWords w) => kind switch
    {
        AdjustmentKindDto.Opening => w[ReportText.OpeningStock],
        AdjustmentKindDto.Increase => w[ReportText.FoundIncrease],
        AdjustmentKindDto.Decrease => w[ReportText.LostDecrease],
        AdjustmentKindDto.OpeningCorrection => w[ReportText.MoveOpeningCorrection],
        _ => w[ReportText.MarkedDamaged],
    };

    /// <summary>
    /// One adjustment, with its lines and totals.
    /// </summary>
    public static ReportDocument Adjustment(StockAdjustmentDto a, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The subtitle joins date, kind and staff. A zero unit cost becomes blank. The total row
        // totals only entered quantity, through QtyTotal, and leaves base quantity and unit cost
        // blank.
        return new ReportDocument(
            w.Phrase(ReportText.StockAdjustmentNumber, a.Number),
            $"{Date(a.BusinessDate)} · {AdjustmentKind(a.Kind, w)} · {w.Phrase(ReportText.ByName, a.StaffName)}",
            new ReportFact[] { new(w[ReceiptText.Reason], a.Reason), new(w[ReportText.Value], Rs(a.ValueTotal)) },
            new[]
            {
                new ReportTable(w[ReceiptText.Items],
                    new[]
                    {
                        Text(w[DocumentText.Item], 2.4f), Text(w[ReportText.Unit], .6f),
                        new(w[ReceiptText.Qty], ColumnKind.Quantity, .6f), new(w[ReportText.BaseQty], ColumnKind.Quantity, .7f),
                        Money(w[ReportText.UnitCost]), Money(w[ReportText.Value]),
                    },
                    a.Lines.Select(l => (IReadOnlyList<object?>)new object?[]
                        { l.Description + " (" + l.Sku + ")", l.UnitCode, l.Qty, l.BaseQty, Nonzero(l.UnitCost), l.Value }).ToList(),
                    new object?[] { w[DocumentText.TotalRow], null, QtyTotal(a.Lines, l => l.UnitCode, l => l.Qty), null, null, a.ValueTotal }),
            }, Words: Keep(w));
    }

    /// <summary>
    /// A day's books: the day's profit and loss, bills by tender and, when
    /// there are any, the customers' advances.
    /// </summary>
    public static ReportDocument Daily(DailySalesDto r, AdvancesReportDto? advances, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The profit and loss lines come from ReportText.DailyLines, and each label is translated
        // through w. The tender table lists the DTO's tender amounts without a total row.
        var tables = new List<ReportTable>
        {
            new(w[ReportText.ProfitLossForDay],
                new[] { Text(string.Empty, 2), Money(w[DocumentText.Amount]) },
                ReportText.DailyLines(r).Select(l => (IReadOnlyList<object?>)new object?[] { w[l.Label], l.Amount }).ToList()),
            new(w[ReportText.BillsByTender],
                new[] { Text(w[ReportText.Tender], 2), Money(w[DocumentText.Amount]) },
                r.ByTender.Select(t => (IReadOnlyList<object?>)new object?[] { Tender(t.Tender, w), t.Amount }).ToList()),
        };
        // The advances table needs a non-null report that has rows. Its footer fills only the Held
        // column, from the report's own total.
        if (advances is { Rows: { Count: > 0 } rows })
        {
            tables.Add(new ReportTable(w[ReportText.AdvancesForCustomers],
                new[] { Text(w[ReceiptText.Customer], 2), Text(w[ReportText.Phone]), Money(w[ReportText.Received]), Money(w[ReportText.Used]), Money(w[ReportText.Refunded]), Money(w[DocumentText.Held]) },
                rows.Select(a => (IReadOnlyList<object?>)new object?[] { a.Name, a.Phone, a.Received, a.Used, a.Refunded, a.Balance }).ToList(),
                new object?[] { w[DocumentText.TotalRow], null, null, null, null, advances.Total }));
        }
        // The subtitle phrase takes sales count, returns count and the costing basis wording, in
        // that order.
        return new ReportDocument(
            w.Phrase(ReportText.DailySales, Date(r.Date)),
            w.Phrase(ReportText.DailySubtitle, r.SalesCount, r.ReturnsCount, ReportText.Costing(r.CostingBasis, w)),
            new[]
            {
                new ReportFact(w[ReportText.NetSales], Rs(r.NetAfterReturns)),
                new ReportFact(w[ReportText.GrossProfit], Rs(r.GrossProfit)),
                new ReportFact(w[ReportText.Returns], Rs(r.Returns)),
                new ReportFact(w[ReportText.Discounts], Rs(r.Discounts)),
            },
            tables, Words: Keep(w));
    }

    // ---- Profit and loss --------------------------------------------------

    public static ReportDocument ProfitLoss(ProfitLossDto p, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The title is the profit-and-loss heading.
        string subtitle = w[ReportText.ProfitAndLoss];
        // The date span is printed as the subtitle.
        string range = w.Range(p.From, p.To);
        // The headline facts are net sales, gross profit and net profit.
        var facts = new[]
        {
            new ReportFact(w[ReportText.NetSales], Rs(p.NetSales)),
            new ReportFact(w[ReportText.GrossProfit], Rs(p.GrossProfit)),
            new ReportFact(w[ReportText.NetProfit], Rs(p.NetProfit)),
        };

        // Every line on the statement in three columns — the label, the
        // account code, the amount.
        var columns = new[] { Text(string.Empty, 2), Text(w[ReceiptText.Account], .6f), Money(w[DocumentText.Amount]) };
        // Deductions are negated so the amount column reads as a running sum. For example, sales
        // 100,000, returns 5,000 and cost 60,000 show as 100,000, -5,000, 95,000, -60,000 and
        // 35,000, with net and gross taken from the DTO rather than computed here.
        var rows = new List<IReadOnlyList<object?>>
        {
            new object?[] { w[ReportText.SalesBeforeReturns], null, p.Sales },
            new object?[] { w[ReportText.Returns], null, -p.SalesReturns },
            new object?[] { w[ReportText.NetSales], null, p.NetSales },
            new object?[] { w[ReportText.CostOfGoodsSold], null, -p.CostOfSales },
            new object?[] { w[ReportText.GrossProfit], null, p.GrossProfit },
        };
        // A null other-income list counts as empty. Income lines keep their sign and show their
        // account code.
        rows.AddRange((p.OtherIncome ?? Array.Empty<AmountLineDto>()).Select(o => (IReadOnlyList<object?>)new object?[] { o.Name, o.Code, o.Amount }));
        // Expense lines are negated like the cost line, each with its account code.
        rows.AddRange(p.Expenses.Select(e => (IReadOnlyList<object?>)new object?[] { e.Name, e.Code, -e.Amount }));
        // Net profit is the footer, taken from the DTO.
        var table = new ReportTable(null, columns, rows,
            new object?[] { w[ReportText.NetProfit], null, p.NetProfit });

        // The fixed note sentence explains the statement.
        return new ReportDocument(subtitle, range, facts, new[] { table }, w.Sentence(ReportText.ProfitLossNote), Words: Keep(w));
    }

    /// <summary>Quantities in every unit a group carries, so a value built
    /// of pcs and cartons never reads as a single misleading count.</summary>
    public static string UnitQuantities(IEnumerable<UnitQtyDto> quantities)
    {
        // Each group prints as number and unit, as Fmt.Qty writes the number, and groups are
        // joined with " · ". Trim drops the trailing space when a unit code is empty.
        var text = string.Join(" · ", quantities.Select(q => (Fmt.Qty(q.Qty) + " " + q.UnitCode).Trim()));
        // An empty sequence prints as "0" rather than an empty cell.
        return string.IsNullOrEmpty(text) ? "0" : text;
    }

    /// <summary>A quantity column's total: one number when every row shares
    /// a unit, each unit's total when they differ, nothing with no rows.</summary>
    public static object? QtyTotal<T>(IEnumerable<T> rows, Func<T, string> unit, Func<T, decimal> qty)
    {
        // Rows are grouped by unit code using ordinal comparison, with a null code treated as
        // empty. Each group's quantities are summed.
        var totals = rows.GroupBy(r => unit(r) ?? string.Empty, StringComparer.Ordinal)
            .Select(g => new UnitQtyDto(g.Key, g.Sum(qty)))
            .ToList();
        // No rows gives null, for a blank cell. A single unit gives its decimal, so the cell stays
        // numeric. Mixed units give text with zero totals dropped and units sorted ordinally. For
        // example, 10 pcs, 2 ctn and 5 pcs yield "2 ctn · 15 pcs".
        return totals.Count switch
        {
            0 => null,
            1 => totals[0].Qty,
            _ => UnitQuantities(totals.Where(u => u.Qty != 0).OrderBy(u => u.UnitCode, StringComparer.Ordinal)),
        };
    }

    // ---- Stock value ------------------------------------------------------

    public static ReportDocument StockValue(StockValuationDto v, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The Quantity column is text because a category can hold several units. Its total cell is
        // blank, the item count is summed, and the value total uses SellableValue. The
        // largest-items table has no footer.
        var tables = new List<ReportTable>
        {
            new(w[ReportText.ByCategory],
                new[] { Text(w[ReportText.Category], 2), new(w[ReceiptText.Items], ColumnKind.Count, .6f), new(w[ReportText.Quantity], ColumnKind.Text, 1.2f), Money(w[ReportText.Value]) },
                v.ByCategory.Select(g => (IReadOnlyList<object?>)new object?[] { g.Group, g.Items, UnitQuantities(g.Quantities), g.Value }).ToList(),
                new object?[] { w[DocumentText.TotalRow], v.ByCategory.Sum(g => g.Items), null, v.SellableValue }),
            new(w[ReportText.MostValue],
                new[] { Text(w[DocumentText.Item], 2.4f), new(w[ReceiptText.Qty], ColumnKind.Quantity, .6f), Text(w[ReportText.Unit], .5f), Money(w[ReportText.Value]) },
                v.Largest.Select(i => (IReadOnlyList<object?>)new object?[] { ItemText(i.Title, i.Variant, i.Sku), i.Qty, i.BaseUnitCode, i.Value }).ToList()),
        };
        // The subtitle states the cost basis and the local time the valuation was taken. Damaged
        // value appears only as a fact.
        return new ReportDocument(
            w[ReportText.StockValue],
            w.Phrase(ReportText.AtCost, Fmt.LocalTime(v.AtUtc)),
            new[]
            {
                new ReportFact(w[ReportText.Sellable], Rs(v.SellableValue)),
                new ReportFact(w[ReportText.Damaged], Rs(v.DamagedValue)),
                new ReportFact(w[DocumentText.TotalRow], Rs(v.TotalValue)),
            },
            tables, Words: Keep(w));
    }

    // ---- Aged positions ---------------------------------------------------

    public static ReportDocument Aging(AgingDto a, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // Only the party type "supplier" gives the supplier title, and every other value is titled
        // as customers. The footer buckets come from the DTO's totals rather than from sums of the
        // rows.
        return new ReportDocument(
            w[a.PartyType == "supplier" ? ReportText.AgingSuppliers : ReportText.AgingCustomers],
            w.Phrase(ReportText.AsOf, Date(a.AsOf)),
            new[]
            {
                new ReportFact(w[DocumentText.TotalRow], Rs(a.Total)),
                new ReportFact(w[ReportText.Over90Days], Rs(a.Over90)),
            },
            new[]
            {
                new ReportTable(null,
                    new[] { Text(w[ReportText.Name], 2), When(w[ReportText.OldestOpen]), Money(w[ReportText.Days0To30]), Money(w[ReportText.Days31To60]), Money(w[ReportText.Days61To90]), Money(w[ReportText.Over90]), Money(w[DocumentText.TotalRow]) },
                    a.Rows.Select(r => (IReadOnlyList<object?>)new object?[]
                        { r.Name, r.OldestOpen, r.Current, r.Days31To60, r.Days61To90, r.Over90, r.Total }).ToList(),
                    new object?[] { w[DocumentText.TotalRow], null, a.Current, a.Days31To60, a.Days61To90, a.Over90, a.Total }),
            },
            w.Sentence(ReportText.AgingNote), Words: Keep(w));
    }

    // ---- Brands and titles ------------------------------------------------

    public static ReportDocument Brands(BrandPerformanceDto p, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The quantity columns are printed as unit text through UnitQuantities, because brands mix
        // units. Sell-through goes in a Percent column, and there are no facts and no total row.
        return new ReportDocument(
            w[ReportText.BrandPerformance], w.Range(p.From, p.To),
            Array.Empty<ReportFact>(),
            new[]
            {
                new ReportTable(null,
                    new[] { Text(w[ReportText.Brand], 1.8f), new(w[ReportText.Received], ColumnKind.Quantity, .7f), new(w[ReportText.Sold], ColumnKind.Quantity, .6f), new(w[ReportText.SellThrough], ColumnKind.Percent, .8f), Money(w[ReportText.NetSales]), Money(w[ReportText.GrossProfit]), new(w[ReportText.SentBack], ColumnKind.Quantity, .7f), new(w[ReportText.OnHand], ColumnKind.Quantity, .7f) },
                    p.Rows.Select(r => (IReadOnlyList<object?>)new object?[]
                        { r.Brand, UnitQuantities(r.Received), UnitQuantities(r.Sold), r.SellThroughPercent, r.NetSales, r.GrossProfit, UnitQuantities(r.Returned), UnitQuantities(r.OnHand) }).ToList()),
            }, w.Sentence(ReportText.BrandsNote), Words: Keep(w));
    }

    /// <summary>
    /// Lists best sellers, with an optional Urdu name column.
    /// </summary>
    public static ReportDocument SalesByTitle(SalesByTitleDto r, DocumentWords? words = null, bool spreadsheet = false)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // Bilingual means it: the Urdu name column appears when asked (the
        // .xlsx always asks), with no empty column on a shop that never
        // filled the field in.
        bool withUrdu = (spreadsheet || w.HasUrdu) && r.Rows.Any(x => !string.IsNullOrWhiteSpace(x.UrduName));
        // The first column numbers rows from 1 in the order the DTO lists them.
        var columns = new List<ReportColumn>(2) { new("#", ColumnKind.Count, .35f), Text(w[DocumentText.Item], 2.4f) };
        // Urdu beside the title it names.
        if (withUrdu)
        {
            // Inserted right after the item column. The two row shapes below must keep this
            // position.
            columns.Add(Text(w[ReportText.UrduName], 1.4f));
        }
        // The columns after the optional Urdu one are the same in both layouts.
        columns.AddRange(new[]
        {
            Text(w[ReportText.Brand]), new(w[ReportText.Sold], ColumnKind.Quantity, .6f), Text(w[ReportText.Unit], .45f), new(w[ReportText.Bills], ColumnKind.Count, .5f),
            Money(w[ReportText.NetSales]), Money(w[ReportText.Cost]), Money(w[ReportText.GrossProfit]),
        });
        // Each row array is built in one of two shapes depending on withUrdu, and the choice must
        // match the column list above. UrduOf leaves a blank cell for a row with no Urdu name.
        return new ReportDocument(
            w[ReportText.BestSellers], w.Range(r.From, r.To),
            new[] { new ReportFact(w[ReportText.NetSales], Rs(r.NetSales)), new ReportFact(w[ReportText.GrossProfit], Rs(r.GrossProfit)) },
            new[]
            {
                new ReportTable(null, columns,
                    r.Rows.Select((x, i) => (IReadOnlyList<object?>)(!withUrdu
                        ? new object?[] { i + 1, ItemText(x.Title, x.Variant, x.Sku), x.Brand, x.QtySold, x.BaseUnitCode, x.Bills, x.NetSales, x.CostOfSales, x.GrossProfit }
                        : new object?[] { i + 1, ItemText(x.Title, x.Variant, x.Sku), UrduOf(x.UrduName), x.Brand, x.QtySold, x.BaseUnitCode, x.Bills, x.NetSales, x.CostOfSales, x.GrossProfit })).ToList()),
            }, w.Sentence(ReportText.BestSellersNote), Words: Keep(w));
    }

    // The name the row carries, trimmed; null when there is none so the
    // cell stays blank.
    internal static string? UrduOf(string? urdu) => string.IsNullOrWhiteSpace(urdu) ? null : urdu.Trim();

    // ---- Sales analytics --------------------------------------------------

    public static ReportDocument SalesByTender(SalesByTenderDto r, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The footer takes received, refunded and net from the DTO's totals and leaves the bill
        // count blank.
        return new ReportDocument(
            w[ReportText.SalesByTender], w.Range(r.From, r.To),
            new[]
            {
                new ReportFact(w[ReportText.Received], Rs(r.Received)),
                new ReportFact(w[ReportText.Refunded], Rs(r.Refunded)),
                new ReportFact(w[ReportText.Net], Rs(r.Net)),
            },
            new[]
            {
                new ReportTable(null,
                    new[] { Text(w[ReportText.Tender], 1.6f), new(w[ReportText.Bills], ColumnKind.Count, .6f), Money(w[ReportText.Received]), Money(w[ReportText.Refunded]), Money(w[ReportText.Net]) },
                    r.Rows.Select(t => (IReadOnlyList<object?>)new object?[] { Tender(t.Tender, w), t.Bills, t.Received, t.Refunded, t.Net }).ToList(),
                    new object?[] { w[DocumentText.TotalRow], null, r.Received, r.Refunded, r.Net }),
            }, w.Sentence(ReportText.SalesByTenderNote), Words: Keep(w));
    }

    /// <summary>
    /// Sales per business day, with a count, net and profit fact.
    /// </summary>
    public static ReportDocument SalesByDay(SalesByDayDto r, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The footer mixes the DTO's own totals (bills, net after returns, gross profit) with sums
        // of the rows for returns, sales before returns, returned amount and tax.
        return new ReportDocument(
            w[ReportText.SalesByDay], w.Range(r.From, r.To),
            new[]
            {
                new ReportFact(w[ReportText.Bills], r.Bills.ToString(CultureInfo.InvariantCulture)),
                new ReportFact(w[ReportText.NetSales], Rs(r.NetAfterReturns)),
                new ReportFact(w[ReportText.GrossProfit], Rs(r.GrossProfit)),
            },
            new[]
            {
                new ReportTable(null,
                    new[]
                    {
                        When(w[ReceiptText.Date]), new(w[ReportText.Bills], ColumnKind.Count, .6f), new(w[ReportText.Returns], ColumnKind.Count, .6f),
                        Money(w[ReportText.SalesBeforeReturns]), Money(w[ReportText.Returned]), Money(w[ReportText.NetSales]), Money(w[ReportText.TaxFbr]), Money(w[ReportText.GrossProfit]),
                    },
                    r.Rows.Select(d => (IReadOnlyList<object?>)new object?[]
                        { d.Date, d.Bills, d.Returns, d.NetSales, d.ReturnsTotal, d.NetAfterReturns, d.Tax, d.GrossProfit }).ToList(),
                    new object?[] { w[DocumentText.TotalRow], r.Bills, r.Rows.Sum(d => d.Returns), r.Rows.Sum(d => d.NetSales), r.Rows.Sum(d => d.ReturnsTotal), r.NetAfterReturns, r.Rows.Sum(d => d.Tax), r.GrossProfit }),
            }, Words: Keep(w));
    }

    /// <summary>
    /// Purchases grouped by supplier.
    /// </summary>
    public static ReportDocument PurchasesBySupplier(PurchasesBySupplierDto r, DocumentWords? words = null)
    {
        // English unless words are given.
        var w = words ?? DocumentWords.English;
        // The footer takes bills, net and paid-at-receipt from the DTO and sums the rows for
        // gross, discount, claims sent back and the amount owed now.
        return new ReportDocument(
            w[ReportText.PurchasesBySupplier], w.Range(r.From, r.To),
            new[]
            {
                new ReportFact(w[ReportText.Bills], r.Bills.ToString(CultureInfo.InvariantCulture)),
                new ReportFact(w[ReportText.Bought], Rs(r.Net)),
                new ReportFact(w[ReportText.PaidWithTheBills], Rs(r.PaidAtReceipt)),
            },
            new[]
            {
                new ReportTable(null,
                    new[] { Text(w[ReportText.Supplier], 2), new(w[ReportText.Bills], ColumnKind.Count, .5f), Money(w[ReportText.Gross]), Money(w[ReceiptText.Discount]), Money(w[ReportText.Net]), Money(w[ReportText.PaidWithBills]), Money(w[ReportText.SentBack]), Money(w[ReportText.OwedNow]) },
                    r.Rows.Select(x => (IReadOnlyList<object?>)new object?[]
                        { x.Supplier, x.Bills, x.Gross, x.Discount, x.Net, x.PaidAtReceipt, x.ReturnClaims, x.OwedNow }).ToList(),
                    new object?[] { w[DocumentText.TotalRow], r.Bills, r.Rows.Sum(x => x.Gross), r.Rows.Sum(x => x.Discount), r.Net, r.PaidAtReceipt, r.Rows.Sum(x => x.ReturnClaims), r.Rows.Sum(x => x.OwedNow) }),
            }, w.Sentence(ReportText.PurchasesBySupplierNote), Words: Keep(w));
    }
}
