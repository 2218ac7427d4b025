using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One of the Settings shelves.</summary>
public sealed record SettingsSection(string Key, string Label, string Icon, string Caption);

/// <summary>
/// Resolves a FISCAL_UNKNOWN invoice by recording what FBR's records show:
/// either it was received, with the invoice number FBR gave it, or it never
/// reached FBR. An optional note goes with either answer.
/// </summary>
public sealed partial class ResolveFiscalDialogViewModel : DialogViewModel
{
    public ResolveFiscalDialogViewModel(StoreApi api, FiscalDocumentDto document)
    {
        _api = api;
        Document = document;
    }

    public override string Title => $"What does FBR have for {Document.Usin ?? Document.SaleNumber}?";
    public override double Width => 560;

    private readonly StoreApi _api;

    public FiscalDocumentDto Document { get; }

    /// <summary>The resolved document, set on confirm.</summary>
    public FiscalDocumentDto? Resolved { get; private set; }

    [ObservableProperty] private bool _received;
    [ObservableProperty] private bool _notReceived;
    [ObservableProperty] private string _invoiceNumber = string.Empty;
    [ObservableProperty] private string _note = string.Empty;
    [ObservableProperty] private ErrorBag _fieldErrors = ErrorBag.Empty;

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (!Received && !NotReceived)
        {
            Error = "Say what FBR's records show for this invoice.";
            return;
        }

        FieldErrors = ErrorBag.Empty;
        if (await TryAsync(async () =>
            Resolved = await _api.ResolveFiscalAsync(Document.Id, new ResolveFiscalRequest(
                Received ? "received" : "not_received",
                Received ? InvoiceNumber : null,
                Note))))
        {
            Complete();
        }
    }

    protected override void OnFieldErrors(ApiException ex)
        => FieldErrors = ErrorBag.From(ex.Error.Details);
}

/// <summary>A numbered choice with the words shown for it.</summary>
public sealed record NumberChoice(int Value, string Label);

/// <summary>One day's row in the opening-hours editor.</summary>
public sealed partial class OpeningDayRow : ObservableObject
{
    public OpeningDayRow(OpeningDayDto day, Action changed)
    {
        _changed = changed;
        Day = day.Day;
        Name = OpeningHoursDto.DayName(day.Day);
        _closed = day.Closed;
        _opens = day.Opens ?? "09:00";
        _closes = day.Closes ?? "22:00";
    }

    private readonly Action _changed;

    public string Day { get; }
    public string Name { get; }

    [ObservableProperty] private bool _closed;
    [ObservableProperty] private string _opens;
    [ObservableProperty] private string _closes;

    /// <summary>The positive form of <see cref="Closed"/> — true means trading.</summary>
    public bool Open { get => !Closed; }

    /// <summary>
    /// What crosses the wire — a day that is closed carries no times at all.
    /// </summary>
    public OpeningDayDto ToDto() => Closed
        ? new OpeningDayDto(Day, true, null, null)
        : new OpeningDayDto(Day, false, Opens.Trim(), Closes.Trim());

    partial void OnClosedChanged(bool value)
    {
        OnPropertyChanged(nameof(Open));
        _changed();
    }

    partial void OnOpensChanged(string value) => _changed();
    partial void OnClosesChanged(string value) => _changed();
}

/// <summary>An integration's gateway dropdown choice.</summary>
public sealed record GatewayOption(string Code, string Text, bool IsEnabled);

/// <summary>One crash incident, shown in the operator inspector.</summary>
public sealed class CrashReportRow
{
    public CrashReportRow(CrashReportDto report) => Report = report;

    public CrashReportDto Report { get; }

    public string When => Report.LastSeenAtUtc.ToLocalTime()
        .ToString("dd-MM-yyyy h:mm tt", System.Globalization.CultureInfo.InvariantCulture);

    public string Program => Report.App == "storehost" ? "Store server" : "PriveLio app";

    /// <summary>
    /// The exception's short name and its message, cut at 180 characters.
    /// </summary>
    public string Headline
    {
        get
        {
            var name = Report.ExceptionType.Split('.')[^1];
            var line = $"{name}: {Report.Message}";
            return line.Length <= 180 ? line : line[..180] + "…";
        }
    }

    /// <summary>The quiet second line: who, where, and the reference number.</summary>
    public string Meta =>
        $"{Program} {Report.AppVersion} · {Report.Pc}" +
        (Report.Where is { Length: > 0 } w ? " · " + w : "") +
        " · reference " + Report.Reference;

    /// <summary>How often the incident was seen, in words.</summary>
    public string CountText => Report.Count == 1 ? "once" : $"{Report.Count} times";

    /// <summary>Where this incident stands in being sent.</summary>
    public string StateText => Report.State switch
    {
        "sent" => "Sent",
        "waiting" => "Waiting to send",
        _ => "Kept on this PC",
    };

    public string StateTone => Report.State switch
    {
        "sent" => "success",
        "waiting" => "info",
        _ => "neutral",
    };

    /// <summary>The full technical report.</summary>
    public string Details => CrashMerge.Details(
        Report.Reference, Report.App, Report.AppVersion, Report.Os,
        Report.Runtime, Report.Pc, Report.Where, Report.ExceptionType,
        Report.Message, Report.StackTrace, Report.Count,
        Report.FirstSeenAtUtc, Report.LastSeenAtUtc);
}

/// <summary>A picker choice — an enum key with the words shown for it.</summary>
public sealed record ChoiceItem(string Key, string Text);
