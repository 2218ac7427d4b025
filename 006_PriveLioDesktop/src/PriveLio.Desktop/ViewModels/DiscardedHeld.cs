using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One discarded held bill (<see cref="ReportsViewModel.Discarded"/>) — a held sale that reached no
/// sale, and how it went: by the shop's rule (<c>automatic</c>), resumed and then cleared at the till
/// (<c>cleared_at_till</c>), or discarded from the held bills.
/// </summary>
public sealed record DiscardedHeldRow(HeldBillDto R)
{
    /// <summary>When the bill was closed.</summary>
    public string WhenText => R.ClosedAtUtc is { } t ? t.LocalTime() : "—";

    public string Customer => R.CustomerName.Safe();

    public string? Note => R.Note?.Safe();

    /// <summary>The bill's lines with their quantities.</summary>
    public string Items => string.Join(", ", R.Lines.Select(l => $"{l.Title.Safe()} × {l.Qty.Qty()}"));

    public string ValueText => R.Value is { } v ? v.Money() : "—";

    public string HeldText => $"{R.CounterCode} · {R.HeldBy} · {R.HeldAtUtc.LocalTime()}";

    /// <summary>Who discarded it, and who approved the discard when there was an approver.</summary>
    public string DiscardedBy =>
        (R.DiscardedBy ?? "—") + (R.ApprovedBy is { } approver ? $" (approved by {approver})" : string.Empty);

    public string How => HowWords(R.DiscardHow);

    public string Reason => R.DiscardReason ?? string.Empty;

    /// <summary>The sale these items went on to, when there was one.</summary>
    public string? SoldAs => R.SaleNumber is { } n ? "Later sold as " + n : null;

    public bool IsAutomatic => R.DiscardHow == "automatic";

    /// <summary>Pure on the stored <c>discard_how</c>.</summary>
    public static string HowWords(string? how) => how switch
    {
        "automatic" => "By the shop's rule",
        "cleared_at_till" => "Resumed, then cleared",
        _ => "From the held bills",
    };
}
