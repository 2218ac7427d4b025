/*
 * Gathers stock transfers of three kinds into one list: moves between places in this branch,
 * transfers sent to other branches, and transfers arriving from them. LoadAsync fetches all three,
 * turns each into a TransferListRow, and keeps the merged, sorted list in all. Show then rebuilds
 * the visible Rows through the static Filter, and it runs again whenever Kind or Query changes.
 * The report prints Rows, so it matches the screen. The move, send and count-in commands each open
 * a dialog and then reload, and TransferWords names each status for both screen and print.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class TransfersViewModel(ShellViewModel shell, StoreApi api, Session session)
    : ExportPageViewModel(shell, session)
{
    /// <summary>
    /// A null Value means no filter. "waiting" is not a row Kind: Filter reads it as incoming rows
    /// still awaiting a count.
    /// </summary>
    private static readonly IReadOnlyList<FilterOption> KindOptions =
    [
        new(null,       "Every transfer"),
        new("place",    "Between places"),
        new("sent",     "Sent to branches"),
        new("incoming", "From branches"),
        new("waiting",  "Waiting to be counted in")
    ];

    [ObservableProperty] private FilterOption kind = KindOptions[0];
    [ObservableProperty] private string query = string.Empty;
    [ObservableProperty] private int waiting;
    /// <summary>
    /// Holds the whole merged list, so changing a filter only re-filters it and never calls the api
    /// again.
    /// </summary>
    private List<TransferListRow> all = [];

    public override string Title => "Transfers";
    public override string Subtitle => "Between the shop floor and the godown, and between branches";
    public IReadOnlyList<FilterOption> Kinds => KindOptions;
    public ObservableCollection<TransferListRow> Rows { get; } = [];

    public bool CanMove => Session.Can("stock.adjust");
    public bool ShowMove => Session.Shows("places");
    public bool ShowBranches => Session.Shows("branch_transfers");
    /// <summary>
    /// For example, Waiting 3 gives "Count in from branches (3)", and Waiting 0 drops the number.
    /// </summary>
    public string WaitingText => Waiting == 0 ? "Count in from branches" : $"Count in from branches ({Waiting})";

    partial void OnKindChanged(FilterOption value) => Show();
    partial void OnQueryChanged(string value) => Show();
    /// <summary>
    /// WaitingText is computed, so its change has to be raised here by hand or the button label
    /// goes stale.
    /// </summary>
    partial void OnWaitingChanged(int value) => OnPropertyChanged(nameof(WaitingText));

    /// <summary>
    /// If the link's kind matches no option, the current filter stays. Setting Kind triggers Show
    /// through OnKindChanged.
    /// </summary>
    public override void Apply(NavLink link) =>
        Kind = KindOptions.FirstOrDefault(k => k.Value == link.Arg("kind")) ?? Kind;

    public override Task LoadAsync() => RunAsync(async () =>
    {
        // This branch's name fills the side the branch DTOs leave out: From for sent rows and To
        // for incoming rows.
        var here = Session.Store.BranchName;
        var rows = new List<TransferListRow>();
        rows.AddRange((await api.TransfersAsync()).Select(TransferListRow.Of));
        rows.AddRange((await api.SentBranchTransfersAsync()).Select(t => TransferListRow.Of(t, here)));
        rows.AddRange((await api.IncomingTransfersAsync(true)).Select(t => TransferListRow.Of(t, here)));
        // The ones waiting for a count go to the top, then the rest.
        all = rows.OrderByDescending(r => r.IsWaiting).ThenByDescending(r => r.AtUtc).ToList();
        // Counted from all rather than Rows, so the waiting badge ignores the kind and search
        // filters.
        Waiting = all.Count(r => r.IsWaiting);
        Show();
    });

    /// <summary>
    /// Coming back to the page reloads everything, so transfers posted or counted in elsewhere show
    /// up.
    /// </summary>
    public override Task ShownAgainAsync() => LoadAsync();

    // The page's own filter, shared with the report so that what is printed is what is seen.
    public static IEnumerable<TransferListRow> Filter(
        IEnumerable<TransferListRow> rows, string? kind, string? text) => rows.Where(r =>
        (kind switch { null => true, "waiting" => r.IsWaiting, _ => r.Kind == kind })
        && (string.IsNullOrWhiteSpace(text)
            || r.Number.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)
            || r.From.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)
            || r.To.Contains(text.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Clears and refills the same collection instead of replacing it, so the bound list keeps
    /// working through change notifications.
    /// </summary>
    private void Show()
    {
        Rows.Clear();
        foreach (var row in Filter(all, Kind.Value, Query)) Rows.Add(row);
    }

    /// <summary>
    /// A null row does nothing. The row's Kind tells TransferPageViewModel.For which kind of
    /// transfer the Id belongs to.
    /// </summary>
    [RelayCommand] private Task OpenAsync(TransferListRow? row) =>
        row == null ? Task.CompletedTask : Shell.OpenAsync(TransferPageViewModel.For(Shell, row.Kind, row.Id));

    [RelayCommand]
    private async Task MoveAsync()
    {
        var d = new TransferDialogViewModel(api, showRecent: true);
        await d.LoadAsync(false);
        // A cancelled dialog, or one closed without posting, returns before the toast and the
        // reload.
        if (!await Shell.ShowDialogAsync(d) || d.Posted == null) return;
        Shell.Notify($"{d.Posted.Number}: {d.Posted.Lines.Count} item(s) moved from {d.Posted.From} to {d.Posted.To}.",
            ToastKind.Success);
        await LoadAsync();
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        // When the dialog needs a manager's say, the callback hands its request and description to
        // BranchTransferAsk along with the shell and api.
        var d = new SendToBranchDialogViewModel(api, askManager: (request, what) =>
            BranchTransferAsk.ManagerAsync(Shell, api, request, what));
        await d.LoadAsync();
        if (!await Shell.ShowDialogAsync(d) || d.Sent == null) return;
        // The format groups thousands with two decimals, so 12345.5 prints as "Rs 12,345.50".
        Shell.Notify($"{d.Sent.Number}: Rs {d.Sent.ValueTotal:#,##0.00} sent to {d.Sent.ToBranch}.",
            ToastKind.Success, "It reaches the other branch at the next sync with PriveLio Cloud.");
        await LoadAsync();
    }

    [RelayCommand]
    private async Task CountInAsync()
    {
        // The dialog is given the shell's dialog opener so it can open its own nested dialogs.
        var d = new BranchTransfersDialogViewModel(api) { ShowDialog = Shell.ShowDialogAsync };
        await d.LoadAsync();
        await Shell.ShowDialogAsync(d);
        // The dialog's result is ignored and the page always reloads, because counting in changes
        // statuses and the Waiting count.
        await LoadAsync();
    }

    protected override string FileStem => "Transfers";
    protected override bool HasUrduReport => true;

    // What this page has showing, the search box included, so the report is what is being seen.
    protected override Task<ReportDocument> ReportAsync() => Task.FromResult(
        StockReportDocs.Transfers(
            Rows.Select(r => new StockReportDocs.TransferRow(
                r.When, r.Number, r.KindIn(ReportWords), r.From, r.To,
                TransferWords.Status(r.Kind, r.Status, ReportWords), r.Lines, r.Value)).ToList(),
            string.Join(" · ", new[] { Kind.Value == null ? null : Kind.Label,
                string.IsNullOrWhiteSpace(Query) ? null : $"\"{Query.Trim()}\"" }.Where(x => x != null)),
            Waiting, ReportWords));
}

/// <summary>One transfer in the list, whether it walked off the shop floor to the godown, to another
/// branch, or arrived here from one.</summary>
public sealed record TransferListRow(string Kind, Guid Id, string Number, DateTime AtUtc, string From, string To,
    string Status, decimal Value, int Lines, string? Note, string? By, decimal? ShortValue = null)
{
    public string KindText => KindIn(DocumentWords.English);
    /// <summary>
    /// Any kind other than "place" or "sent", which means "incoming", is labelled as coming from a
    /// branch.
    /// </summary>
    public string KindIn(DocumentWords w) => w[Kind switch
    {
        "place" => ReportText.BetweenPlaces,
        "sent" => ReportText.ToABranch,
        _ => ReportText.FromABranch
    }];
    public string KindIcon => Kind switch { "place" => "bi-arrow-left-right", "sent" => "bi-send", _ => "bi-truck" };
    public string StatusText => TransferWords.Status(Kind, Status);
    /// <summary>
    /// The "moved" status of place rows and "received" both fall through to success.
    /// </summary>
    public string Tone => Status switch { "awaiting" => "warning", "dispatched" => "info", "received_short" => "danger", _ => "success" };
    public string When => Fmt.LocalTime(AtUtc);
    public string Route => $"{From} → {To}";
    // Arrived from another branch but not counted in yet.
    public bool IsWaiting => Kind == "incoming" && Status == "awaiting";

    /// <summary>
    /// Place moves carry no status of their own, so every one is fixed as "moved" and keeps the
    /// staff name as By.
    /// </summary>
    public static TransferListRow Of(TransferDto t) => new("place", t.Id, t.Number, t.PostedAtUtc,
        t.From, t.To, "moved", t.ValueTotal, t.Lines.Count, t.Reason, t.StaffName);

    /// <summary>
    /// The shortfall is what was sent less what was received: 1000 sent and 950 received gives 50.
    /// It stays null until a received value exists.
    /// </summary>
    public static TransferListRow Of(BranchTransferDto t, string here) => new("sent", t.Id, t.Number, t.DispatchedAtUtc,
        here, t.ToBranch, t.Status, t.ValueTotal, t.Lines.Count, t.Reason, null,
        t.ReceivedValue is { } r ? t.ValueTotal - r : null);

    /// <summary>
    /// Incoming rows take their shortfall straight from the DTO, and this branch is the
    /// destination.
    /// </summary>
    public static TransferListRow Of(IncomingTransferDto t, string here) => new("incoming", t.Id, t.Number, t.ArrivedAtUtc,
        t.FromBranch, here, t.Status, t.ValueTotal, t.Lines.Count, t.Reason, null, t.ShortValue);
}

/// <summary>What a transfer's status is called, wherever it is printed, in any language.</summary>
public static class TransferWords
{
    /// <summary>What a transfer's status is called in English.</summary>
    public static string Status(string kind, string status) =>
        Status(kind, status, DocumentWords.English);

    /// <summary>
    /// The kind check comes first, so a place row always reads Moved whatever its status. Any
    /// unlisted status reads as Received.
    /// </summary>
    public static string Status(string kind, string status, DocumentWords w) => w[status switch
    {
        _ when kind == "place" => ReportText.Moved,
        "awaiting" => ReportText.ToCountIn,
        "dispatched" => ReportText.OnTheWay,
        "received_short" => ReportText.ReceivedShort,
        _ => ReportText.Received
    }];
}
