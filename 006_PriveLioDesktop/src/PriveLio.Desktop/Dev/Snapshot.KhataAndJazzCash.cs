/*
 * Gives the printer settings a fixed sample detection result and drives the shell into the states
 * shot for the r10c-, r11- and r12- keys. Each key family has an ordinal prefix test and a detail
 * method that switches on the full key: it navigates, waits with SettleAsync and short delays,
 * then opens a dialog, fills fields or scrolls a card into view, and returns false for a key it
 * does not know. The r10c- and r12- wrappers call SampleConnected only after a handled key, while
 * the r11- cases call it themselves. Gateway settings shots first save sample sandbox credentials
 * through SampleSandboxAsync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;
using PriveLio.Printing;

namespace PriveLio.Desktop.Dev;

internal static partial class Snapshot
{
    /// <summary>
    /// The device pickers go through Windows printing; on a machine whose drivers misbehave those calls
    /// throw or stall, which produces a rushed review of an early message instead of the page itself.
    /// This gives the printer settings a realistic detection result so every snapshot shows its form.
    /// </summary>
    private static void UseSampleLabelPrinters(PrinterSettingsViewModel printers)
    {
        // Four sample entries; the last one's port ends with ':' while the other three sit on USB
        // ports.
        var detected = new PrinterInfo[]
        {
            new("Thermal receipt printer (sample)", "Generic / Text Only", "USB001", false, true, 80),
            new("TSC TE244 (sample)", "TSC TE244", "USB002", false, false, 0),
            new("ZDesigner GK420t (sample)", "ZDesigner GK420t", "USB003", false, false, 0),
            new("Microsoft Print to PDF", "Microsoft Print To PDF", "PORTPROMPT:", true, false, 0),
        };
        // Cleared before filling, so calling this again does not add the four entries twice.
        printers.Detected.Clear();
        foreach (var p in detected)
        {
            printers.Detected.Add(p);
        }

        // Receipt printer: no printer is a complete choice, not a gap, so it leads the list.
        var receipt = new List<ChoiceOption> { new(string.Empty, "No printer: show receipts on screen") };
        // The receipt list ends up as no printer, then the four detected entries, then the network
        // entry; index 1 is the thermal receipt printer.
        receipt.AddRange(detected.Select(p => new ChoiceOption(p.Name, p.Describe())));
        receipt.Add(new ChoiceOption("network", "Network printer (IP address)…"));
        printers.PrinterChoices = receipt;
        printers.PrinterChoice = receipt[1];

        var label = new List<ChoiceOption> { new(string.Empty, "No label printer: labels are made as a PDF") };
        label.AddRange(detected.Select(p => new ChoiceOption(p.Name, p.Describe())));
        // The network entry is only offered for label printing when IsLabelRaw is set.
        if (printers.IsLabelRaw)
        {
            label.Add(new ChoiceOption("network", "Network label printer (IP address)…"));
        }
        printers.LabelPrinterChoices = label;
        // Index 0 is no label printer and index 1 the thermal receipt printer, so index 2 picks
        // the TSC TE244 sample.
        printers.LabelPrinterChoice = label[2];

        // The A4 printer stays on "Windows' default printer", the first choice.
        printers.A4PrinterChoices =
        [
            new(string.Empty, "Windows' default printer (through its PDF program)"),
            .. detected.Select(p => new ChoiceOption(p.Name, p.Describe())),
        ];
        printers.A4PrinterChoice = printers.A4PrinterChoices[0];

        // The hint is cleared and the filter hides nothing, so all four detected entries stay in
        // view; the same array then goes to SampleLabelPrinters.
        printers.DetectionHint = null;
        printers.Hide(_ => false);
        printers.SampleLabelPrinters(detected);
    }

    private static bool IsGroupsAndRemindersKey(string key) => key.StartsWith("r10c-", StringComparison.Ordinal);

    /// <summary>Screenshots for the r10c- keys (Khata, reminders and charges, their Settings cards and the profit report).</summary>
    private static async Task<bool> GroupsAndRemindersDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // SampleConnected runs only for a handled key, so an unknown key leaves the shell as it
        // was and returns false.
        var handled = await GroupsAndRemindersShowAsync(shell, api, key);
        if (handled)
        {
            SampleConnected(shell);
        }

        return handled;
    }

    private static async Task<bool> GroupsAndRemindersShowAsync(ShellViewModel shell, StoreApi api, string key)
    {
        switch (key)
        {
            // The three keys share the payments section; the delay between two settles gives its
            // cards time to finish loading before they are used.
            case "r10c-settings-groups" or "r10c-settings-late" or "r10c-group-dialog":
                await shell.NavigateAsync("settings?section=payments");
                await SettleAsync(shell);
                await Task.Delay(600);
                await SettleAsync(shell);
                if (key == "r10c-group-dialog")
                {
                    var groups = await api.CustomerGroupsAsync();
                    shell.Dialog = new CustomerGroupDialogViewModel(api, groups.Groups.FirstOrDefault(g => g.Name == "Shopkeepers"));
                    await Task.Delay(300);
                    return true;
                }
                // The groups key scrolls to its card with no button and no end flag; the late key
                // scrolls to the charges card, naming its save button and passing true for the end
                // flag.
                await ScrollToCardAsync(key == "r10c-settings-groups" ? "Customer groups" : "Late payment charges", key == "r10c-settings-groups" ? null : "Save late payment charges", key == "r10c-settings-late");
                return true;

            case "r10c-settings-sms":
                await shell.NavigateAsync("settings?section=alerts");
                await SettleAsync(shell);
                await Task.Delay(500);
                if (shell.Page is SettingsViewModel smsSettings)
                {
                    // The test number is set before the balance check runs.
                    smsSettings.SmsTestNumber = "0300-0000099";
                    await smsSettings.CheckSmsBalanceCommand.ExecuteAsync(null);
                    await Task.Delay(300);
                }
                await ScrollToCardAsync("SMS reminders", "Save SMS reminders", end: true);
                // The check's answer is written below its button; scroll it into view as well so the
                // screenshot shows it.
                if (shell.Page is SettingsViewModel settings)
                {
                    // The check's answer sits below the card scrolled to above, so it needs its
                    // own scroll.
                    await ScrollToResultAsync(settings.SmsCheckResult);
                }
                return true;

            case "r10c-customer-form":
                await shell.NavigateAsync("khata");
                await SettleAsync(shell);
                // The first customer the search returns, or null when the search finds none.
                var existing = (await api.CustomersAsync("Bilal Tea Stall")).FirstOrDefault();
                var form = new CustomerEditorDialogViewModel(api, existing);
                await form.LoadAsync();
                shell.Dialog = form;
                await Task.Delay(300);
                await ScrollToTextAsync("Credit limit (Rs)");
                return true;

            case "r10c-late-charges" or "r10c-reminders" or "r10c-reminders-sent" or "r10c-send-reminder":
                await shell.NavigateAsync("khata");
                await SettleAsync(shell);
                if (key == "r10c-late-charges")
                {
                    var dialog = new LateChargesDialogViewModel(api, shell.Session, null, null);
                    await dialog.LoadAsync();
                    // With two or more rows the last one is unticked; a single row is left as
                    // loaded.
                    if (dialog.Rows.Count > 1)
                    {
                        dialog.Rows[^1].IsChecked = false;
                    }
                    shell.Dialog = dialog;
                    await Task.Delay(300);
                    return true;
                }
                // Only the send-reminder key aims the dialog at one customer; the other keys pass
                // null.
                var aimed = key == "r10c-send-reminder"
                    ? (await api.CustomersAsync("Mrs. Farzana")).FirstOrDefault()
                    : null;
                var reminders = new SmsRemindersDialogViewModel(api, shell.Session, aimed);
                if (key != "r10c-send-reminder")
                {
                    // The list keys set a 2-day overdue filter before loading; the send-reminder
                    // key keeps the dialog's own value.
                    reminders.OverdueDays = "2";
                }
                await reminders.LoadAsync();
                if (key == "r10c-reminders-sent")
                {
                    // The log tab is switched on after the load.
                    reminders.IsLogTab = true;
                }
                shell.Dialog = reminders;
                await Task.Delay(300);
                return true;

            case "r10c-khata":
                await shell.NavigateAsync("khata");
                await SettleAsync(shell);
                if (shell.Page is CustomersViewModel khata)
                {
                    // The first customer whose name starts with this text; when none matches, the
                    // page is shot with nothing selected.
                    var overdue = khata.Customers.FirstOrDefault(c => c.Name.StartsWith("Uncle Rauf", StringComparison.Ordinal));
                    if (overdue is not null)
                    {
                        khata.Selected = overdue;
                        await Task.Delay(800);
                        await SettleAsync(shell);
                    }
                }
                return true;

            case "r10c-profit-loss":
                await shell.NavigateAsync("reports");
                await SettleAsync(shell);
                if (shell.Page is ReportsViewModel reports)
                {
                    // Tab, then month period, each followed by a pause before the next step, then
                    // a scroll to the gross profit line.
                    reports.Tab = "profit";
                    await Task.Delay(600);
                    await reports.PeriodCommand.ExecuteAsync("month");
                    await Task.Delay(900);
                    await SettleAsync(shell);
                    await ScrollToTextAsync("Gross profit");
                }
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Finds, from the innermost scroller of the top window outwards, a visible text starting with
    /// <paramref name="start"/>, jumps that scroller back to the top and then brings the text near its top edge.
    /// </summary>
    private static async Task ScrollToTextAsync(string start)
    {
        // Yielding at ApplicationIdle lets pending layout run first, so sizes and positions below
        // are current.
        await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
        // The list is taken before any scrolling and walked in reverse, so scrollers found later
        // in the walk are tried before earlier ones.
        foreach (var scroller in Descendants<ScrollViewer>(
            (Application.Current.Windows.OfType<Window>().Last()).Content as DependencyObject)
            .Reverse().ToList())
        {
            var label = Descendants<System.Windows.Controls.TextBlock>(scroller)
                .FirstOrDefault(t => t.IsVisible && t.Text.StartsWith(start, StringComparison.Ordinal));
            if (label is null)
            {
                continue;
            }
            // Scrolling home first makes the label's position measured against the scroller its
            // distance from the top of the content.
            scroller.ScrollToHome();
            scroller.UpdateLayout();
            var top = label.TransformToAncestor(scroller).Transform(new System.Windows.Point(0, 0)).Y;
            // The label is placed 24 units below the top edge, clamped at 0: a label at 100 gives
            // offset 76, one at 10 gives 0.
            scroller.ScrollToVerticalOffset(Math.Max(0, top - 24));
            scroller.UpdateLayout();
            // Only the first scroller holding a matching label is moved.
            return;
        }
    }

    private static bool IsOnlinePaymentKey(string key) => key.StartsWith("r11-", StringComparison.Ordinal);

    /// <summary>Screenshots for the r11- keys: the gateway provider pick, its two account cards and the online tender.</summary>
    private static async Task<bool> OnlinePaymentDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        switch (key)
        {
            case "r11-settings-providers" or "r11-settings-jazzcash" or "r11-settings-jazzcash-production":
                // Sample sandbox credentials are saved first so the gateway cards show a connected account.
                await SampleSandboxAsync(api);
                await shell.NavigateAsync("settings?section=payments");
                await SettleAsync(shell);
                await Task.Delay(600);
                await SettleAsync(shell);
                // The sandbox card runs its check so the screenshot shows the result.
                if (shell.Page is SettingsViewModel gatewaySettings && key == "r11-settings-jazzcash")
                {
                    // Only the jazzcash key runs the test, on the first row that is not
                    // production; with no such row nothing is tested.
                    var card = gatewaySettings.JazzCashRows.FirstOrDefault(r => !r.IsProduction);
                    if (card is not null)
                    {
                        await gatewaySettings.TestJazzCashCommand.ExecuteAsync(card);
                    }
                }
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                // The production key falls to the default arm, as would any other key reaching
                // this case.
                await ScrollToCardAsync(key switch
                {
                    "r11-settings-providers" => "Online payment gateway",
                    "r11-settings-jazzcash" => "JazzCash sandbox (no real money)",
                    _ => "JazzCash with real money (production)",
                }, "Save gateway settings");
                SampleConnected(shell);
                return true;

            case "r11-pay-jazzcash-ask":
                // The payment dialog with the JazzCash tender filled in and the customer's phone and
                // CNIC entered.
                await shell.NavigateAsync("pos");
                await SettleAsync(shell);
                var pay = await api.PaymentSettingsAsync();
                // Only JazzCash has been built here, so JazzCash is the sample's online tender.
                var tendered = pay with
                {
                    Tenders = pay.Tenders.Select(t => t.Tender == TenderDto.JazzCash
                        ? t with { Gateway = "jazzcash_sandbox" }
                        : t with { Gateway = null }).ToList(),
                };
                var dialog = new PaymentDialogViewModel(
                    total: 3090m, customer: null, tendered,
                    shell.Store.MoneyAccounts, api, null, null)
                {
                    CounterId = shell.Session.Counter.Id,
                };
                shell.Dialog = dialog;
                // Single needs exactly one JazzCash tender in the dialog, otherwise it throws.
                await dialog.FillCommand.ExecuteAsync(dialog.Tenders.Single(t => t.Tender == TenderDto.JazzCash));
                // Phone and CNIC are typed after the fill.
                dialog.CustomerPhone = "0300 1234567";
                dialog.CustomerCnic = "345678";
                SampleConnected(shell);
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Saves sample JazzCash sandbox credentials for the store, but only when the sandbox provider is
    /// built and not yet connected.
    /// </summary>
    private static async Task SampleSandboxAsync(StoreApi api)
    {
        var settings = await api.PaymentGatewaySettingsAsync();
        var sandbox = settings.Providers.FirstOrDefault(p => p.Code == "jazzcash_sandbox");
        // Nothing is saved when the sandbox provider is missing, not built or already connected.
        if (sandbox is null || !sandbox.Built || sandbox.Connected)
        {
            return;
        }

        // Simulator behaviour, delay and version are carried over from the settings just read; the
        // only provider entry sent is the sandbox one.
        await api.SavePaymentGatewaySettingsAsync(new SavePaymentGatewaySettingsRequest(
            settings.SimulatorBehaviour, settings.SimulatorDelaySeconds,
            [new("jazzcash_sandbox",
                "MC-SAMPLE-0817", "sample-salt-not-real", false, "sample-pass-not-real", SampleSandboxUrl)],
            settings.Version, null, null));
    }

    private static bool IsStockLotsKey(string key) => key.StartsWith("r12-", StringComparison.Ordinal);

    /// <summary>
    /// Screenshots for the r12- keys.
    /// </summary>
    private static async Task<bool> StockLotsDetailAsync(ShellViewModel shell, StoreApi api, string key)
    {
        // Same pattern as the r10c- wrapper: SampleConnected follows only a handled key.
        var handled = await StockLotsShowAsync(shell, api, key);
        if (handled)
        {
            SampleConnected(shell);
        }

        return handled;
    }
}
