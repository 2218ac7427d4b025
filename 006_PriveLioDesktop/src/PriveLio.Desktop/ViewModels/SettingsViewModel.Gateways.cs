/*
 * Backs the settings page sections for online payment gateways, held bills, settings inherited
 * from the business and khata credit rules. Each section follows the same path: a Fill method
 * copies a server DTO into bindable properties and keeps its version. A Request method checks the
 * edited fields and builds a save request that echoes that version back. A Save command hands the
 * request to SaveSectionAsync along with an error sink, the matching reload call, the Fill method
 * and a success message. Boolean radio-style properties map onto string rule fields, and their
 * setters act only when set to true.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    /// <summary>
    /// Rebuilds the whole gateway section from the server's copy. Typed credential and secret
    /// fields are always emptied, so saved secrets only ever appear as hints. It runs on first load
    /// and again after each save, because it is passed as the reload callback to SaveSectionAsync.
    /// </summary>
    public void FillGateways(PaymentGatewaySettingsDto settings)
    {
        // Kept so OfferGatewaysToRules can hand the same provider list to every tender rule row.
        _gatewayProviders = settings.Providers;
        // The version goes back with every gateway save, both from GatewaysRequest and from
        // SaveRealMoneyAsync.
        _gatewaysVersion = settings.Version;
        // The saved behaviour and delay, not the edited ones, are what SaveRealMoneyAsync sends,
        // so flipping real money does not also save unsaved edits to the test gateway.
        _savedBehaviour = settings.SimulatorBehaviour;
        _savedDelay = settings.SimulatorDelaySeconds;

        GatewayRows.Clear();
        foreach (GatewayProviderDto provider in settings.Providers) { GatewayRows.Add(new GatewayProviderRow(provider)); }

        // JazzCash's merchant accounts, each in its own setup row.
        JazzCashRows.Clear();
        // A setup row is made only for providers that are both Built and recognised as JazzCash;
        // other providers appear only in GatewayRows.
        foreach (GatewayProviderDto account in settings.Providers.Where(p => p.Built && GatewayProviders.IsJazzCash(p.Code))) { JazzCashRows.Add(new JazzCashSetupRow(account)); }
        // The typed confirmation is cleared on each fill, so switching real money on again needs
        // it typed again.
        RealMoneyConfirmation = string.Empty;
        // Raised by hand because the JazzCash rows were just replaced.
        OnPropertyChanged(nameof(ShowsJazzCash));

        // A saved key that matches no option falls back to the first option rather than leaving
        // the choice empty.
        SimulatorBehaviour = SimulatorBehaviourOptions.FirstOrDefault(o => o.Key == settings.SimulatorBehaviour) ?? SimulatorBehaviourOptions[0];
        SimulatorDelay = settings.SimulatorDelaySeconds.ToString(CultureInfo.InvariantCulture);
        // Looked up by the literal code "simulator"; when no such provider exists, simulator is
        // null and both hints below show their default wording.
        GatewayProviderDto? simulator = settings.Providers.FirstOrDefault(p => p.Code == "simulator");
        SimulatorMerchantId = string.Empty;
        SimulatorSecretKey = string.Empty;
        ClearSimulatorCredentials = false;
        SimulatorMerchantHint = simulator?.MerchantIdHint is { } mid ? $"Saved ({mid}). Leave blank to keep it." : "Test merchant ID (optional)";
        SimulatorKeyHint = simulator?.HasSecretKey == true ? "Saved (never shown). Leave blank to keep it." : "Test key (optional)";
        // Seconds are shown as minutes with at most one decimal: 900 gives "15", 90 gives "1.5",
        // and 100 gives 1.666… shown as "1.7".
        GatewayLifetimeText = $"A payment request stays open {settings.IntentLifetimeSeconds / 60.0:0.#} minutes; after that the store PC cancels it at the gateway.";

        // The relay to PriveLio Cloud, and its secret (never shown once saved).
        RelayOn = settings.RelayOn;
        // A null relay URL becomes an empty string so the text box binding never sees null.
        RelayUrl = settings.RelayUrl ?? string.Empty;
        RelaySecret = string.Empty;
        ClearRelaySecret = false;
        RelaySecretHint = settings.HasRelaySecret ? $"Saved ({settings.RelaySecretHint})" : "From PriveLio Cloud";

        // Errors from an earlier failed save are dropped, and HasGatewaySettings makes the section
        // visible.
        GatewayErrors = ErrorBag.Empty;
        HasGatewaySettings = true;

        // The account rules' gateway pick.
        OfferGatewaysToRules();
    }

    /// <summary>
    /// Uses whatever provider list the last FillGateways stored.
    /// </summary>
    private void OfferGatewaysToRules()
    {
        foreach (TenderSettingRow row in TenderRules) { row.OfferGateways(_gatewayProviders); }
    }

    public SavePaymentGatewaySettingsRequest GatewaysRequest(int delay)
    {
        // Simulator credentials go into the request only when something was typed or the clear box
        // is ticked, so a blank form leaves the stored credentials alone.
        bool simulatorTouched = ClearSimulatorCredentials || !string.IsNullOrWhiteSpace(SimulatorMerchantId) || !string.IsNullOrWhiteSpace(SimulatorSecretKey);
        List<GatewayCredentialsInput> accounts = [];
        if (simulatorTouched) { accounts.Add(new GatewayCredentialsInput("simulator", Blank(SimulatorMerchantId), Blank(SimulatorSecretKey), ClearSimulatorCredentials)); }

        // Every merchant account given on the screen.
        accounts.AddRange(JazzCashRows.Select(r => r.Input()).OfType<GatewayCredentialsInput>());
        // With no account entries the list is sent as null rather than empty. With no behaviour
        // selected, "approve" is sent.
        return new SavePaymentGatewaySettingsRequest(SimulatorBehaviour?.Key ?? "approve", delay, accounts.Count == 0 ? null : accounts, _gatewaysVersion,
            new GatewayRelayInput(RelayOn, Blank(RelayUrl), Blank(RelaySecret), ClearRelaySecret));
    }

    /// <summary>
    /// The same bag goes to every JazzCash row, so each row can show the errors for its own fields.
    /// </summary>
    private void ShowGatewayErrors(ErrorBag bag)
    {
        GatewayErrors = bag;
        foreach (JazzCashSetupRow row in JazzCashRows) { row.ShowErrors(bag); }
    }

    [RelayCommand]
    private Task SaveGatewaysAsync()
    {
        // Only the format is checked here; a well-formed number outside the range in the message
        // is left for the server to judge.
        if (!int.TryParse(SimulatorDelay.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int delay))
        {
            GatewayErrors = new ErrorBag(new Dictionary<string, string> { ["simulatorDelaySeconds"] = "Enter 1 to 60 seconds." });
            return Task.CompletedTask;
        }
        // Read before saving, because FillGateways rebuilds the rows after the save and the
        // message must describe what was actually sent.
        bool jazzCash = JazzCashRows.Any(r => r.Input() is not null);
        // The last lambda gets the saved settings, so the test-gateway wording reflects the
        // behaviour the server stored.
        return SaveSectionAsync("the online gateway", () => _api.SavePaymentGatewaySettingsAsync(GatewaysRequest(delay)), ShowGatewayErrors, _api.PaymentGatewaySettingsAsync, FillGateways,
            saved => jazzCash ? "Online gateway saved. JazzCash's credentials are kept protected on the store PC and never shown again."
                              : $"Online gateway saved. The test gateway will {SimulatorBehaviours.Label(saved.SimulatorBehaviour).ToLowerInvariant()} (no real money).");
    }

    [RelayCommand]
    private async Task TestJazzCashAsync(JazzCashSetupRow? row)
    {
        // A null command parameter does nothing.
        if (row is null) { return; }

        // The previous result is cleared first, so a failed call does not leave an old message
        // beside the row.
        row.TestResult = null;
        await RunAsync(async () =>
        {
            // Each row tests its own provider by its code.
            GatewayTestResultDto result = await _api.TestPaymentGatewayAsync(new TestGatewayRequest(row.Code));
            row.TestOk = result.Ok;
            row.TestResult = result.Message;
        });
    }

    [RelayCommand]
    private Task SwitchOnRealMoneyAsync() => SaveRealMoneyAsync(true);

    [RelayCommand]
    private Task SwitchOffRealMoneyAsync() => SaveRealMoneyAsync(false);

    /// <summary>
    /// Sends no accounts and no relay, and carries only the production switch for "jazzcash". The
    /// confirmation text is included only when switching on; switching off sends null.
    /// </summary>
    private Task SaveRealMoneyAsync(bool on)
    {
        // Settings travel whole, so the saved knobs go back untouched; only the switch and its wording change.
        SavePaymentGatewaySettingsRequest request = new(
            _savedBehaviour,
            _savedDelay,
            null,
            _gatewaysVersion,
            null,
            new GatewayProductionInput("jazzcash", on, on ? Blank(RealMoneyConfirmation) : null));

        return SaveSectionAsync("JazzCash with real money", () => _api.SavePaymentGatewaySettingsAsync(request), ShowGatewayErrors, _api.PaymentGatewaySettingsAsync, FillGateways,
            _ => on ? "JazzCash with real money is switched on. Payments through it move real money once its production settings are complete."
                    : "JazzCash with real money is switched off. JazzCash payments with real money are refused.");
    }

    [RelayCommand]
    private async Task TestGatewayAsync()
    {
        // Cleared first, so a failing call leaves no earlier result showing.
        GatewayTestResult = null;
        await RunAsync(async () =>
        {
            GatewayTestResultDto result = await _api.TestPaymentGatewayAsync(new TestGatewayRequest("simulator"));
            GatewayTestOk = result.Ok;
            GatewayTestResult = result.Message;
        });
    }

    [RelayCommand]
    private Task OpenOnlinePaymentsAsync() => Shell.NavigateAsync("online-payments");

    /// <summary>
    /// A 404 hides the section instead of showing an error. An unreachable store is reported to the
    /// shell, and the section keeps whatever it showed before.
    /// </summary>
    private async Task LoadGatewaysAsync()
    {
        try { FillGateways(await _api.PaymentGatewaySettingsAsync()); }
        catch (ApiException ex) when (ex.Status == 404)
        {
            // An older store PC has no online gateway settings: the section stays hidden.
            HasGatewaySettings = false;
        }
        catch (StoreUnreachableException) { Shell.StoreReachable = false; }
    }

    /// <summary>
    /// Radio-style pair: setting false does nothing, so only the option being chosen writes
    /// HeldSeenBy.
    /// </summary>
    public bool HeldThisCounter { get => HeldSeenBy == "this_counter"; set { if (value) { HeldSeenBy = "this_counter"; } } }
    public bool HeldAnyCounter { get => HeldSeenBy == "any_counter"; set { if (value) { HeldSeenBy = "any_counter"; } } }

    /// <summary>
    /// Simply the inverse of HeldLimited, so choosing "no limit" switches the limit off.
    /// </summary>
    public bool HeldNoLimit { get => !HeldLimited; set => HeldLimited = !value; }
    public bool HeldNoteOptional { get => HeldNoteRule == "optional"; set { if (value) { HeldNoteRule = "optional"; } } }
    public bool HeldNoteRequired { get => HeldNoteRule == "required"; set { if (value) { HeldNoteRule = "required"; } } }

    public bool HeldKeep { get => HeldPolicy == "keep"; set { if (value) { HeldPolicy = "keep"; } } }
    public bool HeldSettle { get => HeldPolicy == "settle_at_close"; set { if (value) { HeldPolicy = "settle_at_close"; } } }
    public bool HeldDiscard { get => HeldPolicy == "discard_after"; set { if (value) { HeldPolicy = "discard_after"; } } }

    /// <summary>
    /// Editing is allowed only when the session's store reports held-bill settings.
    /// </summary>
    public bool CanChangeHeldBills => _session.Store.HeldBills is not null;

    /// <summary>
    /// NumberStyles.None accepts digits only after trimming: " 12 " gives 12, while "-3", "+3" or
    /// "1,000" give null. An overflowing number also gives null.
    /// </summary>
    private static int? Whole(string text) => int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int value) ? value : null;

    /// <summary>The rule spelled out in words, under the numbers, so no icon has to explain itself.</summary>
    public string HeldBillsNote
    {
        get
        {
            // The note is rebuilt from four parts on each read: where a bill can be finished, the
            // limit, the note rule and the policy.
            string where = HeldAnyCounter
                ? "Any counter can finish a held bill, so a customer can pay at another till; one till at a time, and the others see where it is being finished."
                : "A held bill is finished at the counter it was held on, as before.";
            // The limit sentence appears only when limited and HeldMax parses above zero. For
            // example, "1" reads "at most 1 bill" and "3" reads "at most 3 bills".
            string limit = HeldLimited && Whole(HeldMax) is > 0 and var max ? $" Each counter holds at most {max} {(max == 1 ? "bill" : "bills")}; holding one more is refused." : string.Empty;
            string note = HeldNoteRule == "required"
                ? " F8 asks for a name or note (e.g. Aslam bhai, blue shirt), shown in the held bills list."
                : " F8 holds at once; Shift+F8 adds a name or note.";
            // The settle wording mentions moving a bill to another counter only when any counter
            // may finish it. The discard wording asks for hours until HeldHours parses above zero.
            string policy = HeldPolicy == "settle_at_close"
                ? " Before a shift closes, the cashier resumes and sells, " + (HeldAnyCounter ? "moves to another counter, " : string.Empty) + "or discards each held bill of that counter."
                : HeldPolicy == "discard_after"
                    ? Whole(HeldHours) is > 0 and var hours
                        ? $" A bill held longer than {hours} {(hours == 1 ? "hour" : "hours")} is discarded by the store PC, recorded like any discard; bills already older are discarded at its next check."
                        : " Enter after how many hours a held bill is discarded."
                    : " Held bills are kept until they are finished, as before.";

            return $"{where}{limit}{note}{policy} Every discarded held bill is kept for managers (Reports › Discarded held bills); discarding someone else's needs a manager.";
        }
    }

    /// <summary>
    /// Only fields in use are checked: max stays null when unlimited, and hours stays null unless
    /// the discard policy is chosen. Both checks run, so "0" max and "80" hours report two errors
    /// together. A text that is not a number parses to null and fails the range check.
    /// </summary>
    public (SaveHeldBillSettingsRequest? Request, ErrorBag Errors) HeldBillsRequest()
    {
        Dictionary<string, string> errors = [];
        int? max = null;
        if (HeldLimited)
        {
            max = Whole(HeldMax);
            if (max is not (>= 1 and <= 50)) { errors["maxPerCounter"] = "Enter 1 to 50."; }
        }
        int? hours = null;
        if (HeldDiscard)
        {
            hours = Whole(HeldHours);
            if (hours is not (>= 1 and <= 72)) { errors["discardAfterHours"] = "Enter 1 to 72 hours."; }
        }
        return errors.Count > 0
            ? (null, new ErrorBag(errors))
            : (new SaveHeldBillSettingsRequest(HeldSeenBy, max, HeldNoteRule, HeldPolicy, hours, _heldBillsVersion), ErrorBag.Empty);
    }

    [RelayCommand]
    private Task SaveHeldBillsAsync()
    {
        (SaveHeldBillSettingsRequest? request, ErrorBag bag) = HeldBillsRequest();
        // Local errors are shown without calling the server.
        if (request is null)
        {
            HeldBillErrors = bag;
            return Task.CompletedTask;
        }
        return SaveSectionAsync("Held bills", () => _api.SaveHeldBillSettingsAsync(request), errors => HeldBillErrors = errors,
            _api.HeldBillSettingsAsync, FillHeldBills,
            saved => "Held bills saved. Every till follows from its next hold"
                + (saved.Policy == "settle_at_close" ? "; shifts close once their held bills are settled." : saved.Policy == "discard_after" ? $"; held bills are discarded after {saved.DiscardAfterHours} hours." : "."));
    }

    /// <summary>The inherited sections that belong to this page.</summary>
    public IReadOnlyList<InheritanceRowViewModel> InheritanceRows => [.. Inheritance.Sections.Where(s => s.Page == Section.Key).Select(s => new InheritanceRowViewModel(s, CanKeepSectionsOwn, KeepSectionOwnAsync))];

    /// <summary>
    /// InheritanceRows builds new row view models on every read, so this check creates and then
    /// drops a list each time.
    /// </summary>
    public bool HasInheritance => InheritanceRows.Count > 0;

    /// <summary>
    /// Keeping a section as the branch's own needs both permissions.
    /// </summary>
    public bool CanKeepSectionsOwn => _session.Can("store.configure") && _session.Can("account.manage");

    public async Task LoadInheritanceAsync()
    {
        // Without configure rights, Inheritance is left untouched.
        if (!CanConfigure) { return; }
        // Any API error is treated as having nothing inherited. An unreachable store keeps the
        // previous value.
        try { Inheritance = await _api.SettingsInheritanceAsync(); }
        catch (ApiException) { Inheritance = SettingsInheritanceDto.None; }
        catch (StoreUnreachableException) { }
    }

    private void InheritanceMayHaveChanged()
    {
        // Reloads only when some section was inherited. The task is not awaited, and
        // LoadInheritanceAsync handles its own errors.
        if (Inheritance.Sections.Count > 0) { _ = LoadInheritanceAsync(); }
    }

    private async Task KeepSectionOwnAsync(InheritanceRowViewModel row)
    {
        // Nothing is sent unless the confirm dialog returns true.
        if (!await Shell.ShowDialogAsync(new ConfirmDialogViewModel(
            $"Keep {row.Title} for this branch only?",
            $"{row.Title} stays as it is now, and the business's later changes on PriveLio Cloud are no longer applied at this branch. PriveLio Cloud hears it at the next sync. The owner can ask this branch to follow the business again from PriveLio Cloud.",
            "This branch only")))
        {
            return;
        }

        try
        {
            // The server's reply replaces Inheritance, which refreshes the rows.
            Inheritance = await _api.KeepSectionOwnAsync(row.Section.Key);
            Shell.Notify($"{row.Title} is this branch's own now. PriveLio Cloud hears it at the next sync.", ToastKind.Success);
        }
        catch (ApiException ex)
        {
            Shell.Notify(ex.Message, ToastKind.Warning, ex.Code);
            // After a refusal the list is reloaded so the rows match the server again.
            await LoadInheritanceAsync();
        }
        catch (StoreUnreachableException) { Shell.StoreReachable = false; Shell.Notify("The store server is not answering. Nothing was changed.", ToastKind.Error); }
    }

    /// <summary>
    /// Same radio-style pattern as the held-bill options, routed through Choose so false is
    /// ignored.
    /// </summary>
    public bool KhataBlock { get => KhataOverLimit == "block"; set => Choose(value, "block", v => KhataOverLimit = v); }
    public bool KhataWarn { get => KhataOverLimit == "warn"; set => Choose(value, "warn", v => KhataOverLimit = v); }
    public bool KhataApproval { get => KhataOverLimit == "approval"; set => Choose(value, "approval", v => KhataOverLimit = v); }

    public bool OverdueOff { get => KhataOverdue == "off"; set => Choose(value, "off", v => KhataOverdue = v); }
    public bool OverdueBlock { get => KhataOverdue == "block"; set => Choose(value, "block", v => KhataOverdue = v); }
    public bool OverdueWarn { get => KhataOverdue == "warn"; set => Choose(value, "warn", v => KhataOverdue = v); }
    public bool OverdueApproval { get => KhataOverdue == "approval"; set => Choose(value, "approval", v => KhataOverdue = v); }
    /// <summary>
    /// Any rule other than "off", including an unknown string, counts as on and turns on the days
    /// check in KhataRequest.
    /// </summary>
    public bool OverdueOn => KhataOverdue != "off";

    public bool AllocationOldest { get => KhataAllocation == "oldest_first"; set => Choose(value, "oldest_first", v => KhataAllocation = v); }
    public bool AllocationChoose { get => KhataAllocation == "choose_bills"; set => Choose(value, "choose_bills", v => KhataAllocation = v); }

    private static void Choose(bool chosen, string value, Action<string> set) { if (chosen) { set(value); } }

    public bool CanChangeKhata => _session.Store.Khata is not null;

    /// <summary>
    /// Any rule other than "warn" or "approval", including "block", gets the refusal sentence.
    /// </summary>
    private static string RuleWords(string rule, string what) => rule switch
    {
        "warn" => $"{what}: the till shows a warning with the figures, the cashier confirms, and the bill says so.",
        "approval" => $"{what}: a manager approves that bill with their PIN (an owner or manager at the till confirms a warning instead).",
        _ => $"{what}: the bill is not put on khata.",
    };

    /// <summary>The rule spelled out in words, under the choices, so no icon has to explain it.</summary>
    public string KhataNote
    {
        get
        {
            // "As before." is added only for block, the default that FillKhata falls back to.
            string limit = RuleWords(KhataOverLimit, "A bill that takes a customer over their credit limit") + (KhataBlock ? " As before." : string.Empty);
            // The days sentence appears only when the rule is on and the days field parses above
            // zero; "1" reads "1 day".
            string overdue = OverdueOn
                ? Whole(KhataOverdueDays) is > 0 and var days
                    ? " " + RuleWords(KhataOverdue, $"A bill on khata while the customer's oldest unpaid bill is older than {days} {(days == 1 ? "day" : "days")}") + " A customer with credit days of their own is held to those instead."
                    : " Enter after how many days an unpaid bill is overdue."
                : " The age of unpaid bills is not looked at, as before.";
            string choosing = AllocationChoose
                ? " Whoever takes a khata payment or pays a supplier may tick the bills it settles; what is left over settles the oldest bills first."
                : " A payment settles the oldest bills first, as before.";
            return $"{limit}{overdue}{choosing} A customer with no credit limit takes no bill on khata, whatever is chosen. Payments already taken keep the bills they settled.";
        }
    }

    public void FillKhata(KhataSettingsDto rules)
    {
        // Values outside the known choices fall back to block, off and oldest_first. Missing
        // overdue days show as 30.
        KhataOverLimit = KhataSettingsDto.OverLimitChoices.Contains(rules.OverLimit) ? rules.OverLimit : "block";
        KhataOverdue = KhataSettingsDto.OverdueChoices.Contains(rules.Overdue) ? rules.Overdue : "off";
        KhataOverdueDays = (rules.OverdueDays ?? 30).ToString(CultureInfo.InvariantCulture);
        KhataAllocation = KhataSettingsDto.AllocationChoices.Contains(rules.PaymentAllocation) ? rules.PaymentAllocation : "oldest_first";
        _khataVersion = rules.Version;
        KhataErrors = ErrorBag.Empty;
    }

    /// <summary>
    /// Days are sent only when the overdue rule is on and must be 1 to 365; when it is off, null is
    /// sent whatever the field holds.
    /// </summary>
    public (SaveKhataSettingsRequest? Request, ErrorBag Errors) KhataRequest()
    {
        int? days = null;
        if (OverdueOn)
        {
            days = Whole(KhataOverdueDays);
            if (days is not (>= 1 and <= 365))
            {
                return (null, new ErrorBag(new Dictionary<string, string> { ["overdueDays"] = "Enter 1 to 365 days." }));
            }
        }
        return (new SaveKhataSettingsRequest(KhataOverLimit, KhataOverdue, days, KhataAllocation, _khataVersion), ErrorBag.Empty);
    }

    [RelayCommand]
    private Task SaveKhataAsync()
    {
        (SaveKhataSettingsRequest? request, ErrorBag bag) = KhataRequest();
        // Errors are shown locally and no request is made.
        if (request is null)
        {
            KhataErrors = bag;
            return Task.CompletedTask;
        }
        return SaveSectionAsync("Khata", () => _api.SaveKhataSettingsAsync(request), errors => KhataErrors = errors,
            _api.KhataSettingsAsync, FillKhata,
            saved => "Khata rules saved. Every till follows them from its next bill" + (saved.MayChooseBills ? "; whoever takes a payment may now choose the bills it settles." : "."));
    }

    /// <summary>
    /// Same pattern for the statement detail choice between "lines" and "bills".
    /// </summary>
    public bool StatementLines { get => StatementDetail == "lines"; set => Choose(value, "lines", v => StatementDetail = v); }
    public bool StatementPerBill { get => StatementDetail == "bills"; set => Choose(value, "bills", v => StatementDetail = v); }
}
