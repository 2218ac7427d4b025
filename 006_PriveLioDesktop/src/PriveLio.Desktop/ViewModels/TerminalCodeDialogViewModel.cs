using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The code a till on another PC pairs itself with, shown with the addresses to
/// reach this store and its certificate fingerprint.
/// </summary>
public sealed partial class TerminalCodeDialogViewModel : DialogViewModel
{
    private readonly TerminalPairingCodeDto bpv;

    public TerminalCodeDialogViewModel(TerminalPairingCodeDto code)
    {
        bpv = code;
    }

    public override string Title => "Add a till on another PC";

    public override double Width => 480;

    public string Code => bpv.Code;

    public string Addresses => string.Join("  or  ", bpv.Lan.Addresses);

    public string ExpiresText => $"Works once, until {bpv.ExpiresAtUtc.ToLocalTime():h:mm tt}.";

    public string FingerprintText => bpv.Lan.Fingerprint is { Length: >= 16 } f
        ? $"Certificate {f[..4]} {f[4..8]} {f[8..12]} {f[12..16]}"
        : string.Empty;

    [RelayCommand]
    private void Done() => Complete();
}
