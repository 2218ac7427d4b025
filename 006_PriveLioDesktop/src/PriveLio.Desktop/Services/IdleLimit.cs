using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace PriveLio.Desktop.Services;

/// <summary>How long the screen may go untouched before it is signed out, taken from the business's security settings.</summary>
public static class IdleLimit
{
    /// <summary>The counter's limit for a LAN till or one that only takes bills, the general limit otherwise; none without settings.</summary>
    public static int? Minutes(Contracts.V1.SecuritySettingsDto? settings, bool lanTill, bool onlyBills) =>
        settings is null ? null : (lanTill || onlyBills ? settings.CounterIdleMinutes : settings.IdleMinutes);

    public static string Words(int minutes) =>
        minutes % 60 == 0
            ? (minutes == 60 ? "1 hour" : $"{minutes / 60} hours")
            : $"{minutes} minutes";

    public static bool Expired(DateTime lastInputUtc, DateTime nowUtc, int? minutes) =>
        minutes is > 0 && nowUtc - lastInputUtc >= TimeSpan.FromMinutes(minutes.Value);
}

/// <summary>Watches for inactivity and signs the session out when the limit is reached.
///
/// Input is read before any control sees it (`PreProcessInput`), so a key, a mouse button, the wheel or a touch counts as activity; a mouse that only moves does not. The limit is checked every fifteen seconds, and the watch stops itself before signing out.</summary>
public sealed class IdleWatch : IDisposable
{
    private readonly DispatcherTimer _timer;
    private DateTime _lastInput;
    private bool _running;
    private Func<int?> _limit;
    private Func<int, Task> _signOut;

    public IdleWatch(Func<int?> limit, Func<int, Task> signOut)
    {
        _limit = limit;
        _signOut = signOut;
        _timer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(15) };
        _lastInput = DateTime.UtcNow;
    }

    public void Start()
    {
        if (_running)
        {
            return;
        }
        _running = true;
        _lastInput = DateTime.UtcNow;
        InputManager.Current.PreProcessInput += OnInput;
        _timer.Tick += OnTick;
        _timer.Start();
    }

    public void Dispose()
    {
        if (!_running)
        {
            return;
        }
        _running = false;
        InputManager.Current.PreProcessInput -= OnInput;
        _timer.Tick -= OnTick;
        _timer.Stop();
    }

    private void OnInput(object sender, PreProcessInputEventArgs e)
    {
        if (e.StagingItem.Input is KeyboardEventArgs or MouseButtonEventArgs or MouseWheelEventArgs or TouchEventArgs)
        {
            _lastInput = DateTime.UtcNow;
        }
    }

    private async void OnTick(object? sender, EventArgs e)
    {
        var minutes = _limit();
        if (minutes is null || !IdleLimit.Expired(_lastInput, DateTime.UtcNow, minutes))
        {
            return;
        }
        Dispose();
        await _signOut(minutes.Value);
    }
}
