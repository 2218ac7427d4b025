/*
 * Turns an account statement into either a paged ReportDocument of summary facts and tables or a
 * printable slip of ReceiptRows. Both paths default the options and wording when none are given,
 * then rebuild the bill list with BillsOf. StatementOptions then picks the layout: UnpaidOnly
 * lists only bills with something due, PerBill lists one row per bill with its settlements, and
 * otherwise a running ledger of lines is shown. Customer versus supplier flips which side of each
 * line counts as billed and which as paid. Slips are framed by Top and Bottom and finished by
 * ReceiptBuilder.StyledSlip.
 */
using System.Globalization;
using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

public static class StatementReport
{
    /// <summary>
    /// Fixed culture so dates and counts come out the same whatever culture the machine runs under.
    /// </summary>
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    static string Rs(decimal amount) { return "Rs " + Fmt.Money(amount); }
    /// <summary>
    /// Day-month-year with a four-digit year; ShortDate below uses a two-digit year to save width
    /// on slips.
    /// </summary>
    static string Date(DateOnly d) { return d.ToString("dd-MM-yyyy", Invariant); }
    static string ShortDate(DateOnly d) { return d.ToString("dd-MM-yy", Invariant); }

    // A stored code ("sale_return") reads as "Sale return".
    public static string Words(string code)
        => code.Length == 0 ? code : char.ToUpperInvariant(code[0]) + code[1..].Replace('_', ' ');

    /// <summary>
    /// Equal ends collapse to one date, and a missing end yields an open-ended "From"/"Up to"
    /// phrase. With neither end set it returns "All dates".
    /// </summary>
    public static string Range(DateOnly? from, DateOnly? to)
    {
        if (from is { } a && to is { } b) return a == b ? Date(a) : Date(a) + " to " + Date(b);
        if (from is { } f) return "From " + Date(f);
        if (to is { } t) return "Up to " + Date(t);
        return "All dates";
    }

    /// <summary>
    /// Each settlement prints as its document number, or the translated paid-with-bill label for
    /// that source type, followed by its amount. Entries are joined with "; ", and a null list
    /// gives an empty string.
    /// </summary>
    public static string SettledText(IEnumerable<SettlementDto> settlements, DocumentWords words = null)
    {
        var w = words ?? DocumentWords.English;
        return string.Join("; ", (settlements ?? Array.Empty<SettlementDto>()).Select(s =>
            (s.SourceType == "paid_with_bill" ? w[DocumentText.PaidWithBill] : s.DocumentNumber) + " " + w.Rs(s.Amount)));
    }

    /// <summary>
    /// Shaped as description, then quantity and unit, times unit price, equals line total, e.g.
    /// "Rice: 2 kg x 50 = 100" before the wording object formats the numbers.
    /// </summary>
    public static string ItemText(StatementBillItemDto i, DocumentWords words = null)
    {
        var w = words ?? DocumentWords.English;
        return $"{i.Description}: {w.Qty(i.Qty)} {i.UnitCode} x {w.Money(i.UnitPrice)} = {w.Money(i.Total)}";
    }

    /// <summary>
    /// Width is a relative factor for the column; Money and date columns take the constructor's
    /// default width.
    /// </summary>
    static ReportColumn Text(string header, float width = 1f) => new(header, ColumnKind.Text, width);
    static ReportColumn Money(string header) => new(header, ColumnKind.Money);
    static ReportColumn When(string header = "Date") => new(header, ColumnKind.Date);
    static ReportColumn When(DocumentWords w) => When(w[ReceiptText.Date]);
    /// <summary>
    /// Zero becomes null so a ledger cell holds no value instead of a zero amount; a line then
    /// shows only its billed or its paid side.
    /// </summary>
    static decimal? Nonzero(decimal d) => d == 0 ? null : d;

