using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The Downloads &amp; updates page: this PC's version, what the store PC is running,
/// and where the installer comes from.
///
/// The update itself is done by the store PC, not here.
/// The check here is only whether a newer store PC has been offered.
/// </summary>
public sealed partial class DownloadsViewModel : PageViewModel
{
    private readonly StoreApi _api;

    public DownloadsViewModel(ShellViewModel shell, StoreApi api) : base(shell)
    {
        _api = api;
        AppVersion = typeof(DownloadsViewModel).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "unknown";
    }

    public override string Title => "Downloads & updates";

    public override string Subtitle => "Versions, updates and the installer";

    /// <summary>The version of this desktop, as installed.</summary>
    public string AppVersion { get; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StoreServerVersion), nameof(UpdateText), nameof(HasUpdate), nameof(DownloadUrl))]
    public partial AccountDto? Account { get; set; }

    /// <summary>The version the store PC is running, as it last reported it.</summary>
    public string StoreServerVersion => Account?.StoreServerVersion ?? "…";

    public bool HasUpdate => Account?.UpdateVersion != null;

    public string UpdateText => Account?.UpdateVersion is not null
        ? $"PriveLio {Account.UpdateVersion} is on offer for the store PC. Download, check and install it "
          + "under Settings › System & updates."
        : "No update is on offer as far as this store PC last checked. Settings › System & updates checks again.";

    /// <summary>Where the installer is.</summary>
    public string DownloadUrl => Account?.Portal.Download ?? string.Empty;

    public override async Task LoadAsync()
    {
        await RunAsync(async () => { Account = await _api.AccountAsync(); });
    }

    [RelayCommand]
    private Task OpenSystemUpdatesAsync() => Shell.NavigateAsync("settings?section=system");

    [RelayCommand]
    private void OpenDownloadPage()
    {
        var url = DownloadUrl;
        if (!Browser.Open(url)) Shell.Notify("The browser could not be opened.", ToastKind.Warning, url);
    }
}
