using System.Globalization;
using PriveLio.Contracts.V1;
using PriveLio.Printing;
namespace PriveLio.Desktop.ViewModels;
// A charge that came after the bill was entered, posted against a purchase through the store server.
// The part for goods still in stock went into their cost; the part for goods already sold went to cost of
// goods sold; a voided charge shows who voided it and why.
public sealed record LaterChargeRow(LaterChargeDto C, bool CanVoidIt)
{
    /// <summary>"C2-0047 · 18-09-2025 · their bill INV-7741".</summary>
    public string Title => $"{C.Number} · {C.BusinessDate:dd-MM-yyyy}" + (C.Reference is { } r ? " · their bill " + r : string.Empty);

    /// <summary>The charge's own amount, "Rs 542.40".</summary>
    public string Amount => "Rs " + C.Total.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>"Freight Rs 480.00 on their bill; Loading palletage Rs 50.40 paid by cash".</summary>
    public string AmountsText => string.Join("; ", C.Charges.Select(c =>
        (c.Description ?? PurchaseCharges.Label(c.Kind)) + " Rs " + Fmt.Money(c.Amount) + " " +
        (c.OnSupplierBill ? "on their bill" : "paid by " + Fmt.Tender(c.Tender ?? TenderDto.Cash).ToLowerInvariant() + (c.MoneyAccount is { } a ? " from " + a : string.Empty))));

    /// <summary>Worked out by the store PC when the charge was posted, in the money:
    /// "Rs 280.50 into stock, Rs 180.30 to cost of goods sold".</summary>
    public string SplitText => $"Rs {Fmt.Money(C.ToStock)} into stock, Rs {Fmt.Money(C.ToCostOfSales)} to cost of goods sold";

    public bool IsVoided => C.Void is not null;
    public string? VoidedText => C.Void is { } v ? "Voided by " + v.VoidedBy + ": " + v.Reason : null;
}
