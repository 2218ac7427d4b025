using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;

namespace PriveLio.Application.Fiscal;

/// <summary>
/// Builds the PRAL Invoice Posting payload. This is pure JSON construction, with no I/O and no DI.
/// Every figure on the wire carries at most four decimals. Items are carried as
/// <see cref="JsonObject"/> (System.Text.Json.Nodes) together with their unrounded quantity and
/// money values, which the header sums.
/// </summary>
public static partial class PralInvoice
{
    // PRAL InvoiceType codes.
    public const int SaleType = 1;
    public const int CreditNoteType = 3;
    public const int ThirdScheduleSaleType = 11;
    public const int ThirdScheduleCreditType = 12;

    // POSID: 1-12 digit POS identifier.
    [GeneratedRegex(@"^\d{1,12}$")]
    private static partial Regex PosIdPattern();

    // PCT Code: exactly 8 digits, optionally grouped as 4 digits, dot, 2, dot, 2.
    [GeneratedRegex(@"^\d{4}\.?\d{2}\.?\d{2}$")]
    private static partial Regex PctPattern();

    /// <summary>The POSID (1–12 digits, whitespace removed), or null when the text isn't one.</summary>
    public static string? NormalizePosId(string? text)
    {
        var value = Regex.Replace(text ?? string.Empty, @"\s+", string.Empty);
        return PosIdPattern().IsMatch(value) ? value : null;
    }

    /// <summary>The PCT Code in its canonical 8-digit form, or null when the text isn't one.</summary>
    public static string? NormalizePct(string? text)
    {
        var value = (text ?? string.Empty).Trim();
        return PctPattern().IsMatch(value) ? value.Replace(".", string.Empty, StringComparison.Ordinal) : null;
    }

    /// <summary>PRAL PaymentMode code: 1 = cash, 2 = card and the other electronic tenders,
    /// 5 = anything else. More than one distinct tender claims "other"; no tender at all reads
    /// as cash.</summary>
    public static int PaymentMode(IEnumerable<Tender> tenders)
    {
        var distinct = tenders.Distinct().ToList();
        return distinct.Count > 1
            ? 5
            : distinct.FirstOrDefault(Tender.Cash) switch
            {
                Tender.Cash => 1,
                Tender.Card or Tender.EasyPaisa or Tender.JazzCash or Tender.BankTransfer => 2,
                _ => 5,
            };
    }

    /// <summary>
    /// The sale invoice body. An invoice-level discount is spread over the lines in proportion
    /// to their net values.
    /// </summary>
    public static string ForSale(Sale sale, string posId, string defaultPctCode, string? buyerPhone, decimal invoiceDiscount = 0m)
    {
        // shares[i] belongs to linesByNo[i] only while this list keeps that order.
        var linesByNo = sale.Lines.OrderBy(l => l.LineNo).ToList();
        var shares = invoiceDiscount == 0
            ? new decimal[linesByNo.Count]
            : Allocation.Proportional(invoiceDiscount, linesByNo.Select(l => l.Net).ToList());
        // Each line's share of the invoice discount comes off its SaleValue and is added to its Discount.
        var items = linesByNo.Select((l, i) =>
            Item(l.Sku, $"{l.Description} ({l.UnitName})", l.Qty, l.PctCode ?? defaultPctCode, l.TaxRate,
                l.Net - shares[i], l.Tax, l.Discount + shares[i], l.ThirdSchedule ? ThirdScheduleSaleType : SaleType, refUsin: null)).ToList();
        return Header(posId, sale.Number, sale.PostedAtUtc,
            BuyerName(sale), buyerPhone, PaymentMode(sale.Payments.Select(p => p.Tender)), refUsin: null, SaleType, items, sale.Rounding);
    }

    /// <summary>The buyer name as the wire carries it: the customer's name when the sale has a
    /// customer, otherwise whatever the buyer box held at settle, or an empty string.</summary>
    public static string BuyerName(Sale sale) =>
        sale.CustomerId is not null ? sale.CustomerName! : sale.BuyerName ?? string.Empty;

    /// <summary>The void credit note's USIN is the invoice's plus "-V", since the invoice's own
    /// USIN is already taken by the sale.</summary>
    public static string VoidUsin(string saleNumber) => saleNumber + "-V";

    /// <summary>
    /// Credit note that reverses a whole bill: the bill's own USIN as RefUSIN, its lines at the
    /// cashier's figures. PaymentMode carries the sale's real tenders.
    /// </summary>
    public static string ForVoid(Sale sale, string posId, string defaultPctCode, string? buyerPhone, DateTime voidedAtUtc,
        IReadOnlyDictionary<Guid, string>? reportedPctCodes = null)
    {
        var items = sale.Lines.OrderBy(l => l.LineNo).Select(l => Item(
            l.Sku, $"{l.Description} ({l.UnitName})", l.Qty, reportedPctCodes?.GetValueOrDefault(l.Id) ?? l.PctCode ?? defaultPctCode,
            l.TaxRate, l.Net, l.Tax, l.Discount, l.ThirdSchedule ? ThirdScheduleCreditType : CreditNoteType, sale.Number)).ToList();
        return Header(posId, VoidUsin(sale.Number), voidedAtUtc, BuyerName(sale), buyerPhone,
            PaymentMode(sale.Payments.Select(p => p.Tender)), sale.Number, CreditNoteType, items, sale.Rounding);
    }

