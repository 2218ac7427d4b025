using System;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PriveLio.Desktop.ViewModels;

// One lot (expiry group) in the by-lot count entry popup. Counted is kept as
// the typed string so "9." sits mid-edit without throwing (as in
// CountRow.Counted).
public sealed partial class LotCountRow(Action changed) : ObservableObject
{

    // The row "+ Add a lot" appends.
    public bool IsNew { get; init; }

    // A carried lot, as opposed to an "+ Add a lot" draft.
    public bool OnRecord => !IsNew;

    // The system's own count for this lot ("Book now").
    public decimal BookNow { get; init; }

    public string ExpiryText =>
        Parse.Date(Expiry) is { } d ? d.ToString("dd-MM-yyyy", CultureInfo.InvariantCulture) : "No date";

    public string BatchText => string.IsNullOrWhiteSpace(Batch) ? "—" : Batch!;

    [ObservableProperty]
    private string _expiry = string.Empty;

    [ObservableProperty]
    private string _batch = string.Empty;

    [ObservableProperty]
    private string _counted = string.Empty;

    // The inline error for this lot; cleared on any edit of expiry or count.
    [ObservableProperty]
    private string? _error;

    partial void OnExpiryChanged(string value) => Error = null;

    partial void OnCountedChanged(string value)
    {
        Error = null;
        changed();
    }
}
