using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The till does not match the store PC (ADR-060 §2).
///
/// Whether this till is older than the store PC, or the store PC is older than
/// this till, is shown here; only an older till can be updated from this screen.
/// </summary>
public sealed partial class VersionScreenViewModel : ObservableObject
{
    private readonly MainViewModel main;

    public VersionScreenViewModel(MainViewModel main, StoreApi api, VersionCheck check)
    {
        this.main = main;
        Check = check;
        Flow = new TillUpdateFlow(api);
    }

    /// <summary>What this till is and what the store PC is (ADR-061).</summary>
    public VersionCheck Check { get; }

    /// <summary>ADR-058: the till fetching what the store PC is serving and installing it.</summary>
    public TillUpdateFlow Flow { get; }

    /// <summary>True when this till is the old one. Only that till can be updated from here.</summary>
    public bool CanUpdateHere => Check.State == Compatibility.TillTooOld;

    /// <summary>
    /// ADR-058: fetch what the store PC is serving and install it, then close
    /// the till a few seconds later so the installer can replace it.
    /// </summary>
    [RelayCommand]
    private async Task UpdateAsync()
    {
        if (await Flow.RunAsync())
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            Application.Current.Shutdown();
        }
    }

    /// <summary>Checks against the store PC again.</summary>
    [RelayCommand]
    private Task TryAgainAsync() => this.main.StartAsync();
}
