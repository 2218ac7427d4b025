using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The held bills of a till: the shared (store PC) ones and the ones held on
/// this till while the store PC did not answer, in one list, each resumable
/// with everything as held. A bill may be moved to another counter's list or
/// discarded with a reason, which may need a manager's approval.
/// </summary>
public sealed partial class HeldBillsDialogViewModel : DialogViewModel
{
    private readonly ShellViewModel _shell;
    private readonly StoreApi _api;
    private readonly Session _session;
    private readonly Guid _counterId;
    private readonly bool _anyCounter;

    public ObservableCollection<HeldBillRow> Rows { get; } = new();

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanMoveSelected))]
    private HeldBillRow? _selected;
    [ObservableProperty] private CounterDto? _moveTo;

    public HeldBillsDialogViewModel(ShellViewModel shell, StoreApi api, Session session,
        HeldBillListDto? list, IReadOnlyList<CartStore.Cart> local, Purpose purpose,
        Guid counterId, Guid? onThisTill = null)
    {
        _shell = shell;
        _api = api;
        _session = session;
        _counterId = counterId;
        For = purpose;
        StoreAnswered = list is not null;
        var store = list?.Settings ?? session.Store.HeldBills ?? HeldBillSettingsDto.Default;
        _anyCounter = store.AnyCounterFinishes;
        var walkIn = session.Store.WalkIn?.Name ?? "Walk-in customer";
        var here = counterId == session.Counter.Id;

        foreach (var bill in list?.Items ?? [])
        {
            Rows.Add(new HeldBillRow(bill, null, session.Counter.Id, _anyCounter, here, walkIn, onThisTill));
        }
        foreach (var cart in local)
        {
            Rows.Add(new HeldBillRow(null, cart, session.Counter.Id, _anyCounter, here, walkIn, onThisTill));
        }
        Selected = Rows.FirstOrDefault(r => r.CanResume) ?? Rows.FirstOrDefault();
        Counters = session.Store.Counters.Where(c => c.Id != counterId).ToList();
        MoveTo = Counters.FirstOrDefault();
    }

    /// <summary>Opening a bill to sell it, or the close-of-shift settlement: until every bill is resumed or discarded, the dialog stays.</summary>
    public enum Purpose { Resume, Settle }
    public Purpose For { get; }
    public bool IsSettle => For == Purpose.Settle;

    public override string Title => IsSettle ? "Settle held bills · " + CounterName : "Held bills";
    public override double Width => 760;

    private string CounterName => _session.Store.Counters.FirstOrDefault(c => c.Id == _counterId)?.Name ?? "this counter";

    /// <summary>False when the list is all this till could see: the store PC did not answer, so the other tills' bills are not here.</summary>
    public bool StoreAnswered { get; }

    public string Intro => IsSettle
        ? "This shop settles held bills before a shift closes. " + CounterName
          + " still has these: resume and sell each one, " + (_anyCounter ? "move it to another counter's list, " : string.Empty)
          + "or discard it (recorded for the manager)."
        : StoreAnswered
            ? "Held bills are kept on the store PC. They reserve no stock; prices and stock are checked again when you resume."
              + (_anyCounter ? " Any counter may finish them, one till at a time." : string.Empty)
            : "The store PC is not answering: only the bills held on this till are listed. The others come back when it answers.";

    public IReadOnlyList<CounterDto> Counters { get; }
    public bool ShowsMove => _anyCounter && Counters.Count > 0;
    public bool CanMoveSelected => ShowsMove && Selected?.CanMove == true;

    /// <summary>Every bill handed over or discarded: the close of shift may go on.</summary>
    public bool AllSettled => Rows.Count == 0;

    /// <summary>The bill chosen to resume, for a caller that goes on to claim it.</summary>
    public HeldBillDto? ChosenBill { get; private set; }
    /// <summary>A bill this till held while the store PC did not answer: carried back into the cart as it was.</summary>
    public CartStore.Cart? ChosenLocal { get; private set; }

    [RelayCommand]
    private async Task ResumeAsync(HeldBillRow? row)
    {
        row ??= Selected;
        if (row is null || !row.CanResume)
        {
            if (row?.BusyElsewhere == true)
            {
                Error = row.Status + ". Ask there, or wait until that till lets it go.";
            }
            return;
        }
        if (row.Local is { } cart)
        {
            ChosenLocal = cart;
            Complete();
            return;
        }
        if (await TryAsync(async () => ChosenBill = await _api.ClaimHeldBillAsync(row.Id, _session.Counter.Id)))
        {
            Complete();
        }
    }

    [RelayCommand]
    private async Task DiscardAsync(HeldBillRow? row)
    {
        row ??= Selected;
        if (row is null || !row.CanDiscard || row.Bill is not { } bill)
        {
            if (row?.Local is not null)
            {
                Error = "A bill held only on this till is discarded once the store PC has it (it is recorded there).";
            }
            return;
        }
        Error = null;
        var reason = await HeldBillActions.AskReasonAsync(_shell, "Discard the held bill",
            $"{row.Customer}{(row.Note is null ? string.Empty : " (" + row.Note + ")")}, {row.Items}, {row.ValueText}. "
            + "Discarding is recorded for the manager: who, when, why, the items and the value.");
        if (reason is null)
        {
            return;
        }
        if (await HeldBillActions.DiscardAsync(_shell, _api, bill.Id, _counterId, reason, false,
                $"Discard the held bill of {bill.Lines.Count} {(bill.Lines.Count == 1 ? "line" : "lines")} ({row.ValueText}) held by {bill.HeldBy}"))
        {
            Remove(row);
            _shell.Notify("Held bill discarded. It is kept as a record for the manager.");
        }
    }

    [RelayCommand]
    private async Task MoveAsync(HeldBillRow? row)
    {
        row ??= Selected;
        if (row is null || !row.CanMove || MoveTo is not { } to)
        {
            return;
        }
        HeldBillDto? moved = null;
        if (await TryAsync(async () => moved = await _api.MoveHeldBillAsync(row.Id, to.Id)) && moved is not null)
        {
            // Settling shows what is left; managing shows where each bill is.
            if (IsSettle)
            {
                Remove(row);
            }
            else
            {
                var at = Rows.IndexOf(row);
                Rows[at] = new HeldBillRow(moved, null, _session.Counter.Id, _anyCounter, _counterId == _session.Counter.Id,
                    _session.Store.WalkIn?.Name ?? "Walk-in customer", Rows[at].OnThisTill ? moved.Id : null);
                Selected = Rows[at];
            }
            _shell.Notify("Held bill moved to " + to.Name + "'s list.");
        }
    }

    [RelayCommand]
    private void Done()
    {
        if (IsSettle && !AllSettled)
        {
            Error = $"{Rows.Count} held {(Rows.Count == 1 ? "bill is" : "bills are")} still on {CounterName}'s list.";
            return;
        }
        Complete();
    }

    private void Remove(HeldBillRow row)
    {
        Rows.Remove(row);
        Selected = Rows.FirstOrDefault();
        OnPropertyChanged(nameof(AllSettled));
        if (IsSettle && AllSettled)
        {
            Complete();
        }
    }
}
