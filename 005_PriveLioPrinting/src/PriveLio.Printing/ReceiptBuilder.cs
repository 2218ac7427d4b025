/*
 * Builds the printable form of a sale bill, a return slip, a pending-order slip, a shift or Z
 * report and a printer test page, each as an ordered list of ReceiptRow values that a printing
 * layer renders top to bottom. Each document builder reads the shop's receipt settings, falling
 * back to ReceiptSettingsDto.Default, and picks a word set for its labels. It then calls Header,
 * appends its own body rows, and most builders then add FbrBlock and Footer. The finished
 * ReceiptDocument goes through Styled, which sets right-to-left and large-text flags. Rows print
 * in the order they are added, so the order of the Add calls is the layout on paper. Amounts
 * arrive already worked out in the DTOs; only the sample bill, Rounded and QtySummary do any
 * arithmetic.
 */
using System.Globalization;
using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>
/// Every receipt in the shop, as an ordered list of <see cref="ReceiptRow"/>s.
///
/// It reads the sale, return, order or shift the server sent — it knows no
/// rules and computes nothing except display layout.
/// </summary>
public static class ReceiptBuilder
{
    // Urdu item names of the sample bill.
    public const string SampleUrduOil = "کوکنگ آئل پریمیم کینولا، 3 لیٹر ٹن (نمونہ)";
    public const string SampleUrduBiscuits = "کریم بسکٹ";

    // Cash handed over and the balance owed before the sale, on the sample
    // bill of a shop that prints the customer's balance.
    public const decimal SampleCash = 2000m;

    /// <summary>
    /// Added to the on-account part of the sample total to give the printed balance: with a rounded
    /// total of 3,085 and 2,000 cash, 1,085 goes on account and the balance shown is 1,500 + 1,085
    /// = 2,585.
    /// </summary>
    public const decimal SampleOwedBefore = 1500m;

