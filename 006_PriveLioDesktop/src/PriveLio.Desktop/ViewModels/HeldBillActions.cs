using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Discarding a held bill and the close-of-shift settlement are the same steps
/// wherever they start from: the ask-and-record discard (a manager approves
/// when the store PC asks for it), and walking a counter's bills until each one
/// is resumed, moved or discarded before a shift closes.
/// </summary>
public static class HeldBillActions
{
    public static async Task<string?> AskReasonAsync(ShellViewModel shell, string title, string message)
    {
        var dialog = new ReasonDialogViewModel(title, message, "Discard the bill", "e.g. customer left");
        return await shell.ShowDialogAsync(dialog) ? dialog.Reason.Trim() : null;
    }

    /// <summary>Records the discard, asking for a manager when the operator cannot cover it. False when nothing was discarded.</summary>
    public static async Task<bool> DiscardAsync(ShellViewModel shell, StoreApi api, Guid heldId, Guid counterId,
        string reason, bool clearedAtTill, string what)
    {
        try
        {
            await api.DiscardHeldBillAsync(heldId, new DiscardHeldBillRequest(counterId, reason, null, clearedAtTill));
            return true;
        }
        catch (ApiException ex) when (ManagerApproval.Lendable(ex, "held_bill_discard") is not null)
        {
            var approval = await ManagerApproval.AskAsync(shell, api, new CreateApprovalRequest(
                "held_bill_discard", new[] { "sale.void" }, Guid.Empty, string.Empty, HeldBillId: heldId), what);
            if (approval is null)
            {
                shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
                return false;
            }
            return await DiscardApprovedAsync(shell, api, heldId, counterId, reason, clearedAtTill, approval.Id);
        }
        catch (ApiException ex)
        {
            shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
            return false;
        }
        catch (StoreUnreachableException)
        {
            shell.StoreReachable = false;
            shell.Notify("The store PC is not answering: a held bill is discarded only when the store PC records it. Hold it again (F8), or try again shortly.",
                ToastKind.Error);
            return false;
        }
    }

    private static async Task<bool> DiscardApprovedAsync(ShellViewModel shell, StoreApi api, Guid heldId, Guid counterId,
        string reason, bool clearedAtTill, Guid approvalId)
    {
        try
        {
            await api.DiscardHeldBillAsync(heldId, new DiscardHeldBillRequest(counterId, reason, approvalId, clearedAtTill));
            return true;
        }
        catch (ApiException ex)
        {
            shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
            return false;
        }
        catch (StoreUnreachableException)
        {
            shell.StoreReachable = false;
            shell.Notify("The store PC is not answering. Try again shortly.", ToastKind.Error);
            return false;
        }
    }

    /// <summary>
    /// The close of shift with the hold policy set: every bill this counter
    /// still holds is resumed, moved or discarded before the shift may close.
    /// Returns false while there is something left to settle.
    /// </summary>
    public static async Task<bool> SettleBeforeCloseAsync(ShellViewModel shell, StoreApi api, Session session, Guid counterId)
    {
        var policy = session.Store.HeldBills?.Policy;
        if (policy != "settle_at_close")
        {
            return true;
        }
        // Bills held on this till while the store PC did not answer come back to
        // the shared list first, so none is left stranded on a till that is gone.
        if (shell.Services.GetService(typeof(CartStore)) is CartStore carts)
        {
            await HeldBillHandOver.RunAsync(api, carts, session);
        }
        HeldBillListDto list;
        try
        {
            list = await api.HeldBillsAsync(counterId);
        }
        catch (StoreUnreachableException)
        {
            shell.StoreReachable = false;
            shell.Notify("The store server is not answering. Your work on this screen is kept.",
                ToastKind.Error, "Check the store PC and the network cable.");
            return false;
        }
        catch (ApiException ex)
        {
            shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
            return false;
        }
        var mine = list.Items.Where(i => i.CounterId == counterId && (i.Claim is null || i.Claim.CounterId == counterId)).ToList();
        if (mine.Count == 0)
        {
            return true;
        }
        var dialog = new HeldBillsDialogViewModel(shell, api, session, list with { Items = mine },
            Array.Empty<CartStore.Cart>(), HeldBillsDialogViewModel.Purpose.Settle, counterId);
        var done = await shell.ShowDialogAsync(dialog);
        if (dialog.ChosenBill is { } bill)
        {
            // Resume is selling: the shift is not closed yet, so the operator sells
            // the bill here and the close of shift may be asked for once it is paid.
            await shell.NavigateAsync("pos");
            if (shell.Page is PosViewModel pos)
            {
                await pos.ResumeClaimedAsync(bill);
            }
            return false;
        }
        return done && dialog.AllSettled;
    }
}
