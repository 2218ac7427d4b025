/*
 * Wraps balance and cash-movement records in display records that derive icons, colour tones,
 * debit/credit columns and transfer direction.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using System.Windows;

namespace PriveLio.Desktop.ViewModels;

public sealed record MoneyCard(AccountBalanceDto Account, bool Selected)
{
    /// <summary>
    /// Sub-accounts take their parent's code, so they share its icon and tone.
    /// </summary>
    string Group => Account.ParentCode ?? Account.Code;
    public string Icon => Group switch { "1000" => "bi-cash-stack", "1010" => "bi-bank", "1020" => "bi-credit-card", _ => "bi-phone" };
    /// <summary>
    /// A negative balance overrides the group tone: -50 in group 1010 gives danger.
    /// </summary>
    public string Tone => Account.Balance < 0 ? "danger" : Group switch { "1000" => "success", "1010" => "brand", "1020" => "accent", _ => "teal" };
}

public sealed record TrialRow(TrialBalanceRowDto Row)
{
    public string ParentCode => Row.ParentCode;
    public decimal? DebitBalance => Row.Balance > 0 ? Row.Balance : null;
    /// <summary>
    /// A balance of -200 yields CreditBalance 200 and no DebitBalance; zero fills neither column.
    /// </summary>
    public decimal? CreditBalance => Row.Balance < 0 ? -Row.Balance : null;
}

public sealed record TransferRow(CashMovementDto Movement)
{
    public string Direction => AccountDocs.Direction(Movement);
    /// <summary>
    /// Any kind not listed gets the outgoing icon.
    /// </summary>
    public string Icon => Movement.Kind switch { "bank_deposit" => "bi-box-arrow-in-right", "money_transfer" => "bi-arrow-left-right", _ => "bi-box-arrow-left" };
}
