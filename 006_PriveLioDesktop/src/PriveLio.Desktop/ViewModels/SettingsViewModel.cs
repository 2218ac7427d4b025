using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;
using Microsoft.Win32;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The admin's settings — shop details, counter, receipts, FBR POS reporting and users.</summary>
public sealed partial class SettingsViewModel : PageViewModel
{
    public override string Subtitle =>
        "Shop, selling & payments, printing & devices, staff & security, system";

    // Every setting belongs to one of these sections. The switcher is built from this list, and
    // which part of the page is shown is decided by the section's own key — so a section need not
    // do anything else to be shown or hidden.
    public IReadOnlyList<SettingsSection> Sections { get; }

    /// <summary>Weighing scales: which line a till's scale drives, and which counters have one at
    /// all. Not fetched from the store — the settings live on the till — so it outlives a reload.</summary>
    public ScaleSettingsViewModel Scales { get; }

    public bool IsScales => Section.Key == "scales";
    public bool IsSystem => Section.Key == "system";
    public bool IsBusiness => Section.Key == "business";
    public bool IsReceipts => Section.Key == "receipts";
    public bool IsPrinter => Section.Key == "printer";
    public bool IsFbr => Section.Key == "fbr";

    public bool CanConfigure => _session.Can("store.configure");

    public override async Task LoadAsync()
    {
        Printers.Refresh();

        // Bring the held logo up to date before showing it.
        await ReceiptLogos.RefreshAsync(_api, _session);
        ShowSavedLogo();

        if (!CanConfigure)
        {
            return;                                        // a cashier sees only the parts they use
        }

        await RunAsync(async () =>
        {
            var business = await _api.BusinessProfileAsync();
            var receipt = await _api.ReceiptSettingsAsync();
            var fbr = await _api.FbrPosAsync();
            _loading = true;
            FillBusiness(business);
            FillReceipt(receipt);
            FillFbr(fbr);
            _loading = false;
            RefreshPreview();
        });

        if (IsBusiness)
        {
            await LoadProductsBuyingAndBusinessAsync("business");
        }

        await LoadInheritanceAsync();
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!_loading && e.PropertyName is not null && PreviewInputs.Contains(e.PropertyName))
        {
            RefreshPreview();
            Printers?.ShopReceiptChanged();
        }
    }

    [RelayCommand]
    private async Task SaveBusinessAsync()
    {
        BusinessErrors = ErrorBag.Empty;
        BusinessProfileDto? saved = null;
        var ok = await Save(async () => saved = await _api.SaveBusinessProfileAsync(new SaveBusinessProfileRequest(
            ShopName, LegalName, Phone, Email, Address, City, Ntn, _profileVersion)),
            bag => BusinessErrors = bag);

        if (ok && saved is not null)
        {
            FillBusiness(saved);
            await Shell.RefreshStatusAsync();              // the title bar's shop name
            Shell.Notify("Business details saved. Receipts use them from now on.", ToastKind.Success);
        }
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Receipt layout
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Receipt paper widths a shop uses, with the character count the layout derives.</summary>
    public IReadOnlyList<NumberChoice> PaperWidths { get; }

    /// <summary>Characters per line a thermal driver prints, per paper width ("auto" infers it).</summary>
    public IReadOnlyList<NumberChoice> CharsChoices { get; }

    public IReadOnlyList<int> CopyChoices { get; }

    public IReadOnlyList<int> FeedChoices { get; }

    public IReadOnlyList<ChoiceOption> RoundingChoices { get; }

    /// <summary>The language receipts use for their words — the same "This sale is a return" reads one
    /// way in English and another in Urdu. Only wording: the printer's own characters are its business.
    /// </summary>
    public IReadOnlyList<ChoiceOption> LanguageChoices { get; }

    /// <summary>Which name an item row shows — its Urdu description, its English one, or both.</summary>
    public IReadOnlyList<ChoiceOption> ItemNameChoices { get; }

    public IReadOnlyList<ChoiceOption> FontSizeChoices { get; }

    /// <summary>Receipts in Urdu need an image on a thermal printer: the printer's own fonts and
    /// driver pages cannot set Urdu's cursive joining. Said to the admin before they save, not
    /// discovered at the counter.</summary>
    public bool UsesUrdu => Language?.Value != "en" || ItemNames?.Value != "english";

    public bool HasLogo => LogoPicture is not null;

    public string LogoCaption => _logoImage switch
    {
        null => "No logo chosen.",

        // Not saved yet: the admin still decides whether the shop has one, and which picture.
        { } _ when _logoToSave is not null =>
            $"Chosen, {_logoImage.Width} × {_logoImage.Height} pixels. Save the receipt settings to keep it.",

        { } image => $"Saved logo, {image.Width} × {image.Height} pixels.",
    };

    /// <summary>Whether the store understands the newer receipt fields (language, item names, font size
    /// and logo): a store that sends labels does.</summary>
    public bool ReceiptLooksSupported => _session.Store.Labels is not null;

    [RelayCommand]
    private void ChooseLogo()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Choose the shop's logo",
            Filter = "PNG or JPG image|*.png;*.jpg;*.jpeg",
        };

        if (dialog.ShowDialog() == true)
        {
            UseLogoFile(dialog.FileName);
        }
    }

    /// <summary>Loads the chosen image and holds it only in this form. It is not sent until Save, so a
    /// chosen-but-unsaved logo changes nothing on any till.</summary>
    public void UseLogoFile(string path)
    {
        var loaded = LogoFiles.Load(path, out var why);
        if (loaded is not (var bytes, var image))
        {
            ReceiptErrors = new ErrorBag(new Dictionary<string, string>
            {
                ["logo"] = why ?? "That image could not be used.",
            });
            return;
        }

        ReceiptErrors = ErrorBag.Empty;
        _logoImage = image;
        _logoToSave = Convert.ToBase64String(bytes);
        LogoPicture = ReceiptImages.From(image);
        OnPropertyChanged(nameof(LogoCaption));
        ShowLogo = true;
        RefreshPreview();
    }

    [RelayCommand]
    private void RemoveLogo()
    {
        _logoImage = null;
        _logoToSave = string.Empty;                        // an empty string is how the server hears "remove it"
        LogoPicture = null;
        OnPropertyChanged(nameof(LogoCaption));
        ShowLogo = false;
        RefreshPreview();
    }

    private void ShowSavedLogo()
    {
        if (_logoToSave is not null)
        {
            return;                                        // keep the picture being chosen, not the saved one
        }

        _logoImage = _session.Logo?.Image;
        LogoPicture = _logoImage is null ? null : ReceiptImages.From(_logoImage);
        OnPropertyChanged(nameof(LogoCaption));
    }

    [RelayCommand]
    private async Task SaveReceiptAsync()
    {
        ReceiptErrors = ErrorBag.Empty;
        ReceiptSettingsDto? saved = null;
        var request = FormReceipt();

        // The newer fields are only sent to a store that knows them; an older store gets none of
        // them, and the rest of the layout still saves.
        var newer = ReceiptLooksSupported;
        var sentLogo = newer ? _logoToSave : null;
        var sentImage = _logoImage;

        var ok = await Save(async () => saved = await _api.SaveReceiptSettingsAsync(new SaveReceiptSettingsRequest(
            request.PaperWidthMm, request.CharsPerLine, request.Copies, request.FeedLines,
            request.AutoPrint, request.AutoCut, request.OpenDrawer,
            request.HeaderNote, request.Footer,
            request.ShowCashier, request.ShowCustomer, request.ShowSavings, request.ShowBarcode, request.ShowNtn,
            _profileVersion,
            request.Rounding, request.ReturnPolicy ?? string.Empty, request.ShowCustomerBalance,
            newer ? request.Language : null, newer ? request.ItemNames : null, newer ? request.FontSize : null,
            newer ? (bool?)ShowLogo : null, newer ? _logoToSave : null)),
            bag => ReceiptErrors = bag);

        if (ok && saved is not null)
        {
            _logoToSave = null;

            // Hold the very bytes that went out, but only when they hash to what the store saved.
            if (saved.Logo is null)
            {
                _session.Logo = null;
            }
            else if (!string.IsNullOrEmpty(sentLogo) && sentImage is not null)
            {
                var bytes = Convert.FromBase64String(sentLogo);
                if (ReceiptLogoRules.Hash(bytes) == saved.Logo.Hash)
                {
                    _session.Logo = new HeldLogo(saved.Logo.Hash, bytes, sentImage);
                }
            }

            _session.Store = _session.Store with { Receipt = saved };

            _loading = true;
            FillReceipt(saved);
            _loading = false;
            await Shell.RefreshStatusAsync();
            ShowSavedLogo();
            RefreshPreview();
            Shell.Notify("Receipt settings saved. Every till uses them for its next receipt.", ToastKind.Success);
        }
    }

    private ReceiptSettingsDto FormReceipt() => new(
        PaperWidth!.Value,
        CharsPerLine!.Value,
        Copies,
        FeedLines,
        AutoPrint,
        AutoCut,
        OpenDrawer,
        string.IsNullOrWhiteSpace(HeaderNote) ? null : HeaderNote.Trim(),
        string.IsNullOrWhiteSpace(Footer) ? null : Footer.Trim(),
        ShowCashier,
        ShowCustomer,
        ShowSavings,
        ShowBarcode,
        ShowNtn,
        _profileVersion,
        Rounding?.Value ?? "none",
        string.IsNullOrWhiteSpace(ReturnPolicy) ? null : ReturnPolicy.Trim(),
        ShowCustomerBalance,
        Language?.Value ?? "en",
        ItemNames?.Value ?? "english",
        FontSize?.Value ?? "normal",
        ShowLogo && _logoImage is not null,
        _logoImage is null
            ? null
            : new ReceiptLogoInfoDto(_session.ShopReceipt.Logo?.Hash ?? "unsaved", _logoImage.Width, _logoImage.Height));

    // Re-running the render is cheap (a few hundred characters), so the preview is recomputed whole
    // on every change rather than patched piecemeal — it cannot drift out of sync with the layout.
    private void RefreshPreview()
    {
        if (PaperWidth is null || CharsPerLine is null)
        {
            return;                                        // before the receipt settings are first loaded
        }

        var r = FormReceipt();
        var store = _session.Store with
        {
            Receipt = r,
            ReceiptHeader = ShopName.Trim(),
            Address = Blank(Address),
            Phone = Blank(Phone),
            Business = (_session.Store.Business ?? new BusinessProfileDto(_session.Store.BusinessName,
                    null, null, null, null, null, null, null, 0))
                with { Ntn = Blank(Ntn) },
        };

        var columns = ReceiptLayout.Columns(r);
        var document = ReceiptBuilder.ForSale(ReceiptBuilder.SampleSale(store, DateTime.UtcNow), store, 0) with
        {
            Logo = _logoImage,
        };
        Preview = ReceiptLayout.WithPaperEnd(TextReceiptRenderer.Render(document, columns), r);
        PreviewCaption = $"{r.PaperWidthMm} mm · {columns} characters per line"
            + (r.Copies > 1 ? $" · {r.Copies} copies" : string.Empty)
            + (r.LargeText ? " · large text" : string.Empty)
            + (UsesUrdu ? " · printed as an image on ESC/POS printers" : string.Empty);
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Counter / diagnostics
    // ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Counters the cashier can pick for this PC.</summary>
    public IReadOnlyList<CounterDto> Counters => _session.Store.Counters;

    // The diagnostics export is a management action, not something any cashier needs. Saving a
    // counter stays with the cashier: choosing which desk this PC sits at is never blocked.
    public bool CanExportDiagnostics => CanConfigure;

    [RelayCommand]
    private void SaveCounter()
    {
        if (Counter is null || Counter.Id == _session.Counter.Id)
        {
            Shell.Notify($"This PC already bills on {_session.Counter.Name}.", ToastKind.Info);
            return;
        }

        _terminal.CounterId = Counter.Id;
        _session.Counter = Counter;
        _terminal.Save();
        _ = Shell.RefreshStatusAsync();
        Shell.Notify($"This PC now bills on {Counter.Name}.", ToastKind.Success);
    }

    [RelayCommand]
    private async Task ExportDiagnosticsAsync()
    {
        var dialog = new SaveFileDialog
        {
            FileName = $"privelio-diagnostics-{DateTime.Now:yyyyMMdd-HHmm}.zip",
            Filter = "Zip file|*.zip",
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        DiagnosticsDto? store = null;
        if (!await RunAsync(async () => store = await _api.DiagnosticsAsync()) || store is null)
        {
            return;
        }

        await RunAsync(async () =>
        {
            await using var file = File.Create(dialog.FileName);
            using var zip = new ZipArchive(file, ZipArchiveMode.Create);

            await WriteAsync("store.json", JsonSerializer.Serialize(store, ApiJson.Options));

            var till = new
            {
                MachineName = Environment.MachineName,
                StoreUrl = _terminal.StoreUrl,
                TokenProtected = _terminal.DeviceTokenProtected is not null,
                PinnedFingerprint = _terminal.PinnedFingerprint,
                PrinterName = _terminal.PrinterName,
                PrintMode = _terminal.PrintMode.ToString(),
                ReceiptSettings = _session.ShopReceipt,
                Printing = _terminal.Printing,
                Scale = _terminal.Scale,
                Version = typeof(SettingsViewModel).Assembly.GetName().Version?.ToString(),
            };
            await WriteAsync("till.json", JsonSerializer.Serialize(till, new JsonSerializerOptions
            {
                WriteIndented = true,
            }));

            var crashes = _crashes.Pending();
            if (crashes is { Count: > 0 })
            {
                await WriteAsync("this-pc-crash-reports.json", JsonSerializer.Serialize(crashes, ApiJson.Options));
            }

            var log = Path.Combine(TerminalSettings.Folder, "logs", "desktop.log");
            if (File.Exists(log))
            {
                var text = await File.ReadAllTextAsync(log);
                await WriteAsync("desktop.log", text.Length > 200_000 ? text[^200_000..] : text);
            }

            async Task WriteAsync(string name, string content)
            {
                var entry = zip.CreateEntry(name, CompressionLevel.Optimal);
                await using var stream = entry.Open();
                var bytes = Encoding.UTF8.GetBytes(content);
                await stream.WriteAsync(bytes);
            }
        }, "Diagnostics saved. They hold no customer names, amounts, passwords or keys.");
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // FBR POS
    // ─────────────────────────────────────────────────────────────────────────────
    public IReadOnlyList<ChoiceOption> FbrConnections { get; }

    public IReadOnlyList<ChoiceOption> FbrEnvironments { get; }

    /// <summary>Whether FBR POS reporting goes online rather than through the fiscal component.</summary>
    public bool FbrIsOnline => FbrConnection?.Value != "fiscal_component";

    public string FbrPosIdLabel => $"FBR POS ID for {_session.Store.BranchName}";

    [RelayCommand]
    private async Task SaveFbrAsync()
    {
        FbrErrors = ErrorBag.Empty;
        FbrPosSettingsDto? saved = null;
        var ok = await Save(async () => saved = await _api.SaveFbrPosAsync(new SaveFbrPosSettingsRequest(
            FbrEnabled, FbrConnection.Value, FbrEnvironment.Value,
            FbrPosId,
            string.IsNullOrWhiteSpace(FbrToken) ? null : FbrToken.Trim(),
            FbrNtn, FbrStrn, FbrPosFee, FbrPct, _fbrVersion)),
            bag => FbrErrors = bag);

        if (ok && saved is not null)
        {
            FillFbr(saved);
            await Shell.RefreshStatusAsync();              // the title bar's FBR badge
            Shell.Notify(
                saved.Enabled
                    ? saved.Environment == "sandbox" && saved.Connection == "online"
                        ? "FBR POS reporting is on, to FBR's sandbox (testing)."
                        : "FBR POS reporting is on."
                    : "FBR POS reporting is off.",
                ToastKind.Success);
        }
    }

    /// <summary>Fills the form from the store details this till already holds, for someone who cannot
    /// load the settings themselves.</summary>
    private void FillFromStore(StoreInfoDto store)
    {
        FillBusiness(store.Business ?? new BusinessProfileDto(store.BusinessName, store.ReceiptHeader, null,
            store.Phone, null, store.Address, null, null, 0));
        FillReceipt(store.Receipt ?? ReceiptSettingsDto.Default);
        FillFbr(new FbrPosSettingsDto(false, "online", "sandbox", null, false,
            null, null, false, null, 0,
            "Only an owner or manager can see and change the FBR POS settings."));
    }

    private void FillBusiness(BusinessProfileDto b)
    {
        BusinessName = b.BusinessName;
        ShopName = b.ShopName ?? string.Empty;
        LegalName = b.LegalName ?? string.Empty;
        Phone = b.Phone ?? string.Empty;
        Email = b.Email ?? string.Empty;
        Address = b.Address ?? string.Empty;
        City = b.City ?? string.Empty;
        Ntn = b.Ntn ?? string.Empty;
        _profileVersion = b.Version;
    }

    private void FillReceipt(ReceiptSettingsDto r)
    {
        PaperWidth = PaperWidths.FirstOrDefault(w => w.Value == r.PaperWidthMm) ?? PaperWidths[0];
        CharsPerLine = CharsChoices.FirstOrDefault(c => c.Value == r.CharsPerLine) ?? CharsChoices[0];
        Copies = Math.Clamp(r.Copies, 1, 3);
        FeedLines = Math.Clamp(r.FeedLines, 0, 10);
        AutoPrint = r.AutoPrint;
        AutoCut = r.AutoCut;
        OpenDrawer = r.OpenDrawer;
        HeaderNote = r.HeaderNote ?? string.Empty;
        Footer = r.Footer ?? string.Empty;
        ShowCashier = r.ShowCashier;
        ShowCustomer = r.ShowCustomer;
        ShowSavings = r.ShowSavings;
        ShowBarcode = r.ShowBarcode;
        ShowNtn = r.ShowNtn;
        Rounding = RoundingChoices.FirstOrDefault(c => c.Value == r.Rounding) ?? RoundingChoices[0];
        ReturnPolicy = r.ReturnPolicy ?? string.Empty;
        ShowCustomerBalance = r.ShowCustomerBalance;
        Language = LanguageChoices.FirstOrDefault(c => c.Value == r.Language) ?? LanguageChoices[0];
        ItemNames = ItemNameChoices.FirstOrDefault(c => c.Value == r.ItemNames) ?? ItemNameChoices[0];
        FontSize = FontSizeChoices.FirstOrDefault(c => c.Value == r.FontSize) ?? FontSizeChoices[0];
        ShowLogo = r.ShowLogo;
        if (r.Version > 0)
        {
            _profileVersion = r.Version;            // the settings write's own OCC token
        }
    }

    private void FillFbr(FbrPosSettingsDto f)
    {
        FbrEnabled = f.Enabled;
        FbrConnection = FbrConnections.FirstOrDefault(c => c.Value == f.Connection) ?? FbrConnections[0];
        FbrEnvironment = FbrEnvironments.FirstOrDefault(e => e.Value == f.Environment) ?? FbrEnvironments[0];
        FbrPosId = f.PosId ?? string.Empty;
        FbrToken = string.Empty;                    // the secret is never echoed: blank keeps it
        FbrTokenHint = f.HasToken ? "Saved. Leave blank to keep it." : "Paste the token FBR gave for this POS";
        FbrNtn = f.Ntn ?? string.Empty;
        FbrStrn = f.Strn ?? string.Empty;
        FbrPosFee = f.PosFee;
        FbrPct = f.DefaultPctCode ?? string.Empty;
        FbrExplanation = f.Explanation;
        _fbrVersion = f.Version;
    }

    // ─────────────────────────────────────────────────────────────────────────────
    // Updates
    // ─────────────────────────────────────────────────────────────────────────────

    public string AppVersion => Installation.AppVersion;

    /// <summary>This terminal's role in the store. Told here rather than only in the installer, so a
    /// manager can tell an installed copy from a development one.</summary>
    public string InstallRole => Installation.InstallType switch
    {
        "store" => "Store PC: the main computer. The store server runs here as a Windows service and keeps the shop's data.",
        "till" => "Extra till: bills through the store PC over the shop network. No shop data is kept here.",
        "pending" => "Installed, not set up yet as the store PC or an extra till: PriveLio asks when it opens.",
        _ => "Not installed by the PriveLio installer (a development build). Updates install only on installed PCs.",
    };

    public bool StoreServerIsHere => _api.BaseAddress.IsLoopback;

    public bool StoreServerIsElsewhere => !StoreServerIsHere;

    public string TillUpdateNote =>
        "Tills on other PCs update from this PC: once the store PC runs a new version, each till shows "
        + "\"Update to … from the store PC\" and installs it in about a minute, after checking PriveLio's "
        + "signature itself. The till keeps its pairing, printer and the bill on screen. A till installed "
        + "before this version, or a store PC installed by hand, needs the installer from privelio.example/download "
        + "once (choose Extra till).";

    /// <summary>The radios read either way round, so one switch can drive them both.</summary>
    public bool UpdateManual
    {
        get => !UpdateAutomatic;
        set => UpdateAutomatic = !value;
    }

    public string QuietRule =>
        "Only when no shift is open and no bill has changed on any till for "
        + $"{Updates?.Settings?.QuietMinutes ?? UpdateSettingsDto.Default.QuietMinutes} minutes, "
        + "after a backup. If the new version does not start, the previous one is put back with the data as it was.";

    public string? UpdatePlan => Updates?.Plan;

    public bool ShowLastUpdate => Updates?.Last is { } last
        && DateTime.UtcNow - last.AtUtc < TimeSpan.FromDays(14);

    public string LastUpdateTone => Updates?.Last?.Outcome == "installed" ? "success" : "danger";

    public string LastUpdateText => Updates?.Last is { } last
        ? last.Outcome == "installed"
            ? $"PriveLio {last.To} was installed {last.AtUtc.ToLocalTime():dd-MM-yyyy h:mm tt}"
                + (last.Automatic ? ", automatically at night" : string.Empty) + "."
            : last.Outcome == "rolled_back" ? last.Message ?? $"The update to {last.To} was undone."
            : last.Message ?? $"The update to {last.To} did not install."
        : string.Empty;

    [RelayCommand]
    private async Task SaveUpdateSettingsAsync()
    {
        UpdateErrors = ErrorBag.Empty;
        UpdateStatusDto? saved = null;

        var ok = await Save(
            async () => saved = await _api.SaveUpdateSettingsAsync(new SaveUpdateSettingsRequest(
                UpdateAutomatic ? "night" : "manual",
                UpdateWindowStart, UpdateWindowEnd, _updateSettingsVersion)),
            bag => UpdateErrors = bag);

        if (ok && saved is not null)
        {
            ShowUpdates(saved, true);
            Shell.Notify(UpdateAutomatic
                ? $"Saved: updates install by themselves between {UpdateWindowStart} and {UpdateWindowEnd}, at a quiet moment."
                : "Saved: updates install only when someone chooses Install.", ToastKind.Success);
        }
    }

    private async Task LoadSystemAsync()
    {
        // The store PC's version — the one number a support call needs. A store PC mid-update may not
        // answer; its till says so rather than faking one.
        try
        {
            StoreServerVersion = (await _api.HealthAsync()).Version;
        }
        catch (Exception e) when (e is ApiException or StoreUnreachableException)
        {
            StoreServerVersion = "not answering";
        }

        if (CanConfigure)
        {
            await RunAsync(async () => ShowUpdates(await _api.UpdateStatusAsync(), true));
        }

        await LoadCrashReportsAsync();
    }
}
