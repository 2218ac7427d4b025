using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One line of the drawer breakdown: opening float, a cash-tendered sale,
/// refund, or paid-out/in. A negative amount renders with a leading minus;
/// positives with a plus.
/// </summary>
public sealed record DrawerLine(string Label, decimal Amount)
{
    public string AmountText => (Amount < 0 ? "−" : "+") + Fmt.Money(Math.Abs(Amount));
}

public sealed record TenderLine(TenderDto Tender, decimal Collected, decimal Refunded)
{
    public decimal Net => Collected - Refunded;
}
