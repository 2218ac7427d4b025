using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A page of the desktop app that is not built yet.</summary>
public sealed class PlannedViewModel : PageViewModel
{
    public PlannedViewModel(ShellViewModel shell, string title, string message, string icon)
        : base(shell)
    {
        Title = title;
        Message = message;
        Icon = icon;
    }

    public override string Title { get; }
    public override string Subtitle => "Planned";
    public string Message { get; }
    public string Icon { get; }
}

/// <summary>Relative times and status text for cloud syncing.</summary>
public static class Freshness
{
    /// <summary>How long ago a UTC moment was; older than a day shows the local date and time.</summary>
    public static string Ago(DateTime utc, DateTime? nowUtc = null)
    {
        TimeSpan age = (nowUtc ?? DateTime.UtcNow) - utc;
        if (age.TotalSeconds < 60)
        {
            return "just now";
        }

        if (age.TotalMinutes < 60)
        {
            return $"{(int)age.TotalMinutes} min ago";
        }

        if (age.TotalHours < 24)
        {
            return $"{(int)age.TotalHours} h ago";
        }

        return utc.ToLocalTime().ToString("d MMM, h:mm tt");
    }

    /// <summary>The cloud status line.</summary>
    public static string CloudLine(CloudStatusDto c)
    {
        string backlog = (c.PendingEvents > 0 ? $" · {c.PendingEvents} waiting" : string.Empty)
            + (c.DeadLetters > 0 && c.State != "licence_only" ? $" · {c.DeadLetters} refused" : string.Empty);

        return c.State switch
        {
            // Names the real situation instead of a generic failure: cloud off vs not wanted.
            "not_connected" => "Cloud not connected" + backlog,
            "licence_only" => "Offline edition · licence only",
            "cloud_expired" => "Cloud plan ended · not syncing" + backlog,
            "connected" => "Cloud synced " + Ago(c.LastSyncUtc ?? DateTime.UtcNow) + backlog,
            "paused" => c.PausedUntilUtc is { } t ? "Sync paused until " + PakistanTime.Clock(t) + backlog : "Sync paused" + backlog,
            "stale" => c.LastSyncUtc is { } last ? "Cloud last synced " + Ago(last) + backlog : "Cloud paired, not synced yet" + backlog,
            _ => "Cloud sync problem" + backlog,
        };
    }

    /// <summary>amber chip tone for the small cloud dot; green only when on AND delivering fine.</summary>
    public static string Tone(CloudStatusDto c) => c is { DeadLetters: > 0, State: "connected" }
        ? "warning"
        : Tone(c.State);

    public static string Tone(string state) => state switch
    {
        "connected" => "success",
        "stale" or "error" or "cloud_expired" or "paused" => "warning",
        _ => "muted",
    };

    /// <summary>Short label for chips and settings list.</summary>
    public static string Label(string state) => state switch
    {
        "connected" => "Connected",
        "licence_only" => "Offline edition",
        "cloud_expired" => "Cloud plan ended",
        "stale" => "Not synced recently",
        "paused" => "Sync paused",
        "error" => "Sync problem",
        _ => "Not connected",
    };
}

/// <summary>
/// The window that opens when something inside PriveLio has stopped, built from a ticket
/// that was already written down.
/// </summary>
public sealed partial class ProblemDialogViewModel : DialogViewModel
{
    private readonly CrashTicket _ticket;

    public ProblemDialogViewModel(CrashTicket ticket)
    {
        _ticket = ticket;
    }

    public override string Title => Repeating ? "This keeps happening" : "Something went wrong";
    public override double Width => 500;

    public bool Repeating => _ticket.Repeating;

    public string Headline => Repeating ? "PriveLio keeps hitting the same problem." : "PriveLio hit a problem it did not expect.";

    public string Body => Repeating
        ? "Close PriveLio and open it again. The bill on the till is saved on this PC and comes back when you do. If it still happens, call PriveLio support and quote the reference below."
        : "Nothing you did caused it, and the bill on the till is saved on this PC. You can carry on working. If it happens again, tell PriveLio support and quote the reference below.";

    public string Recorded => "A note of what went wrong in the program was saved on this PC, without customer details or passwords. If the owner allows it (Settings › System & updates), it reaches the PriveLio team through the store PC.";

