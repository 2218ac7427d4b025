/*
 * Stages the UI for one snapshot key by driving real view models. The till keys fill the cart from
 * the comma list in PRIVELIO_SNAPSHOT_CART and may open a payment dialog. The scales settings key
 * runs a label test and scrolls each console to its end. The void keys walk a sale through the
 * reason and confirm dialogs and stop at the step the key names. A branch may leave a closure in
 * _afterShot, which RunAsync's --only loop invokes once after a capture and then clears. Unknown
 * keys go to StorePcDetailAsync.
 */
using System.Windows;
using System.Windows.Controls;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Dev;

internal static partial class Snapshot
{
    /// <summary>
    /// Every branch shown returns true, even when the page type or environment variable it needs is
    /// missing; only the default branch can return false, through StorePcDetailAsync.
    /// </summary>
    private static async Task<bool> PrepareAsync(string key, ShellViewModel shell)
    {
        switch (key)
        {
            case "pos-scale":
                // query rows resolving through the scale, the weighted product captured,
                // a loose amount keyed
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                // Staging needs both the till page and a non-empty PRIVELIO_SNAPSHOT_CART. Without
                // either, the key still returns true with the plain till page.
                if (shell.Page is PosViewModel scaleTill &&
                    Environment.GetEnvironmentVariable("PRIVELIO_SNAPSHOT_CART") is { Length: > 0 } scaleCarts)
                {
                    // The cart is emptied first so lines from an earlier key don't mix in. Each
                    // comma-separated entry is trimmed and submitted as its own query, so "a, b"
                    // submits "a" and then "b".
                    scaleTill.ClearCartCommand.Execute(null);
                    foreach (var q in scaleCarts.Split(','))
                    {
                        scaleTill.Query = q.Trim();
                        await scaleTill.SubmitQueryCommand.ExecuteAsync(null);
                    }

                    await Task.Delay(800); // query rows resolve through the scale
                    // Only the first line still awaiting a weight is selected, given a simulated
                    // steady reading and captured. When no line is waiting, this step is skipped.
                    var awaiting = scaleTill.Lines.FirstOrDefault(l => l.AwaitingWeight);
                    if (awaiting is not null)
                    {
                        scaleTill.SelectedLine = awaiting;
                        scaleTill.SimulatedKg = "0.6273";
                        scaleTill.SimulateCommand.Execute("steady");
                        scaleTill.CaptureWeightCommand.Execute(null);
                    }

                    // Only the last loose, unmeasured line gets an amount of 50. When no such line
                    // exists, the null-conditional call does nothing.
                    var looseRow = scaleTill.Lines.LastOrDefault(l => l is { Loose: true, IsMeasured: false });
                    looseRow?.SetAmount(50m);
                    await Task.Delay(800);
                    await SettleAsync(shell);
                    // Runs after the shot. If the query box still holds that exact code, the cart
                    // is cleared and another code is submitted without awaiting, which leaves the
                    // till in that state for the next key.
                    _afterShot = () =>
                    {
                        if (scaleTill.Query == "2100007006253")
                        {
                            scaleTill.ClearCartCommand.Execute(null);
                            scaleTill.Query = "2100006001304";
                            _ = scaleTill.SubmitQueryCommand.ExecuteAsync(null);
                        }
                    };
                }

                return true;

            case "settings-scales-end":
                await shell.NavigateAsync("settings");
                if (shell.Page is SettingsViewModel ss &&
                    ss.Sections.FirstOrDefault(s => s.Key == "scales") is { } scaleSec)
                {
                    // The section is selected and given a second before the test code is set. The
                    // label test is awaited, so its exchange is part of the page before the
                    // settle.
                    ss.Section = scaleSec;
                    await Task.Delay(1000);
                    ss.Scales.TestCode = "2100007006253";
                    await ss.Scales.TestLabelCommand.ExecuteAsync(null);
                }

                await SettleAsync(shell);

                // let the exchange land on screen, then scroll every console to its newest line
                await System.Windows.Threading.Dispatcher.Yield(
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                // Window derives from ContentControl, so this cast succeeds for any window. The
                // content of the last open window is the root that is searched for ScrollViewers
                // to move to their end.
                var sW = ((ContentControl)System.Windows.Application.Current.Windows.OfType<Window>().Last()).Content as DependencyObject;
                foreach (var sv in Descendants<ScrollViewer>(sW))
                {
                    sv.ScrollToEnd();
                }

                return true;

            case "pos-bill":
            case "pos-payment":
            case "pos-payment-split":
                // a cart keyed into the query box, then the cash / split payment dialog
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                if (shell.Page is PosViewModel till &&
                    Environment.GetEnvironmentVariable("PRIVELIO_SNAPSHOT_CART") is { Length: > 0 } carts)
                {
                    till.ClearCartCommand.Execute(null);
                    foreach (var q in carts.Split(','))
                    {
                        till.Query = q.Trim();
                        await till.SubmitQueryCommand.ExecuteAsync(null);
                    }

                    await Task.Delay(500); // let the product lookups resolve
                    await SettleAsync(shell);

                    // pos-bill opens no dialog. pos-payment uses the two-argument dialog.
                    // pos-payment-split also passes the store's payment and money-account lists
                    // and its walk-in customer.
                    if (key == "pos-payment")
                    {
                        shell.Dialog = new PaymentDialogViewModel(till.Total, till.Customer);
                    }
                    else if (key == "pos-payment-split")
                    {
                        var dlg = new PaymentDialogViewModel(
                            till.Total, till.Customer, shell.Store.Payments,
                            shell.Store.MoneyAccounts, null, shell.Store.WalkIn);
                        var wallet = dlg.Tenders.FirstOrDefault(t => t.Tender == TenderDto.JazzCash);
                        // The split is staged only when a JazzCash tender exists and the total is
                        // strictly above 1000. A total of 1450 qualifies, but exactly 1000 does
                        // not. The first tender is set to 1000 before the wallet is filled.
                        if (wallet is not null && till.Total > 1000m)
                        {
                            dlg.Tenders[0].Amount = "1000";
                            dlg.FillCommand.Execute(wallet);
                            wallet.Reference = "TX 58213";
                        }

                        shell.Dialog = dlg;
                    }

                    // The hook clears the dialog after capture. RunAsync's loop has already set
                    // Dialog to null by the time it invokes the hook.
                    _afterShot = () => shell.Dialog = null;
                }

                return true;

            case "sale-void":
            case "sale-voided":
            case "sale-void-confirm":
                // the void flow by step: reason dialog at `sale-void`, the confirm dialog
                // at `sale-void-confirm`, the finished void at `sale-voided`
                await shell.NavigateAsync("sales");
                await SettleAsync(shell);
                if (shell.Page is SalesViewModel sales)
                {
                    // A copied list is iterated, so the loop is unaffected if opening a sale
                    // changes Rows.
                    foreach (var row in sales.Rows.ToList())
                    {
                        await sales.OpenCommand.ExecuteAsync(row);
                        await SettleAsync(shell);
                        // Stops at the first sale that can be voided and has a card payment. If
                        // none matches, the loop ends on the last sale it opened, and the step
                        // below still voids that sale when CanVoid holds.
                        if (shell.Page is SaleDetailViewModel d && d.CanVoid &&
                            d.Sale is { } sale && sale.Payments.Any(p => p.Tender == TenderDto.Card))
                        {
                            break;
                        }
                    }
                }

                if (shell.Page is SaleDetailViewModel open && open.CanVoid)
                {
                    // The void command is started but not awaited yet, so this method can fill in
                    // the dialogs it raises. The 300 ms delay gives the reason dialog time to
                    // appear before Dialog is read.
                    var voiding = open.VoidCommand.ExecuteAsync(null);
                    await Task.Delay(300);
                    if (shell.Dialog is ReasonDialogViewModel reasonDlg)
                    {
                        reasonDlg.Reason = "Customer changed their mind at the counter";
                        // sale-void returns here with the reason filled in and the dialog still
                        // open.
                        if (key == "sale-void")
                        {
                            return true;
                        }

                        reasonDlg.ConfirmCommand.Execute(null);
                        await Task.Delay(300);
                        // sale-void-confirm returns after the reason is confirmed, leaving the
                        // next dialog on screen.
                        if (key == "sale-void-confirm")
                        {
                            return true;
                        }

                        (shell.Dialog as ConfirmDialogViewModel)?.ConfirmCommand.Execute(null);
                        // Only sale-voided reaches this point. The confirm dialog, if present, is
                        // accepted, and then the void task is awaited before the final settle.
                        await voiding;
                        await Task.Delay(500);
                        await SettleAsync(shell);
                    }
                }

                return true;

            default:
                // the backend / hardware Store PC detail pages
                return await StorePcDetailAsync(shell, key);
        }
    }
}
