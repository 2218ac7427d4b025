/*
 * Loads one transfer by its kind and id, shows it as a header row, a list of labelled facts and a
 * list of line rows, and exports the same content as a report. LoadAsync fills exactly one of
 * three cached transfer fields, picked by Kind. FactsIn and LinesIn read whichever field is set,
 * so both the on-screen English text and the report text, built in ReportWords, come from the same
 * data. Counting in opens the branch transfers dialog, preselected on this transfer, then reloads
 * the page.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;
using Microsoft.Extensions.DependencyInjection;
using IReportDocs = PriveLio.Desktop.Services.StockReportDocs;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
///     The record under a transfers line — a place-only move, one that went to another branch, or a delivery waiting to
///     be counted in — and for the last kind, counting it in.
/// </summary>
public sealed partial class TransferPageViewModel : ExportPageViewModel
{
    private readonly StoreApi _api;
    /// <summary>
    /// Setting the header raises change notices for the title, subtitle, status text, tone and
    /// count-in flag, since all of them are read from it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(StatusText), nameof(Tone), nameof(CanCountIn))]
    private TransferListRow? _header;

    public TransferPageViewModel(ShellViewModel shell, StoreApi api, Session session, string kind, Guid id)
        : base(shell, session)
    {
        _api = api;
        Kind = kind;
        Id = id;
        NavKey = "transfers";
    }

    /// <summary>
    /// Only shell, kind and id are passed in; the API and session are resolved from the shell's
    /// service provider.
    /// </summary>
    public static TransferPageViewModel For(ShellViewModel shell, string kind, Guid id) =>
        ActivatorUtilities.CreateInstance<TransferPageViewModel>(shell.Services, shell, kind, id);

    /// <summary>place · sent · received.</summary>
    public string Kind { get; }

    public Guid Id { get; }

    public ObservableCollection<ReportFact> Facts { get; } = [];

    public ObservableCollection<TransferLineRow> Lines { get; } = [];

    public override string Title => Header?.Number ?? "Transfer";

    public override string? Subtitle => Header is null ? null : $"{Header.KindText} · {Header.Route} · {Header.When}";

    public string StatusText => Header?.StatusText ?? string.Empty;

    public string Tone => Header?.Tone ?? "muted";

    /// <summary>
    /// Count-in needs both a waiting transfer and the "stock.adjust" permission.
    /// </summary>
    public bool CanCountIn => Header is { IsWaiting: true } && Session.Can("stock.adjust");

    /// <summary>
    /// After a load at most one of these three is set; FactsIn and LinesIn test them in the order
    /// place, sent, incoming.
    /// </summary>
    private TransferDto? _place;
    private BranchTransferDto? _sent;
    private IncomingTransferDto? _incoming;

    public override Task LoadAsync() => RunAsync(async () =>
    {
        var here = Session.Store.BranchName;
        // Clearing all three first means that if this fetch throws, a later report cannot be built
        // from an earlier load's data.
        _place = null; _sent = null; _incoming = null;
        switch (Kind)
        {
            case "place":
                _place = await _api.TransferAsync(Id);
                Header = TransferListRow.Of(_place);
                break;
            case "sent":
                _sent = await _api.SentBranchTransferAsync(Id);
                Header = TransferListRow.Of(_sent, here);
                break;
            // Any kind other than "place" or "sent" is loaded as an incoming delivery.
            default:
                _incoming = await _api.IncomingTransferAsync(Id);
                Header = TransferListRow.Of(_incoming, here);
                break;
        }

        Facts.Clear();
        // The page always shows English; ReportAsync rebuilds the facts and lines in the report's
        // own words.
        foreach (var fact in FactsIn(DocumentWords.English))
        {
            Facts.Add(fact);
        }

        Lines.Clear();
        foreach (var l in LinesIn(DocumentWords.English))
        {
            Lines.Add(l);
        }
    });

    /// <summary>A transfer reads rather differently by kind — a short delivery names its write-off.</summary>
    private List<ReportFact> FactsIn(DocumentWords w)
    {
        var facts = new List<ReportFact>();
        // Each kind returns early, so only one kind's facts are ever listed.
        if (_place is { } place)
        {
            Add(ReportText.From, place.From);
            Add(ReportText.To, place.To);
            Add(ReceiptText.Date, Periods.Date(place.BusinessDate));
            Add(ReportText.MovedBy, place.StaffName);
            Add(ReportText.ValueAtCost, "Rs " + Fmt.Money(place.ValueTotal));
            Add(ReceiptText.Reason, place.Reason);
            return facts;
        }

        if (_sent is { } sent)
        {
            Add(ReportText.To, sent.ToBranch);
            Add(ReportText.Sent, Fmt.LocalTime(sent.DispatchedAtUtc));
            Add(ReportText.ValueAtCost, "Rs " + Fmt.Money(sent.ValueTotal));
            // With no receipt number this shows the "not yet" word; otherwise it shows the number
            // and the received time, falling back to the dispatch time when the received time is
            // missing.
            Add(ReportText.CountedInThere, sent.ReceiptNumber is null ? w[ReportText.NotYet]
                : sent.ReceiptNumber + ", " + Fmt.LocalTime(sent.ReceivedAtUtc ?? sent.DispatchedAtUtc));
            // A null value is dropped by Add, so this row appears only once a received value
            // exists.
            Add(ReportText.ReceivedValue, sent.ReceivedValue is { } worth ? "Rs " + Fmt.Money(worth) : null);
            Add(ReceiptText.Reason, sent.Reason);
            return facts;
        }

        if (_incoming is { } incoming)
        {
            Add(ReportText.From, incoming.FromBranch);
            Add(ReportText.Arrived, Fmt.LocalTime(incoming.ArrivedAtUtc));
            Add(ReportText.ValueAtSendersCost, "Rs " + Fmt.Money(incoming.ValueTotal));
            Add(ReportText.CountedIn, incoming.ReceiptNumber is null ? w[ReportText.NotYet]
                : incoming.ReceiptNumber + ", " + Fmt.LocalTime(incoming.ReceivedAtUtc ?? incoming.ArrivedAtUtc));
            // The short row appears only for a positive shortfall; a null or zero value leaves it
            // out.
            Add(ReportText.Short, incoming.ShortValue is > 0m ? w.Phrase(ReportText.WrittenOffInTransit, "Rs " + Fmt.Money(incoming.ShortValue.Value)) : null);
            Add(ReceiptText.Reason, incoming.Reason);
        }

        return facts;

        void Add(ReceiptWord label, string? value)
        {
            // A blank or null value drops the whole fact, label included.
            if (!string.IsNullOrWhiteSpace(value))
            {
                facts.Add(new ReportFact(w[label], value));
            }
        }
    }

    private List<TransferLineRow> LinesIn(DocumentWords w)
    {
        if (_place is { } place)
        {
            // Place-only moves have no receiving step, so their lines carry no received text and
            // are never short.
            return place.Lines.Select(l => new TransferLineRow(l.Description, l.Sku, Fmt.Qty(l.Qty) + " " + l.UnitCode, l.BaseQty, l.Value, null, false)).ToList();
        }

        if (_sent is { } sent)
        {
            // A line is short only once it has been counted: 10 sent and 8 received is short,
            // while a line not yet received is not.
            return sent.Lines.Select(l => new TransferLineRow(l.Description, l.Sku, Fmt.Qty(l.Qty) + " " + l.UnitCode, l.BaseQty, l.Value,
                l.ReceivedBaseQty is { } got ? w.Phrase(ReportText.QtyReceived, Fmt.Qty(got)) : null,
                l.ReceivedBaseQty is { } r && r < l.BaseQty)).ToList();
        }

        // Incoming lines show their quantity in base units and append any variant in brackets. A
        // counted quantity takes precedence in the received text; otherwise an item not known at
        // this branch is marked new.
        return (_incoming?.Lines ?? []).Select(l => new TransferLineRow(l.Variant is null ? l.Title : l.Title + " (" + l.Variant + ")",
            l.Sku, Fmt.Qty(l.BaseQty) + " " + l.BaseUnitCode, l.BaseQty, l.Value,
            l.ReceivedBaseQty is { } got ? w.Phrase(ReportText.QtyCountedIn, Fmt.Qty(got)) : (l.KnownHere ? null : w[ReportText.NewHere]),
            l.ReceivedBaseQty is { } r && r < l.BaseQty, l.BaseUnitCode)).ToList();
    }

    public override Task ShownAgainAsync() => LoadAsync();

    [RelayCommand]
    private async Task CountInAsync()
    {
        // The dialog is given the shell's dialog opener so it can open dialogs of its own.
        var dialog = new BranchTransfersDialogViewModel(_api) { ShowDialog = Shell.ShowDialogAsync };
        await dialog.LoadAsync();
        // This transfer is preselected if it is among the arriving ones; otherwise the dialog
        // keeps its own selection.
        dialog.Selected = dialog.Arriving.FirstOrDefault(a => a.Id == Id) ?? dialog.Selected;
        await Shell.ShowDialogAsync(dialog);
        // Reloading picks up the receipt number and counted quantities after the dialog closes.
        await LoadAsync();
    }

    protected override string FileStem => Header is null ? "Transfer" : "Transfer " + Header.Number;

    protected override bool HasUrduReport => true;

    /// <summary>
    /// No report is made before a header has loaded. The report's subtitle joins the kind and
    /// status text, and each line row is copied field for field into the report's line type.
    /// </summary>
    protected override Task<ReportDocument?> ReportAsync() =>
        Task.FromResult(Header is null ? null
            : IReportDocs.Transfer(Header.Number, Header.KindIn(ReportWords) + " · " + TransferWords.Status(Header.Kind, Header.Status, ReportWords), FactsIn(ReportWords),
                [.. LinesIn(ReportWords).Select(l => new IReportDocs.TransferLine(l.Item, l.Sku, l.QtyText, l.BaseQty, l.Value, l.ReceivedText, l.BaseUnitCode))], ReportWords));
}

/// <summary>A transfer's line on the page. ReceivedText is set once the line was counted in, or when the item is new here.</summary>
public sealed record TransferLineRow(string Item, string Sku, string QtyText, decimal BaseQty, decimal Value, string? ReceivedText,
    bool Short, string? BaseUnitCode = null);