    // A statement saved before Bills existed carries none. There is then
    // exactly one bill per open item, so that is the honest reconstruction.
    static IReadOnlyList<StatementBillDto> BillsOf(IReadOnlyList<StatementBillDto> bills, IReadOnlyList<OpenItemDto> open)
        => bills ?? [.. (open ?? Array.Empty<OpenItemDto>()).Select(o => new StatementBillDto(o.SourceType, o.SourceId, o.DocumentNumber,
            o.Date, o.Amount, o.Settled, o.Due, o.AgeDays, Array.Empty<SettlementDto>(), null, null))];

    public static ReportDocument Build(StatementDto s, StatementOptions options = null, DocumentWords words = null)
    {
        // Default options used when the caller passes none. The receipt builders below use the
        // same defaults.
        var o = options ?? new StatementOptions("lines", "all", false, null);
        var w = words ?? DocumentWords.English;
        // For a customer, Debit is what was billed and Credit what was paid. For a supplier the
        // two sides swap, and every column choice below follows this flag.
        var customer = s.PartyType == PartyTypeDto.Customer;
        var bills = BillsOf(s.Bills, s.OpenItems);
        var facts = new List<ReportFact>();
        // An opening balance means something only when the period has a start. It is left out of
        // the unpaid-only view, which has no period.
        if (s.From is not null && !o.UnpaidOnly)
            facts.Add(new ReportFact(w[DocumentText.BalanceBefore], w.Rs(s.OpeningBalance)));
        if (!o.UnpaidOnly)
            facts.Add(new ReportFact(w[customer ? DocumentText.OwesTheShop : DocumentText.ShopOwes], w.Rs(s.ClosingBalance)));
        if (s.AdvanceBalance != 0)
            facts.Add(new ReportFact(w[customer ? ReceiptText.AdvanceHeld : DocumentText.AdvanceWithThem], w.Rs(s.AdvanceBalance)));
        // Count and total due of open items, e.g. three items due 100, 250 and 50 give "3 · "
        // followed by 400 formatted as money.
        if (s.OpenItems is { Count: > 0 })
            facts.Add(new ReportFact(w[DocumentText.UnpaidBills], $"{s.OpenItems.Count} · {w.Rs(s.OpenItems.Sum(x => x.Due))}"));

        var tables = new List<ReportTable>();
        // The three layouts are exclusive, and UnpaidOnly wins over PerBill. The advance table
        // further down is added in every layout.
        if (o.UnpaidOnly)
            tables.Add(UnpaidTable(bills, o, w));
        else if (o.PerBill)
        {
            tables.Add(BillsTable(bills, o, w));
            // Payments are the lines whose paid side is positive. They get their own table, with
            // what each one settles and a total row.
            var paid = s.Lines.Where(l => (customer ? l.Credit : l.Debit) > 0).ToList();
            if (paid.Count > 0)
                tables.Add(new ReportTable(w[DocumentText.PaymentsInPeriod],
                [When(w), Text(w[DocumentText.Document], 1.2f), Text(w[DocumentText.Details], 1.8f), Money(w[DocumentText.Amount]), Text(w[DocumentText.Settles], 2.2f)],
                    paid.Select(l => (IReadOnlyList<object>)new object[] { l.Date, l.DocumentNumber, l.Memo, customer ? l.Credit : l.Debit, SettledText(l.Settles, w) }).ToList(),
                    [w[DocumentText.TotalRow], null, null, paid.Sum(l => customer ? l.Credit : l.Debit), null]));
        }
        else
        {
            // Ledger layout: one row per line, with any settlements appended to the memo after an
            // inline label.
            var rows = new List<IReadOnlyList<object>>();
            foreach (var l in s.Lines)
            {
                var settles = l.Settles is { Count: > 0 } ? " · " + w[DocumentText.SettlesInline] + " " + SettledText(l.Settles, w) : string.Empty;
                rows.Add(new object[] { l.Date, l.DocumentNumber, l.Memo + settles,
                    Nonzero(customer ? l.Debit : l.Credit), Nonzero(customer ? l.Credit : l.Debit), l.Balance });
                // Item breakdown goes only under billing lines. Its bill is found by SourceId, the
                // first match being used, so a line with no matching bill gets no items.
                if (o.Items)
                {
                    if ((customer ? l.Debit : l.Credit) > 0)
                    {
                        var b = bills.FirstOrDefault(b => b.SourceId == l.SourceId);
                        if (b?.Items is { Count: > 0 })
                            rows.AddRange(b.Items.Select(i => (IReadOnlyList<object>)new object[] { null, null, "    " + ItemText(i, w), null, null, null }));
                    }
                }
            }
            // The footer row sums the billed and paid columns over all lines. The balance column
            // carries the statement's closing balance rather than a sum.
            tables.Add(new ReportTable(w[DocumentText.Account],
            [When(w), Text(w[DocumentText.Document], 1.2f), Text(w[DocumentText.Details], 2f), Money(w[customer ? DocumentText.Billed : DocumentText.BillAmount]), Money(w[DocumentText.Paid]), Money(w[DocumentText.Balance])],
                rows, new object[] { w[DocumentText.ClosingBalance], null, null,
                    s.Lines.Sum(l => customer ? l.Debit : l.Credit), s.Lines.Sum(l => customer ? l.Credit : l.Debit), s.ClosingBalance }));
            if (s.OpenItems is { Count: > 0 })
                tables.Add(new ReportTable(w[DocumentText.UnpaidOldestFirst],
                [When(w), Text(w[DocumentText.BillColumn], 1.2f), Money(w[DocumentText.Amount]), Money(w[DocumentText.Settled]), Money(w[DocumentText.Due]), new(w[DocumentText.Days], ColumnKind.Count, 0.6f)],
                    s.OpenItems.Select(x => (IReadOnlyList<object>)new object[] { x.Date, x.DocumentNumber, x.Amount, x.Settled, x.Due, x.AgeDays }).ToList(),
                    [w[DocumentText.TotalRow], null, s.OpenItems.Sum(x => x.Amount), s.OpenItems.Sum(x => x.Settled), s.OpenItems.Sum(x => x.Due), null]));
        }

        // Advance movements: money in is the paid side and money out the billed side. Held is the
        // running balance from each line.
        if (s.AdvanceLines is { Count: > 0 })
            tables.Add(new ReportTable(w[customer ? ReceiptText.AdvanceHeld : DocumentText.AdvancePaidToThem],
            [When(w), Text(w[DocumentText.Document], 1.2f), Text(w[DocumentText.Details], 2f), Money(w[DocumentText.MoneyIn]), Money(w[DocumentText.MoneyOut]), Money(w[DocumentText.Held])],
                s.AdvanceLines.Select(l => (IReadOnlyList<object>)new object[] { l.Date, l.DocumentNumber, l.Memo,
                    Nonzero(customer ? l.Credit : l.Debit), Nonzero(customer ? l.Debit : l.Credit), l.Balance }).ToList()));

        // If any settlement was marked Chosen, the chosen-first note replaces the oldest-first
        // note. The advance-apart sentence is always appended.
        var note = bills.Any(b => b.Settlements.Any(x => x.Chosen)) ? w.Sentence(DocumentText.ChosenFirstNote) : null;
        // The last argument stays null when no wording was passed or it is the default set, so
        // only non-default wording travels with the document.
        return new ReportDocument(w.Phrase(DocumentText.Statement, s.PartyName), o.UnpaidOnly ? w[DocumentText.UnpaidToday] : w.Range(s.From, s.To),
            facts, tables, customer
                ? (note ?? w.Sentence(DocumentText.OldestFirstNote)) + " " + w.Sentence(DocumentText.AdvanceApartNote)
                : (note ?? w.Sentence(DocumentText.OldestFirstSupplierNote)) + " " + w.Sentence(DocumentText.SupplierAdvanceApartNote), o.FooterNote,
            words is null || words.IsDefault ? null : words);
    }

