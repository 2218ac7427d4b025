/*
 * Holds one unit row as observable text and flag fields whose generated properties notify bindings
 * on change, with an optional Id telling existing rows from new ones.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One row of the UnitsEditor grid. Property setters fire INotifyPropertyChanged.
/// </summary>
public sealed partial class UnitRow : ObservableObject
{
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    /// <summary>
    /// Held as text, defaulting to "1", so the grid edits it without parsing.
    /// </summary>
    [ObservableProperty] private string _factor = "1";
    [ObservableProperty] private bool _isBase;
    [ObservableProperty] private bool _isSellable = true;
    [ObservableProperty] private bool _isPurchasable = true;
    [ObservableProperty] private string _retail = string.Empty;
    [ObservableProperty] private string _wholesale = string.Empty;
    [ObservableProperty] private string _barcodes = string.Empty;
    public Guid? Id { get; init; }

    /// <summary>
    /// True only when Id was given at creation.
    /// </summary>
    public bool IsExisting => Id is not null;
}
