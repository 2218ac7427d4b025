/*
 * Drives the running desktop shell into named screen states by switching on a string key: known
 * keys return true once the state is set up, and an unknown key returns false. Most cases first
 * call GatewaySetUpAsync, which writes tender settings and the simulator's behaviour and delay
 * through StoreApi, then navigate pages, run view-model commands or poll the API.
 * GatewayDialogAsync builds a payment dialog for a fixed bill and shows it as the shell's dialog.
 * SettlementDialogAsync opens a settlement dialog on the simulator's report after rewriting one
 * payment row. WaitForAsync polls a condition with a time limit. LeaveGatewayDialog stores its
 * cleanup in _afterShotAsync instead of running it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Dev;

/// <summary>
/// Development tooling only — drives the real application into known states so that
/// they can be shot for design review. Never shared with production behaviour.
/// </summary>
internal static partial class Snapshot
{
    /// <summary>Put the screen into a particular state before it is shot.</summary>
    private static async Task<bool> GatewayDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // A case returns true even when a page cast fails and it stops early. Only a key that
        // matches no case reaches default and returns false, so the caller can tell handled keys
        // from unknown ones.
        switch (key)
        {
            case "pay-gateway-qr":
            {
                // A customer who would rather use the app they have in their hand.
                var pay = await GatewayDialogAsync(shell, api, behaviour: "approve", delaySeconds: 60);
                // Single throws unless Tenders holds exactly one row for this tender, so the
                // settings written by GatewaySetUpAsync must produce one row for each tender.
                await pay.FillCommand.ExecuteAsync(pay.Tenders.Single(t => t.Tender == TenderDto.JazzCash));
                // Cleanup is deferred, so the dialog keeps its open payment while the shot is
                // taken.
                LeaveGatewayDialog(api, pay);
                return true;
            }

            case "pay-gateway-phone":
            {
                var pay = await GatewayDialogAsync(shell, api, behaviour: "approve", delaySeconds: 60);
                await pay.FillCommand.ExecuteAsync(pay.Tenders.Single(t => t.Tender == TenderDto.JazzCash));
                // The phone number must be set before SendToPhoneCommand runs, because the command
                // is run with no argument.
                pay.CustomerPhone = "0300 1234567";
                await pay.SendToPhoneCommand.ExecuteAsync(null);
                LeaveGatewayDialog(api, pay);
                return true;
            }

            case "pay-gateway-paid":
            {
                var pay = await GatewayDialogAsync(shell, api, behaviour: "approve", delaySeconds: 2);
                // Gives the first tender row an amount before the gateway tender is filled. Which
                // tender is first depends on the order of the dialog's Tenders.
                pay.Tenders[0].Amount = "1090";
                await pay.FillCommand.ExecuteAsync(pay.Tenders.Single(t => t.Tender == TenderDto.JazzCash));
                // WaitForAsync gives up after 20 seconds without throwing, and the case still
                // returns true. A slow simulator can therefore leave an earlier stage on screen.
                await WaitForAsync(() => pay.Stage is GatewayStage.Paid or GatewayStage.NotConfirmed or GatewayStage.Failed, TimeSpan.FromSeconds(20));
                return true;
            }

            case "pay-gateway-declined":
            {
                // Runs the "decline" behaviour against the card tender. The wait accepts
                // NotConfirmed as well as Failed.
                var pay = await GatewayDialogAsync(shell, api, behaviour: "decline", delaySeconds: 2);
                await pay.FillCommand.ExecuteAsync(pay.Tenders.Single(t => t.Tender == TenderDto.Card));
                await WaitForAsync(() => pay.Stage is GatewayStage.Failed or GatewayStage.NotConfirmed, TimeSpan.FromSeconds(20));
                return true;
            }

            case "pay-gateway-unreachable":
            {
                var pay = await GatewayDialogAsync(shell, api, behaviour: "unreachable", delaySeconds: 2);
                // No wait follows, so the dialog shows whatever stage it reaches right after Fill.
                await pay.FillCommand.ExecuteAsync(pay.Tenders.Single(t => t.Tender == TenderDto.JazzCash));
                return true;
            }

            case "pay-gateway-not-confirmed":
            {
                // The holder walked away from the phone: still being asked, and the cashier
                // has chosen when to stop asking.
                var pay = await GatewayDialogAsync(shell, api, behaviour: "slow_approval", delaySeconds: 2);
                await pay.FillCommand.ExecuteAsync(pay.Tenders.Single(t => t.Tender == TenderDto.JazzCash));
                // Cancels the online request and then stops the dialog. No deferred cleanup is
                // registered, unlike the QR and phone cases.
                await pay.CancelOnlineCommand.ExecuteAsync(null);
                pay.Stop();
                return true;
            }

            case "settings-payments-gateway":
            {
                // Only this case saves simulator credentials, so the test command below has
                // credentials to use.
                await GatewaySetUpAsync(api, behaviour: "approve", delaySeconds: 4, withCredentials: true);
                await shell.RefreshStatusAsync();
                await shell.NavigateAsync("settings?section=payments");
                // SettleAsync runs twice with a 600 ms pause between the calls.
                await SettleAsync(shell);
                await Task.Delay(600);
                await SettleAsync(shell);

                // Awaiting a yield at ApplicationIdle lets the dispatcher finish layout and render
                // work of higher priority before the next step.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                if (shell.Page is SettingsViewModel settings)
                    await settings.TestGatewayCommand.ExecuteAsync(null);
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                // Takes the last entry in Application.Current.Windows as the window on screen and
                // scrolls every ScrollViewer in its content to the end.
                foreach (var scroller in Descendants<ScrollViewer>(Application.Current.Windows.OfType<Window>().Last().Content as DependencyObject))
                    scroller.ScrollToEnd();
                return true;
            }

            case "online-payments":
            {
                await GatewaySetUpAsync(api, behaviour: "approve", delaySeconds: 1);
                // A fresh Guid is used for each request, so every run creates a new intent of 1250
                // on the session's counter. The second Guid is the bill id, as the crash-resume
                // case shows.
                var intent = await api.CreatePaymentIntentAsync(new CreatePaymentIntentRequest(
                    Guid.NewGuid(), Guid.NewGuid(), shell.Session.Counter.Id,
                    TenderDto.JazzCash, 1250m, null, null, null));

                // Polls for up to 90 seconds, once a second, until the new intent's id appears in
                // the first page of up to 100 intents. The loop also exits when the deadline
                // passes, without an error.
                var deadline = DateTime.UtcNow.AddSeconds(90);
                while (DateTime.UtcNow < deadline &&
                       (await api.PaymentIntentsAsync(true, 1, 100)).Items.All(i => i.Id != intent.Id))
                {
                    await Task.Delay(1000);
                    await api.PaymentIntentAsync(intent.Id);
                }
                await shell.RefreshStatusAsync();
                await shell.NavigateAsync("online-payments");
                await SettleAsync(shell);
                return true;
            }

            case "settings-payments-tenders":
            {
                await GatewaySetUpAsync(api, behaviour: "approve", delaySeconds: 4);
                await shell.RefreshStatusAsync();
                await shell.NavigateAsync("settings?section=payments");
                await SettleAsync(shell);
                await Task.Delay(600);
                await SettleAsync(shell);
                return true;
            }

            case "pos-online-complete":
            {
                await GatewaySetUpAsync(api, behaviour: "approve", delaySeconds: 1);
                var intent = await api.CreatePaymentIntentAsync(new CreatePaymentIntentRequest(
                    Guid.NewGuid(), Guid.NewGuid(), shell.Session.Counter.Id,
                    TenderDto.JazzCash, 1250m, null, null, null));

                // Re-reads the intent every 700 ms until its status is Paid or 30 seconds pass. A
                // timeout is not treated as an error.
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (DateTime.UtcNow < deadline && intent.Status != PaymentIntentStatusDto.Paid)
                {
                    await Task.Delay(700);
                    intent = await api.PaymentIntentAsync(intent.Id);
                }
                await shell.NavigateAsync("online-payments");
                await SettleAsync(shell);

                if (shell.Page is OnlinePaymentsViewModel online)
                {
                    // AttentionOnly is cleared before waiting, and the wait checks Rows for the
                    // new intent's id.
                    online.AttentionOnly = false;
                    await WaitForAsync(() => online.Rows.Any(r => r.Intent.Id == intent.Id), TimeSpan.FromSeconds(10));
                    // The row is searched for again because the wait may have timed out. If no row
                    // is found, the command is skipped.
                    var row = online.Rows.FirstOrDefault(r => r.Intent.Id == intent.Id);
                    if (row != null)
                        await online.UseOnThisTillCommand.ExecuteAsync(row);
                }

                await SettleAsync(shell);
                // The till steps run only if UseOnThisTillCommand left a PosViewModel as the
                // current page. Otherwise the case still returns true.
                if (shell.Page is PosViewModel till)
                {
                    // Submits the same query three times with 600 ms pauses, which puts three
                    // items in the cart.
                    foreach (var _ in Enumerable.Range(0, 3))
                    {
                        till.Query = "Cooking oil";
                        await Task.Delay(600);
                        await till.SubmitQueryCommand.ExecuteAsync(null);
                    }
                    await Task.Delay(800);

                    // The command's task is kept and awaited only after the dialog has been
                    // confirmed, because the case must act on the dialog while the command is
                    // still running.
                    var paying = till.PayCommand.ExecuteAsync(null);
                    await WaitForAsync(() => shell.Dialog is PaymentDialogViewModel p && p.Stage == GatewayStage.Paid,
                        TimeSpan.FromSeconds(20));
                    if (shell.Dialog is PaymentDialogViewModel pay)
                    {
                        // Sets the first tender row to the parsed Remaining amount before
                        // confirming the dialog.
                        pay.Tenders[0].Amount = Parse.Money(pay.Remaining);
                        pay.ConfirmCommand.Execute(null);
                    }
                    await paying;
                    await SettleAsync(shell);
                }
                return true;
            }

            case "pos-crash-resume":
            {
                await GatewaySetUpAsync(api, behaviour: "approve", delaySeconds: 3);

                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                // Returns true without further steps if navigation did not land on the till.
                if (shell.Page is not PosViewModel till)
                    return true;

                // Starts from an empty cart so the two submissions below fully define the total.
                till.ClearCartCommand.Execute(null);
                foreach (var query in new[] { "Cooking oil", "Cooking oil" })
                {
                    till.Query = query;
                    await Task.Delay(600);
                    await till.SubmitQueryCommand.ExecuteAsync(null);
                }
                // A loose check: it waits only until the total's text contains a "2", for up to 10
                // seconds.
                await WaitForAsync(() => till.Total.ToString() is { } t && t.Contains("2"), TimeSpan.FromSeconds(10));
                await Task.Delay(500);

                var counter = shell.Session.Counter.Id;
                var carts = (CartStore)shell.Services.GetService(typeof(CartStore))!;
                // Reads the cart kept for this counter and saves a copy through the record's with
                // expression. The copy points at a payment intent and bill id created here,
                // outside the till.
                var kept = carts.LoadCurrent(counter);
                var billId = Guid.NewGuid();
                // The intent uses billId as its bill id and the till's current total as its
                // amount, matching the ids written into the saved cart.
                var prepared = await api.CreatePaymentIntentAsync(new CreatePaymentIntentRequest(
                    Guid.NewGuid(), billId, counter, TenderDto.JazzCash, till.Total, null, null, null));
                carts.SaveCurrent(counter, kept with
                {
                    PaymentIntentId = prepared.Id,
                    BillCommandId = billId,
                });

                // Leaves the till for the dashboard and comes back, then waits up to 30 seconds
                // for LastSale to be set.
                await shell.NavigateAsync("dashboard");
                await SettleAsync(shell);
                await shell.NavigateAsync("pos");
                await WaitForAsync(() => shell.Page is PosViewModel p && p.LastSale != null,
                    TimeSpan.FromSeconds(30));
                await SettleAsync(shell);
                return true;
            }

            case "gateway-seed":
                // Seeds gateway data before showing the settlements page.
                await SeedAsync(api, shell);
                await shell.NavigateAsync("gateway-settlements");
                await SettleAsync(shell);
                return true;

            case "gateway-notices":
            case "gateway-settlements":
                // Notices are part of the Settlements page, so both shots visit Settlements —
                // the second one opens the Notices tab.
                await shell.RefreshStatusAsync();
                await shell.NavigateAsync("gateway-settlements");
                await SettleAsync(shell);
                // Only the notices key switches tabs; the settlements key stays on the page's
                // default tab.
                if (key == "gateway-notices" && shell.Page is GatewayReconciliationViewModel noticesPage)
                    noticesPage.ShowTabCommand.Execute("notices");
                return true;

            case "gateway-settlement-match":
            case "gateway-settlement-check":
            {
                var dialog = await SettlementDialogAsync(shell, api);
                // A null dialog means the reconciliation page was not reached, and the case ends
                // quietly.
                if (dialog is null)
                    return true;

                // Picks the first unmatched line and the first candidate. Either may be null if
                // none exist.
                dialog.SelectedLine = dialog.Lines.FirstOrDefault(l => l.IsUnmatched);
                dialog.SelectedCandidate = dialog.Candidates.FirstOrDefault();
                dialog.MatchReason = "The gateway's report shows its own order number for this payment";
                // Only the check key runs MatchCommand. The match key leaves the form filled in
                // but not matched.
                if (key == "gateway-settlement-check")
                    await dialog.MatchCommand.ExecuteAsync(null);

                // The returned dialog is set as the shell's dialog here, then layout is given time
                // before scrolling.
                shell.Dialog = dialog;
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                await Task.Delay(300);
                // Scrolls only ScrollViewers bound to the settlement dialog view model, leaving
                // the page's own scrollers in place.
                foreach (var scroller in Descendants<ScrollViewer>(
                             Application.Current.Windows.OfType<Window>().Last().Content as DependencyObject)
                             .Where(sv => sv.DataContext is GatewaySettlementDialogViewModel))
                {
                    scroller.ScrollToEnd();
                }
                return true;
            }

            case "gateway-settlement-refused":
            {
                await shell.NavigateAsync("gateway-settlements");
                await SettleAsync(shell);
                if (shell.Page is GatewayReconciliationViewModel page)
                {
                    // The header names six columns. This text is opened with true as the third
                    // argument, unlike SettlementDialogAsync, which passes false.
                    const string Solution = "settlement_reference,settlement_date,provider,kind,transaction_reference,amount\n" +
                        "SIM-STL-1,2026-09-30,simulator,payment,SIMTEST-0000000001,\"1,250.00\"\n" +
                        "SIM-STL-1,30-09-2026,simulator,payment,,300\n";
                    // The open is not awaited. The case waits up to 10 seconds for the
                    // refused-file dialog to become the shell's dialog instead.
                    _ = page.OpenCsvAsync(Solution, "gateway-settlement-september.csv", true);
                    await WaitForAsync(() => shell.Dialog is SettlementFileRefusedDialogViewModel, TimeSpan.FromSeconds(10));
                }
                return true;
            }

            case "gateway-settlement-posted":
            {
                var dialog = await SettlementDialogAsync(shell, api);
                if (dialog is not null)
                {
                    dialog.SelectedLine = dialog.Lines.FirstOrDefault(l => l.IsUnmatched);
                    dialog.SelectedCandidate = dialog.Candidates.FirstOrDefault();
                    dialog.MatchReason = "The gateway's report shows its own order number for this payment";
                    // Matching runs before posting, in sequence, with the same selection and
                    // reason as the match shot.
                    await dialog.MatchCommand.ExecuteAsync(null);
                    await dialog.PostCommand.ExecuteAsync(null);
                }

                await shell.NavigateAsync("gateway-settlements");
                await SettleAsync(shell);
                if (shell.Page is GatewayReconciliationViewModel page)
                    page.ShowTabCommand.Execute("settlements");
                return true;
            }

            case "gateway-settlement-detail":
            {
                await shell.NavigateAsync("gateway-settlements");
                await SettleAsync(shell);
                if (shell.Page is not GatewayReconciliationViewModel page)
                    return true;

                // Uses the first listed settlement. If the list is empty, no dialog is opened.
                var applied = page.Settlements.FirstOrDefault();
                if (applied is not null)
                {
                    var detail = await api.GatewaySettlementAsync(applied.Settlement.Id);
                    // The dialog is given the page's CanReconcile flag and a preset reason, so the
                    // reason field is already filled in.
                    shell.Dialog = new GatewaySettlementDetailDialogViewModel(api, detail, page.CanReconcile)
                    {
                        Reason = "Imported into the wrong account",
                    };
                }
                return true;
            }

            case "settings-payments-relay":
            {
                await GatewaySetUpAsync(api, behaviour: "approve", delaySeconds: 4);
                await shell.RefreshStatusAsync();
                await shell.NavigateAsync("settings?section=payments");
                await SettleAsync(shell);
                await Task.Delay(600);

                if (shell.Page is SettingsViewModel settings)
                {
                    // These values are set on the view model only and are never saved through the
                    // API.
                    settings.RelayOn = true;
                    settings.RelayUrl = "https://cloud.privelio.example/api/v1/gateway-webhooks/simulator/" +
                                        "Xq3v7KpL9mN2rT5wY8zB4cF6hJ1dG0sA";
                    settings.RelaySecretHint = "Saved (****9c2e)";
                }

                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                await Task.Delay(300);

                // Bring the toggle into view before the shot.
                var relayToggle = Descendants<CheckBox>(Application.Current.Windows.OfType<Window>().Last().Content as DependencyObject)
                    .FirstOrDefault(c => c.Content is string s && s.StartsWith("Send the test gateway's notices", StringComparison.Ordinal));
                // The rectangle starts 170 units above the checkbox and is 420 tall, so the area
                // around it scrolls into view with it. Nothing happens if no checkbox's text
                // matches.
                relayToggle?.BringIntoView(new Rect(0, -170, 10, 420));
                return true;
            }

            default:
                return false;
        }
    }

    // ---- Gateway data -------------------------------------------------------------------

    /// <summary>
    /// Open the settlement dialog on the simulator's own settlement report.
    /// </summary>
    private static async Task<GatewaySettlementDialogViewModel?> SettlementDialogAsync(ShellViewModel shell, StoreApi api)
    {
        // Returns null when navigation does not end on the reconciliation page, and callers check
        // for that.
        await shell.NavigateAsync("gateway-settlements");
        await SettleAsync(shell);
        if (shell.Page is not GatewayReconciliationViewModel page)
            return null;

        // The dialog images a file the way the cashier would receive one, so this reads the same
        // bytes the gateway would write. One payment line is repointed at a different order number.
        var evidence = await api.SimulatorSettlementReportAsync();
        // Splits on '\n' and keeps each line's index so a changed row can be written back in
        // place.
        var lines = evidence.Csv.Split('\n').ToList();
        // A payment row is any line containing ",payment," as a whole field.
        var paymentRows = lines.Select((l, i) => (text: l, index: i)).Where(x => x.text.Contains(",payment,", StringComparison.Ordinal)).ToList();
        // With fewer than two payment rows, the report is opened unchanged.
        if (paymentRows.Count >= 2)
        {
            var (text, index) = paymentRows[1];
            var columns = text.Split(',');
            // Replaces the fifth field of the second payment row. In a file laid out like the
            // header in the refused case, that field is transaction_reference.
            columns[4] = "ORDER-55120";
            lines[index] = string.Join(',', columns);
        }

        // The lines are joined again with '\n', keeping the original line order.
        return await page.OpenCsvAsync(string.Join('\n', lines), evidence.FileName, false);
    }

    /// <summary>
    /// Set up the simulator and open the payment dialog for a fixed bill.
    /// The caller chooses the tender.
    /// </summary>
    private static async Task<PaymentDialogViewModel> GatewayDialogAsync(
        ShellViewModel shell, StoreApi api, string behaviour, int delaySeconds)
    {
        var payments = await GatewaySetUpAsync(api, behaviour, delaySeconds);
        // The bill is fixed at 3090 and the dialog is tied to the session's counter. The other
        // null arguments are passed as given.
        var pay = new PaymentDialogViewModel(
            new decimal(3090),
            null,
            payments,
            shell.Store.MoneyAccounts,
            api,
            null,
            null)
        {
            CounterId = shell.Session.Counter.Id,
        };
        // The dialog is shown before it is returned, so the caller's commands act on the dialog on
        // screen.
        shell.Dialog = pay;
        return pay;
    }

    private static async Task<PaymentSettingsDto> GatewaySetUpAsync(
        StoreApi api,
        string behaviour,
        int delaySeconds,
        bool withCredentials = false)
    {
        var payments = await api.PaymentSettingsAsync();
        // Tender settings are written only when either tender lacks a gateway. The write enables
        // both tenders on "simulator" and passes the version just read.
        if (payments.For(TenderDto.JazzCash).Gateway is null || payments.For(TenderDto.Card).Gateway is null)
        {
            payments = await api.SavePaymentSettingsAsync(new SavePaymentSettingsRequest(
            [
                new TenderSettingDto(TenderDto.JazzCash, true, null, false, null, "simulator"),
                new TenderSettingDto(TenderDto.Card, true, null, false, null, "simulator"),
            ], payments.Version));
        }

        // The gateway settings are always rewritten with the requested behaviour and delay, using
        // the version read first. Credentials are sent only when withCredentials is true.
        var test = await api.PaymentGatewaySettingsAsync();
        await api.SavePaymentGatewaySettingsAsync(new SavePaymentGatewaySettingsRequest(
            behaviour, delaySeconds,
            withCredentials ? [new GatewayCredentialsInput("simulator", "DEMO-MERCHANT-4417", "demo-test-key-not-real", false, null, null)] : null,
            test.Version, null, null));
        // Returns the tender settings, either as read or as saved, not the gateway settings.
        return payments;
    }

    /// <summary>
    /// After the shot, stop the dialog and cancel any payment it still holds open.
    /// </summary>
    private static void LeaveGatewayDialog(StoreApi api, PaymentDialogViewModel pay)
    {
        // Stores the cleanup instead of running it, and each call replaces any earlier one. The
        // cleanup stops the dialog and cancels its open intent if it has one.
        _afterShotAsync = async () =>
        {
            pay.Stop();
            if (pay.OpenIntent is { } intent)
                await api.CancelPaymentIntentAsync(intent.Id);
        };
    }

    private static async Task WaitForAsync(Func<bool> done, TimeSpan limit)
    {
        // The condition is checked before each 250 ms delay, so a condition that is already true
        // returns at once. A 20-second limit allows about 80 checks, and the method returns
        // without throwing when time runs out.
        var until = DateTime.UtcNow + limit;
        while (!done() && DateTime.UtcNow < until)
            await Task.Delay(250);
    }
}
