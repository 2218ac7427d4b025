using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>
/// A supplier account in words — and the same in Urdu when asked.
///
/// Shares <see cref="StatementReport"/>'s bill tables, item lines and settlement
/// lines rather than keeping a second copy.
/// </summary>
/// <remarks>
/// A positive balance is what the shop has to pay the supplier; a negative one is
/// in the shop's favour.
/// </remarks>
public static class SupplierStatementReport
{
    /// <summary>A supplier line's kind, in words that fit it.</summary>
    public static string KindText(string kind) => KindText(kind, DocumentWords.English);

    /// <summary><see cref="KindText(string)"/>, in <paramref name="w"/>'s chosen words.</summary>
    public static string KindText(string kind, DocumentWords w) => w[kind switch
    {
        "bill" => DocumentText.KindBill,
        "bill_voided" => DocumentText.KindBillVoided,
        "payment" => DocumentText.KindPayment,
        "advance_paid" => DocumentText.KindAdvancePaid,
        "advance_returned" => DocumentText.KindAdvanceReturned,
        "credit_note" => DocumentText.KindCreditNote,
        "opening_balance" => DocumentText.KindOpeningBalance,
        _ => DocumentText.KindOther,
    }];

    /// <summary>The headline in words — owed to the supplier, in the shop's favour, or nothing owed.</summary>
    public static string BalanceText(decimal balance) => BalanceText(balance, DocumentWords.English);

    /// <summary><see cref="BalanceText(decimal)"/>, in <paramref name="w"/>'s chosen words.</summary>
    public static string BalanceText(decimal balance, DocumentWords w) =>
        balance > 0 ? w.Phrase(DocumentText.OwedToThem, w.Money(balance)) :
        balance < 0 ? w.Phrase(DocumentText.InShopsFavour, w.Money(-balance)) : w[DocumentText.NothingOwed];

    /// <summary>The period line.</summary>
    public static string PeriodText(System.DateOnly? from, System.DateOnly? to) =>
        PeriodText(from, to, DocumentWords.English);

    /// <summary><see cref="PeriodText(System.DateOnly?, System.DateOnly?)"/>, in <paramref name="w"/>'s chosen words.</summary>
    public static string PeriodText(System.DateOnly? from, System.DateOnly? to, DocumentWords w) =>
        from is { } f && to is { } t && f == t
            ? w.Language switch
            {
                "ur" => $"{w.Date(f)} سے {w.Date(t)} تک",
                "both" => $"{w.Date(f)} to {w.Date(t)} / {w.Date(f)} سے {w.Date(t)} تک",
                _ => $"{w.Date(f)} to {w.Date(t)}",
            }
            : w.Range(from, to);