    /// <summary>Credit note for a return against a known bill: the bill's USIN as RefUSIN, each
    /// returned line priced at its own figures with the PRAL values of the sale line it came from.</summary>
    public static string ForReturn(SaleReturn ret, Sale sale, string posId, string defaultPctCode, string? buyerPhone,
        IReadOnlyDictionary<Guid, string>? reportedPctCodes = null)
    {
        var saleLines = sale.Lines.ToDictionary(l => l.Id);
        var items = ret.Lines.Select(l =>
        {
            var source = saleLines[l.SaleLineId!.Value];
            var unitName = source.UnitCode == l.UnitCode ? source.UnitName : l.UnitCode; // a kg-equivalent return isn't the parent line's unit
            var pct = reportedPctCodes?.GetValueOrDefault(source.Id) ?? source.PctCode ?? defaultPctCode;
            return Item(source.Sku, $"{l.Description} ({unitName})", l.UnitQty, pct, source.TaxRate, l.Net, l.Tax, 0m,
                source.ThirdSchedule ? ThirdScheduleCreditType : CreditNoteType, sale.Number);
        }).ToList();
        return Header(
            posId, ret.Number, ret.PostedAtUtc, BuyerName(sale), buyerPhone, PaymentMode([ret.RefundTender]),
            sale.Number, CreditNoteType, items, ret.Rounding);
    }

    /// <summary>One row's wire inputs for a return without the bill: the saleable's identity and
    /// its PRAL values (a null PctCode falls back to the terminal default), plus the line's own
    /// base/tax split.</summary>
    public sealed record CreditLine(
        string Sku, string Name, string UnitName, decimal Qty, string? PctCode,
        decimal TaxRate, bool ThirdSchedule, decimal Net, decimal Tax);

    /// <summary>Credit note for a return without the bill at hand: no RefUSIN, no rounding, and
    /// PaymentMode taken from the refund tender.</summary>
    /// <remarks>Multiple <paramref name="lines"/> entries may share a Sku; each becomes its own
    /// item row.</remarks>
    public static string ForReturnWithoutBill(SaleReturn ret, IReadOnlyList<CreditLine> lines, string posId,
        string defaultPctCode, string buyerName, string? buyerPhone)
    {
        var items = lines.Select(l => Item(
            l.Sku, $"{l.Name} ({l.UnitName})", l.Qty, l.PctCode ?? defaultPctCode, l.TaxRate,
            l.Net, l.Tax, 0m, l.ThirdSchedule ? ThirdScheduleCreditType : CreditNoteType, refUsin: null)).ToList();
        return Header(
            posId, ret.Number, ret.PostedAtUtc, buyerName, buyerPhone, PaymentMode([ret.RefundTender]),
            refUsin: null, CreditNoteType, items, 0m);
    }

    private sealed record ItemValues(JsonObject Json, decimal Quantity, decimal SaleValue, decimal Tax, decimal Discount);

    private static ItemValues Item(string code, string name, decimal qty, string pct, decimal rate, decimal saleValue, decimal tax, decimal discount, int type, string? refUsin) =>
        new(new JsonObject
        {
            ["ItemCode"] = Cut(code, 50),
            ["ItemName"] = Cut(name, 150),
            ["Quantity"] = Plain(qty),
            ["PCTCode"] = pct,
            ["TaxRate"] = Plain(rate),
            ["SaleValue"] = Plain(saleValue),
            ["TaxCharged"] = Plain(tax),
            ["TotalAmount"] = Plain(saleValue + tax),
            ["Discount"] = Plain(discount),
            ["FurtherTax"] = 0m,
            ["InvoiceType"] = type,
            ["RefUSIN"] = refUsin,
        }, qty, saleValue, tax, discount);

    private static string Header(
        string posId, string usin, DateTime postedAtUtc, string buyerName, string? buyerPhone,
        int paymentMode, string? refUsin, int type, IReadOnlyList<ItemValues> items, decimal rounding = 0m) =>
        new JsonObject
        {
            ["InvoiceNumber"] = "", // authority-assigned, returned in response
            ["POSID"] = long.Parse(posId, CultureInfo.InvariantCulture),
            ["USIN"] = usin,
            // The posting instant, rendered in Karachi local time.
            ["DateTime"] = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(postedAtUtc, DateTimeKind.Utc), SystemClock.Karachi).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
            ["BuyerNTN"] = "",
            ["BuyerCNIC"] = "",
            ["BuyerName"] = Cut(buyerName, 150),
            ["BuyerPhoneNumber"] = Cut(buyerPhone ?? "", 20),
            ["TotalBillAmount"] = Plain(items.Sum(i => i.SaleValue) + items.Sum(i => i.Tax) + rounding),
            ["TotalQuantity"] = Plain(items.Sum(i => i.Quantity)),
            ["TotalSaleValue"] = Plain(items.Sum(i => i.SaleValue)),
            ["TotalTaxCharged"] = Plain(items.Sum(i => i.Tax)),
            ["Discount"] = Plain(items.Sum(i => i.Discount)),
            ["FurtherTax"] = 0m,
            ["PaymentMode"] = paymentMode,
            ["RefUSIN"] = refUsin,
            ["InvoiceType"] = type,
            ["Items"] = new JsonArray(items.Select(i => (JsonNode)i.Json).ToArray()),
        }.ToJsonString();

    private static string Cut(string text, int max) => text.Length <= max ? text : text[..max];

    // Wire figures are capped at four decimals.
    private static decimal Plain(decimal value) => decimal.Parse(value.ToString("0.####", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
}
