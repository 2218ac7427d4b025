/*
 * Holds the view model the window currently shows in Screen and moves between screens. StartAsync
 * runs the start-up checks in order: the PC's role, joining a store, reaching the server,
 * versions, and then setup or sign-in. Connection failures set ConnectMessage, ConnectFailed and
 * CanUseThisPc for the failure view. A sign-in leads to ShowShellAsync, which sets the API token
 * and the Session. Sign-out and the restore wizard's finish clear the token, end the Session, stop
 * the scale and return to sign-in or to StartAsync.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Chooses the screen.</summary>
public sealed partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Used only to build the shell with ActivatorUtilities, so the shell's other dependencies come
    /// from the container.
    /// </summary>
    private readonly IServiceProvider Services;
    private readonly StoreApi            Api;
    private readonly StoreHostLauncher   Launcher;
    private readonly Session             Session;
    private readonly TerminalSettings    Settings;
    private readonly CrashReporter       Crashes;
    private readonly TillScale           Scale;

    /// <summary>
    /// Null while connecting, which Where reports as "starting".
    /// </summary>
    [ObservableProperty] private object? _screen;
    [ObservableProperty] private string _connectMessage;
    [ObservableProperty] private bool _connectFailed;
    [ObservableProperty] private bool _canUseThisPc;

    public const string CertificateChangedNotice =
        "The store PC's security certificate changed while this till was away, so this till does not trust it any more. Pair it again: on the store PC, open Staff & counters and choose Add a till, then type the address and code here.";

    public MainViewModel(IServiceProvider services, StoreApi api, StoreHostLauncher launcher,
                         Session session, TerminalSettings settings, CrashReporter crashes, TillScale scale)
    {
        Services = services; Api = api; Launcher = launcher; Session = session; Settings = settings;
        Crashes = crashes;
        Scale = scale;
        _connectMessage = "Connecting to the store server…";
    }

    public VersionCheck Versions { get; private set; }

    /// <summary>Starts (or finds) the store server, then shows the screen this PC needs first:
    /// its role, pairing, a version that must be updated, first setup, or sign-in.</summary>
    [RelayCommand]
    public async Task StartAsync()
    {
        // StartAsync runs again from UseThisPc, the role screen and restore, so each pass first
        // clears the old screen and failure state.
        Screen = null;
        ConnectFailed = false;
        SetConnectMessage("Connecting to the store server…");
        // The role and join checks come before any server contact, so a PC with no role, or an
        // extra till that is not a LAN till, never starts or calls the server here.
        if (Installation.NeedsRole) { ShowPcRole(); return; }
        if (Installation.IsExtraTill && !Settings.IsLanTill) { ShowJoin(); return; }
        try
        {
            // SetConnectMessage is passed as the progress callback, so the launcher's messages
            // appear while the server starts.
            if (!await Launcher.EnsureRunningAsync(SetConnectMessage, CancellationToken.None))
            {
                ShowConnectFailed($"The store server at {Api.BaseAddress} is not answering. Check that the store PC is on, then try again.");
                return;
            }
            Versions = VersionCheck.Of(Installation.AppVersion, await Api.HealthAsync());
            // A blocking version result stops here, before setup status or sign-in are asked for.
            if (Versions.Blocks) { ShowVersionScreen(Versions); return; }
            var setup = await Api.SetupStatusAsync();
            if (!setup.IsConfigured) Screen = new SetupViewModel(this, Api, setup.Presets);
            else ShowLogin(setup.BusinessName);
        }
        catch (CertificateChangedException) { ShowJoin(CertificateChangedNotice); }
        catch (Exception ex) when (ex is StoreUnreachableException or ApiException) { ShowConnectFailed(ex.Message); }
    }

    private void ShowConnectFailed(string message)
    {
        ConnectFailed       = true;
        // The option is offered only when the service is installed locally and the address in use
        // is not this PC itself.
        CanUseThisPc = Installation.ServiceInstalled && !StoreAddress.IsThisPc(Api.BaseAddress);
        ConnectMessage      = message;
    }

    private void SetConnectMessage(string message)
    {
        ConnectMessage = message;
    }

    [RelayCommand]
    private async Task UseThisPcAsync()
    {
        Settings.UseThisPc();
        // Settings change first and Reconnect follows, so the restarted StartAsync talks to this
        // PC.
        Api.Reconnect();
        await StartAsync();
    }

    [RelayCommand]
    public void ShowJoin(string? notice = null)
        => Screen = new JoinStoreViewModel(this, Api, Settings) { Notice = notice,
            Address = Settings.IsLanTill ? Api.BaseAddress.Host : string.Empty };

    public void ShowPcRole() => Screen = new PcRoleViewModel(PcSetup.RunAsync,
        async () =>
        {
            // A store PC that was still set up as a LAN till points itself at its own server
            // before starting again.
            if (Installation.IsStorePc && Settings.IsLanTill) { Settings.UseThisPc(); Api.Reconnect(); }
            await StartAsync();
        },
        Installation.InstallType, PcSetup.HoldsStoreData());

    public void ShowVersionScreen(VersionCheck check)
        => Screen = new VersionScreenViewModel(this, Api, check);

    [RelayCommand]
    public void ShowRestore()
        => Screen = new RestoreScreenViewModel(this, new RestoreWizardViewModel(Api, ownerSignedIn: false,
            () => Launcher.EnsureRunningAsync(null, CancellationToken.None), StartAsync) { InDialog = false });

    /// <summary>
    /// On finish the wizard's callback clears the token, ends the Session and stops the scale
    /// before StartAsync, so nobody stays signed in across a restore.
    /// </summary>
    public RestoreWizardViewModel RestoreWizard() => new(Api, ownerSignedIn: false,
        () => Launcher.EnsureRunningAsync(null, CancellationToken.None),
        async () =>
        {
            Api.Token    = null;
            Session.End();
            await Scale.StopAsync();
            await StartAsync();
        });

    public void ShowLogin(string businessName)
    {
        var login = new LoginViewModel(this, Api, Settings)
        {
            BusinessName = businessName ?? "PriveLio",
            Username     = Settings.LastUsername ?? string.Empty,
        };
        // PIN options load without being awaited, so the sign-in screen shows at once.
        Screen = login; _ = login.LoadPinOptionsAsync();
    }

    public async Task ShowShellAsync(LoginResponse login)
    {
        // The token is set before the shell is built and initialised, so its first calls are
        // authenticated.
        Api.Token = login.Token;
        Session.Start(login, Settings);
        var shell = ActivatorUtilities.CreateInstance<ShellViewModel>(Services, this);
        Screen = shell;
        await shell.InitialiseAsync();
        // Pending crash reports are sent without being awaited, only after the shell has
        // initialised.
        _ = Crashes.SendPendingAsync(Api.SubmitCrashReportsAsync);
    }

    /// <summary>
    /// Non-shell screens are named by type, e.g. SetupViewModel becomes "Setup".
    /// </summary>
    public string Where()
        => Screen is ShellViewModel shell ? shell.Where()
         : Screen is MainViewModel    ? "starting"
         : Screen is null             ? "starting"
         : Plain(Screen.GetType().Name);

    /// <summary>The screen's own name with its mechanism stripped: <c>SaleScreenViewModel</c>
    /// is the SaleScreen, not the thing that happens to back it.</summary>
    internal static string Plain(string typeName)
        => typeName.EndsWith("ViewModel", StringComparison.Ordinal)
            ? typeName[..^"ViewModel".Length]
            : typeName;

    public async Task SignOutAsync()
    {
        // Logout failures are ignored, and the token and Session are cleared either way.
        try { await Api.LogoutAsync(); }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException) { /* Already out. */ }
        Api.Token = null; Session.End();
        await Scale.StopAsync();
        ShowLogin(Session.Store.BusinessName);
    }
}
