using CommunityToolkit.Mvvm.Input;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The stale-till update, as a dialog and not as a screen.
///
/// The cashier has bills to take. A dialog names the gap and costs nothing on
/// the way back (ADR-028).
/// </summary>
public sealed partial class TillUpdateDialogViewModel : DialogViewModel
{
    public TillUpdateDialogViewModel(StoreApi api, VersionCheck check)
    {
        Check = check;
        Flow = new TillUpdateFlow(api);
    }

    public override string Title => "Update this till to PriveLio " + Check.StoreVersion;

    /// <summary>
    /// The dialog's width.
    ///
    /// The flow's messages are long sentences ("Checked: PriveLio 3.0.92 is
    /// signed by PriveLio and the file matches. Starting the installer…") and
    /// a narrower dialog wraps them onto many lines.
    /// </summary>
    public override double Width => 560;

    /// <summary>What this till is and what the store PC is.</summary>
    public VersionCheck Check { get; }

    /// <summary>ADR-058: the till fetching what the store PC is serving and installing it.</summary>
    public TillUpdateFlow Flow { get; }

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
            System.Windows.Application.Current.Shutdown();
        }
    }
}