    /// <summary>
    /// One row per bill; the Days cell is filled only while something is still due. Items are
    /// indented into the last column, and the totals cover every bill.
    /// </summary>
    public static ReportTable BillsTable(IReadOnlyList<StatementBillDto> bills, StatementOptions o, DocumentWords words = null)
    {
        var w = words ?? DocumentWords.English;
        var rows = new List<IReadOnlyList<object>>();
        foreach (var b in bills)
        {
            rows.Add(new object[] { b.Date, b.DocumentNumber, b.Amount, b.Settled,
                b.Due, b.Due > 0 ? b.AgeDays : null, SettledText(b.Settlements, w) });
            if (!o.Items || b.Items is not { Count: > 0 }) continue;
            rows.AddRange(b.Items.Select(i => (IReadOnlyList<object>)new object[] { null, null, null, null, null, null, "    " + ItemText(i, w) }));
        }
        return new ReportTable(w[DocumentText.BillsSettled],
        [When(w), Text(w[DocumentText.BillColumn], 1.3f), Money(w[DocumentText.Amount]), Money(w[DocumentText.Settled]),
            Money(w[DocumentText.Due]), new(w[DocumentText.Days], ColumnKind.Count, 0.55f), Text(w[DocumentText.SettledBy], 2.4f)],
            rows, [w[DocumentText.TotalRow], null, bills.Sum(b => b.Amount), bills.Sum(b => b.Settled), bills.Sum(b => b.Due), null, null]);
    }

