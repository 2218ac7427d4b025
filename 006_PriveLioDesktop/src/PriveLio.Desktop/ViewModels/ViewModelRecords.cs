/*
 * Holds display rows for view models: a chart bar record and an observable row for each store
 * counter, built from a RestoreCounterDto. Update later replaces only the suggested next and mark
 * bills, leaving typed entries and errors untouched.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One bar of a daily bar chart.</summary>
public sealed record ChartBar(string Label, decimal Value, double Height, string Tip, bool ShowLabel);

/// <summary>One store counter on the «Восстановить счётчики» screen.</summary>
public sealed partial class RestoreCounterRow : ObservableObject
{
    /// <summary>
    /// Readonly and set once, so LastHere always reads the DTO given to the constructor.
    /// </summary>
    private readonly RestoreCounterDto _counter;

    [ObservableProperty] private string _typedBill;
    [ObservableProperty] private string _typedReturn;
    [ObservableProperty] private string _nextBill;
    [ObservableProperty] private string _markBill;
    [ObservableProperty] private string _billError;
    [ObservableProperty] private string _returnError;

    public RestoreCounterRow(RestoreCounterDto c)
    {
        _counter = c;
        CounterId = c.CounterId;
        Name = $"{c.Name} ({c.Code})";
        Required = c.BillRequired;
        // Operator entries start blank; only the suggested bills come from the DTO.
        _typedBill = string.Empty;
        _typedReturn = string.Empty;
        _nextBill = c.NextBill;
        _markBill = c.MarkBill;
    }

    public Guid CounterId { get; }
    public string Name { get; }
    /// <summary>
    /// For example, LastBill 120 with a null LastReturn gives "Last here: 120"; a null LastBill
    /// ignores LastReturn entirely.
    /// </summary>
    public string LastHere => _counter.LastBill is null
        ? "No bill here yet"
        : $"Last here: {_counter.LastBill}" + (_counter.LastReturn is null ? string.Empty : ", return " + _counter.LastReturn);
    public bool Required { get; }

    /// <summary>Refills the prefilled values, keeping what the operator already typed.</summary>
    public void Update(RestoreCounterDto d) { NextBill = d.NextBill; MarkBill = d.MarkBill; }
}