    /// <summary>
    /// Builds a sale bill. copyNumber 0 is the first print, which may open the cash drawer and
    /// prints the shop's configured number of copies; any positive value is a reprint, marked as
    /// that numbered duplicate and printed once.
    /// </summary>
    public static ReceiptDocument ForSale(SaleDto sale, StoreInfoDto store, int copyNumber)
    {
        // A shop with no receipt settings of its own gets the defaults, so every setting read
        // below has a value.
        var o = store.Receipt ?? ReceiptSettingsDto.Default;
        // Every label on the bill is looked up in this word set, so the receipt's language is
        // fixed here for the whole document.
        var w = ReceiptWords.For(o);
        // A null fbr marks a bill that is not fiscalised: no tax rate on item lines, the shop's
        // own NTN in the header (if enabled) and no FBR block at the end.
        var fbr = sale.Fbr;
        var rows = new List<ReceiptRow>();

        // The header must come first, because rows print in list order.
        Header(rows, store, o, fbr, w);

        // The title row carries the duplicate-copy marker on its right only on a reprint; the
        // first print leaves that side empty.
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.SaleReceipt],
            copyNumber > 0 ? w.With(ReceiptText.DuplicateCopy, copyNumber) : string.Empty,
            string.Empty, Emphasis.Bold));
        // The voided banner goes near the top so a voided bill is seen at once; when, by whom and
        // why are added further down.
        if (sale.Void is not null)
            rows.Add(new ReceiptRow(RowKind.Center, "*** " + w[ReceiptText.Voided] + " ***", string.Empty,
                string.Empty, Emphasis.Large));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Bill], sale.Number, string.Empty, Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Date], Fmt.LocalTime(sale.PostedAtUtc),
            string.Empty, Emphasis.None));
        // Counter code and staff name share one value, separated by a slash.
        if (o.ShowCashier)
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Cashier], $"{sale.StaffName} / {sale.CounterCode}",
                string.Empty, Emphasis.None));

        // A walk-in's name is printed whenever one was taken, however little
        // the bill settings show; a registered customer's name stays behind
        // ShowCustomer.
        var walkInName = sale.CustomerId is null ? sale.BuyerName : null;
        if (walkInName is not null || o.ShowCustomer)
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Customer],
                walkInName ?? sale.CustomerName, string.Empty, Emphasis.None));
        // Only a walk-in buyer's phone is printed, and only when MaskPhone returns a value; a null
        // result adds no row.
        if (sale.CustomerId is null && WalkInBuyer.MaskPhone(sale.BuyerPhone) is { } number)
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Mobile], number, string.Empty, Emphasis.None));

        // Only wholesale pricing is announced; any other tier prints nothing here.
        if (sale.PriceTier == PriceTierDto.Wholesale)
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Prices], w[ReceiptText.Wholesale],
                string.Empty, Emphasis.None));

        // Rule between the bill details and the item lines.
        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        foreach (var line in sale.Lines)
        {
            // The rate is prefixed with a space so it can be appended straight to the line's
            // detail text; on a bill without FBR data it is empty and the detail ends at the unit
            // price.
            var taxRate = fbr is null ? string.Empty : " " + Fmt.Rate(line.TaxRate);

            // A tax-inclusive line prints its amount and discount as worked
            // out by TaxInclusive.
            var (lineAmount, discount) = sale.PricesIncludeTax ? TaxInclusive.Line(line) : (line.Gross, line.Discount);

            // The amount goes on the right; the detail under the name holds quantity, unit, "x"
            // and unit price, plus the tax rate on a fiscal bill.
            ItemRows(rows, o, line.Description, line.UrduName, Fmt.Money(lineAmount),
                $"{Fmt.Qty(line.Qty)} {line.UnitName} x {Fmt.Money(line.UnitPrice)}{taxRate}");
            // A line discount gets its own item row with no name, the amount negated and the word
            // Discount as its detail, so it sits under the item it reduces.
            if (discount > 0)
                rows.Add(new ReceiptRow(RowKind.Item, string.Empty, "-" + Fmt.Money(discount),
                    w[ReceiptText.Discount], Emphasis.None));
        }

        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        // Left side counts the lines; right side is QtySummary, which adds counted units and keeps
        // measured quantities apart by unit.
        rows.Add(new ReceiptRow(RowKind.Pair, w.With(ReceiptText.Items, sale.Lines.Count),
            w.With(ReceiptText.Qty, QtySummary(sale.Lines)), string.Empty, Emphasis.None));
        // In tax-inclusive mode the subtotal and discount come from TaxInclusive.Totals rather
        // than the sale's GrossTotal and DiscountTotal, matching how each line was printed above.
        if (sale.PricesIncludeTax)
        {
            // Subtotal and discount only when there is a discount; the tax
            // is a line of its own.
            var (pre, totalDiscount) = TaxInclusive.Totals(sale);
            if (totalDiscount > 0)
            {
                rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Subtotal], Fmt.Money(pre), string.Empty, Emphasis.None));
                rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Discount], "-" + Fmt.Money(totalDiscount), string.Empty, Emphasis.None));
            }

            // The note that prices include tax is always printed in this mode; the included amount
            // follows only when there is some tax.
            rows.Add(new ReceiptRow(RowKind.Text, w[ReceiptText.PricesIncludeTax], string.Empty, string.Empty, Emphasis.None));
            if (sale.TaxTotal > 0)
                rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.TaxIncluded], Fmt.Money(sale.TaxTotal), string.Empty, Emphasis.None));
        }
        else
        {
            // Without a discount the Subtotal row is skipped, since it would equal the total
            // before tax.
            if (sale.DiscountTotal > 0)
            {
                rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Subtotal], Fmt.Money(sale.GrossTotal),
                    string.Empty, Emphasis.None));
                rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Discount], "-" + Fmt.Money(sale.DiscountTotal),
                    string.Empty, Emphasis.None));
            }

            if (sale.TaxTotal > 0)
                rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Tax], Fmt.Money(sale.TaxTotal),
                    string.Empty, Emphasis.None));
        }

        // Rounding is printed only when non-zero and with its own sign, so a downward adjustment
        // shows as negative.
        if (sale.Rounding != 0)
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Rounding], Fmt.Money(sale.Rounding),
                string.Empty, Emphasis.None));

        // The card fee is shown on its own line, not added to the Total.
        if (sale.PosFee > 0)
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.PosFee], Fmt.Money(sale.PosFee),
                string.Empty, Emphasis.None));

        // The total is the only amount prefixed with "Rs" and printed in large type.
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Total], "Rs " + Fmt.Money(sale.Total),
            string.Empty, Emphasis.Large));
        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));

        // One row per payment in the order the sale lists them, each followed by its account and
        // gateway lines when present.
        foreach (var p in sale.Payments)
        {
            // A cash payment prints what was handed over. Change is a
            // separate row below.
            var amount = p.Tender == TenderDto.Cash && sale.CashTendered > 0 ? sale.CashTendered : p.Amount;
            rows.Add(
                new ReceiptRow(RowKind.Pair,
                    w[ReceiptText.Tender(p.Tender)] +
                    (p.Reference is null ? string.Empty : $" ({p.Reference})"),
                    Fmt.Money(amount), string.Empty, Emphasis.None));

            // Which of the shop's accounts took it.
            if (p.MoneyAccount is { } account)
                rows.Add(new ReceiptRow(RowKind.Text, w.Colon(ReceiptText.Account, account),
                    string.Empty, string.Empty, Emphasis.None));

            // Which gateway an online payment was taken through, and whether
            // it was a test gateway.
            if (p.GatewayProvider is { } provider)
                rows.Add(new ReceiptRow(RowKind.Text,
                    GatewayProviders.IsTest(provider)
                        ? w[ReceiptText.PaidOnline] + ": " + w[ReceiptText.TestGateway]
                        : w.Colon(ReceiptText.PaidOnline, GatewayProviders.ShortName(provider)),
                    string.Empty, string.Empty, Emphasis.None));
        }

        // Change appears once after all payments, not against the cash payment row.
        if (sale.ChangeGiven > 0)
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Change],
                Fmt.Money(sale.ChangeGiven), string.Empty, Emphasis.Bold));

        // The customer's balance as saved with the bill, on a sale put on
        // account that was not voided.
        if (o.ShowCustomerBalance && sale.CustomerBalance is { } balance && sale.Void is null
            && sale.Payments.Any(p => p.Tender == TenderDto.OnAccount))
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.KhataBalance], "Rs " + Fmt.Money(balance),
                string.Empty, Emphasis.Bold));

        // The savings message uses the sale's DiscountTotal and may span several centred lines,
        // depending on how the word set splits it.
        if (o.ShowSavings && sale.DiscountTotal > 0)
            rows.AddRange(w.Lines(ReceiptText.YouSaved, Fmt.Money(sale.DiscountTotal))
                .Select(line => new ReceiptRow(RowKind.Center, line, string.Empty, string.Empty, Emphasis.Bold)));

        // Void details close the body; a credit-note number is added only when the void's FBR
        // record has one.
        if (sale.Void is { } v)
        {
            rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Voided], Fmt.LocalTime(v.VoidedAtUtc), string.Empty,
                Emphasis.Bold));
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.VoidedBy], v.VoidedBy, string.Empty, Emphasis.None));
            rows.Add(new ReceiptRow(RowKind.Text, w.Colon(ReceiptText.Reason, v.Reason), string.Empty, string.Empty,
                Emphasis.None));
            if (v.Fbr is { } vfbr && FbrText.HasNumber(vfbr))
                rows.Add(new ReceiptRow(RowKind.Pair, "FBR credit note", vfbr.InvoiceNumber, string.Empty, Emphasis.None));
        }

        // A sale written in fiscal test mode was never reported to FBR, so
        // it says so.
        if (sale.FiscalMode == "mock")
        {
            rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
            rows.Add(new ReceiptRow(RowKind.Center, "FISCAL TEST MODE - NOT AN FBR INVOICE", string.Empty,
                string.Empty, Emphasis.Bold));
            // Without a mock reference the fiscal status is shown with underscores turned into
            // spaces.
            rows.Add(new ReceiptRow(RowKind.Center,
                sale.FiscalReference is null
                    ? "Mock status: " + sale.FiscalStatus.Replace('_', ' ')
                    : "Mock ref " + sale.FiscalReference,
                string.Empty, string.Empty, Emphasis.None));
        }

        // Placed after everything else so the FBR number and QR sit just above the footer; a
        // non-fiscal sale adds nothing here.
        FbrBlock(rows, fbr, creditNote: false);

        // The bill number doubles as the barcode only when ShowBarcode is on; the return policy is
        // printed only on sales.
        Footer(rows, store, o, o.ShowBarcode ? sale.Number : null, o.ReturnPolicy, w);

        // The drawer opens only on a first print, only when the setting allows it and only when at
        // least one payment was cash; a card-only sale or any reprint leaves it shut.
        return Styled(new ReceiptDocument("sale", sale.Id, sale.Number, copyNumber,
            OpenDrawer: copyNumber == 0 && o.OpenDrawer
                        && sale.Payments.Any(p => p.Tender == TenderDto.Cash),
            rows, CopiesOf(o, copyNumber)), o, w);
    }

    /// <summary>
    /// Builds a return slip with the same layout steps as a sale, using the return's own FBR data
    /// so a fiscal return shows a credit note number.
    /// </summary>
    public static ReceiptDocument ForReturn(ReturnDto ret, StoreInfoDto store, int copyNumber)
    {
        var o = store.Receipt ?? ReceiptSettingsDto.Default;
        var w = ReceiptWords.For(o);
        var rows = new List<ReceiptRow>();
        Header(rows, store, o, ret.Fbr, w);

        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.ReturnReceipt],
            copyNumber > 0 ? w.With(ReceiptText.DuplicateCopy, copyNumber) : string.Empty,
            string.Empty, Emphasis.Bold));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.ReturnNumber], ret.Number, string.Empty, Emphasis.None));
        // A return tied to a sale prints that bill's number, which is then assumed to be present;
        // a return without a sale prints the "without bill" word instead.
        rows.Add(ret.SaleId is not null
            ? new ReceiptRow(RowKind.Pair, w[ReceiptText.OriginalBill], ret.SaleNumber!, string.Empty, Emphasis.None)
            : new ReceiptRow(RowKind.Pair, w[ReceiptText.OriginalBill], w[ReceiptText.WithoutBill], string.Empty,
                Emphasis.None));

        // The customer's name is printed only on a return without a bill, where no original sale
        // identifies them.
        if (ret.SaleId is null && !string.IsNullOrWhiteSpace(ret.CustomerName))
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Customer], ret.CustomerName, string.Empty,
                Emphasis.None));

        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Date], Fmt.LocalTime(ret.PostedAtUtc), string.Empty,
            Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Text, w.Colon(ReceiptText.Reason, ret.Reason), string.Empty, string.Empty,
            Emphasis.None));
        // English uses a whole phrase; other languages use the label-colon form from the word set.
        if (ret.Approval is { } approval)
            rows.Add(new ReceiptRow(RowKind.Text,
                w.IsEnglish
                    ? "Approved by " + approval.ApprovedByName
                    : w.Colon(ReceiptText.ApprovedBy, approval.ApprovedByName),
                string.Empty, string.Empty,
                Emphasis.None));

        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        foreach (var line in ret.Lines)
        {
            // Any restock state other than Sellable is marked with the damaged word after the
            // quantity.
            var state = line.RestockState == StockStateDto.Sellable
                ? string.Empty
                : " " + w[ReceiptText.Damaged];
            // Each line's amount is net plus tax, so the lines add up to the refund before
            // rounding.
            ItemRows(rows, o, line.Description, line.UrduName, Fmt.Money(line.Net + line.Tax),
                $"{Fmt.Qty(line.Qty)} {line.UnitCode} {w[ReceiptText.Returned]}{state}");
        }

        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        // The goods, tax and rounding breakdown is printed only when there is tax or rounding to
        // explain; otherwise the Refund row stands alone.
        if (ret.TaxTotal > 0 || ret.Rounding != 0)
        {
            // The goods, the tax on the way back, and any bill rounding.
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Items], Fmt.Money(ret.NetTotal),
                string.Empty, Emphasis.None));
            if (ret.TaxTotal > 0)
                rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Tax], Fmt.Money(ret.TaxTotal),
                    string.Empty, Emphasis.None));
            if (ret.Rounding != 0)
                rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Rounding], Fmt.Money(ret.Rounding),
                    string.Empty, Emphasis.None));
        }

        // Refund is the return's headline amount, printed large with "Rs", like a sale's Total.
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Refund], "Rs " + Fmt.Money(ret.Total),
            string.Empty, Emphasis.Large));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.RefundedBy],
            w[ReceiptText.Tender(ret.RefundTender)], string.Empty, Emphasis.None));
        // Which of the shop's accounts the refund was paid from.
        if (ret.RefundMoneyAccount is { } refundAccount)
            rows.Add(new ReceiptRow(RowKind.Text, w.Colon(ReceiptText.Account, refundAccount),
                string.Empty, string.Empty, Emphasis.None));

        // A refund settled through a payment gateway, with its reference.
        if (ret.RefundGateway is not null)
            rows.AddRange(w.Lines(ReceiptText.RefundedOutside, ret.RefundReference)
                .Select(line => new ReceiptRow(RowKind.Text, line, string.Empty,
                    string.Empty, Emphasis.None)));

        // creditNote: true changes only the caption above the FBR number.
        FbrBlock(rows, ret.Fbr, creditNote: true);

        // Returns never print a return policy, only the footer text and optional barcode.
        Footer(rows, store, o, o.ShowBarcode ? ret.Number : null, null, w);

        // The drawer opens only on the first print of a cash refund.
        return Styled(new ReceiptDocument("sale_return", ret.Id, ret.Number, copyNumber,
            OpenDrawer: copyNumber == 0 && o.OpenDrawer && ret.RefundTender == TenderDto.Cash, rows,
            CopiesOf(o, copyNumber)), o, w);
    }

    /// <summary>
    /// Builds a slip listing what is still to be collected on a customer order; it has no FBR data,
    /// never opens the drawer and always prints one copy.
    /// </summary>
    public static ReceiptDocument ForPendingSlip(OrderDto order, StoreInfoDto store, int copyNumber)
    {
        var o = store.Receipt ?? ReceiptSettingsDto.Default;
        var w = ReceiptWords.For(o);
        var rows = new List<ReceiptRow>();
        Header(rows, store, o, null, w);

        // This slip uses the plain Copy word on reprints rather than the duplicate wording of
        // bills.
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.PendingItems],
            copyNumber > 0 ? w.With(ReceiptText.Copy, copyNumber) : string.Empty, string.Empty, Emphasis.Bold));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Order], order.Number, string.Empty, Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Customer], order.CustomerName, string.Empty,
            Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Ordered], Fmt.LocalTime(order.CreatedAtUtc),
            string.Empty, Emphasis.None));
        // The hold date is printed only while the reservation is still in force, always as
        // day-month-year whatever the culture.
        if (order.ReserveUntil is { } until && !order.ReservationLapsed)
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.HeldUntil],
                until.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture), string.Empty, Emphasis.None));

        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        // Fully collected lines are left out; only lines with an open quantity print.
        foreach (var line in order.Lines.Where(l => l.Open > 0))
        {
            // Open and Reserved are divided by Factor to print in the line's unit. With Factor 12,
            // Open 24 and Reserved 12, the line shows 2 to collect, part ready 1; with Reserved 24
            // or more it shows Ready, and with 0 it shows Awaited.
            var state = line.Reserved >= line.Open
                ? w.Pair(ReceiptText.ToCollect, ReceiptText.Ready)
                : line.Reserved > 0
                    ? w.Pair(ReceiptText.ToCollect, ReceiptText.PartReady, Fmt.Qty(line.Reserved / line.Factor))
                    : w.Pair(ReceiptText.ToCollect, ReceiptText.Awaited);
            ItemRows(rows, o, line.Description, line.UrduName, Fmt.Money(line.OpenValue),
                $"{Fmt.Qty(line.Open / line.Factor)} {line.UnitCode} {state}");
        }

        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        // The pending value is always printed, even when zero; collected value and advance appear
        // only when positive.
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.StillToCollect], "Rs " + Fmt.Money(order.PendingValue),
            string.Empty, Emphasis.Bold));
        if (order.DeliveredValue > 0)
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.AlreadyCollected],
                "Rs " + Fmt.Money(order.DeliveredValue), string.Empty, Emphasis.None));
        if (order.CustomerAdvance > 0)
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.AdvanceHeld], "Rs " + Fmt.Money(order.CustomerAdvance),
                string.Empty, Emphasis.None));

        // The closing note may be several lines, each a plain text row.
        rows.AddRange(w.Lines(ReceiptText.PendingNote).Select(line => new ReceiptRow(RowKind.Text, line, string.Empty,
            string.Empty, Emphasis.None)));

        Footer(rows, store, o, null, null, w);
        return Styled(new ReceiptDocument("customer_order", order.Id, order.Number, copyNumber, OpenDrawer: false, rows, 1),
            o, w);
    }

    /// <summary>
    /// Builds a shift report, titled as a Z report once the shift is closed and as an open-shift
    /// report otherwise.
    /// </summary>
    public static ReceiptDocument ForShiftReport(ShiftReportDto r, StoreInfoDto store, int copyNumber)
    {
        // The receipt settings are still read, for the logo, header and large-text flag, even
        // though the words come from the report language.
        var o = store.Receipt ?? ReceiptSettingsDto.Default;
        // A shift report is read by the owner: its language is the reports'
        // language, never the receipt's setting.
        var w = new ReceiptWords(DocumentWords.ForReports(store).Language);
        var s = r.Shift;
        // closed drives both the title and whether the cash drawer reconciliation is printed.
        var closed = s.Status == "closed";
        var rows = new List<ReceiptRow>();
        Header(rows, store, o, null, w);

        rows.Add(new ReceiptRow(RowKind.Pair, w[closed ? ReportText.ZReportCaps : ReportText.ShiftReportOpenCaps],
            copyNumber > 0 ? w.With(ReceiptText.Copy, copyNumber) : string.Empty, string.Empty, Emphasis.Bold));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReportText.Shift], s.Number, string.Empty, Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReportText.Counter], $"{r.CounterName} ({s.CounterCode})", string.Empty,
            Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReceiptText.Cashier], s.StaffName, string.Empty, Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Pair, w[ReportText.Opened], Fmt.LocalTime(s.OpenedAtUtc), string.Empty,
            Emphasis.None));
        if (s.ClosedAtUtc is { } at)
        {
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReportText.Closed], Fmt.LocalTime(at), string.Empty,
                Emphasis.None));
            // Who closed the shift is printed only when it was someone other than the shift's own
            // cashier.
            if (r.ClosedBy is { } by && by != s.StaffName)
                rows.Add(new ReceiptRow(RowKind.Pair, w[ReportText.ClosedBy], by, string.Empty,
                    Emphasis.None));
        }

        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Pair, w.With(ReportText.Bills, s.SalesCount), Fmt.Money(r.SalesTotal),
            string.Empty, Emphasis.None));
        // Discounts and tax are indented sub-rows of the bills total, not extra amounts on top of
        // it.
        if (r.DiscountTotal > 0)
            rows.Add(new ReceiptRow(RowKind.Pair, $"  {w[ReportText.OfWhichDiscounts]}",
                Fmt.Money(r.DiscountTotal), string.Empty, Emphasis.None));
        if (r.TaxTotal > 0)
            rows.Add(new ReceiptRow(RowKind.Pair, $"  {w[ReportText.OfWhichTax]}", Fmt.Money(r.TaxTotal),
                string.Empty, Emphasis.None));
        // The returns row is always printed, showing zero when there were none; the voids row
        // appears only when there were voids.
        rows.Add(new ReceiptRow(RowKind.Pair, w.With(ReportText.Returns, r.ReturnsCount),
            r.ReturnsTotal > 0 ? "-" + Fmt.Money(r.ReturnsTotal) : Fmt.Money(0),
            string.Empty, Emphasis.None));
        if (r.VoidsCount > 0)
            rows.Add(new ReceiptRow(RowKind.Pair, w.With(DocumentText.Voided, r.VoidsCount), "-" + Fmt.Money(r.VoidsTotal),
                string.Empty, Emphasis.None));

        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Text, w[ReportText.CollectedOnBillsCaps], string.Empty, string.Empty,
            Emphasis.Bold));
        // English reports use Fmt.Tender for tender names; other languages use the receipt word
        // for that tender.
        foreach (var t in r.Collected)
            rows.Add(new ReceiptRow(RowKind.Pair,
                w.IsEnglish ? Fmt.Tender(t.Tender) : w[ReceiptText.Tender(t.Tender)],
                Fmt.Money(t.Amount),
                string.Empty, Emphasis.None));
        if (r.Refunded.Count > 0)
        {
            // The heading mentions voids only when the shift had any.
            rows.Add(new ReceiptRow(RowKind.Text,
                w[r.VoidsCount > 0 ? ReportText.RefundedOnReturnsAndVoidsCaps : ReportText.RefundedOnReturnsCaps],
                string.Empty, string.Empty, Emphasis.Bold));
            foreach (var t in r.Refunded)
                rows.Add(new ReceiptRow(RowKind.Pair,
                    w.IsEnglish ? Fmt.Tender(t.Tender) : w[ReceiptText.Tender(t.Tender)],
                    "-" + Fmt.Money(t.Amount), string.Empty, Emphasis.None));
        }

        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        // The drawer reconciliation needs both a closed shift and a saved summary; otherwise the
        // still-open note is printed instead.
        if (closed && s.Summary is { } sum)
        {
            rows.Add(new ReceiptRow(RowKind.Text, w[ReportText.CashDrawerCaps], string.Empty, string.Empty, Emphasis.Bold));
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReportText.OpeningCash], Fmt.Money(s.OpeningFloat),
                string.Empty, Emphasis.None));
            // Skips zero amounts and prints the sign explicitly, so outflows negated by the
            // callers show as "-" and inflows as "+"; for example cash refunds of 500 are passed
            // as -500 and print as -500.00.
            void Line(ReceiptWord label, decimal amount)
            {
                if (amount != 0)
                    rows.Add(new ReceiptRow(RowKind.Pair, w[label],
                        (amount < 0 ? "-" : "+") + Fmt.Money(decimal.Abs(amount)), string.Empty, Emphasis.None));
            }

            Line(ReportText.CashSales, sum.CashSales);
            // Money leaving the drawer is negated at the call so the local function prints it with
            // a minus sign.
            Line(ReportText.CashRefunds, -sum.CashRefunds);
            Line(ReportText.KhataReceived, sum.CashRecoveries);
            Line(ReportText.AdvancesNet, sum.CashAdvances);
            Line(ReportText.PaidToSuppliers, -sum.CashSupplierPayments);
            Line(ReportText.PurchasesPaid, -sum.CashPurchases);
            Line(ReportText.Expenses, -sum.CashExpenses);
            Line(ReportText.ToFromBank, -sum.CashToBank);
            Line(ReportText.OwnerTookCash, -sum.OwnerTook);
            Line(ReportText.OwnerPutInCash, sum.OwnerPutIn);
            Line(DocumentText.KindOther, sum.OtherCash);

            // A missing expected or counted amount prints as zero.
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReportText.Expected], Fmt.Money(s.ExpectedCash ?? 0),
                string.Empty, Emphasis.Bold));
            rows.Add(new ReceiptRow(RowKind.Pair, w[ReportText.Counted], Fmt.Money(s.CountedCash ?? 0),
                string.Empty, Emphasis.Bold));
            // The label tells the direction and the amount is printed unsigned: a variance of -250
            // prints the Short label with 250, +40 the Over label with 40, and 0 the neutral
            // Difference label.
            var diff = s.Variance ?? 0;
            rows.Add(new ReceiptRow(RowKind.Pair,
                w[diff == 0 ? ReportText.Difference : diff < 0 ? ReportText.ShortCaps : ReportText.OverCaps],
                Fmt.Money(decimal.Abs(diff)), string.Empty, Emphasis.Large));

            // Each other cash movement shows its memo, a signed amount (In when positive,
            // otherwise Out with a minus) and its document number as the detail.
            if (r.CashLines.Count > 0)
            {
                rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
                rows.Add(new ReceiptRow(RowKind.Text, w[ReportText.OtherCashInOutCaps], string.Empty, string.Empty,
                    Emphasis.Bold));
                foreach (var line in r.CashLines)
                    rows.Add(new ReceiptRow(RowKind.Item, line.Memo,
                        line.In > 0 ? "+" + Fmt.Money(line.In) : "-" + Fmt.Money(line.Out),
                        line.DocumentNumber, Emphasis.None));
            }
        }
        else
            rows.AddRange(w.Lines(ReportText.ShiftStillOpenSlip).Select(line => new ReceiptRow(RowKind.Text, line,
                string.Empty, string.Empty, Emphasis.None)));

        // Notes are printed only when they contain more than whitespace.
        if (!string.IsNullOrWhiteSpace(r.Notes))
        {
            rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
            rows.Add(new ReceiptRow(RowKind.Text, w.Colon(ReportText.Notes, r.Notes), string.Empty, string.Empty,
                Emphasis.None));
        }

        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        rows.Add(new ReceiptRow(RowKind.Center, "PriveLio by Fenrelia", string.Empty, string.Empty, Emphasis.None));
        // Shift reports never open the drawer and always print a single copy.
        return Styled(new ReceiptDocument("shift", s.Id, s.Number, copyNumber, OpenDrawer: false, rows, 1), o, w);
    }

    /// <summary>
    /// The Test Printer page: the paper, the characters per line with a
    /// ruler to check them against, and each kind of row a bill uses.
    /// </summary>
    public static ReceiptDocument TestPage(string printer, ReceiptSettingsDto o, bool openDrawer = false,
        bool urdu = false, int? columns = null)
    {
        // An explicit column count overrides the one derived from the settings, so a width can be
        // tried before it is saved.
        var cols = columns ?? ReceiptLayout.Columns(o);
        // The Urdu sample row is shown when asked for, or when either the receipt language or the
        // item-name setting is something other than English.
        var rows = TestPageRows(printer, o, urdu || o.Language != "en"
                                            || o.ItemNames != "english", cols);

        // Unlike the other builders this does not go through Styled: only LargeText is set, and
        // the document carries an empty id and copy number 0.
        return new ReceiptDocument("test_page", Guid.Empty, "TEST", 0, openDrawer, rows, 1)
        {
            LargeText = o.LargeText
        };
    }

    private static List<ReceiptRow> TestPageRows(string printer, ReceiptSettingsDto o, bool urdu, int columns)
    {
        // Seventy digits cut to the column count, so the last digit shows where the line should
        // end; 48 columns gives 1234567890 four times then 12345678.
        var ruler = string.Concat(Enumerable.Repeat("1234567890", 7))[..columns];
        var rows = new List<ReceiptRow>();
        if (o.PrintsLogo)
            rows.Add(new ReceiptRow(RowKind.Logo, string.Empty, string.Empty, string.Empty, Emphasis.None));

        // Fixed rows that check the header style, the chosen printer, the paper width and the
        // ruler against the paper.
        rows.AddRange(new[]
        {
            new ReceiptRow(RowKind.Center, "PriveLio", string.Empty, string.Empty, Emphasis.Large),
            new ReceiptRow(RowKind.Center, "Printer test - not a sale", string.Empty, string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Pair, "Printer", string.IsNullOrWhiteSpace(printer) ? "(not chosen)" : printer,
                string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Pair, "Paper", $"{o.PaperWidthMm} mm", string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Pair, "Characters per line", columns.ToString(CultureInfo.InvariantCulture),
                string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Text, ruler, string.Empty, string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Center,
                "The line above should fill the paper on one row. If it wraps or stops short, change Characters per line.",
                string.Empty, string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None)
        });

        // An Urdu item row, right to left, with its amount.
        if (urdu)
            rows.Add(new ReceiptRow(RowKind.Item, "چائے کی پتی (950 گرام)", "380.00",
                "1 Pack x 380.00", Emphasis.None));

        // These rows exercise large type, a barcode with its text below and a QR code, the row
        // kinds a bill can use.
        rows.AddRange(new[]
        {
            new ReceiptRow(RowKind.Pair, "Bold total", "1,234.00", string.Empty, Emphasis.Large),
            new ReceiptRow(RowKind.Barcode, "PRIVELIO-TEST", string.Empty, string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Center, "PRIVELIO-TEST", string.Empty, string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Qr, "https://privelio.example", string.Empty, string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Center, "If this page is clear, the printer is ready.", string.Empty,
                string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None),
            new ReceiptRow(RowKind.Center, "PriveLio by Fenrelia | privelio.example", string.Empty, string.Empty,
                Emphasis.None)
        });
        return rows;
    }

    /// <summary>
    /// Counted units summed together, measured stock summed by unit. The
    /// plain count is printed only when there are counted lines, or no lines
    /// at all.
    /// </summary>
    public static string QtySummary(IReadOnlyList<SaleLineDto> lines)
    {
        // Lines whose unit code is not a measure unit are counted together, whatever their unit.
        var unit = lines.Where(l => !MeasureUnits.Is(l.UnitCode)).ToList();
        var parts = new List<string>();
        // The plain count is added for counted lines, and for an empty list so the summary reads
        // as a zero quantity rather than nothing.
        if (unit.Count > 0 || lines.Count == 0)
            parts.Add(Fmt.Qty(unit.Sum(l => l.Qty)));
        // Measured lines are summed per unit word, so two unit codes that share a word merge into
        // one part; parts are joined with commas.
        parts.AddRange(lines.Where(l => MeasureUnits.Is(l.UnitCode))
            .GroupBy(l => MeasureUnits.Word(l.UnitCode))
            .Select(g => Fmt.Qty(g.Sum(l => l.Qty)) + " " + g.Key));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// A sample bill for previews, filled in with invented details: paid in
    /// cash with change, or — when the shop prints customer balances — part
    /// cash and part on account.
    /// </summary>
    public static SaleDto SampleSale(StoreInfoDto store, DateTime postedAtUtc)
    {
        // Each sample line's total is quantity times price less discount, with no tax; the oil
        // line is 2 × 1,450 − 145 = 2,755.
        SaleLineDto Line(int no, string sku, string name, string urdu, string unit, decimal qty, decimal price,
            decimal discount) => new(Guid.Empty, no, Guid.Empty, Guid.Empty, sku, name, unit, unit, 1, qty, qty,
            price, "standard_price", qty * price, discount, qty * price - discount, 0, 0,
            qty * price - discount, 0, qty, null, null, urdu);

        var lines = new[]
        {
            Line(1, "IT-SAMPLE-1", "Cooking oil Premium Canola Blend, 3 litre tin (sample)",
                SampleUrduOil, "Piece", 2, 1450, 145),
            Line(2, "IT-SAMPLE-2", "Cream biscuits", SampleUrduBiscuits, "Box of 12", 1, 330, 0)
        };

        var s = store.Receipt ?? ReceiptSettingsDto.Default;
        // Sample subtotal is 2,755 + 330 = 3,085.
        var subtotal = lines.Sum(l => l.Total);
        // Rounded with the shop's setting: "10" gives 3,090 and "5" or "1" keep 3,085.
        var roundedTotal = Rounded(subtotal, s.Rounding);
        // The plain sample is paid in cash with 3,500 handed over, change of 3,500 less the total,
        // and a rounding of the rounded total less the subtotal, 5 when 3,085 rounds to 3,090.
        var sale = new SaleDto(Guid.Empty, $"{store.BranchCode}-C1-S000123", "C1",
            DateOnly.FromDateTime(postedAtUtc), postedAtUtc, null, "Ali Raza", "Ahmed",
            lines.Sum(l => l.Gross), lines.Sum(l => l.Discount), 0, roundedTotal, 3500,
            3500 - roundedTotal, 0, 0, "posted", "not_applicable", lines,
            [new SalePaymentDto(TenderDto.Cash, roundedTotal, null, "recorded", null, null, null, null)],
            null, null, 0, null, 0, null, roundedTotal - subtotal, null, null, null, null, null, null, null,
            null, null, false);

        // A shop that does not print balances gets the cash-only sample.
        if (!s.ShowCustomerBalance)
            return sale;

        // Part cash, part on account, so both the payment and the balance
        // line show on the sample.
        var onAccount = roundedTotal - SampleCash;
        var ledgerBalance = SampleOwedBefore + onAccount;

        // The copy replaces cash tendered, change, on-account amount, balance and both payments
        // together, so the balance row in ForSale finds an on-account payment.
        return sale with
        {
            CashTendered = SampleCash,
            ChangeGiven = 0,
            OnAccountAmount = onAccount,
            CustomerBalance = ledgerBalance,
            Payments =
            [
                new SalePaymentDto(TenderDto.Cash, SampleCash, null, "recorded", null, null, null, null),
                new SalePaymentDto(TenderDto.OnAccount, onAccount, null, "recorded", null, null, null, null)
            ]
        };
    }

    /// <summary>
    /// Rounds <paramref name="amount"/> to the nearest 1, 5 or 10 rupees as
    /// the shop's rounding setting says; any other setting leaves it as is.
    /// </summary>
    public static decimal Rounded(decimal amount, string rounding) =>
        rounding is "1" or "5" or "10"
            ? Math.Round(amount / int.Parse(rounding, CultureInfo.InvariantCulture), 0,
                  MidpointRounding.AwayFromZero)
              * int.Parse(rounding, CultureInfo.InvariantCulture)
            : amount;

    /// <summary>The shop's copy count, clamped to 1–3; a reprint is one copy.</summary>
    private static int CopiesOf(ReceiptSettingsDto o, int copyNumber) =>
        copyNumber > 0 ? 1 : Math.Clamp(o.Copies, 1, 3);

    /// <summary>The shop's header block, for slips that carry one but are not
    /// built here.</summary>
    internal static void ShopHeader(List<ReceiptRow> rows, StoreInfoDto store) =>
        ShopHeader(rows, store, ReceiptWords.English);

    /// <summary>
    /// Lets other slips share the shop header in a chosen language; it passes no FBR data, so the
    /// shop's own NTN shows if ShowNtn is set.
    /// </summary>
    internal static void ShopHeader(List<ReceiptRow> rows, StoreInfoDto store, ReceiptWords w) =>
        Header(rows, store, store.Receipt ?? ReceiptSettingsDto.Default, null, w);

    // Direction and text size of a document built outside the builders above.
    internal static ReceiptDocument StyledSlip(ReceiptDocument doc, StoreInfoDto store) =>
        Styled(doc, store.Receipt ?? ReceiptSettingsDto.Default, ReceiptWords.English);

    /// <summary>
    /// Same as the English overload but with a chosen word set, which also decides right-to-left.
    /// </summary>
    internal static ReceiptDocument StyledSlip(ReceiptDocument doc, StoreInfoDto store, ReceiptWords w) =>
        Styled(doc, store.Receipt ?? ReceiptSettingsDto.Default, w);

    /// <summary>
    /// Right-to-left follows whether the word set is Urdu, and large text follows the settings;
    /// every document builder except TestPage ends here.
    /// </summary>
    private static ReceiptDocument Styled(ReceiptDocument doc, ReceiptSettingsDto o, ReceiptWords w) =>
        doc with { RightToLeft = w.IsUrdu, LargeText = o.LargeText };

    /// <summary>
    /// Prints one item in one of three layouts, chosen by the ItemNames setting and whether an Urdu
    /// name exists.
    /// </summary>
    private static void ItemRows(List<ReceiptRow> rows, ReceiptSettingsDto o, string name, string? urduName,
        string amount, string detail)
    {
        // A blank Urdu name counts as none, so the item falls back to its English name.
        var urdu = string.IsNullOrWhiteSpace(urduName) ? null : urduName.Trim();
        // With both names, two rows: the English name bold on its own, then the Urdu name carrying
        // the amount and detail.
        if (urdu is not null && o.ItemNames == "both")
        {
            // The name in bold on its own row, then the Urdu name with the
            // amount.
            rows.Add(new ReceiptRow(RowKind.Text, name, string.Empty, string.Empty,
                Emphasis.Bold));
            rows.Add(new ReceiptRow(RowKind.Item, urdu, amount, detail, Emphasis.None));
            return;
        }

        // The "urdu" setting prints the Urdu name only when there is one; any other setting, or a
        // missing Urdu name, prints the English name.
        rows.Add(new ReceiptRow(RowKind.Item,
            urdu is not null && o.ItemNames == "urdu" ? urdu : name,
            amount, detail, Emphasis.None));
    }

    /// <summary>
    /// Shared header: optional logo, shop name, address, phone, tax ids, header note, then a
    /// closing rule.
    /// </summary>
    private static void Header(List<ReceiptRow> rows, StoreInfoDto store, ReceiptSettingsDto o,
        FbrReceiptDto? fbr, ReceiptWords w)
    {
        if (o.PrintsLogo)
            rows.Add(new ReceiptRow(RowKind.Logo, string.Empty, string.Empty, string.Empty, Emphasis.None));
        // The custom receipt header replaces the business name when it is set.
        rows.Add(new ReceiptRow(RowKind.Center,
            string.IsNullOrWhiteSpace(store.ReceiptHeader) ? store.BusinessName : store.ReceiptHeader,
            string.Empty, string.Empty, Emphasis.Large));
        if (!string.IsNullOrWhiteSpace(store.Address))
            rows.Add(new ReceiptRow(RowKind.Center, store.Address, string.Empty, string.Empty, Emphasis.None));
        if (!string.IsNullOrWhiteSpace(store.Phone))
            rows.Add(new ReceiptRow(RowKind.Center, w.With(ReceiptText.Tel, store.Phone), string.Empty, string.Empty, Emphasis.None));
        // A fiscal document prints NTN, STRN and POS ID from its FBR data; otherwise the shop's
        // own NTN is printed only if ShowNtn is on and an NTN exists.
        if (fbr is not null)
        {
            if (!string.IsNullOrWhiteSpace(fbr.Ntn))
                rows.Add(new ReceiptRow(RowKind.Center,
                    "NTN: " + fbr.Ntn + (string.IsNullOrWhiteSpace(fbr.Strn) ? string.Empty : ", STRN: " + fbr.Strn),
                    string.Empty, string.Empty, Emphasis.None));
            if (!string.IsNullOrWhiteSpace(fbr.PosId))
                rows.Add(new ReceiptRow(RowKind.Center, "FBR POS ID: " + fbr.PosId, string.Empty, string.Empty,
                    Emphasis.None));
        }
        else if (o.ShowNtn && store.Business?.Ntn is { Length: > 0 } ntn)
            rows.Add(new ReceiptRow(RowKind.Center, "NTN: " + ntn, string.Empty, string.Empty, Emphasis.None));
        if (!string.IsNullOrWhiteSpace(o.HeaderNote))
            rows.Add(new ReceiptRow(RowKind.Center, o.HeaderNote.Trim(), string.Empty, string.Empty,
                Emphasis.None));
        // The rule ends the header so every builder starts its body after a separator.
        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
    }

    /// <summary>
    /// The FBR block: the invoice number and a QR that encodes that same
    /// number on a fiscalised bill; otherwise a note saying why the bill has
    /// no FBR number yet.
    /// </summary>
    private static void FbrBlock(List<ReceiptRow> rows, FbrReceiptDto? fbr, bool creditNote)
    {
        // No FBR data means no block and no separating rule.
        if (fbr is null)
            return;

        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        // With an FBR number the block shows a caption, the number in bold, a QR of the same
        // number and the verification line.
        if (FbrText.HasNumber(fbr))
        {
            rows.Add(new ReceiptRow(RowKind.Center,
                creditNote ? "FBR Credit Note No." : "FBR Invoice No.", string.Empty,
                string.Empty, Emphasis.None));
            rows.Add(new ReceiptRow(RowKind.Center, fbr.InvoiceNumber, string.Empty,
                string.Empty, Emphasis.Bold));
            rows.Add(new ReceiptRow(RowKind.Qr, fbr.InvoiceNumber, string.Empty, string.Empty,
                Emphasis.None));
            rows.Add(new ReceiptRow(RowKind.Center,
                "Verify this invoice through FBR Tax Asaan Mobile App or SMS at 9966 and win exciting prizes in draw",
                string.Empty, string.Empty, Emphasis.None));
        }
        else
            switch (fbr.Status)
            {
                case "rejected" or "correction_required":
                    rows.Add(new ReceiptRow(RowKind.Center, "NOT YET ACCEPTED BY FBR",
                        string.Empty, string.Empty, Emphasis.Bold));
                    rows.Add(new ReceiptRow(RowKind.Center,
                        "The shop corrects it and reports it to FBR again.", string.Empty, string.Empty, Emphasis.None));
                    break;
                case "cancelled":
                    rows.Add(new ReceiptRow(RowKind.Center, "NOT REPORTED TO FBR", string.Empty,
                        string.Empty, Emphasis.Bold));
                    rows.Add(new ReceiptRow(RowKind.Center,
                        "The bill was voided before FBR had it, so it was never sent.", string.Empty,
                        string.Empty, Emphasis.None));
                    break;
                default:
                    rows.Add(new ReceiptRow(RowKind.Center, "OFFLINE INVOICE", string.Empty,
                        string.Empty, Emphasis.Bold));
                    rows.Add(new ReceiptRow(RowKind.Center,
                        "Not yet reported to FBR. It is reported automatically when FBR can be reached.",
                        string.Empty, string.Empty, Emphasis.None));
                    break;
            }
    }

    /// <summary>
    /// Closing block: rule, optional return policy, footer text, optional barcode with its text,
    /// and a closing credit line that always prints.
    /// </summary>
    private static void Footer(List<ReceiptRow> rows, StoreInfoDto store, ReceiptSettingsDto o, string? barcode,
        string? returnPolicy, ReceiptWords w)
    {
        rows.Add(new ReceiptRow(RowKind.Rule, string.Empty, string.Empty, string.Empty, Emphasis.None));
        if (!string.IsNullOrWhiteSpace(returnPolicy))
            rows.Add(new ReceiptRow(RowKind.Center, returnPolicy.Trim(), string.Empty, string.Empty, Emphasis.None));
        // When the store has no receipt settings, o holds the defaults, so the store's own
        // ReceiptFooter is used instead of the defaults' footer.
        var footer = store.Receipt is null ? store.ReceiptFooter : o.Footer;
        if (!string.IsNullOrWhiteSpace(footer))
        {
            // The stock thank-you footer prints in the receipt's language;
            // any other footer prints as the shop typed it.
            if (footer.Trim() == ReceiptText.ThankYou.English)
                rows.AddRange(w.Lines(ReceiptText.ThankYou).Select(line =>
                    new ReceiptRow(RowKind.Center, line, string.Empty, string.Empty, Emphasis.None)));
            else
                rows.Add(new ReceiptRow(RowKind.Center, footer.Trim(), string.Empty,
                    string.Empty, Emphasis.None));
        }

        // The barcode is followed by its text so it can be typed in if the scan fails.
        if (barcode is not null)
        {
            rows.Add(new ReceiptRow(RowKind.Barcode, barcode, string.Empty, string.Empty, Emphasis.None));
            rows.Add(new ReceiptRow(RowKind.Center, barcode, string.Empty, string.Empty, Emphasis.None));
        }

        rows.Add(new ReceiptRow(RowKind.Center, "PriveLio by Fenrelia", string.Empty, string.Empty,
            Emphasis.None));
    }
}