    /// <summary>
    /// Only bills with Due above zero are kept, and the totals are summed over those alone.
    /// Settlement dates and amounts are listed under each bill unless PerBill is set.
    /// </summary>
    public static ReportTable UnpaidTable(IReadOnlyList<StatementBillDto> bills, StatementOptions o, DocumentWords words = null)
    {
        var w = words ?? DocumentWords.English;
        var unpaid = bills.Where(b => b.Due > 0).ToList();
        var rows = new List<IReadOnlyList<object>>();
        foreach (var b in unpaid)
        {
            rows.Add(new object[] { b.Date, b.DocumentNumber, b.Amount, b.Settled, b.Due, b.AgeDays });
            if (!o.PerBill)
                rows.AddRange(b.Settlements.Select(x => (IReadOnlyList<object>)new object[]
                    { x.Date, "    " + (x.SourceType == "paid_with_bill" ? w[DocumentText.PaidWithBill] : x.DocumentNumber), null, x.Amount, null, null }));
            if (o.Items && b.Items is { Count: > 0 })
                rows.AddRange(b.Items.Select(i => (IReadOnlyList<object>)new object[] { null, "    " + ItemText(i, w), null, null, null, null }));
        }
        // The bill column widens to 2.4 whenever indented settlement or item text shares it,
        // otherwise it stays 1.2.
        return new ReportTable(w[DocumentText.UnpaidOldestFirst],
        [When(w), Text(w[DocumentText.BillColumn], o.Items || !o.PerBill ? 2.4f : 1.2f), Money(w[DocumentText.Amount]),
            Money(w[DocumentText.Settled]), Money(w[DocumentText.Due]), new(w[DocumentText.Days], ColumnKind.Count, 0.6f)],
            rows, [w[DocumentText.TotalRow], null, unpaid.Sum(b => b.Amount), unpaid.Sum(b => b.Settled), unpaid.Sum(b => b.Due), null]);
    }

    /// <summary>
    /// Slip labels and document labels share one language, taken from the store's report wording.
    /// </summary>
    static (ReceiptWords, DocumentWords) SlipWords(StoreInfoDto store)
    {
        var w = DocumentWords.ForReports(store);
        return (new ReceiptWords(w.Language), w);
    }

