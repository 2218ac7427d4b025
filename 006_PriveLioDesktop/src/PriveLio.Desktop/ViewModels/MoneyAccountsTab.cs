using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One account as the page needs it - the dto plus whether it is a default.</summary>
public sealed record MoneyAccountRow(MoneyAccountDto Account, bool IsDefaultFor)
{
    public string KindText =>
        MoneyAccountEditorDialogViewModel.Kinds.First(k => k.Kind == Account.Kind).Label;

    /// <summary>
    /// The headword of each block - how an operator scans for a mobile
    /// wallet in seconds without reading every line out.
    /// </summary>
    public string Icon => Account.Kind switch
    {
        MoneyAccountKindDto.Bank => "bi-bank",
        MoneyAccountKindDto.CardSettlement => "bi-credit-card",
        _ => "bi-phone",
    };

    public string NumberText => Account.Number;

    /// <summary>
    /// Comes from one field rather than two, so it can't read "Main" and "Off"
    /// at once, and tones the same way it reads so a switched-off account goes
    /// muted.
    /// </summary>
    public string StateText =>
        Account.IsActive ? (Account.IsMain ? "Main" : "On") : "Switched off";

    public string StateTone =>
        Account.IsActive ? (Account.IsMain ? "brand" : "success") : "muted";

    public string? DefaultText => IsDefaultFor ? "Default" : null;

    /// <summary>
    /// Its starting balance, shown as a conclusion - what it was counted at when
    /// it was added.
    /// </summary>
    public string? OpeningText => Account.OpeningBalance is { } b ? $"Opening balance Rs {b:#,##0.00}" : null;

    /// <summary>The link's own word - what it opens, not just that there is one.</summary>
    public string? OpeningAction => Account.HasPostings switch
    {
        false => "Opening balance",
        true => "Adjust opening",
        null => null,
    };
}
