/*
 * Hosts the signed-in till: the page on screen, a bounded back history, the open dialog, toasts,
 * the notification bell and the sidebar menu. The constructor lists every menu row with its
 * permission and area rules, and BuildMenu filters those rows into menu sections. Navigation runs
 * NavigateAsync or OpenAsync, then ShowAsync, then Present, and the page loads only after it is on
 * screen. A 30-second timer runs RefreshStatusAsync, which reloads the store, shift, held bills,
 * badges and notifications; on every tenth run it also checks versions and certificate pins.
 * Depending on the failure, a refresh marks the store offline or stops the timer and hands control
 * to MainViewModel. InitialiseAsync has to run first because it starts the timer and picks the
 * opening page.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Caps the back history: when ShowAsync pushes a 26th page it drops the oldest, so Back can
    /// step at most 25 pages.
    /// </summary>
    private const int HistoryLimit = 25;

    private readonly MainViewModel _main;
    private readonly StoreApi _api;
    private readonly TerminalSettings _settings;
    /// <summary>
    /// Pages left behind, newest last. BackAsync pops from the end and reuses the same page
    /// instance, except for the bill desk, which is rebuilt.
    /// </summary>
    private readonly List<PageViewModel> _history = [];
    /// <summary>
    /// Created stopped. InitialiseAsync starts it. Sign-out, a blocking version, a changed
    /// certificate, a 401 and the idle limit stop it. InitialiseAsync treats a stopped timer as a
    /// sign that the shell was left.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;

    [ObservableProperty] private PageViewModel? _page;
    /// <summary>
    /// Key of the highlighted menu row. Present keeps the old key when a page has no NavKey, so a
    /// subpage opened through OpenAsync leaves its parent row lit.
    /// </summary>
    [ObservableProperty] private string _currentKey = "pos";
    /// <summary>
    /// Worked out by UpdateCompact from the page, IsNarrow and the saved choices, so a value set
    /// anywhere else is overwritten on the next Present.
    /// </summary>
    [ObservableProperty] private bool _isCompact;
    [ObservableProperty] private bool _isNarrow;       // set by the window
    /// <summary>
    /// Becomes false when the store is unreachable or answers 503. Any successful status refresh or
    /// RunAsync action sets it true again. It switches CloudText and CloudTone.
    /// </summary>
    [ObservableProperty] private bool _storeReachable = true;
    /// <summary>
    /// The one dialog on screen. ShowDialogAsync remembers the dialog it covers and puts it back
    /// afterwards, and BackAsync does nothing while a dialog is open.
    /// </summary>
    [ObservableProperty] private DialogViewModel? _dialog;
    [ObservableProperty] private ShiftDto? _shift;
    [ObservableProperty] private StoreInfoDto _store;
    // Checked against the store PC on every tenth status refresh.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowVersionBanner), nameof(CanUpdateTill), nameof(VersionTone))]
    private VersionCheck? _versions;
    /// <summary>
    /// Set by HideVersionBanner. RefreshVersionsAsync clears it only when the verdict or the store
    /// version changes, so an unchanged verdict stays hidden.
    /// </summary>
    private bool _versionBannerHidden;
    /// <summary>
    /// Counts status refreshes. The check uses a post-increment, so refreshes 0, 10, 20 and so on
    /// also run the version and certificate checks.
    /// </summary>
    private int _ticks;
    /// <summary>
    /// The fingerprint last pinned and confirmed to the store PC, so the same announcement is not
    /// learned again on every tenth refresh. It is held in memory only.
    /// </summary>
    private string? _confirmedCertificate;
    [ObservableProperty] private IReadOnlyList<NavSection> _navSections;
    /// <summary>
    /// The MenuKey value the current menu was built from. RefreshMenu compares against it to skip
    /// needless rebuilds.
    /// </summary>
    private string _menuKey;
    /// <summary>
    /// The one area that InMenu resolves from the store's tenders rather than from its preset.
    /// </summary>
    public const string OnlinePaymentsArea = "online_payments";
    public const string LabelsLink = "labels";      // opens the catalogue and prints its labels again

    /// <summary>
    /// Each toast is removed by its own timer in Notify, or earlier by DismissToast.
    /// </summary>
    public ObservableCollection<Toast> Toasts { get; } = [];

    // The bell's list, refreshed with the status and again when the panel opens.
    public ObservableCollection<NotificationRow> Notifications { get; } = [];
    /// <summary>
    /// Taken from the server list's Unread field, not from the number of rows held.
    /// OnUnreadCountChanged raises the bell's derived properties.
    /// </summary>
    [ObservableProperty] private int _unreadCount;
    [ObservableProperty] private bool _isNotificationsOpen;
    /// <summary>
    /// True after any successful notification fetch. False when the store server answers 403, 404
    /// or 405.
    /// </summary>
    [ObservableProperty] private bool _hasBell;
    /// <summary>
    /// Created lazily by StartIdleWatch. StopIdleWatch disposes it and sets it to null, so the next
    /// start builds a new watch.
    /// </summary>
    private IdleWatch? _idle;

    /// <summary>
    /// Seeds Store from session.Store and builds the menu, but loads nothing and leaves the timer
    /// stopped until InitialiseAsync runs.
    /// </summary>
    public ShellViewModel(MainViewModel main, IServiceProvider services, StoreApi api,
        Session session, TerminalSettings settings)
    {
        _main = main;
        _api = api;
        _settings = settings;
        Session = session;
        _store = session.Store;
        Services = services;

        // Each row's factory builds its page through ActivatorUtilities. The container fills the
        // constructor and this shell is passed as an extra argument, so every navigation gets a
        // fresh page object.
        T Page<T>() where T : PageViewModel => ActivatorUtilities.CreateInstance<T>(services, this);

        // The menu rows, group by group.
        Nav =
        [
            new("dashboard", "Dashboard", "bi-speedometer2", "Overview", () => Page<DashboardViewModel>(), AnyOf: ["dashboard.view"]),
            new("pos", "Point of sale", "bi-upc-scan", "Sales", () => Page<PosViewModel>(), AnyOf: ["sale.post"]),
            new("sales", "Sales", "bi-receipt", "Sales", () => Page<SalesViewModel>(), AnyOf: ["reports.view", "sale.post"]),
            new("returns", "Returns", "bi-arrow-counterclockwise", "Sales", () => Page<ReturnsViewModel>(), AnyOf: ["reports.view", "sale.return", "sale.post"]),
            new("pending", "Pending deliveries", "bi-hourglass-split", "Sales", () => Page<PendingDeliveriesViewModel>()),
            new("khata", "Khata (customers)", "bi-people", "Sales", () => Page<CustomersViewModel>()),

            new("catalog", "Catalog", "bi-boxes", "Stock", () => Page<CatalogViewModel>()),
            new("stock", "Stock", "bi-box-seam", "Stock", () => Page<StockViewModel>()),
            new("stock-movements", "Stock movements", "bi-arrow-left-right", "Stock", () => Page<StockMovementsViewModel>(), AnyOf: ["stock.view"]),
            new("stock-adjustments", "Stock adjustments", "bi-sliders", "Stock", () => Page<StockAdjustmentsViewModel>(), AnyOf: ["stock.view"], AllOf: ["cost.view"]),
            new("stock-counts", "Stock counts", "bi-clipboard-check", "Stock", () => Page<StockCountsViewModel>(), AnyOf: ["stock.view"], AllOf: ["cost.view"], Areas: ["stock_counts"]),
            new("transfers", "Transfers", "bi-truck", "Stock", () => Page<TransfersViewModel>(), AnyOf: ["stock.view"], AllOf: ["cost.view"], Areas: ["places", "branch_transfers"]),
            new("pricing", "Prices", "bi-tags", "Stock", () => Page<PricingViewModel>()),

            new("purchasing", "New receipt", "bi-truck", "Purchasing", () => Page<PurchaseViewModel>(), AnyOf: ["purchase.post", "payment.make", "opening.post"]),
            new("purchases", "Purchases", "bi-receipt-cutoff", "Purchasing", () => Page<PurchasesViewModel>(), AnyOf: ["purchase.post", "payment.make", "reports.view"]),
            new("suppliers", "Suppliers", "bi-building", "Purchasing", () => Page<SuppliersViewModel>(), AnyOf: ["payment.make", "purchase.post", "reports.view", "parties.edit"]),
            new("supplier-returns", "Supplier returns", "bi-arrow-return-left", "Purchasing", () => Page<SupplierReturnsViewModel>(), AnyOf: ["supplier_return.post", "supplier_credit.post", "reports.view"], AllOf: ["stock.view", "cost.view"], Areas: ["supplier_returns"]),

            new("daybook", "Day book", "bi-journal-text", "Money", () => Page<DayBookViewModel>()),
            new("accounts", "Accounts & books", "bi-journal-richtext", "Money", () => Page<AccountsViewModel>(), AnyOf: ["accounting.view"]),
            new("shifts", "Shifts", "bi-safe", "Money", () => Page<ShiftsViewModel>(), AnyOf: ["shift.operate", "shift.review"]),
            new("online-payments", "Online payments", "bi-qr-code-scan", "Money", () => Page<OnlinePaymentsViewModel>(), AnyOf: ["sale.return", "reports.view"], Areas: [OnlinePaymentsArea]),
            new("gateway-settlements", "Gateway settlements", "bi-bank", "Money", () => Page<GatewayReconciliationViewModel>(), AnyOf: ["gateway.reconcile", "accounting.view"], Areas: [OnlinePaymentsArea]),
            new("expenses", "Expenses", "bi-wallet2", "Money", () => Page<ExpensesViewModel>(), AnyOf: ["accounting.view"]),
            new("reports", "Reports", "bi-bar-chart-line", "Money", () => Page<ReportsViewModel>(), AnyOf: ["reports.view", "stock.view"]),

            new("sync", "Sync & FBR", "bi-cloud-check", "Administration", () => Page<SyncFbrViewModel>()),
            new("staff", "Staff & counters", "bi-person-badge", "Administration", () => Page<StaffPageViewModel>()),
            new("roles", "Roles", "bi-shield-lock", "Administration", () => Page<RolesViewModel>(), AnyOf: ["staff.manage", "audit.view"]),
            new("imports", "Import data", "bi-upload", "Administration", () => Page<ImportsViewModel>(), AnyOf: ["catalog.edit", "parties.edit", "opening.post"]),
            new("audit", "Audit log", "bi-clock-history", "Administration", () => Page<AuditViewModel>(), AnyOf: ["audit.view"]),
            new("settings", "Settings", "bi-gear", "Administration", () => Page<SettingsViewModel>()),

            new("plan", "Plan & licence", "bi-patch-check", "Account", () => Page<PlanLicenceViewModel>(), AnyOf: ["account.manage"]),
            new("downloads", "Downloads & updates", "bi-download", "Account", () => Page<DownloadsViewModel>(), AnyOf: ["account.manage"]),
        ];
        // Set before the menu is built, so a later store update with the same preset and online
        // state leaves the menu untouched.
        _menuKey = MenuKey(_store);
        _navSections = BuildMenu();
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        // The async lambda is an event handler, so the timer does not wait for a refresh before
        // its next tick. The refresh runs inside Background.RunAsync with a label.
        _statusTimer.Tick += async (_, _) => await Background.RunAsync(RefreshStatusAsync, "background: status bar");
    }

    public IServiceProvider Services { get; }
    public Session Session { get; }
    public MainViewModel Main => _main;
    /// <summary>
    /// Every row, including rows this sign-in or store cannot use. BuildMenu filters for the
    /// sidebar, and IsVisible checks a single row.
    /// </summary>
    public IReadOnlyList<NavItem> Nav { get; }

    private IReadOnlyList<NavSection> BuildMenu()
    {
        // Every call makes new NavEntry objects, which is why RefreshMenu has to copy the active
        // flag and badges onto them.
        return NavGroups.Group(Nav.Where(InMenu))
            .Select(g => new NavSection(g.Section, [.. g.Items.Select(i => new NavEntry(i))]))
            .ToList();
    }

    // A row is in the menu when the sign-in may use it and the store shows its area:
    // online payments by a tender with a gateway, the rest by the store's preset.
    public bool InMenu(NavItem item) =>
        item.InMenu(Session.Can, area => area == OnlinePaymentsArea ? TakesOnline(Store) : PresetAreas.Shows(Store.Preset, area));

    // Any tender wired to a gateway counts, whatever the preset says.
    public static bool TakesOnline(StoreInfoDto store) =>
        store.Payments?.Tenders.Any(t => t.Gateway is not null) == true;

    /// <summary>
    /// For example, a preset key K gives "K|online" when some tender has a gateway, and just "K"
    /// otherwise.
    /// </summary>
    private static string MenuKey(StoreInfoDto store) =>
        PresetAreas.Key(store.Preset) + (TakesOnline(store) ? "|online" : string.Empty);

    // The menu is rebuilt only when the preset or the online payments change.
    private void RefreshMenu()
    {
        var key = MenuKey(Store);
        if (key == _menuKey)
        {
            return;
        }
        _menuKey = key;
        // Carry the active row and the badges over to the fresh list.
        var badgeByKey = NavSections.SelectMany(s => s.Entries).ToDictionary(e => e.Item.Key, e => e.Badge);
        var fresh = BuildMenu();
        foreach (var entry in fresh.SelectMany(s => s.Entries))
        {
            // The new entries are marked against CurrentKey here, because Present only marks
            // entries when a page is shown.
            entry.IsActive = entry.Item.Key == CurrentKey;
            // A fresh row must not lose the live dot that is already on it.
            entry.Badge = badgeByKey.TryGetValue(entry.Item.Key, out var previous) ? previous : entry.Item.Badge;
        }
        NavSections = fresh;
    }

    /// <summary>
    /// _history is a plain list, so Present raises CanGoBack by hand after each change.
    /// </summary>
    public bool CanGoBack => _history.Count > 0;
    public string StaffName => Session.Staff.DisplayName;
    /// <summary>
    /// Title-cases the role word by word, so "shift manager" becomes "Shift Manager". Words already
    /// in capitals stay as they are.
    /// </summary>
    public string StaffRole => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(Session.Staff.Role);
    public string CounterName => Session.Counter.Name;
    /// <summary>
    /// Shows the last dash-separated part of the shift number, so "C1-0042" gives "Shift 0042
    /// open". A number with no dash is shown whole.
    /// </summary>
    public string ShiftText => Shift is null ? "No open shift" : $"Shift {Shift.Number.Split('-')[^1]} open";
    public string CloudText => StoreReachable ? Freshness.CloudLine(Store.Cloud) : "Store server offline";
    public string CloudTone => StoreReachable ? Freshness.Tone(Store.Cloud) : "danger";
    /// <summary>
    /// For "pral", the environment picks sandbox or live wording, and a positive Waiting count is
    /// appended: sandbox with 3 waiting gives "FBR sandbox · 3 not with FBR". Other modes show as
    /// raw text, and a missing Fiscal gives an empty string.
    /// </summary>
    public string FiscalText => Store.Fiscal?.Mode switch
    {
        "not_configured" => "FBR not configured",
        "mock" => "Fiscal test mode",
        "pral" => Store.Fiscal.Environment == "sandbox"
            ? (Store.Fiscal.Waiting > 0 ? $"FBR sandbox · {Store.Fiscal.Waiting} not with FBR" : "FBR sandbox")
            : (Store.Fiscal.Waiting > 0 ? $"FBR POS · {Store.Fiscal.Waiting} not with FBR" : "FBR POS"),
        _ => Store.Fiscal?.Mode ?? string.Empty,
    };
    /// <summary>
    /// Only these three states show the licence strip. LicenceTone makes grace a warning and the
    /// other two danger.
    /// </summary>
    public bool ShowLicence => Store.Licence is { State: "grace" or "restricted" or "suspended" };
    public string LicenceText => Store.Licence?.State switch
    {
        "grace" => "Licence: reconnect soon",
        "suspended" => "Licence suspended",
        "restricted" => "Licence ran out",
        _ => "",
    };
    public string LicenceTone => Store.Licence?.State == "grace" ? "warning" : "danger";
    /// <summary>
    /// No culture is passed, so the day and month names follow the current culture.
    /// </summary>
    public string BusinessDateText => Store.BusinessDate.ToString("ddd d MMM yyyy");
    public string SidebarToggleTip => IsCompact ? "Show the menu" : "Fold the menu to icons";

    /// <summary>
    /// A null Versions, or any state other than behind or ahead, hides the banner.
    /// </summary>
    public bool ShowVersionBanner =>
        !_versionBannerHidden && Versions is { State: Compatibility.TillBehind or Compatibility.TillAhead };
    /// <summary>
    /// Only a LAN till that is behind the store PC offers the update.
    /// </summary>
    public bool CanUpdateTill => Versions?.State == Compatibility.TillBehind && _settings.IsLanTill;
    public string VersionTone => Versions?.State == Compatibility.TillAhead ? "info" : "warning";

    [RelayCommand]
    private void HideVersionBanner()
    {
        _versionBannerHidden = true;
        // ShowVersionBanner is computed and reads a plain field, so hiding it needs an explicit
        // notification.
        OnPropertyChanged(nameof(ShowVersionBanner));
    }

    [RelayCommand]
    private async Task UpdateTillAsync()
    {
        // Nothing opens until a version check has produced a result.
        if (Versions is not null)
        {
            await ShowDialogAsync(new TillUpdateDialogViewModel(_api, Versions));
        }
    }

    // A LAN till learns the store PC's next certificate ahead of time, so it keeps
    // trusting the store PC when the certificate changes.
    private async Task LearnCertificateAsync()
    {
        if (!_settings.IsLanTill)
        {
            return;
        }
        try
        {
            var certificates = await _api.CertificatesAsync();
            // Prefers the certificate the store announces as next. If there is none, the current
            // certificate counts only when it differs from the pin, ignoring case. For example,
            // with no Next and a current "AB12" against a pin of "ab12", nothing is announced.
            var announced = certificates.Next?.Fingerprint
                            ?? (certificates.Current is { } now
                                && !string.Equals(now.Fingerprint, _settings.PinnedFingerprint, StringComparison.OrdinalIgnoreCase)
                                ? now.Fingerprint
                                : null);
            if (announced is null || string.Equals(announced, _confirmedCertificate, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The pin is learned locally before the store is told. _confirmedCertificate is set
            // only after the confirm succeeds, so a failed confirm is tried again ten refreshes
            // later.
            _settings.LearnNextPin(announced);
            await _api.ConfirmCertificateAsync(announced);
            _confirmedCertificate = announced;
        }
        catch (ApiException) { }
    }

    // Compares this till's version with the store PC's; a version the store PC
    // cannot work with stops the till at the version screen.
    private async Task RefreshVersionsAsync()
    {
        // Only a till on the store's LAN checks its version here.
        if (!_settings.IsLanTill)
        {
            return;
        }
        var installed = Installation.AppVersion;
        VersionCheck next;
        // Errors from the health call are not caught here; they reach the catches in
        // RefreshStatusAsync.
        var health = await _api.HealthAsync();
        next = VersionCheck.Of(installed, health);
        if (next.Blocks)
        {
            // The timer stops before the version screen takes over, so no further refresh runs
            // against a store that refuses this version.
            _statusTimer.Stop();
            _main.ShowVersionScreen(next);
            return;
        }
        // Comparing both the state and the store version lets a store upgrade with an unchanged
        // state show the banner again.
        if (next.State != Versions?.State || next.StoreVersion != Versions?.StoreVersion)
        {
            // A changed verdict is worth showing once even after a hide.
            _versionBannerHidden = false;
        }
        Versions = next;
    }

    public bool IsVisible(NavItem item) => item.VisibleTo(Session.Can);

    /// <summary>
    /// An unknown key gives false, as does a row the sign-in may not open.
    /// </summary>
    public bool CanOpen(string key) => Nav.FirstOrDefault(n => n.Key == key) is { } item && IsVisible(item);

    // Where something happened, for a field report: the page, then a dialog opened on top.
    public string Where()
    {
        // On the reports page with a dialog open, the result is "reports › " followed by the
        // dialog's type name passed through MainViewModel.Plain.
        var path = CurrentKey;
        if (Page is SettingsViewModel settings)
        {
            path += "/" + settings.Section.Key;
        }
        else if (Page is { IsRoot: false })
        {
            path += "/" + MainViewModel.Plain(Page.GetType().Name);
        }
        return Dialog is null ? path : $"{path} › {MainViewModel.Plain(Dialog.GetType().Name)}";
    }

    // Where the staff member belongs: the bill desk for someone who only types bills,
    // otherwise the dashboard, the bill desk or the first page they may open.
    // Settings is only the answer for a user with nothing else to do.
    public static string StartKey(Func<string, bool> can, IReadOnlyCollection<string> visible) =>
        can("sale.post") && !can("reports.view") && visible.Contains("pos")
            ? "pos"
            : visible.Contains("dashboard")
                ? "dashboard"
                : visible.Contains("pos")
                    ? "pos"
                    : visible.FirstOrDefault() ?? "settings";

    public async Task InitialiseAsync()
    {
        // Seeded from MainViewModel's check so the banner can show before the first refresh
        // finishes.
        Versions = _main.Versions;
        _statusTimer.Start();
        await RefreshStatusAsync();
        // A refresh that leaves the shell stops the timer; nothing more to show then.
        if (!_statusTimer.IsEnabled)
        {
            return;
        }
        // The keys come from NavSections, the menu after both permission and area filtering, so a
        // row hidden by the preset is never the opening page.
        await NavigateAsync(StartKey(Session.Can, NavSections.SelectMany(s => s.Entries).Select(e => e.Item.Key).ToList()));
        if (Session.CounterReplaced)
        {
            Notify($"This PC's counter is not open on the store server any more, so it bills as {CounterName}.",
                ToastKind.Warning, "Choose its counter under Settings › Printers on this PC.");
        }
    }

    [RelayCommand]
    public async Task NavigateAsync(string link)
    {
        // Splits the link into a row key and its extra args, which ApplyLink hands to the new
        // page.
        var target = NavLink.Parse(link);
        // The labels link has no row of its own: it opens the catalogue and prints there.
        if (target.Key == LabelsLink)
        {
            // Calls itself with the catalogue key. If that row is not open to this sign-in, that
            // call only warns and the page is unchanged, so the type check skips printing.
            await NavigateAsync("catalog");
            if (Page is CatalogViewModel catalog)
            {
                await catalog.PrintLabelsAgainAsync();
            }
            return;
        }
        var item = Nav.FirstOrDefault(n => n.Key == target.Key);
        // An unknown key and a forbidden row get the same toast.
        if (item is null || !IsVisible(item))
        {
            Notify("That page is not available with your sign-in.", ToastKind.Warning);
            return;
        }
        // A fresh page every time. IsRoot marks it as a menu page, which ShowAsync's history rule
        // and Where() both read.
        var page = item.Create();
        page.NavKey ??= item.Key;
        page.IsRoot = true;
        ApplyLink(page, target);
        await ShowAsync(page, remember: true);
    }

    /// <summary>
    /// The caller's page keeps the NavKey and IsRoot it came with, and the current page goes onto
    /// the history as usual.
    /// </summary>
    public Task OpenAsync(PageViewModel page) => ShowAsync(page, remember: true);

    [RelayCommand]
    public async Task BackAsync()
    {
        // Blocked while a dialog is open, so the page a dialog belongs to stays under it.
        if (_history.Count == 0 || Dialog is not null)
        {
            return;
        }
        var returning = _history[^1];
        _history.RemoveAt(_history.Count - 1);
        // Going back to the bill desk opens a fresh one rather than the old page.
        if (returning is PosViewModel)
        {
            // The page being left is not pushed (remember is false), so Back never moves forward
            // again. Nav.Single needs exactly one "pos" row.
            var fresh = Nav.Single(n => n.Key == "pos").Create();
            fresh.NavKey = "pos";
            fresh.IsRoot = true;
            await ShowAsync(fresh, remember: false);
            return;
        }
        // Shown again rather than loaded, so a reused page keeps its state and only refreshes.
        Present(returning);
        await returning.ShownAgainAsync();   // a page that changed elsewhere refreshes itself
    }

    // The sales page keeps its own sidebar choice, apart from the other pages.
    [RelayCommand]
    private void ToggleSidebar()
    {
        // The bill desk stores "expanded" rather than "compact", so the new value equals the
        // current IsCompact: a folded desk becomes expanded.
        if (Page is PosViewModel)
        {
            _settings.PosSidebarExpanded = IsCompact;
        }
        else
        {
            _settings.SidebarCompact = !IsCompact;
        }
        // A failed save is ignored. The choice still applies for this run because the settings
        // object was already changed.
        try { _settings.Save(); } catch (IOException) { }
        UpdateCompact();
    }

    private async Task ShowAsync(PageViewModel page, bool remember)
    {
        if (remember)
        {
            // Two root pages of one key are the same page, so only a different page
            // goes on the history, which is bounded.
            var here = Page;
            // Traced: from root "sales" to root "sales", nothing is pushed. From root "sales" to
            // root "pos", "sales" is pushed. A non-root page, here or arriving, is always pushed.
            if (here is not null && (!here.IsRoot || !page.IsRoot || here.NavKey != page.NavKey))
            {
                _history.Add(here);
                if (_history.Count > HistoryLimit)
                {
                    _history.RemoveAt(0);
                }
            }
        }
        // Presented before loading, so the page and its highlighted row appear while data arrives.
        Present(page);
        await page.LoadAsync();
    }

    // Showing a page closes the notifications panel.
    private void Present(PageViewModel page)
    {
        IsNotificationsOpen = false;
        Page = page;
        // A page without a NavKey keeps the previous row active.
        CurrentKey = page.NavKey ?? CurrentKey;
        foreach (var entry in NavSections.SelectMany(s => s.Entries))
        {
            entry.IsActive = entry.Item.Key == CurrentKey;
        }
        UpdateCompact();
        OnPropertyChanged(nameof(CanGoBack));
    }

    private void UpdateCompact()
    {
        // Recomputed on each page change, on window narrowing and on a toggle, from the four
        // inputs Sidebar.IsCompact takes.
        IsCompact = Sidebar.IsCompact(
            Page is PosViewModel, IsNarrow, _settings.SidebarCompact, _settings.PosSidebarExpanded);
    }

    // A menu link carries its view state in extra args (reports:tab=gstr1); the
    // page that knows those args applies them, every other page ignores them.
    // Settings.Section takes a key, so its link is `settings:section=<key>`.
    private static void ApplyLink(PageViewModel page, NavLink link)
    {
        // A link with no args leaves every page untouched.
        if (link.Args.Count == 0)
        {
            return;
        }
        switch (page)
        {
            // A reports link without a non-empty tab fails this guard and falls through to the
            // default Apply. With the example "reports:tab=gstr1", Tab becomes "gstr1" and
            // AgingSuppliers becomes false.
            case ReportsViewModel reports when link.Arg("tab") is { Length: > 0 } tab:
                // party=supplier opens the ageing on the supplier side.
                reports.AgingSuppliers = link.Arg("party") == "supplier";
                reports.Tab = tab;
                break;
            // A section key that matches no section likewise falls through to the page's own
            // Apply.
            case SettingsViewModel settings
                when settings.Sections.FirstOrDefault(s => s.Key == link.Arg("section")) is { } section:
                settings.Section = section;
                settings.FocusCard = link.Arg("card");
                break;
            default:
                page.Apply(link);
                break;
        }
    }

    [RelayCommand]
    private Task SignOutAsync()
    {
        // Stopped first, so no status refresh runs against the session being ended.
        _statusTimer.Stop();
        return _main.SignOutAsync();
    }

    [RelayCommand]
    private async Task ShowShortcutsAsync()
    {
        // Asking for the shortcuts while they are already the top dialog does nothing.
        if (Dialog is KeyboardShortcutsDialogViewModel)
        {
            return;
        }
        await ShowDialogAsync(new KeyboardShortcutsDialogViewModel());
    }

    public async Task RefreshStatusAsync()
    {
        try
        {
            // Session.Store is set before Store, so the change handlers that Store raises and any
            // page reading the session see the same data.
            var store = await _api.StoreAsync();
            // The sale screen reads Session.Store, so the fresh licence, sync and
            // fiscal state reach a bill being keyed.
            Session.Store = store;
            Store = store;
            await ReceiptLogos.RefreshAsync(_api, Session);
            // Asked for this counter's shift. A null answer shows "No open shift".
            Shift = await _api.CurrentShiftAsync(Session.Counter.Id);
            StoreReachable = true;
            // Bills held on this till go to the store PC as soon as it answers.
            await HandOverHeldBillsAsync();
            // Then the menu's folder counts and the bell.
            await RefreshBadgesAsync();
            await RefreshNotificationsAsync();
            // Post-increment: the first refresh checks at once, then every tenth, roughly every
            // five minutes at 30 seconds a tick.
            if (_ticks++ % 10 == 0)
            {
                await RefreshVersionsAsync();
                await LearnCertificateAsync();
            }
        }
        catch (CertificateChangedException error)
        {
            // The till must not keep working behind a certificate it no longer trusts.
            _statusTimer.Stop();
            // Stopping the timer and showing the join screen ends the shell. The exception's
            // message goes to that screen.
            _main.ShowJoin(error.Message);
        }
        catch (StoreUnreachableException)
        {
            // Only the reachability flag changes. The timer keeps running, so the next tick tries
            // again.
            StoreReachable = false;
        }
        catch (ApiException error) when (error.Status == 503)
        {
            // The store server answers but is not ready for the till.
            StoreReachable = false;
        }
        catch (ApiException error) when (error.Code == "client.update_required")
        {
            // The store server refuses this version: stop and show the version it wants.
            _statusTimer.Stop();
            // A fresh health answer supplies the store version for the version screen.
            _main.ShowVersionScreen(VersionCheck.Of(Installation.AppVersion, await _api.HealthAsync()));
        }
        catch (ApiException error) when (error.Status == 401)
        {
            _statusTimer.Stop();
            await _main.SignOutAsync();
        }
    }

    // Bills held on this till while the store PC was away are handed to it.
    private async Task HandOverHeldBillsAsync()
    {
        // With no CartStore registered there is no shelf of held bills, so nothing is handed over.
        if (Services.GetService(typeof(CartStore)) is not CartStore shelf)
        {
            return;
        }
        var outcome = await HeldBillHandOver.RunAsync(_api, shelf, Session);
        if (outcome.Handed > 0)
        {
            // Singular or plural wording, so 2 gives "2 bills held on this till were handed to the
            // store PC."
            Notify($"{outcome.Handed} {(outcome.Handed == 1 ? "bill held on this till was" : "bills held on this till were")} handed to the store PC.");
            if (Page is PosViewModel pos)
            {
                // The bill desk's held list is refreshed only when that desk is the page on
                // screen.
                await pos.RefreshHeldAsync();
            }
        }
        foreach (var line in outcome.Dropped)
        {
            // One warning toast for each bill taken off the till, with the text the hand-over
            // returned.
            Notify(line, ToastKind.Warning, "Taken off this till");
        }
    }

    // The folders' waiting counts, shown where each folder lives. A refusal or a
    // store server without the counts leaves the badges as they are.
    private async Task RefreshBadgesAsync()
    {
        NavBadgesDto badges;
        try { badges = await _api.BadgesAsync(); }
        catch (ApiException error) when (error.Status is 403 or 404) { return; }
        // Rows named in BadgeCounts take its pill, even when that pill is empty. A count of 0
        // clears "pending", while rows not named keep their item's own badge.
        var counts = BadgeCounts(badges);
        foreach (var entry in NavSections.SelectMany(s => s.Entries))
        {
            entry.Badge = counts.TryGetValue(entry.Item.Key, out var count) ? PillText(count) : entry.Item.Badge;
        }
    }

    // The count on each sidebar row, by the row's key.
    public static IReadOnlyDictionary<string, int?> BadgeCounts(NavBadgesDto b) => new Dictionary<string, int?>
    {
        ["pending"] = b.OpenOrders,
        ["sales"] = b.FbrWaiting,
        ["sync"] = b.CloudProblems,
        ["transfers"] = b.IncomingTransfers,
        ["supplier-returns"] = b.OpenSupplierClaims,
        ["catalog"] = b.ItemsToReview,
    };

    // Nothing below one, and 99+ above 99.
    public static string? PillText(int? count) =>
        count is > 0 ? count.Value > 99 ? "99+" : count.Value.ToString(CultureInfo.InvariantCulture) : null;

    // A dialog callers await for its result; the one it covered comes back after it.
    public async Task<bool> ShowDialogAsync(DialogViewModel dialog)
    {
        // Remembered so that nested dialogs unwind in order.
        var previous = Dialog;
        Dialog = dialog;
        try
        {
            return await dialog.Result;
        }
        finally
        {
            // Restored even when the result faults or is cancelled, so a failed dialog never stays
            // on screen.
            Dialog = previous;
        }
    }

    // A toast that goes away by itself: errors after nine seconds, the rest after five.
    public void Notify(string message, ToastKind kind = ToastKind.Info, string? detail = null)
    {
        var toast = new Toast(message, kind, detail);
        Toasts.Add(toast);
        // One timer per toast. Errors last 9 seconds, everything else 5.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 9 : 5) };
        // The timer stops in its own handler, so it fires once. Removing a toast already dismissed
        // is harmless, because Remove returns false.
        timer.Tick += (_, _) => { timer.Stop(); Toasts.Remove(toast); };
        timer.Start();
    }

    [RelayCommand]
    private void DismissToast(Toast? toast)
    {
        if (toast is not null)
        {
            Toasts.Remove(toast);
        }
    }

    /// <summary>
    /// Runs an action with busy set around it and turns API and reachability failures into toasts.
    /// It returns true only when the action finished. Other exception types pass through, but busy
    /// still goes back to false.
    /// </summary>
    public async Task<bool> RunAsync(Func<Task> action, string? success = null, Action<bool>? busy = null)
    {
        busy?.Invoke(true);
        try
        {
            await action();
            // A finished call proves the store answers, so the offline state clears.
            StoreReachable = true;
            if (success is not null)
            {
                Notify(success, ToastKind.Success);
            }
            return true;
        }
        catch (ApiException error)
        {
            // Status 500 and above is an error, anything lower a warning. The detail is the error
            // code, plus the first 8 characters of the correlation id when one is present.
            Notify(error.Message, error.Status >= 500 ? ToastKind.Error : ToastKind.Warning,
                string.IsNullOrEmpty(error.Error.CorrelationId) ? error.Code : $"{error.Code} · ref {error.Error.CorrelationId[..8]}");
            return false;
        }
        catch (StoreUnreachableException)
        {
            StoreReachable = false;
            Notify("The store server is not answering. Your work on this screen is kept.", ToastKind.Error,
                "Check the store PC and the network cable.");
            return false;
        }
        finally
        {
            busy?.Invoke(false);
        }
    }

    public bool HasUnread => UnreadCount > 0;
    public string UnreadText => PillText(UnreadCount) ?? string.Empty;
    /// <summary>
    /// Worded as "Notifications (3 new)" for 3. Raised together with UnreadCount.
    /// </summary>
    public string BellTip => UnreadCount switch { 0 => "Notifications", 1 => "Notifications (1 new)", _ => $"Notifications ({UnreadCount} new)" };
    public bool NoNotifications => Notifications.Count == 0;

    public async Task RefreshNotificationsAsync()
    {
        try
        {
            // Other ApiExceptions are not caught here; they reach RefreshStatusAsync's catches.
            ApplyNotifications(await _api.NotificationsAsync());
        }
        catch (ApiException error) when (error.Status is 403 or 404 or 405)
        {
            // Rows already listed stay in place; only the bell is hidden.
            HasBell = false;   // no bell on this store server or for this sign-in
        }
    }

    private void ApplyNotifications(NotificationListDto list)
    {
        HasBell = true;
        // The whole list is replaced, not merged.
        Notifications.Clear();
        foreach (var item in list.Items)
        {
            Notifications.Add(new NotificationRow(item));
        }
        UnreadCount = list.Unread;
        // NoNotifications reads the collection's count, so it needs an explicit notification.
        OnPropertyChanged(nameof(NoNotifications));
    }

    [RelayCommand]
    private async Task ToggleNotificationsAsync()
    {
        IsNotificationsOpen = !IsNotificationsOpen;
        if (IsNotificationsOpen)
        {
            // Opening fetches a fresh list, and a failure only shows a toast while the panel stays
            // open. Closing makes no call.
            await RunAsync(async () => ApplyNotifications(await _api.NotificationsAsync()), success: null);
        }
    }

    [RelayCommand]
    private void CloseNotifications() => IsNotificationsOpen = false;

    [RelayCommand]
    private Task MarkAllReadAsync() =>
        RunAsync(async () => ApplyNotifications(await _api.MarkNotificationsReadAsync(null)), success: null);

    [RelayCommand]
    private async Task OpenNotificationAsync(NotificationRow? row)
    {
        if (row is null)
        {
            return;
        }
        // Mark it read, then follow its link.
        await RunAsync(async () => ApplyNotifications(await _api.MarkNotificationsReadAsync([row.Id])), success: null);
        if (row.Link is { Length: > 0 } target)
        {
            IsNotificationsOpen = false;
            await NavigateAsync(target);
        }
    }

    // A sign-in that may bill but may not see reports.
    public bool OnlyBills => Session.Can("sale.post") && !Session.Can("reports.view");

    // The Settings › Security idle limit as this till applies it.
    public int? IdleMinutes => IdleLimit.Minutes(Store.Security, _settings.IsLanTill, OnlyBills);

    [RelayCommand]
    private async Task OpenProfileAsync()
    {
        var dialog = new MyProfileDialogViewModel(_api, Session);
        // The PIN is loaded before the dialog opens, and a failure there is not caught here.
        await dialog.LoadPinAsync();
        if (!await ShowDialogAsync(dialog))
        {
            return;
        }
        // Only a changed password shows the toast. The detail names how many other sign-ins ended:
        // none for 0, singular wording for 1.
        if (dialog.Changed is { } changed)
        {
            var ended = changed.OtherSessionsEnded;
            Notify("Your password is changed. This PC stays signed in.",
                ToastKind.Success,
                ended switch { 0 => null, 1 => "Your sign-in on 1 other PC was ended.", _ => $"Your sign-ins on {ended} other PCs were ended." });
        }
    }

    // Signs out after the idle limit; IdleLimit decides where a limit applies.
    public void StartIdleWatch()
    {
        // Reuses an existing watch, so repeated starts do not stack watches.
        _idle ??= new IdleWatch(() => IdleMinutes, SignOutForIdleAsync);
        _idle.Start();
    }

    public void StopIdleWatch()
    {
        _idle?.Dispose();
        _idle = null;
    }

    private async Task SignOutForIdleAsync(int minutes)
    {
        // The watch stops first so it cannot fire again during sign-out. Cancelling the dialog
        // lets its awaiting ShowDialogAsync return and restore.
        StopIdleWatch();
        Dialog?.Cancel();          // a dialog can be what is left on screen
        _statusTimer.Stop();
        await _main.SignOutAsync();
        // The message is set only if MainViewModel ended up on the login screen.
        if (_main.Screen is LoginViewModel login)
        {
            login.Error = $"Signed out after {IdleLimit.Words(minutes)} without use. Sign in again to carry on; a bill on the till is kept on this PC.";
        }
    }

    public bool ShowRestorePending => Store.Restore is { FinishPending: true };

    /// <summary>
    /// Only a sign-in with backup.restore may finish the restore.
    /// </summary>
    public bool CanFinishRestore => Session.Can("backup.restore");

    public string RestorePendingText => Store.Restore is { BackupWasPaired: true }
        ? "Billing waits until an owner recovers what the old store PC sent to PriveLio Cloud and confirms the last bill numbers."
        : "Billing waits until an owner confirms the last bill number printed on each counter (or chooses a restore mark).";

    [RelayCommand]
    private async Task FinishRestoreAsync()
    {
        // The dialog gets RefreshStatusAsync to call itself, and the status is refreshed again
        // after it closes so the restore strip reflects the outcome.
        var dialog = new RestoreFinishViewModel(_api, RefreshStatusAsync);
        await dialog.LoadAsync();
        await ShowDialogAsync(dialog);
        await RefreshStatusAsync();
    }

    private void RestorePendingChanged()
    {
        // Raised from OnStoreChanged, because each of these reads Store.Restore or the session.
        OnPropertyChanged(nameof(ShowRestorePending));
        OnPropertyChanged(nameof(RestorePendingText));
        OnPropertyChanged(nameof(CanFinishRestore));
    }

    // The bill desk and the sync page say it themselves.
    public bool ShowSyncPaused => Store.Cloud.Paused && Page is not (PosViewModel or SyncFbrViewModel);

    /// <summary>
    /// A timed pause shows its end through PakistanTime.Clock; an untimed pause says only "Sync
    /// paused."
    /// </summary>
    public string SyncPausedTitle => Store.Cloud.PausedUntilUtc is { } until
        ? $"Sync paused until {PakistanTime.Clock(until)}."
        : "Sync paused.";

    /// <summary>
    /// Three cases: a timed pause uses the daily-hours wording, no pause gives empty text, and a
    /// manual pause names who paused it when known. For example, 1 gives "1 record waits" and 4
    /// gives "4 records wait".
    /// </summary>
    public string SyncPausedText
    {
        get
        {
            if (Store.Cloud is { Paused: true, PausedUntilUtc: not null })
            {
                return "The shop's daily hours pause sync with PriveLio Cloud (Sync & FBR); it resumes by itself then. Billing goes on; "
                    + (Store.Cloud.PendingEvents == 1 ? "1 record waits" : $"{Store.Cloud.PendingEvents} records wait")
                    + " safely on the store PC.";
            }
            if (!Store.Cloud.Paused)
            {
                return string.Empty;
            }
            return "Sync with PriveLio Cloud is paused"
                + (Store.Cloud.PausedBy is { } by ? " by " + by : string.Empty)
                + ". Billing goes on; "
                + (Store.Cloud.PendingEvents == 1 ? "1 record waits" : $"{Store.Cloud.PendingEvents} records wait")
                + " safely on the store PC until it is resumed.";
        }
    }

    /// <summary>
    /// The same permission check as a menu link to the sync page.
    /// </summary>
    public bool CanOpenSync => CanOpen("sync");

    [RelayCommand]
    private Task OpenSyncAsync() => NavigateAsync("sync");

    private void SyncPausedChanged()
    {
        OnPropertyChanged(nameof(ShowSyncPaused));
        OnPropertyChanged(nameof(SyncPausedTitle));
        OnPropertyChanged(nameof(SyncPausedText));
    }

    /// <summary>
    /// ShowSyncPaused depends on the page type, so it has to follow page changes as well as store
    /// changes.
    /// </summary>
    partial void OnPageChanged(PageViewModel? value) => OnPropertyChanged(nameof(ShowSyncPaused));

    partial void OnIsCompactChanged(bool value) => OnPropertyChanged(nameof(SidebarToggleTip));

    /// <summary>
    /// A narrower window can fold the sidebar, so the compact state is worked out again.
    /// </summary>
    partial void OnIsNarrowChanged(bool value) => UpdateCompact();

    partial void OnShiftChanged(ShiftDto? value) => OnPropertyChanged(nameof(ShiftText));

    /// <summary>
    /// Every derived store text is raised. RefreshMenu runs last and rebuilds only when the preset
    /// or online state changed.
    /// </summary>
    partial void OnStoreChanged(StoreInfoDto value)
    {
        OnPropertyChanged(nameof(CloudText));
        OnPropertyChanged(nameof(CloudTone));
        OnPropertyChanged(nameof(FiscalText));
        OnPropertyChanged(nameof(BusinessDateText));
        OnPropertyChanged(nameof(ShowLicence));
        OnPropertyChanged(nameof(LicenceText));
        OnPropertyChanged(nameof(LicenceTone));
        SyncPausedChanged();
        RestorePendingChanged();
        RefreshMenu();
    }

    /// <summary>
    /// The cloud line and tone switch to the offline wording whenever reachability flips.
    /// </summary>
    partial void OnStoreReachableChanged(bool value)
    {
        OnPropertyChanged(nameof(CloudText));
        OnPropertyChanged(nameof(CloudTone));
    }

    partial void OnUnreadCountChanged(int value)
    {
        // All three derive from UnreadCount, so they are raised together.
        OnPropertyChanged(nameof(HasUnread));
        OnPropertyChanged(nameof(UnreadText));
        OnPropertyChanged(nameof(BellTip));
    }
}
