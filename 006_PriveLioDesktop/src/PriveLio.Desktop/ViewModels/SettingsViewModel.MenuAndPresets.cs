/*
 * Backs several settings pages: the statement layout, the shop's expense categories, the folding
 * left-hand menu, the business type (preset), the barcode and SKU rules and the item defaults.
 * Most sections share one shape: a Fill method copies a server DTO into the bound properties and
 * keeps its Version in a field. A Request method builds the save request from those properties,
 * checking what it can locally first, and the save command either shows the local errors or hands
 * everything to SaveSectionAsync with a reload and a success message. The menu groups are built
 * once and cached in _groups. FitMenu, ToggleGroup and ShowSectionGroup then only change which
 * groups are expanded, keeping the group of the page on show open.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Net;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Domain.Store;
namespace PriveLio.Desktop.ViewModels;
/// <summary>One page of settings, reached from the menu on the left. The business type decides which
/// menus show.</summary>
public sealed partial class SettingsViewModel : PageViewModel
{
	/// <summary>
	/// The four booleans below show the string settings StatementShow and StatementPaper as radio
	/// buttons. Each setter passes Choose the new ticked state, the value its button stands for and
	/// a setter for the string.
	/// </summary>
	public bool StatementAll
	{
		get => StatementShow == "all";
		set => Choose(value, "all", v => StatementShow = v);
	}

	public bool StatementUnpaid
	{
		get => StatementShow == "unpaid";
		set => Choose(value, "unpaid", v => StatementShow = v);
	}

	public bool StatementA4
	{
		get => StatementPaper == "a4";
		set => Choose(value, "a4", v => StatementPaper = v);
	}

	public bool StatementReceipt
	{
		get => StatementPaper == "receipt";
		set => Choose(value, "receipt", v => StatementPaper = v);
	}

	/// <summary>
	/// The local footer check comes first; the server's "footerNote" error shows only when
	/// FooterProblem returns null.
	/// </summary>
	public string StatementFooterError => StatementSettingsDto.FooterProblem(StatementFooter) ?? StatementErrors["footerNote"];

	public bool CanChangeStatements => _session.Store.Statements is not null;

	/// <summary>
	/// Unpaid takes precedence over per-bill, and the items and paper choices each add a clause.
	/// For example, with unpaid off, per-bill on, items off and receipt on, this gives the per-bill
	/// sentence ending ", on the receipt printer." followed by the closing sentence.
	/// </summary>
	public string StatementNote =>
		(StatementUnpaid
			? "A statement lists only the bills still unpaid"
			: StatementPerBill
				? "A statement lists one row per bill with what settled it, then the period's payments"
				: "A statement lists every bill, payment and return of the period with the running balance, as before")
		+ (StatementItems ? ", each bill with its items under it" : string.Empty)
		+ (StatementReceipt ? ", on the receipt printer." : ", on A4.")
		+ " Whoever prints one can choose otherwise for that printout; the figures are the same in every layout.";

	/// <summary>
	/// A value from the server that is not among the known choices falls back to "lines", "all" or
	/// "a4", so the radio getters above match one of their strings. The version is kept for the
	/// next save, and old errors are cleared.
	/// </summary>
	public void FillStatements(StatementSettingsDto layout)
	{
		StatementDetail = StatementSettingsDto.DetailChoices.Contains(layout.Detail) ? layout.Detail : "lines";
		StatementShow = StatementSettingsDto.ShowChoices.Contains(layout.Show) ? layout.Show : "all";
		StatementItems = layout.Items;
		StatementFooter = layout.FooterNote ?? string.Empty;
		StatementPaper = StatementSettingsDto.PaperChoices.Contains(layout.Paper) ? layout.Paper : "a4";
		_statementsVersion = layout.Version;
		StatementErrors = ErrorBag.Empty;
	}

	/// <summary>
	/// The footer is passed through CleanFooter, and the version sent is the one the last Fill
	/// stored.
	/// </summary>
	public SaveStatementSettingsRequest StatementsRequest() => new(
		StatementDetail,
		StatementShow,
		StatementItems,
		StatementSettingsDto.CleanFooter(StatementFooter),
		StatementPaper,
		_statementsVersion);

	/// <summary>
	/// A footer that fails the local check sets only the footerNote error, and nothing is sent.
	/// Otherwise SaveSectionAsync gets the request builder, the error sink, the reload call and
	/// FillStatements to show what the server kept.
	/// </summary>
	[RelayCommand] private Task SaveStatementsAsync()
	{
		var note = StatementSettingsDto.FooterProblem(StatementFooter);
		if (note is not null)
		{
			StatementErrors = new ErrorBag(new Dictionary<string, string> { ["footerNote"] = note });
			return Task.CompletedTask;
		}
		return this.SaveSectionAsync(
			"Statements",
			() => _api.SaveStatementSettingsAsync(StatementsRequest()),
			bag => StatementErrors = bag,
			_api.StatementSettingsAsync,
			FillStatements,
			_ => "Statement layout saved. Khata and Suppliers print statements this way from now on.");
	}

	// The shop's own expense categories.
	public ObservableCollection<ExpenseCategoryRow> ExpenseCategoryRows { get; } = [];

	/// <summary>
	/// The rows are rebuilt from scratch on each call, so no row from an earlier load survives.
	/// </summary>
	public void FillExpenseCategories(IReadOnlyList<ExpenseCategoryDto> categories)
	{
		ExpenseCategoryRows.Clear();
		foreach (var category in categories)
			ExpenseCategoryRows.Add(new ExpenseCategoryRow(category));
	}

	/// <summary>
	/// A 404 turns editing off. Any other API or unreachable-server error only shows a warning and
	/// leaves CanChangeExpenseCategories as it was.
	/// </summary>
	private async Task LoadExpenseCategoriesAsync()
	{
		try
		{
			var shop = await _api.ExpenseCategorySettingsAsync();
			FillExpenseCategories(shop.Categories);
			CanChangeExpenseCategories = true;
		}
		catch (ApiException ex) when (ex.Status == (int)HttpStatusCode.NotFound)
		{
			CanChangeExpenseCategories = false;
		}
		catch (Exception ex) when (ex is ApiException or StoreUnreachableException)
		{
			Shell.Notify(ex.Message, ToastKind.Warning);
		}
	}

	/// <summary>
	/// Adding reuses the edit path: a null row hands the dialog a null category.
	/// </summary>
	[RelayCommand] private Task AddExpenseCategoryAsync() => EditExpenseCategoryAsync(null);

	/// <summary>
	/// Nothing changes unless the dialog returns true and Saved is set. The whole list is then
	/// re-read from the server rather than one row patched, and the message depends on whether this
	/// was an add (row is null) and on IsActive.
	/// </summary>
	[RelayCommand] private async Task EditExpenseCategoryAsync(ExpenseCategoryRow? row)
	{
		var dialog = new ExpenseCategoryDialogViewModel(_api, row?.Category);
		if (!await Shell.ShowDialogAsync(dialog) || dialog.Saved is not { } saved)
			return;
		await LoadExpenseCategoriesAsync();
		Shell.Notify(row is null
			? $"{saved.Name} added with ledger account {saved.AccountCode}. The expense form offers it from now on."
			: saved.IsActive
				? $"{saved.Name} saved."
				: $"{saved.Name} is switched off: no new expense can use it; expenses already recorded keep it.",
			ToastKind.Success);
	}

	// --- the page framework ---

	/// <summary>The menu order: groups, the pages under each (top to bottom); groups with no page shown
	/// are left out.</summary>
	public IReadOnlyList<SettingsGroup> SectionGroups => _groups ??= GroupOrder
		.Select(g => new SettingsGroup(g.Group, g.Keys.Select(k => Sections.FirstOrDefault(s => s.Key == k))
			.OfType<SettingsSection>().ToList(), ToggleGroup))
		.Where(g => g.Sections.Count > 0)
		.ToList();

	/// <summary>The sections in the order the menu lists them.</summary>
	private static IReadOnlyList<SettingsSection> InMenuOrder(IEnumerable<SettingsSection> sections)
	{
		var list = sections.ToList();
		var order = GroupOrder.SelectMany(g => g.Keys).ToList();
		// Keys found in no group sort after every listed key (int.MaxValue), and OrderBy is
		// stable, so those keep their incoming order. With order ["a","b"] and sections c, b, a,
		// the result is a, b, c.
		return list.OrderBy(s => { var at = order.IndexOf(s.Key); return at < 0 ? int.MaxValue : at; }).ToList();
	}

	/// <summary>The height of the menu listing with every group open.</summary>
	public double MenuFullHeight => 18 + SectionGroups.Sum(g => GroupHeaderHeight + g.Sections.Count * SectionRowHeight + 2);

	/// <summary>Folds the menu listing when it does not fit the room it is given: the group holding the
	/// page shown, and any group opened by hand, stay open.</summary>
	public void FitMenu(double room)
	{
		// The room is kept so that ShowSectionGroup can work out the fold again later.
		_menuRoom = room;
		MenuFolded = MenuFullHeight > room;
		// When not folded every group is open. When folded, only the group holding Section and any
		// group opened by hand stay open.
		foreach (var group in SectionGroups)
			group.IsExpanded = !MenuFolded || group.Sections.Contains(Section) || group.OpenedByHand;
	}

	/// <summary>Opens a page from the left menu.</summary>
	[RelayCommand] private void SelectSection(SettingsSection? section)
	{
		// A null parameter from the binding is ignored.
		if (section is not null)
			Section = section;
	}

	/// <summary>Opens or shuts one group. With the menu folded, the group holding the page shown stays
	/// open, and a group opened is remembered as opened by hand.</summary>
	private void ToggleGroup(SettingsGroup group)
	{
		// While folded, the open group that holds the current page cannot be shut. Shutting any
		// other group, or any group when not folded, goes ahead.
		if (group.IsExpanded && group.Sections.Contains(Section) && MenuFolded)
			return;          // the page being read is never taken out of view
		group.IsExpanded = !group.IsExpanded;
		// A group counts as opened by hand only when it is opened while folded. Shutting it, or
		// opening it unfolded, clears the mark.
		group.OpenedByHand = group.IsExpanded && MenuFolded;
	}

	// The group holding the page being shown always opens; with the menu folded, the rest not opened
	// by hand shut.
	private void ShowSectionGroup(SettingsSection section)
	{
		// Before SectionGroups is first read there are no cached groups to update.
		if (_groups is null)
			return;
		foreach (var group in _groups)
		{
			if (group.Sections.Contains(section))
				group.IsExpanded = true;
			else if (MenuFolded && !group.OpenedByHand)
				group.IsExpanded = false;
		}
		// The fold is worked out again only once a finite room is known.
		if (!double.IsPositiveInfinity(_menuRoom))
			MenuFolded = MenuFullHeight > _menuRoom;
	}

	// --- Business type ---

	public bool IsPreset => Section.Key == "preset";

	public IReadOnlyList<PresetChoice> PresetChoices => PresetChoice.Known;

	public string PresetCurrentText
	{
		get
		{
			var saved = PresetSaved;
			return saved is null
				? "Now: not known (this store server is older than this version of PriveLio)."
				: "Now: " + saved.Name + (saved.ShowAllFeatures ? ", with every feature shown." : ".");
		}
	}

	public bool PresetChanged
	{
		get
		{
			// The answer is false while either the saved or the chosen preset is null. It is true
			// when the code differs or the show-all tick differs from what was saved.
			var saved = PresetSaved;
			var chosen = ChosenPreset;
			return saved is not null && chosen is not null
				&& (saved.Code != chosen.Code || saved.ShowAllFeatures != ShowAllFeatures);
		}
	}

	/// <summary>
	/// With show-all ticked every area counts as shown; otherwise only the chosen preset's areas.
	/// With no choice the list is empty.
	/// </summary>
	public IReadOnlyList<string> PresetShownAreas => ChosenPreset is { } chosen
		? (ShowAllFeatures ? StorePresets.AllAreas : PresetChoice.AreasOf(chosen.Code))
		: [];

	public string PresetShownText => ChosenPreset is null
		? string.Empty
		: !ShowAllFeatures
			? PresetShownAreas.Count == 0
				? "The menus show selling, stock, khata, purchases, returns, expenses, shifts, reports and settings."
				: "Besides selling, stock, khata, purchases, returns, expenses, shifts, reports and settings, the menus show: "
					+ string.Join(", ", PresetShownAreas.Select(PresetAreas.Label)) + "."
			: "The menus show everything.";

	public string PresetHiddenText
	{
		get
		{
			if (ChosenPreset is null || ShowAllFeatures)
				return string.Empty;
			// The hidden areas are all areas minus the shown ones; when nothing is hidden the text
			// is empty.
			var kept = StorePresets.AllAreas.Except(PresetShownAreas).ToList();
			return kept.Count == 0
				? string.Empty
				: "Kept out of the menus: " + string.Join(", ", kept.Select(PresetAreas.Label)) + ". Tick Show every feature to see them too.";
		}
	}

	public string PresetDefaultsText => ChosenPreset is null
		? string.Empty
		: PresetChoice.NewItemsLoose(ChosenPreset.Code)
			? "New items start as sold loose (kept by the kg). Untick it in the item form for packed goods."
			: "New items start as sold by the piece. Tick Sold loose in the item form for goods kept by the kg.";

	/// <summary>
	/// The suggested categories come from the saved preset, not the chosen one, and show only when
	/// there is at least one.
	/// </summary>
	public string PresetCategoriesText => PresetSaved is { Categories: { Count: > 0 } categories }
		? "Suggested categories in the item form: " + string.Join(", ", categories) + ". Categories stay free text."
		: string.Empty;

	/// <summary>
	/// The preset from the session's store payload shows at once. Only a user who may configure
	/// then has it re-read from the server.
	/// </summary>
	private async Task LoadPresetAsync()
	{
		FillPreset(_session.Store.Preset);
		if (CanConfigure)
		{
			await RunAsync(async () => FillPreset(await _api.PresetAsync()), null);
		}
	}

	private void FillPreset(StorePresetDto? preset)
	{
		PresetSaved = preset;
		// A null preset, or a code matching no choice, falls back to PresetChoice.DefaultOf. A
		// null preset also gives version 0 and show-all off.
		ChosenPreset = PresetChoices.FirstOrDefault(c => c.Code == preset?.Code) ?? PresetChoice.DefaultOf(PresetChoices);
		ShowAllFeatures = preset?.ShowAllFeatures ?? false;
		_presetVersion = preset?.Version ?? 0;
		PresetErrors = ErrorBag.Empty;
	}

	/// <summary>Saves the business type, then refreshes the status so the menus follow it at once. When
	/// someone else changed it meanwhile, it is loaded again and the user is told.</summary>
	[RelayCommand] private async Task SavePresetAsync()
	{
		// With no choice made the command does nothing.
		if (ChosenPreset is not { } choice)
			return;
		PresetErrors = ErrorBag.Empty;
		StorePresetDto? saved = null;
		var refused = false;
		// A version mismatch is caught inside the save action, so Save does not see it as a
		// failure. It is only flagged in refused and handled below. Any other failure goes to
		// PresetErrors, and the method returns.
		if (!await Save(async () =>
		{
			try
			{
				saved = await _api.SavePresetAsync(new SaveStorePresetRequest(choice.Code, ShowAllFeatures, _presetVersion));
			}
			catch (ApiException ex) when (ex.Code == "concurrency.version_mismatch")
			{
				refused = true;
			}
		}, bag => PresetErrors = bag))
			return;
		// Someone else saved first: the server's current preset is loaded, the shell status is
		// refreshed, and the user is warned to choose again.
		if (refused)
		{
			await RunAsync(async () => FillPreset(await _api.PresetAsync()), null);
			await Shell.RefreshStatusAsync();
			Shell.Notify(
				"Someone else changed the business type meanwhile. It is now " + (PresetSaved?.Name ?? "as they left it")
					+ ": choose again and save if you still want to change it.",
				ToastKind.Warning, "concurrency.version_mismatch");
			return;
		}
		// On success the saved preset is shown and the shell status is refreshed, so the menus
		// follow the new type without a restart.
		if (saved is { } ok)
		{
			FillPreset(ok);
			await Shell.RefreshStatusAsync();
			Shell.Notify("Business type saved: " + ok.Name + (ok.ShowAllFeatures ? ", every feature shown" : string.Empty)
				+ ".", ToastKind.Success,
				"The menus changed; no item, bill or record was added, removed or changed.");
		}
	}

	// --- Products ---

	public bool IsProducts => Section.Key == "products";

	public IReadOnlyList<NumberChoice> SkuDigitChoices { get; }

	/// <summary>GS1 reserves 20-29 for numbering goods inside a shop: in-store use, never on a pack a
	/// manufacturer put there.</summary>
	public IReadOnlyList<string> EanPrefixChoices { get; }

	/// <summary>
	/// OwnSku is the inverse of OwnEan: both radio buttons hold one fact.
	/// </summary>
	public bool OwnSku
	{
		get => !OwnEan;
		set => OwnEan = !value;
	}

	/// <summary>The page's checkbox is about duplicates; the saved fact is the refusal.</summary>
	public bool AllowDuplicates
	{
		get => !RefuseDuplicates;
		set => RefuseDuplicates = !value;
	}

	public bool CanChangeBarcodes => _session.Store.Barcodes is not null;

	/// <summary>
	/// Trim comes first because NumberStyles.None accepts no whitespace, sign or separators.
	/// Anything that does not parse falls back to _skuCount.
	/// </summary>
	private long NextNumberTyped => long.TryParse(SkuNextNumber.Trim(),
		System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : _skuCount;

	/// <summary>
	/// The preview uses the larger of the typed number and _skuCount, with 6 digits when none is
	/// chosen. A typed 5 with _skuCount 12 previews number 12. A prefix with a problem shows "—".
	/// </summary>
	public string NextSkuPreview => BarcodeRulesDto.SkuPrefixProblem(SkuPrefix) is not null ? "—"
		: BarcodeRulesDto.SkuOf(BarcodeRulesDto.CleanSkuPrefix(SkuPrefix), _session.Store.BranchCode,
			Math.Max(NextNumberTyped, _skuCount), SkuDigits?.Value ?? 6);

	/// <summary>The in-store EAN-13 a newly made item would carry, or null when the SKU is the barcode.</summary>
	public string? NextEanPreview => OwnEan && BarcodeRulesDto.OwnBarcodePrefixes.Contains(EanPrefix)
		? BarcodeRulesDto.EanOf(EanPrefix, Math.Max(NextNumberTyped, _skuCount))
		: null;

	public string BarcodeNote =>
		(OwnEan
			? $"A new item made without a barcode also gets an in-store EAN-13 starting {EanPrefix}, with its check digit worked out "
				+ "(20 to 29 are GS1's numbers for use inside a shop, never on a manufacturer's pack; give each branch its own). Labels print it as EAN-13."
			: "The SKU is the item's own code: labels print it as Code 128, which carries its own check character, as before.")
		+ (RefuseDuplicates
			? " A barcode already on another item (or another pack of the same item) is refused; barcodes already on two items stay as they are."
			: " Two items may carry the same barcode: the till asks which one was scanned, as before.")
		+ " Items already made keep their codes. A barcode the till does not know is not added there: it is added on the item's page.";

	public void FillBarcodes(BarcodeRulesDto rules)
	{
		SkuPrefix = rules.SkuPrefix;
		// Digit counts the list does not offer fall back to the 6-digit choice.
		SkuDigits = SkuDigitChoices.FirstOrDefault(d => d.Value == rules.SkuDigits) ?? SkuDigitChoices.First(d => d.Value == 6);
		OwnEan = rules.MakesEan;
		EanPrefix = rules.OwnBarcodePrefix;
		RefuseDuplicates = rules.RefusesDuplicates;
		// A null NextNumber keeps the count already known.
		_skuCount = rules.NextNumber ?? _skuCount;
		SkuNextNumber = _skuCount.ToString(CultureInfo.InvariantCulture);
		_barcodeRulesVersion = rules.Version;
		BarcodeErrors = ErrorBag.Empty;
		// Both previews are raised explicitly because they also read _skuCount, which raises
		// nothing itself.
		OnPropertyChanged(nameof(NextSkuPreview));
		OnPropertyChanged(nameof(NextEanPreview));
	}

	/// <summary>
	/// Both checks run before returning, so the prefix and number errors show together. With
	/// _skuCount 120: typed 100 is refused with "Enter 120 or more"; typed 120 sends a null next
	/// number, leaving the count as it is; typed 150 sends 150.
	/// </summary>
	public (SaveBarcodeRulesRequest? Request, ErrorBag Errors) BarcodesRequest()
	{
		var errors = new Dictionary<string, string>();
		var prefixError = BarcodeRulesDto.SkuPrefixProblem(SkuPrefix);
		if (prefixError is not null)
			errors["skuPrefix"] = prefixError;
		if (!long.TryParse(SkuNextNumber.Trim(), System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var next) || next < _skuCount)
			errors["nextNumber"] = $"Enter {_skuCount} or more: a number already given is never given again.";
		if (errors.Count > 0)
			return (null, new ErrorBag(errors));
		return (new SaveBarcodeRulesRequest(
			SkuPrefix, SkuDigits?.Value ?? 6,
			OwnEan ? "ean13" : "sku",
			EanPrefix,
			RefuseDuplicates ? "refuse" : "allow",
			next > _skuCount ? next : null,
			_barcodeRulesVersion), ErrorBag.Empty);
	}

	/// <summary>
	/// Local errors stop the save before any call; otherwise the server's reply is reloaded through
	/// FillBarcodes.
	/// </summary>
	[RelayCommand] private Task SaveBarcodesAsync()
	{
		var (request, errors) = BarcodesRequest();
		if (request is null)
		{
			BarcodeErrors = errors;
			return Task.CompletedTask;
		}
		return this.SaveSectionAsync(
			"Barcode rules",
			() => _api.SaveBarcodeRulesAsync(request),
			bag => BarcodeErrors = bag,
			_api.BarcodeRulesAsync,
			FillBarcodes,
			saved => "Barcode rules saved: the next new item will be " + saved.NextSku + (saved.NextBarcode is { } b ? " with barcode " + b + "." : "."));
	}

	// --- Item defaults and prices ---

	public bool CanChangeItemDefaults => _session.Store.ItemDefaults is not null;

	public string ItemDefaultsNote
	{
		get
		{
			// An unparsable, zero or negative rate reads as "no tax". For example, "18" with
			// PricesIncludeTax gives "18 % sales tax, included in the price".
			var tax = Parse.Decimal(DefaultTaxRate) is { } rate && rate > 0m
				? $"{rate:0.####} % sales tax, {(PricesIncludeTax ? "included in the price" : "added on top of the price")}"
				: "no tax";
			// Level and Order treat blank, unparsable or non-positive text as no level, or as no
			// order quantity.
			string Level(string text, string unit) => Parse.Decimal(text) is { } level && level > 0m
				? $"a reorder level of {level:0.###} {unit}" : "no reorder level";
			string Order(string text, string unit) => Parse.Decimal(text) is { } quantity && quantity > 0m
				? $", ordered {quantity:0.###} {unit} at a time" : string.Empty;
			return $"A new item starts with {tax}; one counted in pieces with {Level(DefaultReorder, "pieces")}{Order(DefaultReorderQuantity, "pieces")}, one sold loose "
				+ $"with {Level(DefaultReorderLoose, "kg or litres")}{Order(DefaultReorderQuantityLoose, "kg or litres")}. The item form fills them in, and an import "
				+ "without those columns takes them. Whether prices include tax is under Prices and tax below. Items already made never change.";
		}
	}

	/// <summary>
	/// The numbers are written with the invariant culture, and a null level or quantity becomes an
	/// empty box.
	/// </summary>
	public void FillItemDefaults(ItemDefaultsDto defaults)
	{
		DefaultTaxRate = defaults.TaxRate.ToString("0.####", CultureInfo.InvariantCulture);
		DefaultReorder = defaults.ReorderLevel is { } level ? level.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
		DefaultReorderLoose = defaults.ReorderLevelLoose is { } looseLevel ? looseLevel.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
		DefaultReorderQuantity = defaults.ReorderQuantity is { } quantity ? quantity.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
		DefaultReorderQuantityLoose = defaults.ReorderQuantityLoose is { } looseQuantity ? looseQuantity.ToString("0.###", CultureInfo.InvariantCulture) : string.Empty;
		_itemDefaultsVersion = defaults.Version;
		ItemDefaultErrors = ErrorBag.Empty;
	}

	public (SaveItemDefaultsRequest? Request, ErrorBag Errors) ItemDefaultsRequest()
	{
		var errors = new Dictionary<string, string>();
		var tax = Parse.Decimal(DefaultTaxRate);
		if (tax is null)
			errors["taxRate"] = "Enter the tax rate in percent, e.g. 0 or 18.";
		// Several fields now, not one: hiding a bad reorder level behind a sales-tax error would teach the
		// operator that the fields below are not worth reading.
		decimal? Level(string text, string key)
		{
			if (string.IsNullOrWhiteSpace(text))
				return null;
			if (Parse.Decimal(text) is { } value)
				return value;
			errors[key] = "Enter a quantity, or leave it blank for none.";
			return null;
		}
		var reorder = Level(DefaultReorder, "reorderLevel");
		var reorderLoose = Level(DefaultReorderLoose, "reorderLevelLoose");
		// A blank order quantity is sent as 0, whereas a blank reorder level is sent as null.
		var reorderQuantity = Level(DefaultReorderQuantity, "reorderQuantity") ?? 0m;
		var reorderQuantityLoose = Level(DefaultReorderQuantityLoose, "reorderQuantityLoose") ?? 0m;
		if (errors.Count > 0)
			return (null, new ErrorBag(errors));
		// tax is not null here, since a null tax adds an error and returns above.
		return (new SaveItemDefaultsRequest(tax!.Value, reorder, reorderLoose, _itemDefaultsVersion, reorderQuantity, reorderQuantityLoose), ErrorBag.Empty);
	}
}