    /// <summary>The supplier account as a paper document, in English or Urdu.</summary>
    public static ReportDocument Build(SupplierStatementDto s, StatementOptions? options = null, DocumentWords? words = null)
    {
        var o = options ?? new StatementOptions("lines", "all", false, null);
        var w = words ?? DocumentWords.English;
        // Each bill past an older server rebuilds from the open items — which carry its
        // number and any part already settled — with nothing chosen or itemised.
        var bills = s.Bills ?? s.OpenItems.Select(x => new StatementBillDto(x.SourceType, x.SourceId, x.DocumentNumber, x.Date, x.Amount, x.Settled, x.Due, x.AgeDays, [], null, null)).ToList();
        var facts = new List<ReportFact>();
        if (s.From is { } from)
            facts.Add(new(w.Phrase(DocumentText.BalanceBeforeDate, w.Date(from)), Signed(s.OpeningBalance, w)));
        facts.Add(new(w[DocumentText.BillsAndCharges], w.Rs(s.TotalCharges)));
        facts.Add(new(w[DocumentText.PaymentsAndCredits], w.Rs(s.TotalCredits)));
        facts.Add(new(s.To is { } to ? w.Phrase(DocumentText.BalanceOnDate, w.Date(to)) : w[DocumentText.ClosingBalance], Signed(s.ClosingBalance, w)));
        var today = w.Phrase(DocumentText.TodayDate, w.Date(s.Today));
        facts.Add(new(today, $"{w[DocumentText.Owed]} {w.Rs(s.PayableNow)} · {w[DocumentText.AdvanceWithThemInline]} {w.Rs(s.AdvanceNow)}" +
            (s.OpenClaims != 0 ? " · " + w[DocumentText.ReturnClaims] + " " + w.Rs(s.OpenClaims) : "")));
        ReportTable? open = s.OpenItems.Count == 0 ? null : new(w[DocumentText.UnpaidTodayOldestFirst],
            [new(w[ReceiptText.Date], ColumnKind.Date, 1f), new(w[DocumentText.BillColumn], ColumnKind.Text, 1.2f), new(w[DocumentText.Amount], ColumnKind.Money, 1f),
             new(w[DocumentText.Settled], ColumnKind.Money, 1f), new(w[DocumentText.Due], ColumnKind.Money, 1f), new(w[DocumentText.Days], ColumnKind.Count, 0.6f)],
            [.. s.OpenItems.Select(o => (IReadOnlyList<object?>)[o.Date, o.DocumentNumber, o.Amount, o.Settled, o.Due, o.AgeDays])],
            [w[DocumentText.TotalRow], null, s.OpenItems.Sum(o => o.Amount), s.OpenItems.Sum(o => o.Settled), s.OpenItems.Sum(o => o.Due), null]);
        if (s.OpenItems.Count > 0)
            facts.Add(new(w[DocumentText.UnpaidBills], $"{s.OpenItems.Count} · {w.Rs(s.OpenItems.Sum(o => o.Due))}"));

        var rows = new List<IReadOnlyList<object?>>();
        if (s.From is { } before)
            rows.Add([before, null, w[DocumentText.BalanceBefore], w.Phrase(DocumentText.EverythingBefore, w.Date(before)), null, null, s.OpeningBalance]);
        foreach (var l in s.Lines)
        {
            // Name what each line was, cancellations included, beside its number and what it contributed.
            rows.Add([l.Date, l.DocumentNumber, KindText(l.Kind, w) + (l.Voided ? " (" + w[ReceiptText.Voided] + ")" : ""),
                l.Description + (string.IsNullOrEmpty(l.Reference) ? "" : " · " + l.Reference) + (l.Settles is { Count: > 0 }
                    ? " · " + w[DocumentText.SettlesInline] + " " + StatementReport.SettledText(l.Settles, w) : ""),
                l.Charge == 0 ? null : l.Charge, l.Credit == 0 ? null : l.Credit, l.Balance]);
            // The goods a bill carried, nested under it as on the bill itself.
            if (o.Items && l.Kind == "bill")
            {
                if (bills.FirstOrDefault(b => b.SourceId == l.SourceId)?.Items is { Count: > 0 } goods)
                    rows.AddRange(goods.Select(i => (IReadOnlyList<object?>)[null, null, null, "    " + StatementReport.ItemText(i, w), null, null, null]));
            }
        }
        var contact = string.Join(" · ", new[] { s.ContactPerson, s.Phone, s.Ntn is { Length: > 0 } n ? "NTN " + n : null }
            .Where(v => !string.IsNullOrWhiteSpace(v)));
        var chosen = bills.Any(b => b.Settlements.Any(x => x.Chosen));

        // Unpaid today is "what's open right now" laid out like everything else, but it's
        // a different question and deserves its own table rather than a filtered one.
        if (o.UnpaidOnly || o.PerBill)
        {
            var perBill = new List<ReportTable> { o.UnpaidOnly ? StatementReport.UnpaidTable(bills, o, w) : StatementReport.BillsTable(bills, o, w) };
            var payments = s.Lines.Where(l => l.Credit > 0 && l.Kind != "bill").ToList();
            if (!o.UnpaidOnly && payments.Count > 0)
                perBill.Add(new(w[DocumentText.PaymentsInPeriod],
                    [new(w[ReceiptText.Date], ColumnKind.Date, 1f), new(w[DocumentText.Document], ColumnKind.Text, 1.3f), new(w[DocumentText.What], ColumnKind.Text, 1.1f), new(w[DocumentText.Amount], ColumnKind.Money, 1f), new(w[DocumentText.Settles], ColumnKind.Text, 2.4f)],
                    [.. payments.Select(l => (IReadOnlyList<object?>)[l.Date, l.DocumentNumber, KindText(l.Kind, w), l.Credit, StatementReport.SettledText(l.Settles, w)])],
                    [w[DocumentText.TotalRow], null, null, payments.Sum(l => l.Credit), null]));
            return new ReportDocument(
                w.Phrase(DocumentText.SupplierStatement, s.SupplierName),
                (o.UnpaidOnly ? w[DocumentText.UnpaidToday] : PeriodText(s.From, s.To, w)) + (contact.Length > 0 ? " · " + contact : ""),
                o.UnpaidOnly ? facts.Where(x => x.Label == today || x.Label == w[DocumentText.UnpaidBills]).ToList() : facts,
                perBill,
                (chosen ? w.Sentence(DocumentText.ChosenFirstNote) : w.Sentence(DocumentText.OldestFirstSupplierNote)) + " " + w.Sentence(DocumentText.SupplierAdvanceApartNote),
                o.FooterNote,
                words == null || words.IsDefault ? null : words);
        }

        var tables = new List<ReportTable>
        {
            new(w[DocumentText.Account],
                [new(w[ReceiptText.Date], ColumnKind.Date, 1.05f), new(w[DocumentText.Document], ColumnKind.Text, 1.4f), new(w[DocumentText.What], ColumnKind.Text, 1.05f), new(w[DocumentText.Details], ColumnKind.Text, 2.2f),
                 new(w[DocumentText.Charges], ColumnKind.Money, 1f), new(w[DocumentText.PaidAndCredited], ColumnKind.Money, 1f), new(w[DocumentText.Balance], ColumnKind.Money, 1f)],
                rows, [w[DocumentText.ClosingBalance], null, null, null, s.TotalCharges, s.TotalCredits, s.ClosingBalance]),
        };
        if (s.Totals.Count > 0)
            tables.Add(new(w[DocumentText.TotalsByKind],
                [new(w[DocumentText.Kind], ColumnKind.Text, 1.6f), new(w[DocumentText.Documents], ColumnKind.Count, 0.8f), new(w[DocumentText.Charges], ColumnKind.Money, 1f), new(w[DocumentText.PaidAndCredited], ColumnKind.Money, 1f)],
                [.. s.Totals.Select(t => (IReadOnlyList<object?>)[KindText(t.Kind, w), t.Count, t.Charge == 0 ? null : t.Charge, t.Credit == 0 ? null : t.Credit])],
                [w[DocumentText.TotalRow], s.Totals.Sum(t => t.Count), s.TotalCharges, s.TotalCredits]));
        if (open is not null) tables.Add(open);
        return new ReportDocument(
            w.Phrase(DocumentText.SupplierStatement, s.SupplierName),
            PeriodText(s.From, s.To, w) + (contact.Length > 0 ? " · " + contact : ""),
            facts,
            tables,
            w.Sentence(DocumentText.SupplierBalanceNote),
            o.FooterNote,
            words == null || words.IsDefault ? null : words);
    }

    /// <summary>The balance in paper terms — a positive balance is ours to pay them.</summary>
    private static string Signed(decimal balance, DocumentWords w) =>
        balance < 0 ? w.Phrase(DocumentText.InShopsFavour, w.Money(-balance)) : w.Rs(balance);
}
