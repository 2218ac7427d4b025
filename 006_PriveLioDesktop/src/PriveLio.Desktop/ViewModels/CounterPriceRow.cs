using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Domain;
using Microsoft.Win32;
using Fmt = PriveLio.Printing.Fmt;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One counter in Settings' wholesale switchboard. The flag reads the engine's
/// <see cref="CounterPriceDto.StartingTier"/>; flipping it raises the owner's
/// change callback.
/// </summary>
public sealed partial class CounterPriceRow : ObservableObject
{
    private readonly CounterPriceDto counter;
    private readonly Action changed;

    public CounterPriceRow(CounterPriceDto counter, Action changed)
    {
        this.counter = counter;
        this.changed = changed;
        CounterId = counter.CounterId;
        Name = counter.Name;
        wholesale = counter.StartingTier == PriceTierDto.Wholesale;
    }

    public Guid CounterId { get; }
    public string Name { get; }

    /// <summary>"Name (CODE)" - where the switch is being thrown.</summary>
    public string Label => Name + " (" + counter.Code + ")";

    [ObservableProperty]
    private bool wholesale;

    /// <summary>
    /// Flag checked -> the counter opens every bill at Wholesale. Any change
    /// is reported to the owner through the change callback.
    /// </summary>
    partial void OnWholesaleChanged(bool value) => changed();
}
