using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.Releases;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// ADR-058: updating the till from the store PC.
///
/// It asks the store PC for the update it has to give, downloads and checks it
/// against this till's own entitlement keys (ADR-051), and only then hands it to
/// the update helper.
///
/// The version screen and the stale-till dialog need the same bar and the same
/// message, so the flow is shared and each screen only says where it is shown.
///
/// Anything that stops it — no keys, the store unreachable, the update turned
/// away, the Windows prompt refused — is said in one line.
/// </summary>
public sealed partial class TillUpdateFlow : ObservableObject
{
    private readonly StoreApi api;
    [ObservableProperty] public partial string? Message { get; set; }
    [ObservableProperty] public partial string? Problem { get; set; }
    [ObservableProperty] public partial bool IsBusy { get; set; }
    [ObservableProperty] public partial double Percent { get; set; }

    public TillUpdateFlow(StoreApi api)
    {
        this.api = api;
    }

    /// <returns>True when the store PC's update is installing and the till is
    /// leaving.</returns>
    public async Task<bool> RunAsync()
    {
        Problem = null;

        var keys = ReleaseKeys.Load(null);
        var reason = TillUpdater.CannotUpdateReason(keys);
        if (reason is not null)
        {
            Problem = reason;
            return false;
        }

        IsBusy = true;
        try
        {
            Message = "Asking the store PC for the update…";
            var updater = new TillUpdater(api);
            var offer = await updater.CheckAsync();
            var installer = offer.Installer;
            if (installer is null)
            {
                Problem = offer.Unavailable ?? "The store PC has no update to give.";
                return false;
            }

            var progress = new Progress<long>(bytes =>
            {
                Percent = Math.Min(100, 100.0 * bytes / Math.Max(1, installer.Size));
                Message = $"Downloading PriveLio {installer.Version} from the store PC… "
                        + $"{bytes / 1048576.0:0.0} of {installer.Size / 1048576.0:0.0} MB";
            });

            var manifest = await updater.StageAsync(offer, keys, progress, CancellationToken.None);
            Message = "Checked: PriveLio " + manifest.Version + " is signed by PriveLio and the file matches. Starting the installer…";
            var status = await TillUpdater.RunHelperAsync(CancellationToken.None);
            if (status.State != "installing")
            {
                Problem = status.Message ?? "The updater did not install it.";
                return false;
            }

            Message = "Installing PriveLio " + status.To + ". PriveLio closes now and opens again by itself in about a minute. The bill on screen is kept.";
            TillUpdater.ReopenWhenInstalled();
            return true;
        }
        catch (GrantRejectedException e)
        {
            Problem = e.Message + " Nothing was installed.";
            return false;
        }
        catch (ApiException e)
        {
            Problem = e.Message;
            return false;
        }
        catch (StoreUnreachableException e)
        {
            Problem = e.Message + " Nothing was installed.";
            return false;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            Problem = e.Message;
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }
}
