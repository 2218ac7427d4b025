/*
 * Wraps one settlement line as a selectable row whose display texts are all computed on each read
 * from Line. Only IsSelected raises change notifications, through the toolkit's generated
 * property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One line of a settlement — what the provider says happened with that payment.
/// </summary>
public sealed partial class SettlementLineRow : ObservableObject
{
    public SettlementLineRow(GatewaySettlementLineDto line)
    {
        Line = line;
    }

    public GatewaySettlementLineDto Line { get; }

    [ObservableProperty]
    public partial bool IsSelected { get; set; }

    public string KindText => Line.Kind == "refund" ? "Refund" : "Payment";

    /// <summary>
    /// Refunds get a leading minus sign, so a refund of 1234.5 shows as "− Rs 1,234.50".
    /// </summary>
    public string AmountText => (Line.Kind == "refund" ? "− " : string.Empty) + $"Rs {Line.Amount:#,##0.00}";

    /// <summary>
    /// Any Match value other than "auto" or "manual" reads as not matched, but IsUnmatched is true
    /// only for "none".
    /// </summary>
    public string MatchText => Line.Match switch
    {
        "auto" => "Matched",
        "manual" => "Matched by hand",
        _ => "Not matched",
    };

    public string MatchTone => Line.Match switch
    {
        "auto" => "success",
        "manual" => "info",
        _ => "danger",
    };

    public string? BillText => Line.SaleNumber is null ? null : "Bill " + Line.SaleNumber;

    /// <summary>
    /// A hand match shows its reason in place of the line's own note.
    /// </summary>
    public string? NoteText => Line.Match == "manual"
        ? "Reason: " + Line.MatchReason
        : Line.Note;

    public bool IsUnmatched => Line.Match == "none";

    /// <summary>
    /// A difference is shown only when it is nonzero and the line is not "none".
    /// </summary>
    public string? DifferenceText =>
        Line.Difference != 0m && Line.Match != "none"
            ? $"differs by Rs {Line.Difference:#,##0.00}"
            : null;
}