    /// <summary>
    /// Known source types map to translated labels. Any other code falls back to Words, e.g.
    /// "late_fee" reads "Late fee".
    /// </summary>
    static string SourceWord(string sourceType, ReceiptWords w) => sourceType switch
    {
        "sale" => w[ReportText.MoveSale],
        "customer_receipt" => w[ReportText.KindCustomerReceipt],
        "sale_return" => w[ReportText.KindSaleReturn],
        "sale_void" => w[ReportText.KindSaleVoid],
        "customer_deposit" => w[ReportText.KindCustomerDeposit],
        "late_payment_charge" => w[ReportText.KindLatePaymentCharge],
        "opening_balance" => w[DocumentText.KindOpeningBalance],
        _ => Words(sourceType),
    };

    public static ReceiptDocument Receipt(StatementDto s, StoreInfoDto store, StatementOptions options = null, DateTime? printedAtUtc = null)
    {
        var o = options ?? new StatementOptions("lines", "all", false, null);
        var (rw, w) = SlipWords(store);
        var customer = s.PartyType == PartyTypeDto.Customer;
        var bills = BillsOf(s.Bills, s.OpenItems);
        // The header names the party as customer or supplier. The period line reads "unpaid today"
        // in unpaid-only mode.
        var rows = Top(store, rw[customer ? ReceiptText.Customer : ReportText.Supplier], s.PartyName, o.UnpaidOnly ? rw[DocumentText.UnpaidToday] : w.Range(s.From, s.To), printedAtUtc, rw);

        // Both bill-based layouts share BillRows; only the ledger layout prints the per-line
        // detail below.
        if (o.UnpaidOnly || o.PerBill)
            BillRows(rows, bills, o, rw);
        else
        {
            if (s.From is not null) rows.Add(new ReceiptRow(RowKind.Pair, rw[DocumentText.BalanceBefore], Fmt.Money(s.OpeningBalance), "", Emphasis.None));
            foreach (var l in s.Lines)
            {
                // Signed from the party's side: a customer line with Debit 0 and Credit 300 gives
                // -300, printed with a leading minus.
                var amount = customer ? l.Debit - l.Credit : l.Credit - l.Debit;
                rows.Add(new ReceiptRow(RowKind.Item, ShortDate(l.Date) + " " + l.DocumentNumber, Signed(amount), SourceWord(l.SourceType, rw), Emphasis.None));
                foreach (var x in l.Settles ?? Array.Empty<SettlementDto>())
                    rows.Add(new ReceiptRow(RowKind.Pair, "  " + rw.Phrase(ReportText.SettlesDocument, x.DocumentNumber), Fmt.Money(x.Amount), "", Emphasis.None));
                // A positive amount marks a billing line, so only those lines get their item rows.
                if (o.Items && amount > 0)
                {
                    var b = bills.FirstOrDefault(b => b.SourceId == l.SourceId);
                    if (b?.Items is { Count: > 0 }) ItemRows(rows, b.Items);
                }
            }
        }

        rows.Add(new ReceiptRow(RowKind.Rule, "", "", "", Emphasis.None));
        // In unpaid-only mode the total is the sum of Due over all bills, and settled bills add
        // zero; otherwise it is the closing balance.
        rows.Add(new ReceiptRow(RowKind.Pair, rw[o.UnpaidOnly ? ReportText.TotalDue : (customer ? DocumentText.OwesTheShop : DocumentText.ShopOwes)],
            Fmt.Money(o.UnpaidOnly ? bills.Sum(b => b.Due) : s.ClosingBalance), "", Emphasis.Bold));
        // The unpaid count line appears only in the ledger layout, since the bill layouts already
        // list each bill.
        if (!o.UnpaidOnly && !o.PerBill && s.OpenItems is { Count: > 0 })
            rows.Add(new ReceiptRow(RowKind.Pair, rw.Phrase(ReportText.UnpaidBillsCount, s.OpenItems.Count.ToString(Invariant)),
                Fmt.Money(s.OpenItems.Sum(x => x.Due)), "", Emphasis.None));
        if (s.AdvanceBalance != 0)
            rows.Add(new ReceiptRow(RowKind.Pair, rw[customer ? ReceiptText.AdvanceHeld : DocumentText.AdvanceWithThem], Fmt.Money(s.AdvanceBalance), "", Emphasis.None));
        Bottom(rows, o);
        return ReceiptBuilder.StyledSlip(new ReceiptDocument("statement", s.PartyId, "STATEMENT", 0, false, rows), store, rw);
    }

