/*
 * Builds display text for one customer group: a single terms line from its credit limit, credit
 * days and customer count, plus an on/off label and a matching tone.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

public sealed record CustomerGroupRow(CustomerGroupDto Group)
{
    /// <summary>
    /// Each part falls back when its value is missing; limit 50000, 1 day and 3 customers gives
    /// "Limit Rs 50,000 · 1 day to pay · 3 customers".
    /// </summary>
    public string TermsText => (Group.CreditLimit is { } limit ? "Limit Rs " + limit.ToString("#,##0.##", CultureInfo.InvariantCulture) : "No limit (cash only)") + " · "
        + (Group.CreditDays is { } days ? $"{days} {(days == 1 ? "day" : "days")} to pay" : "no credit days") + " · "
        + (Group.Customers == 1 ? "1 customer" : $"{Group.Customers} customers");

    public string StateText => Group.IsActive ? "On" : "Switched off";
    public string StateTone => Group.IsActive ? "success" : "muted";
}
