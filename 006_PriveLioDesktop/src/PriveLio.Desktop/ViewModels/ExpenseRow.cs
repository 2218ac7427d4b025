using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One movement in the store's account, flattened for the grid.
/// </summary>
public sealed record ExpenseRow(CashMovementDto Movement, bool CanVoid = false)
{
    public string What => ReportDocs.MovementText(Movement);
    public string PaidWith => ReportDocs.PaidWith(Movement);
    public bool IsExpense => Movement.Kind == "expense";

    public bool IsOwnerCash => Movement.Kind is "owner_drawing" or "owner_capital";

    /// <summary>
    /// A voided row stays on the page, shown with when, by whom and why it was voided.
    /// </summary>
    public bool IsVoided => Movement.Void is not null;
    public string VoidTooltip => VoidText.Tooltip(Movement.Void);
    public string Icon => Movement.Kind switch
    {
        "expense" => "bi-wallet2",
        "bank_deposit" => "bi-bank",
        "money_transfer" => "bi-arrow-left-right",
        "owner_drawing" or "owner_capital" => "bi-person-badge",
        _ => "bi-cash-stack",
    };
}