    /// <summary>
    /// Supplier variant: a line's amount is Charge minus Credit, and its kind text is marked when
    /// voided. Items follow only lines of kind "bill", and there is no unpaid count line.
    /// </summary>
    public static ReceiptDocument Receipt(SupplierStatementDto s, StoreInfoDto store, StatementOptions options = null, DateTime? printedAtUtc = null)
    {
        var o = options ?? new StatementOptions("lines", "all", false, null);
        var (rw, w) = SlipWords(store);
        var bills = BillsOf(s.Bills, s.OpenItems);
        var rows = Top(store, rw[ReportText.Supplier], s.SupplierName, o.UnpaidOnly ? rw[DocumentText.UnpaidToday] : SupplierStatementReport.PeriodText(s.From, s.To, w), printedAtUtc, rw);

        if (o.UnpaidOnly || o.PerBill)
            BillRows(rows, bills, o, rw);
        else
        {
            if (s.From is not null) rows.Add(new ReceiptRow(RowKind.Pair, rw[DocumentText.BalanceBefore], Fmt.Money(s.OpeningBalance), "", Emphasis.None));
            foreach (var l in s.Lines)
            {
                rows.Add(new ReceiptRow(RowKind.Item, ShortDate(l.Date) + " " + l.DocumentNumber, Signed(l.Charge - l.Credit),
                    SupplierStatementReport.KindText(l.Kind, w) + (l.Voided ? " (" + rw[ReceiptText.Voided] + ")" : string.Empty), Emphasis.None));
                foreach (var x in l.Settles ?? Array.Empty<SettlementDto>())
                    rows.Add(new ReceiptRow(RowKind.Pair, "  " + rw.Phrase(ReportText.SettlesDocument, x.DocumentNumber), Fmt.Money(x.Amount), "", Emphasis.None));
                if (o.Items && l.Kind == "bill")
                {
                    var b = bills.FirstOrDefault(b => b.SourceId == l.SourceId);
                    if (b?.Items is { Count: > 0 }) ItemRows(rows, b.Items);
                }
            }
        }

        rows.Add(new ReceiptRow(RowKind.Rule, "", "", "", Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Pair, rw[o.UnpaidOnly ? ReportText.TotalDue : DocumentText.ShopOwes], Fmt.Money(o.UnpaidOnly ? bills.Sum(b => b.Due) : s.ClosingBalance), "", Emphasis.Bold));
        if (s.AdvanceNow != 0)
            rows.Add(new ReceiptRow(RowKind.Pair, rw[DocumentText.AdvanceWithThem], Fmt.Money(s.AdvanceNow), "", Emphasis.None));
        Bottom(rows, o);
        return ReceiptBuilder.StyledSlip(new ReceiptDocument("statement", s.SupplierId, "STATEMENT", 0, false, rows), store, rw);
    }

