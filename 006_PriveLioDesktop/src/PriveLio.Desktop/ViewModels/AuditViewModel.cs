using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Every change ever made to the business, newest first, page by page. Read-only on purpose.</summary>
public sealed partial class AuditViewModel : PageViewModel
{
    private const int PageSize = 50;

    private readonly StoreApi _api;
    private readonly Session _session;

    // While the filters are being put back together we must not respond to each one of them: every change would
    // otherwise ask the server again before the manager's whole choice is in place.
    private bool _ready;

    [ObservableProperty] private FilterOption _action;
    [ObservableProperty] private FilterOption _record;
    [ObservableProperty] private FilterOption _who;
    [ObservableProperty] private FilterOption _preset;
    [ObservableProperty] private string _fromText;
    [ObservableProperty] private string _toText;
    [ObservableProperty] private AuditRow? _selected;
    [ObservableProperty] private int _page = 1;
    [ObservableProperty] private int _total;

    private DateOnly? _from;
    private DateOnly? _to;

    /// <summary>The date presets a manager sees at the top of the page. Everything else is a custom range.</summary>
    public static readonly IReadOnlyList<FilterOption> AuditPresets =
    [
        new("all", "Any time"),
        new("today", "Today"),
        new("week", "This week"),
        new("month", "This month"),
        new("custom", "Custom")
    ];

    public AuditViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell)
    {
        _api = api;
        _session = session;

        // Every combo needs something in it before the server has had a chance to say what is there.
        _action = Actions[0];
        _record = Records[0];
        _who = People[0];
        _preset = Presets[0];
        _fromText = string.Empty;
        _toText = string.Empty;
        _ready = true;
    }

    public ObservableCollection<FilterOption> Actions { get; } = [new(null, "Every action")];
    public ObservableCollection<FilterOption> Records { get; } = [new(null, "Every kind of record")];
    public ObservableCollection<FilterOption> People { get; } = [new(null, "Everyone")];

    public ObservableCollection<AuditRow> Rows { get; } = [];

    public override string Title => "Audit log";
    public override string Subtitle => "Who changed what, and when";

    public IReadOnlyList<FilterOption> Presets => AuditPresets;

    public bool IsCustom => Preset.Value == "custom";

    public string PageText => Periods.PageText(Page, PageSize, Total);

    public string FooterText => Total == 0
        ? "No entries to show"
        : $"Entries {PageText} · newest first · nothing here can be changed";

    public bool CanPrevious => Page > 1;
    public bool CanNext => Page * PageSize < Total;

    public IReadOnlyList<ChangeRow> Changes =>
        Selected?.Entry.Changes.Select(c => new ChangeRow(c)).ToList() ?? [];

    public string SelectedWhen => Selected is null ? string.Empty : Selected.Entry.AtUtc.LocalTime();

    public string SelectedRecord =>
        Selected is null ? string.Empty : $"{Selected.Record} · {Selected.Entry.EntityId.ToString("N")[..8]}";

    partial void OnActionChanged(FilterOption value) => Reload();
    partial void OnRecordChanged(FilterOption value) => Reload();
    partial void OnWhoChanged(FilterOption value) => Reload();

    partial void OnPresetChanged(FilterOption value)
    {
        OnPropertyChanged(nameof(IsCustom));

        // A custom range is whatever the two date boxes say; every other preset owns the range.
        if (value.Value == "custom") return;

        if (value.Value == "all") (_from, _to) = (null, null);
        else (_from, _to) = Periods.Range(value.Value, _session.Store.BusinessDate);

        Reload();
    }

    private void PagingChanged()
    {
        OnPropertyChanged(nameof(PageText));
        OnPropertyChanged(nameof(FooterText));
        OnPropertyChanged(nameof(CanPrevious));
        OnPropertyChanged(nameof(CanNext));
    }

    partial void OnSelectedChanged(AuditRow? value)
    {
        OnPropertyChanged(nameof(Changes));
        OnPropertyChanged(nameof(SelectedWhen));
        OnPropertyChanged(nameof(SelectedRecord));
    }

    partial void OnPageChanged(int value) => PagingChanged();
    partial void OnTotalChanged(int value) => PagingChanged();

    private void Reload()
    {
        if (!_ready) return;
        Page = 1;
        _ = LoadAsync();
    }

    public override async Task LoadAsync()
    {
        // The actions and the record types only go in once, on the first open; they do not change from screen to screen
        // and re-adding them would put the manager's pick back to the top.
        if (Actions.Count == 1)
        {
            await RunAsync(async () =>
            {
                var actions = await _api.AuditActionsAsync();
                foreach (var a in actions) Actions.Add(new FilterOption(a.Action, $"{a.Label} ({a.Count:#,##0})"));
                foreach (var option in actions.Select(a => a.EntityType).Distinct()
                             .Select(t => new FilterOption(t, AuditWords.Record(t))).OrderBy(o => o.Label))
                    Records.Add(option);
            });
        }

        // The people list comes with every page: someone who changed something but has not been here since, and so is
        // not in the combo yet, still turns up under their own name.
        await RunAsync(async () =>
        {
            AuditLogDto result = await _api.AuditAsync(Action.Value, _from, _to,
                Who.Value is null ? null : Guid.Parse(Who.Value), Record.Value, Page, PageSize);

            Rows.Clear();
            foreach (var entry in result.Items) Rows.Add(new AuditRow(entry));
            Total = result.Total;

            foreach (var staff in result.Staff.Where(s => People.All(p => p.Value != s.Id.ToString())))
                People.Add(new FilterOption(staff.Id.ToString(), staff.Name));

            Selected = Rows.FirstOrDefault();
        });
    }

    public override Task ShownAgainAsync() => LoadAsync();

    // ------------------------------------------------------------------ commands

    [RelayCommand]
    private void ApplyDates()
    {
        if (Parse.Date(FromText) is not { } from || Parse.Date(ToText) is not { } to || to < from)
        {
            Shell.Notify("Type the dates as day-month-year, for example 01-09-2026, with the end on or after the start.",
                ToastKind.Warning);
            return;
        }

        (_from, _to) = (from, to);
        Page = 1;
        _ = LoadAsync();
    }

    [RelayCommand]
    private void ClearFilters()
    {
        // Each watcher reloads as it is set, so the filters are put back with the controls held down.
        _ready = false;
        Action = Actions[0];
        Record = Records[0];
        Who = People[0];
        Preset = Presets[0];
        (_from, _to) = (null, null);
        _ready = true;
        Reload();
    }

    [RelayCommand]
    private Task PreviousPageAsync()
    {
        if (!CanPrevious) return Task.CompletedTask;
        Page--;
        return LoadAsync();
    }

    [RelayCommand]
    private Task NextPageAsync()
    {
        if (!CanNext) return Task.CompletedTask;
        Page++;
        return LoadAsync();
    }
}
