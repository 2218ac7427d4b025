using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Join an existing store from a till or backup PC.
/// </summary>
public sealed partial class JoinStoreViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly StoreApi _api;
    private readonly TerminalSettings _settings;

    [ObservableProperty] private string _address = string.Empty;
    [ObservableProperty] private string _code = string.Empty;
    [ObservableProperty] private string? _notice;
    [ObservableProperty] private string? _error;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private ErrorBag _fieldErrors = ErrorBag.Empty;

    public JoinStoreViewModel(MainViewModel main, StoreApi api, TerminalSettings settings)
    {
        _main = main;
        _api = api;
        _settings = settings;

        // Returning to the picker is only for a terminal still in `auto`. An install that
        // *declared* its role has no picker to return to, so the way back is simply not offered
        // rather than offered-and-broken.
        CanChangeRole = Installation.IsExtraTill;
    }

    /// <summary>Header badge - the one place that says plainly who this terminal is now.</summary>
    public bool IsLanTill => _settings.IsLanTill;

    /// <summary>Whether the way back to the picker is offered at all.</summary>
    public bool CanChangeRole { get; init; }

    [RelayCommand]
    private void ChangeRole() => _main.ShowPcRole();

    /// <summary>The back-up PC's "this will be the till PC" escape hatch. Not an option on a till.</summary>
    public bool ShowUseThisPc => _settings.IsLanTill && !Installation.IsExtraTill;

    [RelayCommand]
    private async Task JoinAsync()
    {
        Error = null;
        FieldErrors = ErrorBag.Empty;

        if (string.IsNullOrWhiteSpace(Code))
        {
            FieldErrors = new ErrorBag(new Dictionary<string, string>
            {
                ["code"] = "Type the code shown on the store PC.",
            });
            return;
        }

        IsBusy = true;
        try
        {
            await StoreApi.JoinAsync(_settings, Address, Code, CancellationToken.None);
            _api.Reconnect();
            await _main.StartAsync();
        }
        catch (ApiException ex)
        {
            Error = ex.Message;
            FieldErrors = ErrorBag.From(ex.Error.Details);
        }
        catch (StoreUnreachableException ex)
        {
            Error = ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private Task BackAsync() => _main.StartAsync();

    [RelayCommand]
    private async Task UseThisPcAsync()
    {
        _settings.UseThisPc();
        _api.Reconnect();
        await _main.StartAsync();
    }
}