    /// <summary>
    /// Builds the opening rows in a fixed order: shop header, title, party, period, optional print
    /// time, rule. Callers append to the returned list.
    /// </summary>
    static List<ReceiptRow> Top(StoreInfoDto store, string who, string name, string period, DateTime? printedAtUtc, ReceiptWords w)
    {
        var rows = new List<ReceiptRow>();
        ReceiptBuilder.ShopHeader(rows, store, w);
        rows.Add(new ReceiptRow(RowKind.Center, w[ReportText.StatementCaps], "", "", Emphasis.Bold));
        rows.Add(new ReceiptRow(RowKind.Pair, who, name, "", Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReportText.Period], period, "", Emphasis.None));
        // The print time is shown only when one is passed in, converted to local time by
        // Fmt.LocalTime.
        if (printedAtUtc is { } when) rows.Add(new ReceiptRow(RowKind.Pair, w[ReportText.Printed], Fmt.LocalTime(when), "", Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Rule, "", "", "", Emphasis.None));
        return rows;
    }

    /// <summary>
    /// With nothing to show, a single centred message replaces the list and the method returns
    /// early.
    /// </summary>
    static void BillRows(List<ReceiptRow> rows, IReadOnlyList<StatementBillDto> bills, StatementOptions o, ReceiptWords w)
    {
        var shown = o.UnpaidOnly ? bills.Where(b => b.Due > 0).ToList() : (IReadOnlyList<StatementBillDto>)bills;
        if (shown.Count == 0)
        {
            rows.Add(new ReceiptRow(RowKind.Center, w[o.UnpaidOnly ? ReportText.NoUnpaidBills : ReportText.NoBillsInPeriod], "", "", Emphasis.None));
            return;
        }
        foreach (var b in shown)
        {
            // The third cell shows the due amount and age in days through the DueDays format, or
            // the settled word once nothing is due.
            rows.Add(new ReceiptRow(RowKind.Item, ShortDate(b.Date) + " " + b.DocumentNumber, Fmt.Money(b.Amount),
                b.Due > 0 ? string.Format(Invariant, w[ReportText.DueDays], Fmt.Money(b.Due), b.AgeDays) : w[ReportText.SettledLower], Emphasis.None));
            // Settlement rows are skipped only when both PerBill and UnpaidOnly are set. Amounts
            // carry a leading minus because they reduce the bill.
            if (!o.PerBill || !o.UnpaidOnly)
                foreach (var x in b.Settlements)
                    rows.Add(new ReceiptRow(RowKind.Pair, "  " + (x.SourceType == "paid_with_bill" ? w[DocumentText.PaidWithBill] : x.DocumentNumber), "-" + Fmt.Money(x.Amount), "", Emphasis.None));
            if (o.Items && b.Items is { Count: > 0 })
                ItemRows(rows, b.Items);
        }
    }

    /// <summary>
    /// One pair row per item, with quantity, unit and description on the left and the line total on
    /// the right.
    /// </summary>
    static void ItemRows(List<ReceiptRow> rows, IReadOnlyList<StatementBillItemDto> items)
    {
        foreach (var i in items)
            rows.Add(new ReceiptRow(RowKind.Pair, $"  {Fmt.Qty(i.Qty)} {i.UnitCode} {i.Description}", Fmt.Money(i.Total), "", Emphasis.None));
    }

    /// <summary>
    /// CleanFooter decides whether any footer is printed. Each footer line is centred and an empty
    /// line becomes a feed row, so blank lines survive; a rule and a fixed closing line always end
    /// the slip.
    /// </summary>
    static void Bottom(List<ReceiptRow> rows, StatementOptions o)
    {
        if (StatementSettingsDto.CleanFooter(o.FooterNote) is { } f)
        {
            rows.Add(new ReceiptRow(RowKind.Rule, "", "", "", Emphasis.None));
            foreach (var line in f.Split('\n'))
                rows.Add(line.Length == 0 ? new ReceiptRow(RowKind.Feed, "", "", "", Emphasis.None) : new ReceiptRow(RowKind.Center, line, "", "", Emphasis.None));
        }
        rows.Add(new ReceiptRow(RowKind.Rule, "", "", "", Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Center, "PriveLio by Fenrelia", "", "", Emphasis.None));
    }

    /// <summary>
    /// A negative change prints as a minus sign before the formatted absolute value, e.g. -300
    /// becomes "-" followed by 300 formatted as money.
    /// </summary>
    static string Signed(decimal change) => change < 0 ? "-" + Fmt.Money(-change) : Fmt.Money(change);
}
