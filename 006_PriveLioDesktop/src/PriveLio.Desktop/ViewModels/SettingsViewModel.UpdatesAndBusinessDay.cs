/*
 * Holds the settings page's logic for store server updates, the business day cutoff, printed
 * document format, opening hours, and supplier and purchase rules. Update status from the API is
 * stored in Updates by ShowUpdates. ShowUpdates reloads the update choices when their version
 * changes, raises change notices for every derived display property, and starts or stops a
 * one-second poll while the state is "downloading". The other sections share one pattern: a Fill
 * method copies a DTO into bindable properties and records its version, a Request method checks
 * local input and packs that version back, and a save command hands both to SaveSectionAsync. Save
 * wraps a save delegate with the busy flag and turns API failures into field errors or toasts.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    // ----------------------------------------------------------------------
    // Updates

    public string UpdateHeadline => Updates switch
    {
        { State: "installing" } => "Installing the update…",
        { Available: { } offer } s when s.State == "ready" =>
            $"PriveLio {offer.Version} is downloaded, verified and ready to install",
        { Available: { } offer } s when s.State == "downloading" =>
            $"Downloading PriveLio {offer.Version}…",
        { Available: { } offer } => $"PriveLio {offer.Version} is available",
        { State: "up_to_date" } => "PriveLio is up to date",
        { State: "error" } => "The last check did not finish",
        null => "Checking what the store server knows…",
        _ => "Not checked since the store server started"
    };

    /// <summary>
    /// Builds one sentence from the current status: the server version, the channel, when it was
    /// last checked, and the release details if an update is offered. It is empty until a status
    /// exists.
    /// </summary>
    public string UpdateDetail
    {
        get
        {
            if (Updates is not { } status) return string.Empty;
            // Any channel value other than "beta" is described as the stable channel.
            var channel = status.Channel == "beta"
                ? "the beta channel (test releases, and every stable one)"
                : "the stable channel";
            // The time is shown in local time as dd-MM-yyyy HH:mm. The " with …" part is added
            // only when CheckedWith is non-empty, because concatenating null adds nothing.
            var checked_ = status.CheckedAtUtc is { } t
                ? $"Last checked {t.ToLocalTime():dd-MM-yyyy HH:mm}" +
                  (status.CheckedWith.Length > 0 ? " with " + status.CheckedWith : null) + "."
                : "Not checked yet since the store server started.";

            var release = string.Empty;
            // The release text starts with a space so it joins directly after checked_. Critical
            // is tested before Mandatory, so a critical and mandatory offer shows only the
            // security wording.
            if (status.Available is { } offer)
            {
                // Size is in bytes, and dividing by 1,048,576 gives MB to one decimal. For
                // example, 5,242,880 bytes shows as "5.0 MB".
                release = $" Released {offer.ReleasedAtUtc.ToLocalTime():dd-MM-yyyy}," +
                          $" {offer.Size / 1_048_576.0:0.0} MB." +
                          (offer.Critical ? " A security update: install it soon." :
                           offer.Mandatory ? " A required update." : null);
            }

            return $"The store server runs {status.CurrentVersion} on {channel}. {checked_}{release}";
        }
    }

    public string? UpdateMessage => Updates?.Message;

    /// <summary>
    /// Shown only while downloading an offer. The same MB conversion is applied to both the
    /// downloaded and the total byte counts.
    /// </summary>
    public string DownloadProgress =>
        Updates is { State: "downloading", Available: { } offer }
            ? $"{Updates.DownloadedBytes / 1_048_576.0:0.0} of {offer.Size / 1_048_576.0:0.0} MB"
            : string.Empty;

    /// <summary>
    /// The Size &gt; 0 pattern avoids dividing by zero. Min caps the bar at 100 if the downloaded
    /// count passes the offered size. For example, 3,145,728 of 12,582,912 bytes gives 25.
    /// </summary>
    public double DownloadPercent =>
        Updates?.Available is { Size: > 0 } offer
            ? Math.Min(100.0, 100.0 * (Updates?.DownloadedBytes ?? 0) / offer.Size)
            : 0;

    public bool IsDownloading => Updates is { State: "downloading" };

    public bool HasOffer => Updates?.Available is not null;

    /// <summary>
    /// Download is offered only in the "available" state with an offer. Install is offered only
    /// when the state is "ready" and the server reports CanInstall.
    /// </summary>
    public bool CanDownloadUpdate =>
        Updates is { State: "available" } s && s.Available is not null;

    public bool CanInstallUpdate =>
        Updates is { State: "ready" } s && s.CanInstall;

    /// <summary>The one thing that stops the button, written as a person would.</summary>
    public string? CannotInstallReason =>
        Updates is { State: "ready", CanInstall: false } s ? s.CannotInstallReason : null;

    /// <summary>What was checked before the button was offered.</summary>
    public string VerifiedNote =>
        Updates is { State: "ready" or "installing", Available: { } offer }
            ? "Verified: the release is signed with a key this store trusts, and the file's size and SHA-256 " +
              $"match ({offer.Sha256[..16]}…). It is checked again just before it runs."
            : string.Empty;

    /// <summary>
    /// Each notes list falls back to an empty collection when there is no status or no offer, so
    /// the bindings never see null.
    /// </summary>
    public IReadOnlyList<string> NotesNew => Updates?.Available?.Notes.Features ?? [];
    public IReadOnlyList<string> NotesImproved => Updates?.Available?.Notes.Improvements ?? [];
    public IReadOnlyList<string> NotesFixed => Updates?.Available?.Notes.Fixes ?? [];

    /// <summary>
    /// The check and download commands run through RunAsync. The returned status goes to
    /// ShowUpdates, which also decides whether polling runs.
    /// </summary>
    [RelayCommand]
    private Task CheckUpdatesAsync() => RunAsync(async () =>
    {
        ShowUpdates(await _api.CheckForUpdatesAsync());
    });

    [RelayCommand]
    private Task DownloadUpdateAsync() => RunAsync(async () =>
    {
        ShowUpdates(await _api.DownloadUpdateAsync());
    });

    [RelayCommand]
    private async Task InstallUpdateAsync()
    {
        // Without an offer there is no version to confirm, so the command does nothing.
        if (Updates?.Available is not { } offer)
            return;

        // The user must confirm first. If they decline, the API is never called.
        var confirmed = await Shell.ShowDialogAsync(new ConfirmDialogViewModel(
            "Install PriveLio " + offer.Version + " now?",
            "A backup of the store's data is taken first. Then the store server stops for about a minute " +
            "while the new version is installed, and starts again by itself. Tills on other PCs cannot bill " +
            "meanwhile and reconnect afterwards. PriveLio closes on this PC: open it again from the desktop " +
            "icon when the update has finished. The shop's data is kept.",
            "Install now"));

        if (!confirmed)
            return;

        // The store server stops itself while the update is installed, so this
        // PC loses contact with it and must quit itself.
        var started = await RunAsync(async () => ShowUpdates(await _api.InstallUpdateAsync()));

        // The app quits only when RunAsync reports that the install request went through.
        // ShowUpdates has already run by then, and the app waits three seconds before shutting
        // down.
        if (started)
        {
            await Task.Delay(TimeSpan.FromSeconds(3));
            System.Windows.Application.Current.Shutdown();
        }
    }

    /// <summary>Shows the status; the update choices are refilled when the store's copy of them changed.</summary>
    private void ShowUpdates(UpdateStatusDto status, bool refill = false)
    {
        // Updates is assigned before the notices below, so every derived property reads the new
        // status when it is refreshed.
        Updates = status;

        // The update choices are copied only on an explicit refill or when the server's settings
        // version differs from the last one seen. The one-second poll calls this method, so
        // without the version check each tick would overwrite the user's unsaved edits.
        if (status.Settings is { } settings && (refill || settings.Version != _updateSettingsVersion))
        {
            _updateSettingsVersion = settings.Version;
            // Only the mode "night" turns automatic updating on; any other mode reads as off.
            UpdateAutomatic = settings.Mode == "night";
            UpdateWindowStart = settings.WindowStart;
            UpdateWindowEnd = settings.WindowEnd;
        }

        // The computed properties raise no notices of their own, so each is named here. A new
        // derived property must be added to this list or the view will not refresh it.
        foreach (var property in new[]
        {
            nameof(UpdateHeadline), nameof(UpdateDetail), nameof(UpdateMessage),
            nameof(DownloadProgress), nameof(DownloadPercent), nameof(IsDownloading),
            nameof(HasOffer), nameof(CanDownloadUpdate), nameof(CanInstallUpdate), nameof(CannotInstallReason), nameof(VerifiedNote),
            nameof(NotesNew), nameof(NotesImproved), nameof(NotesFixed),
            nameof(UpdatePlan), nameof(ShowLastUpdate), nameof(LastUpdateTone), nameof(LastUpdateText), nameof(QuietRule)
        })
        {
            OnPropertyChanged(property);
        }

        // Polling runs exactly while the state is "downloading". As soon as a tick returns any
        // other state, this branch stops the poll.
        if (status.State == "downloading")
            StartUpdatePoll();
        else
            StopUpdatePoll();
    }

    /// <summary>While the store server downloads, ask it how far it has got.</summary>
    private void StartUpdatePoll()
    {
        // ShowUpdates calls this on every downloading tick, so this guard keeps a second timer
        // from being created.
        if (_updatePoll is not null)
            return;

        // A DispatcherTimer ticks on the UI thread, so ShowUpdates sets bound properties from that
        // thread.
        _updatePoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Each tick runs through Background.RunAsync under its label. API errors and an
        // unreachable store stop the poll; other exceptions are left to Background.RunAsync.
        _updatePoll.Tick += async (_, _) => await Background.RunAsync(async () =>
        {
            try
            {
                ShowUpdates(await _api.UpdateStatusAsync());
            }
            catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
            {
                StopUpdatePoll();
            }
        }, "background: update download");

        _updatePoll.Start();
    }

    private void StopUpdatePoll()
    {
        // The field is cleared after stopping so that the next StartUpdatePoll builds a fresh
        // timer instead of returning early.
        _updatePoll?.Stop();
        _updatePoll = null;
    }

    // ----------------------------------------------------------------------
    // Shared save behaviour

    private async Task<bool> Save(Func<Task> save, Action<ErrorBag> errors)
    {
        // IsBusy is reset in finally on every path. The method returns true only when the save
        // delegate completes, and InheritanceMayHaveChanged runs only in that case.
        try
        {
            IsBusy = true;
            await save();
            InheritanceMayHaveChanged();
            return true;
        }
        catch (ApiException ex) when (ex.Error.Details.Count > 0 && ex.Code == "validation.failed")
        {
            // The filtered clause comes before the general ApiException clause, so a validation
            // failure that carries details goes to the field errors callback. Any other API error
            // goes to a plain toast.
            errors(ErrorBag.From(ex.Error.Details));
            Shell.Notify(ex.Message, ToastKind.Warning);
            return false;
        }
        catch (ApiException ex)
        {
            // Server-side failures (status 500 and above) show as errors, and the rest as
            // warnings. The error code is passed along with the toast.
            Shell.Notify(ex.Message, ex.Status >= 500 ? ToastKind.Error : ToastKind.Warning, ex.Code);
            return false;
        }
        catch (StoreUnreachableException)
        {
            // Marks the shell as unreachable besides telling the user nothing was saved.
            Shell.StoreReachable = false;
            Shell.Notify("The store server is not answering. Nothing was saved.", ToastKind.Error);
            return false;
        }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Null or whitespace-only text becomes null, and anything else is trimmed, so "  ab " becomes
    /// "ab".
    /// </summary>
    private static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ----------------------------------------------------------------------
    // Business day

    public IReadOnlyList<ChoiceOption> CutoffChoices { get; }

    /// <summary>
    /// The section can be edited only when the store session carries business day settings.
    /// </summary>
    public bool CanChangeBusinessDay => _session.Store.BusinessDay is not null;

    public string BusinessDayNote
    {
        get
        {
            // A missing cutoff and "00:00" both mean the day changes at midnight.
            if (Cutoff?.Value is not { } cut || cut == "00:00")
                return "The business day changes at midnight, as before.";

            // For a cutoff of "04:00", MinutesOf gives 240, and the example time is TimeOf(210),
            // half an hour before the cutoff.
            var cutMinutes = BusinessDaySettingsDto.MinutesOf(cut)!.Value;
            return $"A bill made at {BusinessDaySettingsDto.TimeOf(cutMinutes - 30)} on the 2nd belongs to the 1st: " +
                   $"its shift, its number's month, the day's totals and reports, and PriveLio Cloud's daily figures " +
                   $"all count it on the 1st. The 2nd starts at {cut}. It can be changed between 12:00 noon " +
                   $"and midnight, when the date is the same either way.";
        }
    }

    public void FillBusinessDay(BusinessDaySettingsDto day)
    {
        // A cutoff that is not in the choices is kept as its own option, with the same value and
        // label, so it still shows and saves back unchanged.
        Cutoff = CutoffChoices.FirstOrDefault(c => c.Value == day.Cutoff) ?? new ChoiceOption(day.Cutoff, day.Cutoff);
        // The version is sent back with the save request.
        _businessDayVersion = day.Version;
        BusinessDayErrors = ErrorBag.Empty;
    }

    /// <summary>
    /// A null cutoff is saved as "00:00". After saving, the message reads as midnight when
    /// CutoffMinutes is 0.
    /// </summary>
    [RelayCommand]
    private Task SaveBusinessDayAsync() => SaveSectionAsync(
        "Business day",
        () => _api.SaveBusinessDaySettingsAsync(new SaveBusinessDaySettingsRequest(
            Cutoff?.Value ?? "00:00", _businessDayVersion)),
        bag => BusinessDayErrors = bag,
        _api.BusinessDaySettingsAsync,
        FillBusinessDay,
        saved => saved.CutoffMinutes == 0
            ? "Saved: the business day changes at midnight."
            : "Saved: the business day changes at " + saved.Cutoff + ".");

    // ----------------------------------------------------------------------
    // Printed documents

    public IReadOnlyList<ChoiceOption> DocumentLanguageChoices { get; }
    public IReadOnlyList<ChoiceOption> DocumentDateChoices { get; }
    public IReadOnlyList<ChoiceOption> DocumentGroupingChoices { get; }

    public bool CanChangeDocuments => _session.Store.Documents is not null;

    /// <summary>
    /// A sample line in the documents' own shape, so the choices can be seen
    /// rather than read about. Built with the same type the documents are
    /// built with.
    /// </summary>
    public string DocumentSample
    {
        get
        {
            // Unset choices fall back to the same defaults that DocumentsRequest sends.
            var words = new DocumentWords(
                DocumentLanguage?.Value,
                new DocumentFormat(DocumentDate?.Value ?? "dd-MM-yyyy",
                                   DocumentGrouping?.Value ?? "western"));

            // Each label is followed by a left-to-right mark to keep label and value in order. A
            // fixed date and the amount 1,234,567 make the date format and digit grouping visible.
            return $"{words[ReceiptText.Date]}{"\u200E"}  {words.Date(new DateOnly(2026, 9, 26))}   ·   " +
                   $"{words[DocumentText.Total]}{"\u200E"}  {words.Rs(1_234_567)}";
        }
    }

    public void FillDocuments(DocumentSettingsDto documents)
    {
        // Unknown server values fall back to the first choice, so each choice list must be
        // non-empty. This differs from the cutoff, where an unknown value is kept.
        DocumentLanguage = DocumentLanguageChoices.FirstOrDefault(c => c.Value == documents.Language)
                           ?? DocumentLanguageChoices[0];
        DocumentDate = DocumentDateChoices.FirstOrDefault(c => c.Value == documents.DateFormat)
                       ?? DocumentDateChoices[0];
        DocumentGrouping = DocumentGroupingChoices.FirstOrDefault(c => c.Value == documents.NumberGrouping)
                           ?? DocumentGroupingChoices[0];
        _documentsVersion = documents.Version;
        DocumentErrors = ErrorBag.Empty;
    }

    /// <summary>
    /// The defaults here match the ones DocumentSample uses when a choice is unset.
    /// </summary>
    public SaveDocumentSettingsRequest DocumentsRequest() => new(
        DocumentLanguage?.Value ?? "en",
        DocumentDate?.Value ?? "dd-MM-yyyy",
        DocumentGrouping?.Value ?? "western",
        _documentsVersion);

    [RelayCommand]
    private Task SaveDocumentsAsync() => SaveSectionAsync(
        "Printed documents",
        () => _api.SaveDocumentSettingsAsync(DocumentsRequest()),
        bag => DocumentErrors = bag,
        _api.DocumentSettingsAsync,
        FillDocuments,
        _ => "Saved: A4 invoices, statements and reports print this way from now on, on every PC.");

    // ----------------------------------------------------------------------
    // Opening hours

    public ObservableCollection<OpeningDayRow> OpeningDays { get; } = [];

    public bool CanChangeOpeningHours => _session.Store.OpeningHours is not null;

    public string OpeningHoursNote
    {
        get
        {
            // When hours are switched off, the rows are ignored entirely.
            if (!HoursSet)
                return "No opening hours are set: none are shown, and nothing is said when a shift opens.";

            // The rows are put into a DTO only to reuse Summary. The summary appears only when
            // Validate finds no errors, so half-typed times never produce one.
            var hours = new OpeningHoursDto(true, OpeningDays.Select(d => d.ToDto()).ToList(), 0);
            var ok = OpeningHoursDto.Validate(true, hours.Days).Count == 0;

            return (ok ? hours.Summary() + ". " : string.Empty) +
                   "A shift opened more than an hour outside them gets a gentle notice; nothing is ever refused. " +
                   "PriveLio Cloud shows them with the branch's details.";
        }
    }

    public void FillOpeningHours(OpeningHoursDto hours)
    {
        HoursSet = hours.Set;
        OpeningDays.Clear();

        // One row is added per DayKeys entry, in that order. A day the server did not send gets
        // 09:00–22:00, and its second argument is true only for "sun" when no hours are set.
        foreach (var key in OpeningHoursDto.DayKeys)
        {
            var day = hours.Days.FirstOrDefault(d => d.Day == key)
                      ?? new OpeningDayDto(key, key == "sun" && !hours.Set, "09:00", "22:00");
            // Each row gets a callback, so editing a row refreshes the note.
            OpeningDays.Add(new OpeningDayRow(day, () => OnPropertyChanged(nameof(OpeningHoursNote))));
        }

        _openingHoursVersion = hours.Version;
        OpeningHoursErrors = ErrorBag.Empty;
        // Clearing and refilling the rows raises no notice for the note, so it is raised here.
        OnPropertyChanged(nameof(OpeningHoursNote));
    }

    /// <summary>
    /// Checks the rows locally. The days list is sent only when hours are set; otherwise it is
    /// null.
    /// </summary>
    public (SaveOpeningHoursRequest? Request, ErrorBag Errors) OpeningHoursRequest()
    {
        var days = OpeningDays.Select(d => d.ToDto()).ToList();
        var errors = OpeningHoursDto.Validate(HoursSet, days);
        return errors.Count > 0
            ? (null, new ErrorBag(errors))
            : (new SaveOpeningHoursRequest(HoursSet, HoursSet ? days : null, _openingHoursVersion),
               ErrorBag.Empty);
    }

    [RelayCommand]
    private Task SaveOpeningHoursAsync()
    {
        // Local errors are shown without calling the API.
        var (request, errors) = OpeningHoursRequest();
        if (request is null)
        {
            OpeningHoursErrors = errors;
            return Task.CompletedTask;
        }

        return SaveSectionAsync(
            "Opening hours",
            () => _api.SaveOpeningHoursAsync(request),
            bag => OpeningHoursErrors = bag,
            _api.OpeningHoursAsync,
            FillOpeningHours,
            saved => saved.Set ? "Opening hours saved: " + saved.Summary() + "." : "Opening hours cleared.");
    }

    // ----------------------------------------------------------------------
    // Suppliers and purchases

    public bool IsBuying => Section.Key == "buying";

    public IReadOnlyList<ChoiceOption> SupplierTenderChoices { get; }

    public bool CanChangeBuying => _session.Store.Buying is not null;

    /// <summary>
    /// The inverse of LandedByQuantity, so a second radio button can bind to the other choice.
    /// </summary>
    public bool LandedByValue
    {
        get => !LandedByQuantity;
        set => LandedByQuantity = !value;
    }

    /// <summary>
    /// Each radio setter acts only on true. A radio button that is being unchecked sets false, and
    /// this keeps it from overwriting the choice just made.
    /// </summary>
    public bool ReturnLimitOn => ReturnLimit != "off";

    public bool ReturnLimitOff
    {
        get => ReturnLimit == "off";
        set
        {
            if (value)
                ReturnLimit = "off";
        }
    }

    public bool ReturnLimitWarn
    {
        get => ReturnLimit == "warn";
        set
        {
            if (value)
                ReturnLimit = "warn";
        }
    }

    public bool ReturnLimitBlock
    {
        get => ReturnLimit == "block";
        set
        {
            if (value)
                ReturnLimit = "block";
        }
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, after trimming. " 30 " gives 30, while "-5", "1,000"
    /// and values too large for int give null.
    /// </summary>
    private static int? WholeNumber(string text) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

    public string BuyingNote
    {
        get
        {
            var credit = WholeNumber(SupplierCreditDays) is { } days
                ? $"A new supplier starts with {days} credit days"
                : "A new supplier starts without credit days";

            // An empty tender value is described as cash.
            var tender = string.IsNullOrEmpty(SupplierTender?.Value)
                ? "supplier payments start at cash"
                : "supplier payments start at " + SupplierTender.Label;

            var landed = LandedByQuantity
                ? "Freight, loading and other charges on a purchase go into the items' cost by quantity: " +
                  "every unit received, free goods too, takes an equal share"
                : "Freight, loading and other charges on a purchase go into the items' cost by value: " +
                  "each line in proportion to what the supplier charged for it";

            var approval = ReturnApproval
                ? " Every return to a supplier needs a manager: owners and managers send it; anyone else asks " +
                  "a manager to approve it with their PIN."
                : string.Empty;

            // Any ReturnLimit value other than "warn" or "block" is described as off. When the
            // days text does not parse, the note asks for the days.
            var limit = ReturnLimit switch
            {
                "warn" => WholeNumber(ReturnLimitDays) is { } w
                    ? $" Goods received more than {w} days ago get a warning before they go back."
                    : " Enter the days.",
                "block" => WholeNumber(ReturnLimitDays) is { } b
                    ? $" Goods received more than {b} days ago cannot go back."
                    : " Enter the days.",
                _ => " Only the supplier's own return window is looked at, as before."
            };

            return $"{credit}; {tender}. {landed} (the purchase can choose the other way).{approval}{limit}";
        }
    }

    public void FillBuying(BuyingSettingsDto buying)
    {
        // A null credit day count shows as an empty field.
        SupplierCreditDays = buying.SupplierCreditDays?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        SupplierTender = SupplierTenderChoices.FirstOrDefault(c =>
            c.Value == (buying.SupplierPaymentTender ?? string.Empty)) ?? SupplierTenderChoices[0];

        LandedByQuantity = buying.LandedCostMethod == "quantity";
        ReturnApproval = buying.ReturnApproval;
        // Values outside ReturnLimitChoices become "off". The days field defaults to 30 when the
        // server sends none.
        ReturnLimit = BuyingSettingsDto.ReturnLimitChoices.Contains(buying.ReturnLimit)
            ? buying.ReturnLimit
            : "off";
        ReturnLimitDays = (buying.ReturnLimitDays ?? 30).ToString(CultureInfo.InvariantCulture);

        _buyingVersion = buying.Version;
        BuyingErrors = ErrorBag.Empty;
    }

    public (SaveBuyingSettingsRequest? Request, ErrorBag Errors) BuyingRequest()
    {
        // Errors are keyed by the request's field names so they can attach to the right inputs.
        var errors = new Dictionary<string, string>();

        int? credit = null;
        // A blank credit field is allowed and means none. Text that is not blank but does not
        // parse is an error.
        if (!string.IsNullOrWhiteSpace(SupplierCreditDays))
        {
            credit = WholeNumber(SupplierCreditDays);
            if (credit is null)
                errors["supplierCreditDays"] = "Enter a number of days, or leave it blank for none.";
        }

        int? limitDays = null;
        // Days are parsed only while a limit is on. With the limit off, limitDays stays null even
        // if the field holds text.
        if (ReturnLimitOn)
        {
            limitDays = WholeNumber(ReturnLimitDays);
            if (limitDays is null)
                errors["returnLimitDays"] = "Enter a number of days, e.g. 30.";
        }

        return errors.Count > 0
            ? (null, new ErrorBag(errors))
            : (new SaveBuyingSettingsRequest(
                   credit,
                   string.IsNullOrEmpty(SupplierTender?.Value) ? null : SupplierTender!.Value,
                   LandedByQuantity ? "quantity" : "value",
                   ReturnApproval,
                   ReturnLimit,
                   limitDays,
                   _buyingVersion),
               ErrorBag.Empty);
    }

    [RelayCommand]
    private Task SaveBuyingAsync()
    {
        // Invalid input stops here with field errors, before any API call.
        var (request, errors) = BuyingRequest();
        if (request is null)
        {
            BuyingErrors = errors;
            return Task.CompletedTask;
        }

        return SaveSectionAsync(
            "Suppliers and purchases",
            () => _api.SaveBuyingSettingsAsync(request),
            bag => BuyingErrors = bag,
            _api.BuyingSettingsAsync,
            FillBuying,
            _ => "Saved: new suppliers, purchases and returns follow these rules from now on.");
    }
}
