/*
 * Shows one gateway settlement with its lines and journal summary, and lets an allowed user
 * reverse it. The constructor wraps the settlement in display rows. CanReverse decides whether the
 * reversal action is available. ReverseAsync sends a trimmed reason and a new Guid to the store,
 * keeps the returned settlement in Reversed, then closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A posted settlement, opened from the gateway screen: its lines and how the till booked
/// it, behind the one money action that remains here - undoing it.</summary>
public sealed partial class GatewaySettlementDetailDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly bool _canReconcile;

    public GatewaySettlementDetailDialogViewModel(StoreApi api, GatewaySettlementDto settlement, bool canReconcile)
    {
        _api = api;
        _canReconcile = canReconcile;
        Settlement = settlement;
        Row = new SettlementRow(settlement);
        Lines = settlement.Lines.Select(l => new SettlementLineRow(l)).ToList();
        _reason = string.Empty;
    }

    public override string Title => "Settlement " + Settlement.Number;
    public override double Width => 860;

    public GatewaySettlementDto Settlement { get; }
    public SettlementRow Row { get; }
    public IReadOnlyList<SettlementLineRow> Lines { get; }

    /// <summary>Set once a reversal posted.</summary>
    public GatewaySettlementDto? Reversed { get; private set; }

    /// <summary>
    /// Reversal needs both the caller's permission and a status of exactly "posted"; any other
    /// status hides it.
    /// </summary>
    public bool CanReverse => _canReconcile && Settlement.Status == "posted";

    /// <summary>
    /// A posted settlement with no JournalNumber reads "Journal none (nothing moved) · fee booked
    /// in …".
    /// </summary>
    public string JournalText => Settlement.Status == "reversed"
        ? $"Journal {Settlement.JournalNumber}, reversed by {Settlement.ReversalJournalNumber} " +
          $"on {Settlement.ReversedAtUtc?.ToLocalTime():dd-MM-yyyy} by {Settlement.ReversedBy}: {Settlement.ReversalReason}"
        : "Journal " + (Settlement.JournalNumber ?? "none (nothing moved)") + " · fee booked in " + Settlement.FeeCategoryName;

    [ObservableProperty] private string _reason;

    [RelayCommand]
    private async Task ReverseAsync()
    {
        // A blank or whitespace reason stops here, before any call to the store.
        if (string.IsNullOrWhiteSpace(Reason)) { Error = "Say why it is reversed (e.g. the wrong file was imported)."; return; }
        GatewaySettlementDto? reversed = null;
        // The dialog completes only when TryAsync reports success and a settlement came back;
        // otherwise it stays open.
        if (await TryAsync(async () =>
            reversed = await _api.ReverseGatewaySettlementAsync(Settlement.Id,
                new ReverseGatewaySettlementRequest(Guid.NewGuid(), Reason.Trim()))) && reversed is not null)
        {
            Reversed = reversed;
            Complete();
        }
    }
}