    public string Reference => _ticket.Reference;

    public string CopyText => Copied ? "Copied" : "Copy details";

    /// <summary>Everything a support call needs, in one paste.</summary>
    public string Details
    {
        get
        {
            CrashReportInput report = _ticket.Report;
            return CrashMerge.Details(
                Reference,
                report.App,
                report.AppVersion,
                report.Os,
                report.Runtime,
                null,
                report.Where,
                report.ExceptionType,
                report.Message,
                report.StackTrace,
                report.Count,
                report.FirstSeenAtUtc,
                report.LastSeenAtUtc);
        }
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CopyText))]
    private bool _copied;

    [RelayCommand]
    private void CopyDetails() => Copied = Clip.Set(Details);

    /// <summary>Dismisses the window and lets the program go on.</summary>
    [RelayCommand]
    private void CarryOn() => Complete();

    /// <summary>Dismisses the window and shuts the app down.</summary>
    [RelayCommand]
    private void ClosePriveLio()
    {
        Complete();
        System.Windows.Application.Current?.Shutdown();
    }
}

/// <summary>Writing to the clipboard without letting a busy second of the OS take the problem window with it.</summary>
public static class Clip
{
    /// <summary>True when the text is actually in the clipboard.</summary>
    public static bool Set(string text)
    {
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                System.Windows.Clipboard.SetText(text);
                return true;
            }
            catch (System.Runtime.InteropServices.COMException)
            {
                // Another process holds it for a moment. A second try is worth it; a silent
                // "copied" when it is not would be worse than saying so.
                Thread.Sleep(50);
            }
        }

        return false;
    }
}

/// <summary>Turns cashier text into the numbers the server expects, without ever throwing.</summary>
internal static class Parse
{
    /// <summary>Cashiers type "2,000" even though the server refuses separators.</summary>
    public static decimal? Decimal(string? text) =>
        System.Decimal.TryParse(
            (text ?? string.Empty).Replace(",", string.Empty).Trim(),
            System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture,
            out decimal amount)
            ? amount
            : null;

    /// <summary>Server format: dot decimal, no separators.</summary>
    public static string Money(decimal value) => value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// A calendar day in the shapes a cashier types.
    /// TryParseExact only: DateOnly.TryParse guesses an en-US order (06-07 becomes June 7).
    /// </summary>
    public static DateOnly? Date(string? text) =>
        DateOnly.TryParseExact((text ?? string.Empty).Trim(), DateFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateOnly day)
            ? day
            : null;

    /// <summary>
    /// A Pakistan-time business moment to its UTC instant (subtract five hours). An
    /// empty value gives null. A time alone means today on the business clock.
    /// </summary>
    public static DateTime? PakistanTime(string? text, DateTime nowUtc)
    {
        const double offsetHours = 5; // Asia/Karachi

        string trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            return null;
        }

        // A date, a space, then the time: "8-06-2026 7:20 PM". Split at the first space so the date
        // keeps its shapes and the time keeps its own. Without a readable date the whole thing is a time today.
        DateOnly businessToday = DateOnly.FromDateTime(nowUtc.AddHours(offsetHours));
        string[] parts = trimmed.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        DateOnly? typed = parts.Length == 2 ? Date(parts[0]) : null;
        DateOnly day = typed ?? businessToday;
        string time = typed is not null ? parts[1] : trimmed;

        // The time drops its inner spaces and is upper-cased, so "7:20 pm" meets the "h:mmtt" shape.
        if (!System.DateTime.TryParseExact(
                time.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant(),
                TimeFormats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.NoCurrentDateDefault,
                out DateTime clock))
        {
            return null;
        }

        DateTime local = day.ToDateTime(TimeOnly.FromTimeSpan(clock.TimeOfDay));
        return DateTime.SpecifyKind(local.AddHours(-offsetHours), DateTimeKind.Utc);
    }

    /// <summary>Day-month shapes a cashier types, then the ISO day; never American.</summary>
    private static readonly string[] DateFormats = ["dd-MM-yyyy", "d-M-yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd"];

    /// <summary>24-hour clock, dot form, meridiem attached, spaced meridiem, bare hour.</summary>
    private static readonly string[] TimeFormats = ["H:mm", "HH:mm", "H.mm", "h:mm tt", "h:mmtt", "h tt", "htt"];
}

