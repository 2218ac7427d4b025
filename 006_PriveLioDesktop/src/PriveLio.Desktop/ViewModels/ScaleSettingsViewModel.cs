/*
 * Backs a till's scale settings screen, with two separate jobs. The first is this PC's scale
 * device: text and choice fields are filled from the terminal settings, checked and turned back
 * into a ScaleDeviceSettings, saved, and then the scale is restarted. The second is the shop-wide
 * scale label layouts, which are loaded from and saved to the store API with a version number.
 * While the screen is shown, ActivateAsync starts the scale and a one-second timer that refreshes
 * status, diagnostics and received messages through RefreshTest. RefreshTest stops and drops the
 * timer as soon as the shown callback returns false, so the next activation creates a new one.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Domain.Scales;
using PriveLio.Hardware.Scales;
namespace PriveLio.Desktop.ViewModels;
public sealed partial class ScaleSettingsViewModel : ObservableObject
{
    public const string HonestNote = "PriveLio does not yet read weights from any scale model; these messages help identify your scale's protocol. Weights are typed at the till, or read from scale labels.";
    /// <summary>
    /// Each Value is an enum member name taken with nameof, so Fill can match it against ToString
    /// of the saved value and ToSettings can read it back with Enum.Parse. The first entry is the
    /// starting choice and the fallback for any saved value not in the list.
    /// </summary>
    public static readonly IReadOnlyList<ChoiceOption> DeviceKinds = new[]
    {
        new ChoiceOption(nameof(ScaleDeviceKind.None), "No scale on this PC"),
        new ChoiceOption(nameof(ScaleDeviceKind.Simulator), "Simulator (for training; not a real scale)"),
        new ChoiceOption(nameof(ScaleDeviceKind.Serial), "Serial / USB scale (records its messages only)"),
    };
    public static readonly IReadOnlyList<ChoiceOption> Parities = new[]
    {
        new ChoiceOption(nameof(Parity.None), "None"), new ChoiceOption(nameof(Parity.Even), "Even"),
        new ChoiceOption(nameof(Parity.Odd), "Odd"), new ChoiceOption(nameof(Parity.Mark), "Mark"),
        new ChoiceOption(nameof(Parity.Space), "Space"),
    };
    /// <summary>
    /// Only One and Two are offered, so Fill shows any other saved StopBits value as One, and the
    /// next save stores One.
    /// </summary>
    public static readonly IReadOnlyList<ChoiceOption> StopBitsChoices = new[]
    {
        new ChoiceOption(nameof(StopBits.One), "1"), new ChoiceOption(nameof(StopBits.Two), "2"),
    };
    public static readonly IReadOnlyList<ChoiceOption> Handshakes = new[]
    {
        new ChoiceOption(nameof(Handshake.None), "None"), new ChoiceOption(nameof(Handshake.XOnXOff), "XON/XOFF"),
        new ChoiceOption(nameof(Handshake.RequestToSend), "RTS/CTS"),
        new ChoiceOption(nameof(Handshake.RequestToSendXOnXOff), "RTS/CTS and XON/XOFF"),
    };
    /// <summary>
    /// These values are plain strings compared directly with the saved Framing. An unknown framing
    /// is shown, and saved again, as "crlf".
    /// </summary>
    public static readonly IReadOnlyList<ChoiceOption> FramingChoices = new[]
    {
        new ChoiceOption("crlf", "Ends with CR LF"), new ChoiceOption("cr", "Ends with CR"),
        new ChoiceOption("stx-etx", "STX … ETX"), new ChoiceOption("stx-cr", "STX … CR"),
    };
    /// <summary>
    /// Fill copies DataBits straight from the settings and does not check it against this list.
    /// </summary>
    public static readonly IReadOnlyList<int> DataBitsChoices = new[] { 7, 8 };
    private readonly StoreApi _api;
    private readonly TerminalSettings _terminal;
    private readonly TillScale _scale;
    private readonly Action<string, ToastKind, string> _notify;
    private readonly Func<bool> _shown;
    private readonly Action? _openPrinter;
    /// <summary>
    /// Created only by ActivateAsync when it is null. RefreshTest stops it and sets it back to null
    /// once the screen is hidden.
    /// </summary>
    private DispatcherTimer? _poll;
    /// <summary>
    /// The layouts version from the last load or save. It goes back with each save so the server
    /// can answer "concurrency.version_mismatch" if another PC saved in between.
    /// </summary>
    private int _layoutsVersion;
    public ScaleSettingsViewModel(StoreApi api, TerminalSettings terminal, TillScale scale,
        Action<string, ToastKind, string> notify, Func<bool> shown, Action? openPrinter = null,
        Func<DialogViewModel, Task<bool>>? showDialog = null)
    {
        _api = api;
        Billing = new(api, notify, showDialog);
        _terminal = terminal;
        _scale = scale;
        _notify = notify;
        _shown = shown;
        _openPrinter = openPrinter;
        // Setting the generated backing fields gives the non-nullable choices a value before Fill
        // runs and raises no change notifications.
        _deviceKind = DeviceKinds[0];
        _parityChoice = Parities[0];
        _stopBitsChoice = StopBitsChoices[0];
        _handshakeChoice = Handshakes[0];
        _framingChoice = FramingChoices[0];
        // A terminal with no saved scale starts from the defaults of a new ScaleDeviceSettings.
        Fill(terminal.Scale ?? new ScaleDeviceSettings());
    }
    public ObservableCollection<string> Ports { get; } = new();
    public IReadOnlyList<int> BaudRates { get; } = SerialSettings.BaudRates;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSerial), nameof(IsSimulator), nameof(HasDevice))]
    private ChoiceOption _deviceKind;
    [ObservableProperty] private string? _port;
    [ObservableProperty] private string? _portHint;
    [ObservableProperty] private int _baudRate = 9600;
    [ObservableProperty] private ChoiceOption _parityChoice;
    [ObservableProperty] private int _dataBits = 8;
    [ObservableProperty] private ChoiceOption _stopBitsChoice;
    [ObservableProperty] private ChoiceOption _handshakeChoice;
    [ObservableProperty] private ChoiceOption _framingChoice;
    /// <summary>
    /// Number fields are kept as text so that half-typed input can stay in the box. ToSettings
    /// parses them and reports any that fail.
    /// </summary>
    [ObservableProperty] private string _capacityKg = "30";
    [ObservableProperty] private string _resolutionKg = "0.005";
    [ObservableProperty] private string _maxAgeSeconds = "2";
    [ObservableProperty] private string _containerTareKg = "0";
    [ObservableProperty] private bool _softwareStability;
    [ObservableProperty] private string _stableSamples = "3";
    [ObservableProperty] private ErrorBag _deviceErrors = ErrorBag.Empty;
    public BillingScalesViewModel Billing { get; }
    [ObservableProperty] private ScaleStatus _status = ScaleStatus.None;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CountsText), nameof(ParserText))]
    private ScaleDiagnostics? _diagnostics;
    public ObservableCollection<string> Frames { get; } = new();
    [ObservableProperty] private string _simulatedKg = "0.625";
    [ObservableProperty] private string _pricePerKg = "160";
    [ObservableProperty] private string? _testSaleText;
    public ObservableCollection<ScaleLayoutRow> Layouts { get; } = new();
    [ObservableProperty] private string? _layoutsError;
    [ObservableProperty] private bool _layoutsStale;
    [ObservableProperty] private bool _layoutsLoaded;
    [ObservableProperty] private string _testCode = string.Empty;
    [ObservableProperty] private LabelTest? _labelTest;
    public bool IsSerial => DeviceKind.Value == nameof(ScaleDeviceKind.Serial);
    public bool IsSimulator => DeviceKind.Value == nameof(ScaleDeviceKind.Simulator);
    public bool HasDevice => DeviceKind.Value != nameof(ScaleDeviceKind.None);
    /// <summary>
    /// Each choice is matched by name, and anything unknown falls back to the first entry of its
    /// list. Decimals go through Text, so 0.0050 shows as "0.005" and 30 shows as "30".
    /// </summary>
    public void Fill(ScaleDeviceSettings s)
    {
        DeviceKind = DeviceKinds.FirstOrDefault(k => k.Value == s.Kind.ToString()) ?? DeviceKinds[0];
        Port = s.Port;
        BaudRate = s.BaudRate;
        ParityChoice = Parities.FirstOrDefault(p => p.Value == s.Parity.ToString()) ?? Parities[0];
        DataBits = s.DataBits;
        StopBitsChoice = StopBitsChoices.FirstOrDefault(p => p.Value == s.StopBits.ToString()) ?? StopBitsChoices[0];
        HandshakeChoice = Handshakes.FirstOrDefault(p => p.Value == s.Handshake.ToString()) ?? Handshakes[0];
        FramingChoice = FramingChoices.FirstOrDefault(f => f.Value == s.Framing) ?? FramingChoices[0];
        CapacityKg = Text(s.CapacityKg);
        ResolutionKg = Text(s.ResolutionKg);
        MaxAgeSeconds = Text(s.MaxAgeSeconds);
        ContainerTareKg = Text(s.ContainerTareKg);
        SoftwareStability = s.SoftwareStability;
        StableSamples = s.StableSamples.ToString(CultureInfo.InvariantCulture);
        // Quiet, so opening the screen shows no toast. The saved port stays in the list even if it
        // is unplugged.
        RefreshPorts(quiet: true);
    }
    /// <summary>
    /// Gathers every field error into a dictionary keyed by field name. On bad text, Number returns
    /// 0 so the settings can still be built; the settings are returned only when that dictionary
    /// ends up empty.
    /// </summary>
    public ScaleDeviceSettings? ToSettings(out ErrorBag errors)
    {
        var bad = new Dictionary<string, string>();
        decimal Number(string text, string field, string example)
        {
            var parsed = Parse.Decimal(text);
            if (parsed is not null) return parsed.Value;
            bad[field] = $"Enter a number, such as {example}.";
            return 0;
        }
        var capacity = Number(CapacityKg, "capacityKg", "30");
        var resolution = Number(ResolutionKg, "resolutionKg", "0.005");
        var maxAge = Number(MaxAgeSeconds, "maxAgeSeconds", "2");
        // A blank container tare means no tare (0). The other number fields must not be blank.
        var tare = string.IsNullOrWhiteSpace(ContainerTareKg)
            ? 0 : Number(ContainerTareKg, "containerTareKg", "0.050");
        // NumberStyles.None accepts digits only, so "-3", "3.5", "+3" and values too large for an
        // int all become 0. Then 0, like a typed "0", is reported as an error.
        var samples = int.TryParse(StableSamples.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0;
        if (samples == 0) bad["stableSamples"] = "Enter a whole number, such as 3.";
        // Enum.Parse cannot fail here because every choice Value is an enum member name. A blank
        // port is stored as null, and other ports are trimmed.
        var settings = new ScaleDeviceSettings
        {
            Kind = Enum.Parse<ScaleDeviceKind>(DeviceKind.Value), Port = string.IsNullOrWhiteSpace(Port) ? null : Port.Trim(),
            BaudRate = BaudRate, Parity = Enum.Parse<Parity>(ParityChoice.Value), DataBits = DataBits,
            StopBits = Enum.Parse<StopBits>(StopBitsChoice.Value), Handshake = Enum.Parse<Handshake>(HandshakeChoice.Value),
            Framing = FramingChoice.Value, CapacityKg = capacity, ResolutionKg = resolution, MaxAgeSeconds = maxAge,
            ContainerTareKg = tare, SoftwareStability = SoftwareStability, StableSamples = samples,
        };
        // The settings' own Problem check runs only after all fields have parsed, so at most one
        // such message is added, under the field it names.
        if (bad.Count == 0 && settings.Problem() is { } pair) bad[pair.Field] = pair.Message;
        errors = new(bad);
        return bad.Count == 0 ? settings : null;
    }
    [RelayCommand]
    private async Task SaveDeviceAsync()
    {
        // The error bag is assigned even on success, so a valid save clears earlier highlights.
        var settings = ToSettings(out var errors);
        DeviceErrors = errors;
        if (settings is null) { _notify("Correct the highlighted scale settings.", ToastKind.Warning, null); return; }
        _terminal.Scale = settings;
        // When the file cannot be written, the method returns here, before the scale is restarted.
        try { _terminal.Save(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        { _notify($"The scale settings could not be saved on this PC: {e.Message}", ToastKind.Error, null); return; }
        // The restart makes the running scale use the new settings. RefreshTest then shows its new
        // status straight away.
        await _scale.RestartAsync();
        RefreshTest();
        _notify(settings.Kind switch
        {
            ScaleDeviceKind.Simulator => "Simulator saved for this PC. It is for training only: it is not a real scale.",
            ScaleDeviceKind.Serial => $"Scale on {settings.Port} saved for this PC. Its messages are recorded below (Test reading); weights are typed at the till.",
            _ => "No scale on this PC: weights are typed at the till, or read from scale labels.",
        }, ToastKind.Success, null);
    }
    [RelayCommand] private void RefreshPorts() => RefreshPorts(quiet: false);
    /// <summary>
    /// Errors while listing ports are treated as no ports at all, so the screen still opens.
    /// </summary>
    private void RefreshPorts(bool quiet)
    {
        IReadOnlyList<string> now;
        try { now = SerialSettings.Ports(); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException) { now = Array.Empty<string>(); }
        // Port is captured before the list is cleared and set again afterwards, so the selection
        // survives rebuilding the list.
        var keep = Port;
        Ports.Clear();
        foreach (var port in now) Ports.Add(port);
        // Never silently forget the device this till was configured for, even if it is unplugged.
        if (!string.IsNullOrWhiteSpace(keep) && !Ports.Contains(keep)) Ports.Add(keep);
        Port = keep;
        // For example, if Windows lists COM3 and this till was saved with COM5, the list holds
        // COM3 and COM5 and the hint reads "COM5 is not on this PC now". With no ports listed at
        // all, the plug-in hint wins.
        PortHint = now.Count == 0
            ? "Windows shows no COM port now. Plug the scale in (a USB scale needs its driver), then Refresh."
            : !string.IsNullOrWhiteSpace(keep) && !now.Contains(keep!)
                ? $"{keep} is not on this PC now. Plug the scale in, then Refresh." : null;
        if (!quiet)
            _notify(now.Count == 0 ? "No COM port found." : $"COM ports found: {string.Join(", ", now)}.", ToastKind.Info, null);
    }
    /// <summary>
    /// Empty unless the diagnostics carry both a dropped count and a malformed count.
    /// </summary>
    public string CountsText => Diagnostics is { Dropped: { } dropped, Malformed: { } malformed }
        ? $"Too long (dropped): {dropped} · Not readable (malformed): {malformed}" : string.Empty;
    /// <summary>
    /// Empty when there is no parser name. Otherwise the note is appended unless Documented is
    /// true.
    /// </summary>
    public string ParserText => Diagnostics is { Parser: { Length: > 0 } parser } d
        ? parser + (d.Documented ? string.Empty : " · not from a maker's document") : string.Empty;
    /// <summary>
    /// Order matters: ports are listed first, then the scale is started and read once, then the
    /// timer begins. Layouts and billing scales load last, so a slow store server does not hold up
    /// the scale readout.
    /// </summary>
    public async Task ActivateAsync()
    {
        RefreshPorts(quiet: true);
        await _scale.StartAsync();
        RefreshTest();
        // The null check keeps repeated activations from stacking several timers on the same tick.
        if (_poll is null)
        {
            _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _poll.Tick += (_, _) => RefreshTest();
            _poll.Start();
        }
        await LoadLayoutsAsync();
        await Billing.LoadAsync();
    }
    public void RefreshTest()
    {
        // A hidden screen ends polling here, from the timer's own tick.
        if (!_shown()) { _poll?.Stop(); _poll = null; return; }
        Status = _scale.Status();
        Diagnostics = _scale.Diagnostics();
        // The list is shown newest first, so frames [a, b, c] from diagnostics become [c, b, a].
        // It is rebuilt only when that order differs, so an unchanged list is not cleared every
        // second.
        var now = Diagnostics.Frames;
        if (!Frames.SequenceEqual(now.Reverse()))
        { Frames.Clear(); foreach (var f in now.Reverse()) Frames.Add(f); }
    }
    [RelayCommand]
    private void Simulate(string mode)
    {
        // "empty" sends a stable zero, and "overload" sends one kg over capacity flagged as
        // overload. Any other mode sends the typed weight, and "moving" marks it as not stable.
        switch (mode)
        {
            case "empty":
                _scale.Simulate(0, stable: true, overload: false); break;
            case "overload":
                _scale.Simulate(_scale.Options.CapacityKg + 1, stable: true, overload: true); break;
            default:
                if (Parse.Decimal(SimulatedKg) is not { } kg || kg < 0) { _notify("Type a weight in kg, such as 0.625.", ToastKind.Warning, null); return; }
                _scale.Simulate(kg, stable: mode != "moving", overload: false); break;
        }
        // Refreshes at once rather than waiting for the next timer tick.
        RefreshTest();
    }
    [RelayCommand]
    private void TestWeighedSale()
    {
        TestSaleText = WeighedSaleText(_scale.IsRunning, _scale.ReadsWeights, _scale.IsSimulator,
            _scale.Peek(), Parse.Decimal(PricePerKg));
    }
    /// <summary>
    /// Checks run in a fixed order: scale running, scale reads weights, price valid, weight check
    /// passed. Only then is a price worked out. The price is rounded to 2 places with midpoints
    /// away from zero, so 0.625 kg at 160 gives Rs 100.00 and 1.005 kg at 1 gives Rs 1.01.
    /// </summary>
    public static string WeighedSaleText(bool running, bool readsWeights, bool simulator,
        ScaleCheck check, decimal? pricePerKg)
    {
        if (!running) return "Save a scale for this PC first.";
        if (!readsWeights) return "No weight can be read from this scale yet, so a weighed sale cannot be tested. At the till, weights are typed.";
        // Catches both an unparsable price (null) and zero or negative prices.
        if (pricePerKg is null or <= 0) return "Enter a price per kg, such as 160.";
        if (!check.Ok) return check.Message ?? "No weight.";
        var price = decimal.Round(check.NetKg * pricePerKg.Value, 2, MidpointRounding.AwayFromZero);
        return $"{TillScale.FormatKg(check.NetKg)} at Rs {pricePerKg.Value.ToString("#,##0.00", CultureInfo.InvariantCulture)} a kg = " +
            $"Rs {price.ToString("#,##0.00", CultureInfo.InvariantCulture)}, before any tax or discount. A test: nothing is sold or saved." +
            (simulator ? " Weighed on the SIMULATOR, not a real scale." : string.Empty);
    }
    [RelayCommand]
    private void CopyFrames()
    {
        if (Frames.Count == 0) { _notify("No message from the scale yet.", ToastKind.Info, null); return; }
        try
        {
            // Frames holds the newest first, so it is reversed back to oldest first for the copied
            // text.
            System.Windows.Clipboard.SetText(string.Join(Environment.NewLine, Frames.Reverse()));
            _notify($"{Frames.Count} messages copied. Send them to PriveLio support with the scale's make and model.", ToastKind.Success, null);
        }
        catch (System.Runtime.InteropServices.ExternalException) { _notify("The clipboard is busy. Try again.", ToastKind.Warning, null); }
    }
    [RelayCommand]
    private void TestReceipt()
    {
        _openPrinter?.Invoke();
    }
    [RelayCommand]
    private Task ReloadLayoutsAsync() => LoadLayoutsAsync();
    /// <summary>
    /// On failure, the current rows, version and loaded flag are left as they were, and only
    /// LayoutsError is set.
    /// </summary>
    private async Task LoadLayoutsAsync()
    {
        try { FillLayouts(await _api.ScaleLabelSettingsAsync()); }
        catch (ApiException e) { LayoutsError = e.Message; }
        catch (StoreUnreachableException) { LayoutsError = "The store server is not answering, so the shop's label layouts cannot be shown."; }
    }
    /// <summary>
    /// Used after both load and save, so the rows and version always come from the server's latest
    /// answer. It also clears the error and stale flags.
    /// </summary>
    public void FillLayouts(PriveLio.Contracts.V1.ScaleLabelSettingsDto settings)
    {
        Layouts.Clear();
        foreach (var layout in settings.Layouts) Layouts.Add(ScaleLayoutRow.From(layout));
        _layoutsVersion = settings.Version;
        LayoutsError = null;
        LayoutsStale = false;
        LayoutsLoaded = true;
    }
    [RelayCommand]
    private void AddLayout()
    {
        // Takes the first of "21" to "29" that no row uses, comparing trimmed prefixes: rows 21
        // and 22 give 23. If all nine are taken it falls back to "20", even if "20" is already in
        // use.
        var used = Layouts.Select(l => l.Prefix.Trim()).ToHashSet();
        var next = Enumerable.Range(21, 9).Select(n => n.ToString(CultureInfo.InvariantCulture))
            .FirstOrDefault(p => !used.Contains(p)) ?? "20";
        Layouts.Add(new ScaleLayoutRow { Name = $"Scale labels {next}", Prefix = next });
    }
    [RelayCommand]
    private void RemoveLayout(ScaleLayoutRow? row) { if (row is not null) Layouts.Remove(row); }
    [RelayCommand]
    private async Task SaveLayoutsAsync()
    {
        // Cleared first, so an unreachable server leaves only its toast and no old layout error.
        LayoutsError = null;
        var dtos = Layouts.Select(r => r.ToDto()).ToList();
        // A row whose ToDto returns null stops the save before any server call.
        if (dtos.Any(d => d is null)) { LayoutsError = "Correct the highlighted layouts."; return; }
        try
        {
            FillLayouts(await _api.SaveScaleLabelSettingsAsync(
                new PriveLio.Contracts.V1.SaveScaleLabelSettingsRequest(dtos!, _layoutsVersion)));
            _notify("Label layouts saved. Every till reads scale labels with them from now on.", ToastKind.Success, null);
        }
        catch (ApiException e) when (e.Code == "validation.failed")
        {
            // Rows the server did not name get an empty bag, which clears highlights left by an
            // earlier attempt.
            var (byLayout, problem) = LayoutErrors(e.Error.Details, Layouts.Count);
            for (var i = 0; i < Layouts.Count; i++)
                Layouts[i].Errors = byLayout.TryGetValue(i, out var errors) ? new ErrorBag(errors) : ErrorBag.Empty;
            // A problem that is not about a field must not be swallowed: show it plainly.
            LayoutsError = problem ?? e.Message;
        }
        catch (ApiException e) when (e.Code == "concurrency.version_mismatch")
        { LayoutsStale = true; LayoutsError = "Someone changed the label layouts on another PC while you were editing. Reload them, make your change again, then save."; }
        catch (ApiException e) { LayoutsError = e.Message; }
        catch (StoreUnreachableException) { _notify("The store server is not answering. Nothing was saved.", ToastKind.Error, null); }
    }
    /// The errors keyed by row index ("layouts.N.field"), plus anything about the set as a whole.
    public static (Dictionary<int, Dictionary<string, string>> ByLayout, string? Problem) LayoutErrors(
        IReadOnlyDictionary<string, object?> details, int count)
    {
        // A key such as "layouts.2.prefix" becomes byLayout[2]["prefix"]. Indexes at or past count
        // are dropped, and an index too large for an int fails to parse and is dropped too. The
        // plain key "layouts" becomes the set-wide problem, and any other key is ignored. Null
        // values become empty text.
        var byLayout = new Dictionary<int, Dictionary<string, string>>();
        string? problem = null;
        foreach (var (key, raw) in details)
        {
            var text = raw?.ToString() ?? string.Empty;
            var m = LayoutField.Match(key);
            if (m.Success && int.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, out var at) && at < count)
            {
                if (!byLayout.TryGetValue(at, out var errors)) byLayout[at] = errors = new();
                errors[m.Groups[2].Value] = text;
            }
            else if (key == "layouts") problem = text;
        }
        return (byLayout, problem);
    }
    [RelayCommand]
    private async Task TestLabelAsync()
    {
        // An empty code clears the last result instead of asking the server.
        var code = TestCode.Trim();
        if (code.Length == 0) { LabelTest = null; return; }
        try { LabelTest = Explain(await _api.ScanAsync(code)); }
        catch (ApiException e) { LabelTest = new("Refused", "danger", new[] { new LabelFact("Code", code) }, e.Message); }
        catch (StoreUnreachableException) { _notify("The store server is not answering, so the label could not be read.", ToastKind.Error, null); }
    }
    /// <summary>
    /// A code without a label is treated as an item barcode when anything matches it. Each matching
    /// item is then listed as a fact.
    /// </summary>
    public static LabelTest Explain(PriveLio.Contracts.V1.ScanResultDto scan)
    {
        if (scan.Label is not { } label)
            return scan.Matches.Count > 0
                ? new("Not a scale label: this is an item's barcode", "info",
                    scan.Matches.Select(m => new LabelFact("Item", $"{m.Title}{(m.Variant is null ? string.Empty : " (" + m.Variant + ")")} · {m.Sku} · {m.UnitName}")).ToArray(), null)
                : new("Not a scale label", "muted", new[] { new LabelFact("Code", scan.Code) },
                    "No active layout has this code's prefix and 13 digits, and no item has it as a barcode.");
        // Only a single match counts. Several items sharing a scale item code are treated as no
        // item.
        var match = scan.Matches.Count == 1 ? scan.Matches[0] : null;
        var facts = new List<LabelFact>
        {
            new("Layout", label.Layout),
            new("Label carries", label.Kind == "weight" ? "a weight" : "a price only"),
            new("Scale item code", label.ItemCode),
            new("Item", match is null ? "none with this scale item code" : match.Title + (match.Variant is null ? string.Empty : " (" + match.Variant + ")") + " · " + match.Sku),
        };
        if (label.WeightKg is { } weight) facts.Add(new LabelFact("Weight", TillScale.FormatKg(weight)));
        if (label.Price is { } price) facts.Add(new LabelFact("Price", "Rs " + price.ToString("#,##0.00", CultureInfo.InvariantCulture)));
        // The billing fact appears only when the label yields a base quantity and one item
        // matched.
        if (label.BaseQty is { } qty && match is not null)
            facts.Add(new LabelFact("The till bills", qty.ToString("0.###", CultureInfo.InvariantCulture) + " " + match.UnitCode + " at the item's own price"));
        // Success needs no label problem, one matched item and a base quantity. "0.###" drops
        // trailing zeros, so a base quantity of 1.500 reads as "Reads as 1.5 kg of …" when the
        // unit code is kg.
        return label.Problem is not null || match is null || label.BaseQty is null
            ? new("Cannot be billed as it is", "warning", facts, label.Problem ?? "No item has this scale item code.")
            : new($"Reads as {label.BaseQty.Value.ToString("0.###", CultureInfo.InvariantCulture)} {match.UnitCode} of {match.Title}", "success", facts, null);
    }
    /// <summary>
    /// Shows up to four decimals with invariant digits, so 0.0050 becomes "0.005" and 30.0 becomes
    /// "30".
    /// </summary>
    private static string Text(decimal d) => d.ToString("0.####", CultureInfo.InvariantCulture);
    /// <summary>
    /// Group 1 is the row index and group 2 the field name. Both are used by LayoutErrors.
    /// </summary>
    [GeneratedRegex(@"^layouts\.(\d+)\.(\w+)$", RegexOptions.CultureInvariant)]
    private static partial Regex LayoutField { get; }
}
