/*
 * Backs several sections of the settings page: walk-in customers, bill numbers, cash and shifts,
 * notifications and screen size. Most sections pair a Fill method, which copies a server DTO into
 * the bound properties and keeps its Version, with a save command that checks the form locally and
 * then passes SaveSectionAsync a save call, an error setter, a reload call, the Fill method and a
 * success-message builder. Bill numbers also keep a live preview. BillRulesChanged validates the
 * rules, rebuilds BillPreview from the local copy, and when the rules differ from the saved ones
 * queues a delayed, cancellable request to the store server, whose answer replaces the preview.
 * _fillingBillNumbers silences that reaction while the form is filled in code, and
 * _savedBillNumbers holds the last rules and planned numbers the server returned.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// The two radio properties share the single BuyerDetails string. A setter acts only on true,
    /// so the radio being unchecked cannot clear the value the checked one just set.
    /// </summary>
    public bool BuyerOptional { get => BuyerDetails == "optional"; set { if (value) BuyerDetails = "optional"; } }
    public bool BuyerRequired { get => BuyerDetails == "required"; set { if (value) BuyerDetails = "required"; } }
    /// <summary>
    /// When every bill needs a customer, the buyer-detail question does not apply, and WalkInNote
    /// describes the customer rule instead.
    /// </summary>
    public bool BuyerChoicesEnabled => !CustomerRequired;
    /// <summary>
    /// Walk-in settings can be edited only when the session's store carries them.
    /// </summary>
    public bool CanChangeWalkIn => _session.Store.WalkIn is not null;

    /// <summary>
    /// CustomerRequired takes precedence over everything else. Otherwise the note opens with the
    /// cleaned walk-in name, or "Walk-in customer" when cleaning yields null. "required" names the
    /// threshold only when it parses above zero: 50000 shows as Rs 50,000 and 1234.5 as Rs 1,234.5.
    /// "off" and any unknown value fall to the last branch.
    /// </summary>
    public string WalkInNote
        => CustomerRequired
            ? "Every bill needs a customer: the till asks for one before payment, and the store server refuses a bill without one."
            : $"Walk-in bills say \"{WalkInBuyer.CleanWalkInName(WalkInName) ?? "Walk-in customer"}\". "
              + BuyerDetails switch
              {
                  "optional" => "The till offers boxes for the buyer's name and mobile; the cashier may leave them empty.",
                  "required" when Parse.Decimal(BuyerRequiredFrom) is { } threshold and > 0
                      => $"From Rs {threshold:#,##0.##} the cashier must enter the buyer's name or mobile before completing the sale; below it they are optional.",
                  "required" => "Enter the amount from which the buyer's name or mobile is required.",
                  _ => "The till asks nothing about the buyer, as before.",
              };

    /// <summary>
    /// Loads the server's walk-in settings and clears any earlier errors. The kept Version is sent
    /// back with the next save.
    /// </summary>
    public void FillWalkIn(WalkInSettingsDto walkIn)
    {
        WalkInName = walkIn.Name;
        // A BuyerDetails value outside WalkInSettingsDto.Choices becomes "off", so the radios
        // never point at an unknown choice.
        BuyerDetails = WalkInSettingsDto.Choices.Contains(walkIn.BuyerDetails)
            ? walkIn.BuyerDetails
            : "off";
        // A missing threshold leaves the box empty rather than showing zero.
        BuyerRequiredFrom = walkIn.BuyerRequiredFrom is { } from ? Parse.Money(from) : string.Empty;
        CustomerRequired = walkIn.CustomerRequired;
        _walkInVersion = walkIn.Version;
        WalkInErrors = ErrorBag.Empty;
    }

    /// <summary>The walk-in form as the server wants it, or null (with errors shown) when something is wrong.</summary>
    public SaveWalkInSettingsRequest? WalkInRequest()
    {
        // Error keys are field names ("name", "buyerRequiredFrom"), which ErrorBag uses to
        // highlight the matching inputs.
        var errors = new Dictionary<string, string>();
        if (WalkInBuyer.WalkInNameProblem(WalkInName) is { } nameProblem)
            errors["name"] = nameProblem;

        decimal? threshold = null;
        // A threshold is sent only when "required" is chosen. With the other choices it goes as
        // null, whatever the box holds.
        if (BuyerRequired)
        {
            var entered = Parse.Decimal(BuyerRequiredFrom);
            // The threshold must be above zero, at most 100,000,000 and have no more than two
            // decimals. 500.25 passes because rounding leaves it unchanged; 500.255 fails because
            // rounding gives 500.26.
            if (entered is { } amount && amount > 0 && Math.Round(amount, 2) == amount && amount <= 100_000_000m)
                threshold = amount;
            else
                errors["buyerRequiredFrom"] = "Enter the bill amount in rupees from which the buyer's name or mobile is required, e.g. 50000.";
        }

        // The bag is replaced on every call, so a form that now passes loses its old highlights.
        WalkInErrors = new ErrorBag(errors);
        return errors.Count > 0
            ? null
            : new SaveWalkInSettingsRequest(WalkInBuyer.CleanWalkInName(WalkInName), BuyerDetails, threshold, CustomerRequired, _walkInVersion);
    }

    [RelayCommand]
    private Task SaveWalkInAsync()
    {
        // A null request means errors are already on screen, so nothing is sent to the server.
        var request = WalkInRequest();
        return request is null
            ? Task.CompletedTask
            : SaveSectionAsync("Walk-in customers",
                () => _api.SaveWalkInSettingsAsync(request),
                bag => WalkInErrors = bag,
                _api.WalkInSettingsAsync,
                FillWalkIn,
                saved => saved.CustomerRequired
                    ? "Saved: every bill needs a customer from the next bill on every till."
                    : "Saved: new walk-in bills say \"" + saved.Name + "\""
                      + (saved.BuyerDetails switch
                      {
                          "optional" => "; tills offer the buyer's name and mobile.",
                          "required" => $"; from Rs {saved.BuyerRequiredFrom:#,##0.##} the buyer's name or mobile is required.",
                          _ => ".",
                      })
                      + " Bills already made keep their name.");
    }

    /// <summary>
    /// DigitChoices and RestartChoices must contain every value the examples below use, because
    /// UseBillNumberExample looks them up with First.
    /// </summary>
    public IReadOnlyList<NumberChoice> DigitChoices { get; }
    public IReadOnlyList<ChoiceOption> RestartChoices { get; }
    /// <summary>
    /// NumberPerCounter is the inverse view of NumberAcrossShop, so there is one stored value
    /// behind both radios.
    /// </summary>
    public bool NumberPerCounter
    {
        get => !NumberAcrossShop;
        set => NumberAcrossShop = !value;
    }

    public ObservableCollection<BillNumberPreviewRow> BillPreview { get; }

    public bool CanChangeBillNumbers => _session.Store.BillNumbers is not null;

    /// <summary>Every placeholder the rules accept, with what it stands for today.</summary>
    public IReadOnlyList<BillNumberPartHelp> BillNumberParts
    {
        get
        {
            // Each value is worked out from the store's business date with invariant formatting.
            // {counter} shows the first counter's code, or "C1" if the store has none. {yy} is the
            // year mod 100 padded to two digits, so a year ending in 07 shows "07".
            var store = _session.Store;
            var date = store.BusinessDate;
            return
            [
                new("{branch}", store.BranchCode),
                new("{counter}", store.Counters.FirstOrDefault()?.Code ?? "C1"),
                new("{yyyy}", date.Year.ToString("0000", System.Globalization.CultureInfo.InvariantCulture)),
                new("{yy}", (date.Year % 100).ToString("00", System.Globalization.CultureInfo.InvariantCulture)),
                new("{mm}", date.Month.ToString("00", System.Globalization.CultureInfo.InvariantCulture)),
                new("{seq}", "the running number"),
            ];
        }
    }

    /// <summary>Three ready-to-use schemes and the exact numbers they print.</summary>
    public IReadOnlyList<BillNumberExample> BillNumberExamples
    {
        get
        {
            var store = _session.Store;
            var counter = store.Counters.FirstOrDefault()?.Code ?? "C1";

            // Each example's preview formats only the bill pattern, for the first counter at
            // sequence 1 with that example's digit count.
            BillNumberExample Example(string title, string bill, string ret, int digits, string scope, string restart)
                => new(title, bill, ret, digits, scope, restart,
                    BillNumberFormat.Format(bill, store.BranchCode, counter, store.BusinessDate, 1, digits));

            return
            [
                Example("Each counter its own count, as always", "{branch}-{counter}-S{seq}", "{branch}-{counter}-R{seq}", 6, "counter", "never"),
                Example("One count for the shop, from 1 every year", "{branch}-{yyyy}-{seq}", "{branch}-{yyyy}-R{seq}", 6, "shop", "yearly"),
                Example("Each counter its own count, from 1 every month", "{branch}/{counter}/{yy}{mm}/{seq}", "{branch}/{counter}/{yy}{mm}/R{seq}", 4, "counter", "monthly"),
            ];
        }
    }

    /// <summary>
    /// Builds the request straight from the form. An unset digit choice becomes 6, an unset restart
    /// becomes "never", and the scope string comes from NumberAcrossShop.
    /// </summary>
    public SaveBillNumberSettingsRequest BillNumbersRequest() => new(
        BillPattern,
        ReturnPattern,
        BillDigits?.Value ?? 6,
        NumberAcrossShop ? "shop" : "counter",
        BillRestart?.Value ?? "never",
        _billNumbersVersion);

    /// <summary>Put the form back to one bill numbering's rules. Clears any problem found with the old rules.</summary>
    public void FillBillNumbers(BillNumberSettingsDto numbers)
    {
        // BillRulesChanged returns early while this flag is set, so the half-filled combinations
        // between these assignments are never validated or sent for preview.
        _fillingBillNumbers = true;
        try
        {
            BillPattern = numbers.BillPattern;
            ReturnPattern = numbers.ReturnPattern;
            // Digits the list does not offer fall back to 6, and an unknown restart falls back to
            // the first restart choice.
            BillDigits = DigitChoices.FirstOrDefault(d => d.Value == numbers.Digits) ?? DigitChoices.First(d => d.Value == 6);
            NumberAcrossShop = numbers.Scope == "shop";
            BillRestart = RestartChoices.FirstOrDefault(r => r.Value == numbers.Restart) ?? RestartChoices[0];
        }
        finally { _fillingBillNumbers = false; }

        // Cancels any pending server preview so an answer for the old rules cannot overwrite the
        // numbers for these ones.
        _billPreviewWait?.Cancel();
        // The Version is sent back with the next save.
        _billNumbersVersion = numbers.Version;
        // Keep what the server last planned with, so the numbers on screen stay the numbers it will use.
        _savedBillNumbers = numbers.Next is null && SameRules(numbers, _savedBillNumbers) ? numbers with { Next = _savedBillNumbers.Next } : numbers;
        // The rules now match _savedBillNumbers, so the preview shows the server's planned numbers
        // when it has them.
        ShowBillPreview(null);
    }

    [RelayCommand]
    private void UseBillNumberExample(BillNumberExample example)
    {
        // All five fields are set under the flag, and BillRulesChanged then runs once for the
        // finished example.
        _fillingBillNumbers = true;
        try
        {
            BillPattern = example.BillPattern;
            ReturnPattern = example.ReturnPattern;
            BillDigits = DigitChoices.First(d => d.Value == example.Digits);
            NumberAcrossShop = example.Scope == "shop";
            BillRestart = RestartChoices.First(r => r.Value == example.Restart);
        }
        finally { _fillingBillNumbers = false; }
        BillRulesChanged();
    }

    [RelayCommand]
    private Task SaveBillNumbersAsync()
    {
        // ShowBillPreview also validates and shows errors. If it returns false, nothing is sent to
        // the server.
        if (!ShowBillPreview(null))
        {
            Shell.Notify("Please correct the highlighted bill-number rules first. Nothing was saved.", ToastKind.Warning);
            return Task.CompletedTask;
        }

        return SaveSectionAsync("Bill numbers",
            () => _api.SaveBillNumberSettingsAsync(BillNumbersRequest()),
            bag => BillNumberErrors = bag,
            _api.BillNumberSettingsAsync,
            FillBillNumbers,
            saved =>
            {
                // The message names the first counter in the server's Next list. Without that list
                // it gives the plain confirmation.
                var first = saved.Next?.FirstOrDefault();
                return (first is not null ? $"Bill numbers saved: the next bill on {first.CounterName} is {first.Bill}." : "Bill numbers saved.")
                    + " Bills and returns already made keep their numbers.";
            });
    }

    /// <summary>The form moved: once, a beat after the cashier pauses, ask the store server and mark every number it would skip.</summary>
    private void BillRulesChanged()
    {
        if (_fillingBillNumbers) return;
        _billPreviewWait?.Cancel();
        // The server is asked only when the rules are valid and differ from the saved ones. For
        // the saved rules, the stored Next numbers are already on screen.
        if (ShowBillPreview(null) && !SameRules(BillNumbersRequest(), _savedBillNumbers))
            QueueBillPreview();
    }

    /// <summary>Fill the preview. With <paramref name="fromServer"/> every number is the store server's; otherwise our copy of it.</summary>
    private bool ShowBillPreview(IReadOnlyList<NextBillNumberDto>? fromServer)
    {
        // Returns whether the rules are valid. Both the save command and BillRulesChanged rely on
        // that result.
        var store = _session.Store;
        var request = BillNumbersRequest();
        var errors = BillNumberFormat.Validate(request.BillPattern, request.ReturnPattern, request.Digits, request.Scope, request.Restart,
            store.BranchCode, store.Counters.Select(c => c.Code));
        BillNumberErrors = new ErrorBag(errors);
        BillPreview.Clear();

        if (errors.Count > 0)
        {
            BillPreviewNote = "Correct the highlighted rule to see the next numbers.";
            BillRestartNote = null;
            return false;
        }

        // Numbers come from the server's answer first, then from the saved plan if the rules still
        // match it. Otherwise next is null and every counter shows sequence 1.
        var next = fromServer
            ?? (SameRules(request, _savedBillNumbers) ? _savedBillNumbers.Next : null);

        foreach (var counter in store.Counters)
        {
            // A counter missing from the list also falls back to its locally formatted number at
            // sequence 1.
            var row = next?.FirstOrDefault(n => n.CounterId == counter.Id);
            BillPreview.Add(new BillNumberPreviewRow(
                counter.Name + " (" + counter.Code + ")",
                row?.Bill ?? BillNumberFormat.Format(request.BillPattern, store.BranchCode, counter.Code, store.BusinessDate, 1, request.Digits),
                row?.Return ?? BillNumberFormat.Format(request.ReturnPattern, store.BranchCode, counter.Code, store.BusinessDate, 1, request.Digits)));
        }

        // A null next means the shown numbers are only the local guess. The note says the server
        // check is under way.
        BillPreviewNote = next is null
            ? "A new count starts at 1. Checking with the store server, which skips any number a bill or return already has…"
            : request.Scope == "shop"
                ? "One count for every counter: the next number goes to whichever counter bills first."
                : "Each counter counts its own bills.";

        // When NextRestart gives a date, the note shows the bill number the first counter would
        // print on that date. A null result hides the note.
        BillRestartNote = BillNumberFormat.NextRestart(request.Restart, store.BusinessDate) is { } restart
            ? $"The count starts again on {restart.ToString("d MMMM yyyy", System.Globalization.CultureInfo.InvariantCulture)}: the first bill then is {BillNumberFormat.Format(request.BillPattern, store.BranchCode, store.Counters.FirstOrDefault()?.Code ?? "C1", restart, 1, request.Digits)}."
            : null;
        return true;
    }

    /// <summary>After a pause, ask the store server when it can see the whole count; the figures on screen are a fallback.</summary>
    private void QueueBillPreview()
    {
        // Does nothing unless IsSalesRules is true, so no server call is queued otherwise.
        if (!IsSalesRules) return;
        // The token is stored so the next change or fill can cancel this wait.
        var wait = _billPreviewWait = new CancellationTokenSource();

        Services.Background.RunAsync(async () =>
        {
            // The 350 ms delay lets further edits cancel the request before it reaches the server.
            // A cancelled delay throws, so AskStoreServerForBillPreviewAsync is skipped.
            await Task.Delay(TimeSpan.FromMilliseconds(350), wait.Token);
            await AskStoreServerForBillPreviewAsync(wait.Token);
        }, "background: bill number preview");
    }

    /// <summary>Ask the store server what each counter's next numbers are.</summary>
    public async Task AskStoreServerForBillPreviewAsync(CancellationToken ct = default)
    {
        // The request reflects the form at the moment of asking, not at the moment the change was
        // queued.
        var request = BillNumbersRequest();
        try
        {
            var result = await _api.PreviewBillNumbersAsync(request);
            // An answer that arrives after cancellation is dropped, because newer rules now own
            // the preview.
            if (!ct.IsCancellationRequested) ShowBillPreview(result.Next);
        }
        catch (ApiException ex) when (ex.Code == "validation.failed" && !ct.IsCancellationRequested)
        {
            // The server's per-field details replace the local errors, and the preview is emptied
            // because the rules are not usable.
            BillNumberErrors = ErrorBag.From(ex.Error.Details);
            BillPreview.Clear();
            BillPreviewNote = ex.Message;
        }
        catch (Exception ex) when (ex is ApiException or StoreUnreachableException && !ct.IsCancellationRequested)
        {
            // Other API failures and an unreachable server keep the local preview in place and
            // only change the note. Any other exception is not caught here.
            BillPreviewNote = "The store server did not answer: these are the numbers a new count starts with. It skips any number a bill or return already has.";
        }
    }

    /// <summary>
    /// The form's patterns pass through BillNumberFormat.Canonical before the comparison, while the
    /// saved patterns are compared as they are. Next and Version do not count.
    /// </summary>
    private static bool SameRules(SaveBillNumberSettingsRequest r, BillNumberSettingsDto saved)
        => BillNumberFormat.Canonical(r.BillPattern) == saved.BillPattern
            && BillNumberFormat.Canonical(r.ReturnPattern) == saved.ReturnPattern
            && r.Digits == saved.Digits && r.Scope == saved.Scope && r.Restart == saved.Restart;

    /// <summary>
    /// Compares two server copies field by field, without canonicalising. Next and Version are
    /// ignored.
    /// </summary>
    private static bool SameRules(BillNumberSettingsDto a, BillNumberSettingsDto b)
        => a.BillPattern == b.BillPattern && a.ReturnPattern == b.ReturnPattern
            && a.Digits == b.Digits && a.Scope == b.Scope && a.Restart == b.Restart;
    /// <summary>
    /// The approval amount counts only when it parses above zero. A blank or zero amount asks for
    /// one instead.
    /// </summary>
    public string? TransferApprovalNote
        => !TransferApproval
            ? "Off: whoever may record expenses moves any amount between the drawer, the bank and the wallets, as before."
            : Parse.Decimal(TransferApprovalFrom) is { } amount && amount > 0
                ? $"A bank deposit, a withdrawal or a transfer between the shop's accounts of Rs {amount:#,##0.##} or more needs a manager: owners and managers record it themselves; " +
                  "anyone else asks a manager to approve that movement with their PIN. Expenses are not affected."
                : "Enter the amount from which moving cash needs a manager's approval.";

    /// <summary>
    /// Joins the fixed denominations with invariant grouping, so 1000 becomes "1,000".
    /// </summary>
    public string DenominationsText => "Rs " + string.Join(", ",
        CashSettingsDto.Denominations.Select(d => d.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture))) + ".";

    [RelayCommand]
    private Task SaveCashAsync()
    {
        // A blank opening float is sent as null. Text that does not parse stops the save with one
        // error.
        decimal? usual = null;
        if (!string.IsNullOrWhiteSpace(OpeningFloatDefault))
        {
            if (Parse.Decimal(OpeningFloatDefault) is not { } amount)
            {
                // Each failed check replaces the whole bag, so only one cash error shows at a
                // time.
                CashErrors = new ErrorBag(new Dictionary<string, string>
                {
                    ["openingFloatDefault"] = "Enter the usual opening cash in rupees, e.g. 5000, or leave it blank.",
                });
                return Task.CompletedTask;
            }
            usual = amount;
        }

        decimal? approvalFrom = null;
        if (TransferApproval)
        {
            approvalFrom = Parse.Decimal(TransferApprovalFrom);
            // The approval threshold must be above zero and at most 100,000,000. It is sent only
            // when approval is on; otherwise it goes as null.
            if (approvalFrom is not { } fromAmount || fromAmount <= 0 || fromAmount > 100_000_000)
            {
                CashErrors = new ErrorBag(new Dictionary<string, string>
                {
                    ["transferApprovalFrom"] = "Enter the amount in rupees, e.g. 50000.",
                });
                return Task.CompletedTask;
            }
        }

        // The success message reads the threshold from the saved settings the server returned.
        return SaveSectionAsync("Cash & shifts",
            () => _api.SaveCashSettingsAsync(new SaveCashSettingsRequest(usual, BlindClose, CountByNotes, _cashVersion, TransferApproval, approvalFrom)),
            bag => CashErrors = bag,
            _api.CashSettingsAsync,
            FillCash,
            saved => "Cash & shifts saved. Tills use them for the next shift they open or close"
                + (saved.TransferApprovalFrom is { } f ? $"; moving Rs {f:#,##0.##} or more needs a manager's approval." : "."));
    }

    /// <summary>
    /// Days are shown as invariant text so SaveAlertsAsync can parse them back the same way.
    /// </summary>
    public void FillAlerts(AlertSettingsDto alerts)
    {
        AlertLowStock = alerts.LowStock;
        AlertNearExpiry = alerts.NearExpiry;
        NearExpiryDays = alerts.NearExpiryDays.ToString(System.Globalization.CultureInfo.InvariantCulture);
        AlertOverCreditLimit = alerts.OverCreditLimit;
        _alertsVersion = alerts.Version;
        AlertErrors = ErrorBag.Empty;
    }

    [RelayCommand]
    private Task SaveAlertsAsync()
    {
        // NumberStyles.None accepts digits only. After trimming, "30" passes, while "-5", "30
        // days" and values too large for an int fail.
        if (!int.TryParse(NearExpiryDays.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var days))
        {
            AlertErrors = new ErrorBag(new Dictionary<string, string> { ["nearExpiryDays"] = "Enter a number of days, e.g. 30." });
            return Task.CompletedTask;
        }

        return SaveSectionAsync("Notifications",
            () => _api.SaveAlertSettingsAsync(new SaveAlertSettingsRequest(AlertLowStock, AlertNearExpiry, days, AlertOverCreditLimit, _alertsVersion)),
            bag => AlertErrors = bag,
            _api.AlertSettingsAsync,
            FillAlerts,
            _ => "Notifications saved. The dashboard and the bell follow them on every PC.");
    }

    public IReadOnlyList<NumberChoice> ScaleChoices { get; }
    public string ThemeNote => "PriveLio uses the Fenrelia light theme, the same on every PC. There is no other theme to choose.";

    [RelayCommand]
    private Task ShowShortcutsAsync() => Shell.ShowShortcutsCommand.ExecuteAsync(null);

    [RelayCommand]
    private void SaveAppearance()
    {
        // No choice means 100, which Appearance.Normalize then processes like any other value.
        var scale = Appearance.Normalize(UiScale?.Value ?? 100);
        _terminal.UiScalePercent = scale;
        // The scale is written to disk only when the terminal settings persist, but it is applied
        // to the screen either way.
        if (_terminal.Persist) _terminal.Save();
        Appearance.Apply(scale);
        Shell.Notify("Screen size on this PC: " + Appearance.Describe(scale) + ".", ToastKind.Success, "Other PCs keep their own size.");
    }
}