/// <summary>Choosing one item when a barcode or pack code names more than one.</summary>
public sealed partial class ScanChoiceDialogViewModel : DialogViewModel
{
    private readonly ScanResultDto _scan;

    public ScanChoiceDialogViewModel(ScanResultDto scan)
    {
        _scan = scan;
        Matches = _scan.Matches;
        _selected = _scan.Matches.FirstOrDefault();
    }

    public override string Title => $"“{_scan.Code}” matches {_scan.Matches.Count} items";

    public IReadOnlyList<ScanMatchDto> Matches { get; }

    [ObservableProperty]
    private ScanMatchDto? _selected;

    [RelayCommand]
    private void Choose(ScanMatchDto? match)
    {
        Selected = match ?? Selected;
        if (Selected is not null)
        {
            Complete();
        }
    }
}

public sealed partial class HeldCartsDialogViewModel : DialogViewModel
{
    public HeldCartsDialogViewModel(IReadOnlyList<CartStore.Cart> carts)
    {
        Carts = carts;
        _selected = carts.FirstOrDefault();
    }

    public override string Title => "Held bills";
    public IReadOnlyList<CartStore.Cart> Carts { get; }

    [ObservableProperty]
    private CartStore.Cart? _selected;

    [RelayCommand]
    private void Choose(CartStore.Cart? cart)
    {
        Selected = cart ?? Selected;
        if (Selected is not null)
        {
            Complete();
        }
    }
}

public sealed partial class CustomerPickerDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;

    public CustomerPickerDialogViewModel(StoreApi api)
    {
        _api = api;
        WalkInText = "Walk-in customer";
        AllowsWalkIn = true;
        Customers = [];
        _query = string.Empty;
    }

    public override string Title => AllowsWalkIn ? "Choose customer" : "Choose the customer: every bill needs one";

    /// <summary>What the clear row says.</summary>
    public string WalkInText { get; init; }

    /// <summary>Whether the customer may be cleared for a walk-in.</summary>
    public bool AllowsWalkIn { get; init; }

    public ObservableCollection<CustomerDto> Customers { get; }

    [ObservableProperty]
    private string _query;

    [ObservableProperty]
    private CustomerDto? _selected;

    partial void OnQueryChanged(string value) => SearchAsync();

    public async Task SearchAsync()
    {
        await TryAsync(async () =>
        {
            var rows = await _api.CustomersAsync(Query);
            Customers.Clear();
            foreach (CustomerDto customer in rows)
            {
                Customers.Add(customer);
            }

            Selected ??= Customers.FirstOrDefault();
        });
    }

    [RelayCommand]
    private void Choose(CustomerDto? customer)
    {
        Selected = customer ?? Selected;
        Complete();
    }

    [RelayCommand]
    private void WalkIn()
    {
        if (!AllowsWalkIn)
        {
            return;
        }

        Selected = null;
        Complete();
    }
}

public sealed partial class OpenShiftDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly CounterDto _counter;

    [ObservableProperty]
    private string _openingFloat = "0";

    public OpenShiftDialogViewModel(StoreApi api, CounterDto counter, decimal? usualFloat, OpeningHoursDto? hours)
    {
        _api = api;
        _counter = counter;
        if (usualFloat is { } usual) _openingFloat = Parse.Money(usual);
        FloatHint = usualFloat is { } u ? $"The usual opening cash is Rs {u:#,##0}: count the drawer and change it if it differs." : "Count the cash in the drawer.";
        HoursNotice = hours?.ShiftNotice(DateTime.Now) ?? string.Empty;
    }

    public string HoursNotice { get; }
    public override string Title => "Open shift · " + _counter.Name;
    public override double Width => 440;
    public string FloatHint { get; }
    public ShiftDto? Opened { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        decimal amount = Parse.Decimal(OpeningFloat) ?? -1;
        if (amount < 0)
        {
            Error = "Enter the cash in the drawer, e.g. 5000.";
            return;
        }

        if (await TryAsync(async () =>
        {
            Opened = await _api.OpenShiftAsync(new OpenShiftRequest(_counter.Id, amount));
        }))
        {
            Complete();
        }
    }
}
