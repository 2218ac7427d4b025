using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

// The option a dropdown picks from.
public sealed record FilterOption(string? Value, string Label)
{
    public override string ToString() => Label;
}

// The periods the store asks about, in the order a shopkeeper reaches for them.
public static class Periods
{
    public static readonly IReadOnlyList<FilterOption> Presets =
    [
        new("today", "Today"), new("yesterday", "Yesterday"), new("week", "This week"),
        new("month", "This month"), new("last-month", "Last month"), new("custom", "Custom"),
    ];

    // A preset as a pair of calendar dates, both ends included, given "today" in the viewer's
    // own timezone.
    public static (DateOnly From, DateOnly To) Range(string preset, DateOnly today)
    {
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        return preset switch
        {
            "yesterday" => (today.AddDays(-1), today.AddDays(-1)),
            "week" => (today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), today),  // Monday-based
            "month" => (monthStart, today),
            "last-month" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            _ => (today, today),
        };
    }

    // A day as "dd-MM-yyyy".
    public static string Date(DateOnly d) => d.ToString("dd-MM-yyyy", Invariant);

    private static readonly System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;

    public static string Text(DateOnly from, DateOnly to) => from == to
        ? from.ToString("ddd d MMM yyyy", Invariant)
        : from.Year == to.Year
            ? from.ToString("d MMM", Invariant) + " – " + to.ToString("d MMM yyyy", Invariant)
            : from.ToString("d MMM yyyy", Invariant) + " – " + to.ToString("d MMM yyyy", Invariant);

    public static string PageText(int page, int pageSize, int total) => total <= 0
        ? "None"
        : $"{(page - 1) * pageSize + 1:#,##0}–{Math.Min(page * pageSize, total):#,##0} of {total:#,##0}";
}

// One sale as a register row - the shape both the cashier's own list and the office's read.
public sealed record SaleRow(SaleSummaryDto Sale, bool ManyDays)
{
    public Guid Id => Sale.Id;
    public string Number => Sale.Number;
    // Time alone while the page is one day; the day and time once it is a range.
    public string When => ManyDays ? Fmt.LocalTime(Sale.PostedAtUtc) : Fmt.LocalTime(Sale.PostedAtUtc)[^5..];
    public string Customer => BidiText.Safe(Sale.CustomerName);
    // Who the sale was for, apart from who served.
    public string? Buyer =>
        string.Join(" · ", new[] { Sale.BuyerName is { Length: > 0 } n ? BidiText.Safe(n) : null, WalkInBuyer.MaskPhone(Sale.BuyerPhone) }
            .Where(p => !string.IsNullOrEmpty(p))) is { Length: > 0 } b ? b : null;
    public string Cashier => Sale.StaffName;
    public string Counter => Sale.CounterCode ?? string.Empty;
    public int Lines => Sale.LineCount;
    public decimal Total => Sale.Total;
    public decimal Returned => Sale.ReturnedTotal;
    public bool OnKhata => Sale.OnAccountAmount > 0 && !IsVoided;
    public bool HasReturns => Sale.ReturnedTotal > 0;
    public bool IsVoided => Sale.Status == "voided";
    public bool IsWholesale => Sale.PriceTier == PriceTierDto.Wholesale;
    public string ReturnedText => "Returned " + Fmt.Money(Sale.ReturnedTotal);
    // What came of the bill going in to FBR — empty while it never went in.
    public string Fbr => Sale.FbrDocumentId is null ? string.Empty : Sale.FiscalStatus switch
    {
        "cancelled" => string.Empty,
        "accepted" => "With FBR",
        "rejected" or "correction_required" => "Refused",
        "unknown_outcome" => "Check FBR",
        "submitting" => "Sending",
        _ => "Not yet",
    };
}
