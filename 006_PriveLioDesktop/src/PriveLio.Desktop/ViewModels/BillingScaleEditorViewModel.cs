/*
 * Backs the dialog that adds or edits a billing scale, keeping every editable setting as bound
 * text, number or choice properties. A new scale is seeded from the chosen model's preset and
 * starts switched off; an existing one is loaded by Fill, and changing its model does not
 * overwrite its values. LoadPortsAsync and FindScaleAsync ask the store server for COM ports and
 * network addresses and put the answers into the same fields the operator edits. SaveAsync turns
 * the fields into a request through ToRequest, asks before taking over a scale that is being
 * switched back on, then adds or saves through the StoreApi and completes the dialog.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Hardware.Scales;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Adds or edits a billing scale the store PC talks to (item records, button keys,
/// daily clock, collecting). A NEW scale is added switched off, so adding one never
/// changes how a live scale behaves; its protocol numbers start from the chosen
/// model's preset.
/// </summary>
public sealed partial class BillingScaleEditorViewModel : DialogViewModel
{
    /// <summary>
    /// The Value strings are the wire codes sent in the request; the IsTcp, IsSerial and
    /// IsSimulator checks compare against them.
    /// </summary>
    public static readonly IReadOnlyList<ChoiceOption> Connections = new[]
    {
        new ChoiceOption("tcp", "Ethernet (IP address)"),
        new ChoiceOption("serial", "COM port (RS-232, n,8,1)"),
        new ChoiceOption("simulator", "Simulator — not a real scale"),
    };

    public static readonly IReadOnlyList<ChoiceOption> WeightUnits = new[]
    {
        new ChoiceOption("g", "grams (1 = 1 g)"),
        new ChoiceOption("10g", "tens of grams (1 = 10 g)"),
    };

    public static readonly IReadOnlyList<ChoiceOption> RecordModes = new[]
    {
        new ChoiceOption("post", "Post as sales (customers pay at the scale)"),
        new ChoiceOption("keep", "Keep only (the scale's labels are paid at a PriveLio till)"),
    };

    public static readonly IReadOnlyList<int> DecimalChoices = new[] { 0, 1, 2 };

    public const string NewScaleNote =
        "The scale is added switched off: PriveLio changes nothing on it on its own, and "
        + "its buttons go on working as before, so the shop can keep selling under its "
        + "other software (TMA). Give the items their PLUs and do the first check; then "
        + "put PriveLio in charge from the scale's card.";

    public const string ActiveNote =
        "Off: PriveLio does nothing with the scale on its own — no items, keys, clock or "
        + "collecting — and the scale's buttons still work by hand. On: the store PC "
        + "sends it the items and keys, sets its clock, and collects, posts and clears "
        + "its sales; a sale made on it before PriveLio took charge is never posted.";

    private readonly StoreApi _api;
    /// <summary>
    /// Null when adding. This decides the dialog title, whether presets follow model changes, the
    /// add-or-save call and the ExpectedVersion that is sent.
    /// </summary>
    private readonly BillingScaleDto? _existing;
    /// <summary>
    /// True only while Fill sets Model, so OnModelChanged does not apply a preset over the values
    /// being loaded.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Changing the model also refreshes ModelNotes and UnconfirmedNote. For a new scale,
    /// OnModelChanged then reapplies the preset.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ModelNotes), nameof(UnconfirmedNote))]
    private BillingScaleModelDto _model;

    [ObservableProperty] private CounterDetailDto? _counter;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTcp), nameof(IsSerial), nameof(IsSimulator))]
    private ChoiceOption _connection;

    [ObservableProperty] private string? _comPort;
    [ObservableProperty] private ChoiceOption _weightUnit;
    [ObservableProperty] private ChoiceOption _recordsMode;

    [ObservableProperty] private string _name = string.Empty;
    /// <summary>
    /// Numeric fields are held as strings so that any text can be typed; ToRequest parses them and
    /// reports those that are not whole numbers.
    /// </summary>
    [ObservableProperty] private string _scaleNo = "1";
    [ObservableProperty] private string _host = string.Empty;
    [ObservableProperty] private string _port = "4001";
    [ObservableProperty] private int _baudRate = 9600;
    [ObservableProperty] private string _pluMin = "1";
    [ObservableProperty] private string _pluMax = "4000";
    [ObservableProperty] private string _nameChars = "25";
    [ObservableProperty] private string _nameLines = "3";
    [ObservableProperty] private int _priceDecimals = 2;
    [ObservableProperty] private int _amountDecimals = 2;
    [ObservableProperty] private string _collectEveryMinutes = "2";
    [ObservableProperty] private bool _clearAfterSave = true;
    [ObservableProperty] private bool _setClockDaily = true;
    [ObservableProperty] private string _barcodeFlag = "22";
    [ObservableProperty] private string _shelfLifeDays = "0";
    [ObservableProperty] private bool _active = true;
    [ObservableProperty] private string _keyCount = "144";
    [ObservableProperty] private string _keyColumns = "12";
    [ObservableProperty] private ErrorBag _fieldErrors = ErrorBag.Empty;

    public BillingScaleEditorViewModel(StoreApi api, BillingScaleDto? existing,
                                       IEnumerable<CounterDetailDto> counters,
                                       IReadOnlyList<BillingScaleModelDto> models)
    {
        _api = api;
        _existing = existing;
        Models = models;
        // Inactive counters are hidden, but the counter an existing scale already bills on stays
        // listed so it can still be selected.
        Counters = new ObservableCollection<CounterDetailDto>(
            counters.Where(c => c.IsActive || c.Id == existing?.CounterId));

        // Defaults that appear before anything is filled in.
        _model = models[0];
        _connection = Connections[0];
        _weightUnit = WeightUnits[0];
        _recordsMode = RecordModes[0];

        if (existing is null)
        {
            // A new scale starts from the approved model; a scale already in use is
            // never switched to another model's settings under its feet.
            ApplyPreset();
            Name = "Scale 1";
            Active = false;
            // Prefers a counter without an open shift; if every counter has one, the first is
            // used, and if the list is empty it is null, which ToRequest later reports.
            Counter = Counters.FirstOrDefault(c => !c.HasOpenShift) ?? Counters.FirstOrDefault();
        }
        else
        {
            Fill(existing);
        }
    }

    /// <summary>The models a scale can be that PriveLio knows how to talk to.</summary>
    public IReadOnlyList<BillingScaleModelDto> Models { get; }

    public ObservableCollection<CounterDetailDto> Counters { get; }

    public IReadOnlyList<int> BaudRates { get; } = SerialSettings.BaudRates;

    public override string Title => _existing is null ? "Add billing scale" : "Billing scale · " + _existing.Name;
    public override double Width => 780;
    public bool IsNew => _existing is null;

    /// <summary>Asks the operator a yes/no question; used only when switching the
    /// scale on takes it over. Null in tests — a switch-on not taken over is refused.</summary>
    public Func<DialogViewModel, Task<bool>>? ShowDialog { get; init; }

    /// <summary>
    /// Raised whenever Connection changes, so the view can show only the TCP, serial or simulator
    /// fields.
    /// </summary>
    public bool IsTcp => Connection.Value == "tcp";
    public bool IsSerial => Connection.Value == "serial";
    public bool IsSimulator => Connection.Value == "simulator";
    public string ModelNotes => Model.Notes;

    /// <summary>
    /// What is not yet confirmed on a real scale of the chosen model, so nobody sets the
    /// live scale up while a wrong choice is still on the scale's own buttons.
    /// </summary>
    public string UnconfirmedNote =>
        "Not yet confirmed on a real scale: " + string.Join(", ", Model.Unconfirmed.Select(Words))
        + ". Check them once with a test sale and \"Read one record to check\".";

    /// <summary>
    /// Maps the model's field keys to readable phrases. An unknown key is shown exactly as it was
    /// received.
    /// </summary>
    private static string Words(string field) => field switch
    {
        "weightUnit" => "the weight unit",
        "priceDecimals" => "the price decimals",
        "amountDecimals" => "the amount decimals",
        "barcodeFlag" => "the labels' flag",
        "labelLayout" => "the label layout",
        "keyCount" => "the number of keys",
        _ => field,
    };

    /// <summary>
    /// Set only after a successful add or save; it holds the server's copy of the scale.
    /// </summary>
    public BillingScaleDto? Saved { get; private set; }

    [ObservableProperty] private string? _portsHint;

    public ObservableCollection<string> Ports { get; } = new();

    /// <summary>The store PC's own RS-232 ports — the one that runs the till, whatever
    /// the operator's logged-in laptop happens to see.</summary>
    public async Task LoadPortsAsync()
    {
        // Remembered before the list is rebuilt, so the recorded port can be selected again
        // afterwards.
        string? keep = ComPort;
        try
        {
            BillingScalePortsDto ports = await _api.BillingScalePortsAsync();
            Ports.Clear();
            foreach (string p in ports.Ports) Ports.Add(p);
            // A hint from the server takes precedence. Otherwise a recorded port missing from the
            // server's list, compared case-insensitively, produces a note; for example, a recorded
            // COM3 with the server listing only COM1 gives "COM3 is not on the store PC now…".
            PortsHint = ports.Hint ?? (!string.IsNullOrWhiteSpace(keep)
                && !ports.Ports.Contains(keep, StringComparer.OrdinalIgnoreCase)
                    ? keep + " is not on the store PC now. Plug the scale's cable into the store PC, then refresh."
                    : null);
        }
        catch (ApiException ex) { PortsHint = ex.Message; }
        catch (StoreUnreachableException)
        {
            PortsHint = "The store server is not answering, so its COM ports cannot be listed.";
        }

        // Keep a port that is recorded but not present: saving would fail validation
        // while the box offered nothing to fix it with.
        if (!string.IsNullOrWhiteSpace(keep) && !Ports.Contains(keep)) Ports.Add(keep);
        // Reassigned after the list is rebuilt so the recorded port stays selected.
        ComPort = keep;
    }

    [RelayCommand]
    private Task RefreshPortsAsync() => LoadPortsAsync();

    [ObservableProperty] private string? _findMessage;
    [ObservableProperty] private bool _finding;
    public ObservableCollection<FoundBillingScaleDto> FoundAddresses { get; } = new();

    /// <summary>
    /// Asks the store PC to search its network (starting from the address in the box,
    /// if any) and fills the address box when exactly one scale answers with its port
    /// open; otherwise lists what was found.
    /// </summary>
    [RelayCommand]
    private async Task FindScaleAsync()
    {
        // Finding stays true until the finally block, whether the search succeeds or throws.
        Finding = true;
        FoundAddresses.Clear();
        FindMessage = "Searching from the store PC (about 2 seconds)…";
        try
        {
            // A blank box sends null, so the server chooses where to search; any other text is
            // sent trimmed as the starting address.
            string? stored = string.IsNullOrWhiteSpace(Host) ? null : Host.Trim();
            BillingScaleSearchDto result = await _api.FindBillingScalesAsync(stored);
            var open = result.Found.Where(f => f.PortOpen).ToList();
            // Only scales whose port answered count here. With exactly one, the address and the
            // result's port are filled in and nothing is listed; with none or several, every
            // answer is listed, closed ports included.
            if (open.Count == 1)
            {
                Host = open[0].Ip;
                Port = result.Port.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                foreach (FoundBillingScaleDto f in result.Found) FoundAddresses.Add(f);
            }
            // The server's message is shown in both cases.
            FindMessage = result.Message;
        }
        catch (ApiException ex) { FindMessage = ex.Message; }
        catch (StoreUnreachableException)
        {
            FindMessage = "The store server is not answering, so it cannot search its network.";
        }
        finally { Finding = false; }
    }

    /// <summary>Use a found address: its IP goes in the box, nothing else changes.</summary>
    [RelayCommand]
    private void UseAddress(FoundBillingScaleDto? found)
    {
        // A null argument is ignored; Port stays as it was.
        if (found is not null) Host = found.Ip;
    }

    /// <summary>Fills the protocol fields from the chosen model (Use preset).</summary>
    public void ApplyPreset()
    {
        // Reads the whole preset into locals before setting properties, since each property change
        // can notify bound views.
        BillingScaleModelDto model = Model;
        string port = Text(model.TcpPort);
        int baud = model.BaudRate;
        string pluMin = Text(model.PluMin);
        string pluMax = Text(model.PluMax);
        string nameChars = Text(model.NameChars);
        string nameLines = Text(model.NameLines);
        Port = port;
        BaudRate = baud;
        PluMin = pluMin;
        PluMax = pluMax;
        NameChars = nameChars;
        NameLines = nameLines;
        // A weight unit code that is not in WeightUnits falls back to grams.
        WeightUnit = WeightUnits.FirstOrDefault(u => u.Value == model.WeightUnit) ?? WeightUnits[0];
        baud = model.PriceDecimals;
        int amount = model.AmountDecimals;
        string collect = Text(model.CollectEveryMinutes);
        bool clear = model.ClearAfterSave;
        bool clock = model.SetClockDaily;
        PriceDecimals = baud;
        AmountDecimals = amount;
        CollectEveryMinutes = collect;
        ClearAfterSave = clear;
        SetClockDaily = clock;
        string flag = model.BarcodeFlag;
        string keyCount = Text(model.KeyCount);
        string keyColumns = Text(model.KeyColumns);
        BarcodeFlag = flag;
        KeyCount = keyCount;
        KeyColumns = keyColumns;

        // Shelf life and records are not model settings: a fresh scale starts
        // with the safe values.
        ShelfLifeDays = "0";
        RecordsMode = RecordModes[0];
    }

    [RelayCommand]
    private void UsePreset() => ApplyPreset();

    partial void OnModelChanged(BillingScaleModelDto value)
    {
        // Only a new scale follows model changes. An existing scale keeps its values until Use
        // preset is pressed.
        if (!_filling && _existing is null) ApplyPreset();
    }

    private void Fill(BillingScaleDto scale)
    {
        _filling = true;
        // An unknown model id falls back to the first model, so the editor always has a model to
        // show.
        Model = Models.FirstOrDefault(m => m.Id == scale.Model) ?? Models[0];
        _filling = false;

        string name = scale.Name, scaleNo = Text(scale.ScaleNo), host = scale.Host ?? string.Empty,
            port = Text(scale.Port);
        string? comPort = scale.ComPort;
        int baudRate = scale.BaudRate;
        Name = name;
        ScaleNo = scaleNo;
        Host = host;
        Port = port;
        ComPort = comPort;
        BaudRate = baudRate;
        // Adds the stored port to the list so the combo can show it before LoadPortsAsync has run.
        if (scale.ComPort is { } optionless && !Ports.Contains(optionless)) Ports.Add(optionless);
        Connection = Connections.FirstOrDefault(c => c.Value == scale.Connection) ?? Connections[0];
        // Null when the scale's counter is not in Counters. ToRequest then requires a counter to
        // be chosen.
        Counter = Counters.FirstOrDefault(c => c.Id == scale.CounterId);

        string pluMin = Text(scale.PluMin), pluMax = Text(scale.PluMax),
            nameChars = Text(scale.NameChars), nameLines = Text(scale.NameLines);
        PluMin = pluMin;
        PluMax = pluMax;
        NameChars = nameChars;
        NameLines = nameLines;
        WeightUnit = WeightUnits.FirstOrDefault(u => u.Value == scale.WeightUnit) ?? WeightUnits[0];

        baudRate = scale.PriceDecimals;
        int amountDecimals = scale.AmountDecimals;
        string collect = Text(scale.CollectEveryMinutes);
        bool clear = scale.ClearAfterSave, clock = scale.SetClockDaily;
        PriceDecimals = baudRate;
        AmountDecimals = amountDecimals;
        CollectEveryMinutes = collect;
        ClearAfterSave = clear;
        SetClockDaily = clock;

        string flag = scale.BarcodeFlag, shelfLife = Text(scale.ShelfLifeDays);
        bool active = scale.Active;
        string keyCount = Text(scale.KeyCount), keyColumns = Text(scale.KeyColumns);
        BarcodeFlag = flag;
        ShelfLifeDays = shelfLife;
        Active = active;
        KeyCount = keyCount;
        KeyColumns = keyColumns;
        RecordsMode = RecordModes.FirstOrDefault(r => r.Value == scale.RecordsMode) ?? RecordModes[0];
    }

    /// <summary>
    /// Builds the request and collects all field errors in one pass; returns null if any field is
    /// wrong, and the keys in errors name the request fields.
    /// </summary>
    public SaveBillingScaleRequest? ToRequest(out ErrorBag errors)
    {
        var bad = new Dictionary<string, string>();

        // NumberStyles.None accepts only digits after trimming: "-1", "+5" and "1,000" all fail. A
        // failure records the field and returns 0 as a placeholder so the request can still be
        // built.
        int Whole(string text, string field)
        {
            if (int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int value)) return value;
            bad[field] = "Enter a whole number.";
            return 0;
        }

        // For a connection that does not use the field, Host and ComPort are sent as null, while
        // port and baud fall back to the model's preset values. For example, a serial scale sends
        // Port = Model.TcpPort.
        string? host = IsTcp ? Host.Trim() : null;
        int? port = IsTcp ? Whole(Port, "port") : Model.TcpPort;
        string? comPort = IsSerial ? ComPort?.Trim() : null;
        int baud = IsSerial ? BaudRate : Model.BaudRate;

        var request = new SaveBillingScaleRequest(
            Model: Model.Id,
            Name: Name.Trim(),
            ScaleNo: Whole(ScaleNo, "scaleNo"),
            Connection: Connection.Value,
            Host: host,
            Port: port,
            ComPort: comPort,
            BaudRate: baud,
            CounterId: Counter?.Id ?? Guid.Empty,
            PluMin: Whole(PluMin, "pluMin"),
            PluMax: Whole(PluMax, "pluMax"),
            NameChars: Whole(NameChars, "nameChars"),
            NameLines: Whole(NameLines, "nameLines"),
            WeightUnit: WeightUnit.Value,
            PriceDecimals: PriceDecimals,
            AmountDecimals: AmountDecimals,
            CollectEveryMinutes: Whole(CollectEveryMinutes, "collectEveryMinutes"),
            ClearAfterSave: ClearAfterSave,
            SetClockDaily: SetClockDaily,
            BarcodeFlag: BarcodeFlag.Trim(),
            ShelfLifeDays: Whole(ShelfLifeDays, "shelfLifeDays"),
            RecordsMode: RecordsMode.Value,
            Active: Active,
            KeyCount: Whole(KeyCount, "keyCount"),
            KeyColumns: Whole(KeyColumns, "keyColumns"),
            ExpectedVersion: _existing?.Version ?? 0);

        if (Counter is null) bad["counterId"] = "Choose the counter the scale bills on, or add one.";

        errors = new ErrorBag(bad);
        return bad.Count == 0 ? request : null;
    }

    [RelayCommand]
    private async Task AddCounterAsync()
    {
        // Derived from the scale name; for example, "Scale 1" gives "Scale 1 counter". It is then
        // cut to at most 60 characters.
        string counterName = string.IsNullOrWhiteSpace(Name) ? "Scale counter" : Name.Trim() + " counter";
        await TryAsync(async () =>
        {
            CounterDetailDto created = await _api.AddCounterAsync(new AddCounterRequest(
                counterName.Length <= 60 ? counterName : counterName[..60]));
            // The new counter is added to the list and selected; if the call fails, TryAsync
            // handles it and neither happens.
            Counters.Add(created);
            Counter = created;
        });
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        SaveBillingScaleRequest? request = ToRequest(out ErrorBag errors);
        // Set before the early return so the highlighted fields match this attempt; a valid form
        // clears the earlier errors.
        FieldErrors = errors;
        if (request is null) { Error = "Correct the highlighted fields."; return; }

        // Switching a scale back on is when PriveLio takes it over; it says so before
        // the switch, and a refusal leaves the scale untouched.
        if (_existing is { Active: false } && Active
            && (ShowDialog is null
                || !await ShowDialog(BillingScalesViewModel.TakeOverQuestion(Name.Trim(), CollectEveryMinutes.Trim()))))
        {
            Error = "Not saved: PriveLio was not put in charge of the scale. Untick "
                + "\"PriveLio is in charge of this scale\" to save the other settings.";
            return;
        }

        // The dialog completes only when TryAsync reports success; otherwise it stays open with
        // Saved unchanged.
        if (await TryAsync(async () =>
        {
            Saved = _existing is null
                ? await _api.AddBillingScaleAsync(request)
                : await _api.SaveBillingScaleAsync(_existing.Id, request);
        }))
        {
            Complete();
        }
    }

    /// <summary>
    /// Errors returned by the server replace the local ones, keyed by the server's field names.
    /// </summary>
    protected override void OnFieldErrors(ApiException ex)
        => FieldErrors = ErrorBag.From(ex.Error.Details);

    /// <summary>
    /// Invariant culture, so the digits match what Whole parses back with the same culture.
    /// </summary>
    private static string Text(int n) => n.ToString(CultureInfo.InvariantCulture);
}
