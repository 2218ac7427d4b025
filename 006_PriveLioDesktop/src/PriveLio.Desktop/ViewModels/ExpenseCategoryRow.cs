using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One row of the expense-category table on Settings.
/// </summary>
public sealed record ExpenseCategoryRow(ExpenseCategoryDto Category)
{
    /// <summary>Whether the category came built in or was added by the shop.</summary>
    public string KindText => Category.IsBuiltIn ? "Built in" : "Added by the shop";

    public string StateText => Category.IsActive ? "On" : "Switched off";

    public string StateTone => Category.IsActive ? "success" : "muted";

    /// <summary>The "other" fallback category can't be changed.</summary>
    public bool CanChange => Category.Code != "other";
}
