using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Which of this branch's items corresponds to an item sent by another branch, where the two were
/// otherwise made up: the same item, count in the same unit, and the same quantity per larger unit.
/// A different buying unit is mapped with the same item rather than as a different item here: the
/// goods are the same and the difference belongs to a purchase.
/// </summary>
public sealed partial class MapItemDialogViewModel(StoreApi api, IncomingLineDto incoming) : DialogViewModel
{
    private readonly StoreApi api = api;
    private int _run;

    public override string Title => $"Map “{Line.Title}” to an item here";
    public override double Width => 600;

    public IncomingLineDto Line { get; } = incoming;

    public string Intro
    {
        get
        {
            var sent = $"The sending branch's item: {Line.Title}" + (Line.Variant is { Length: > 0 } v ? $" ({v})" : string.Empty)
                + $", {Line.Sku}, counted in {Line.BaseUnitCode}"
                + (Line.SoldLoose ? ", sold loose" : string.Empty)
                + (Line.UnitCode is { } u && Line.Factor is { } f && u != Line.BaseUnitCode
                    ? $", sent by the {u} of {f.ToString("0.###", CultureInfo.InvariantCulture)}" : string.Empty);
            return sent + ". Choose your item with the same goods: it must be counted in the same unit. The choice is remembered for the next transfer of this item.";
        }
    }

    public ObservableCollection<ProductSummaryDto> Matches { get; } = new();

    /// <summary>The reason the chosen item is not the same goods as the ones sent, or is not there.</summary>
    public string? Problem => Selected is { } p ? Check(Line, p) : null;

    [ObservableProperty]
    private string _search = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Problem))]
    private ProductSummaryDto? _selected;

    [ObservableProperty]
    private string? _searchNote;

    // Typing is not waited for; a second keystroke while the first is being answered answers
    // for the newer text.
    async partial void OnSearchChanged(string value) => await FindAsync(value);

    public async Task FindAsync(string text)
    {
        var q = text.Trim();
        var run = ++_run;
        if (q.Length < 2) { Matches.Clear(); SearchNote = null; return; }
        try
        {
            var page = await api.ProductsAsync(q, page: 1, pageSize: 12);
            if (run != _run) return;
            Matches.Clear();
            foreach (var p in page.Items.Where(p => p.Status == "active")) Matches.Add(p);
            SearchNote = Matches.Count == 0 ? $"No item here matches “{q}”." : null;
        }
        catch (Exception e) when (e is ApiException or StoreUnreachableException)
        {
            SearchNote = e is StoreUnreachableException ? "The store server is not answering." : e.Message;
        }
    }

    /// <summary>
    /// What is wrong with counting the sent goods in against <paramref name="p"/>, in words for
    /// the person doing it, or null when they are the same goods. Count in the same unit; sold
    /// loose on both sides or on neither; and where a unit is named, the store must be
    /// using it for the same quantity of the base unit.
    /// </summary>
    public static string? Check(IncomingLineDto line, ProductSummaryDto p)
    {
        var name = p.Variant is { Length: > 0 } v ? $"{p.Title} ({v})" : p.Title;
        if (p.Kind == ProductKindDto.NonStock) return $"{name} is a service or charge, which keeps no stock.";
        if (!string.Equals(p.BaseUnitCode, line.BaseUnitCode, StringComparison.OrdinalIgnoreCase))
            return $"{name} is counted in {p.BaseUnitCode}; these goods arrive in {line.BaseUnitCode}.";
        if (p.SoldLoose != line.SoldLoose)
            return line.SoldLoose
                ? $"These goods are sold loose at the sending branch, and {name} is not."
                : $"{name} is sold loose, and these goods are not.";
        if (line.UnitCode is { } sent && line.Factor is { } factor && !string.Equals(sent, line.BaseUnitCode, StringComparison.OrdinalIgnoreCase)
            && p.Units.FirstOrDefault(u => string.Equals(u.Code, sent, StringComparison.OrdinalIgnoreCase)) is { } here
            && here.Factor != factor)
            return $"A {sent} of {name} holds {here.Factor.ToString("0.###", CultureInfo.InvariantCulture)} {p.BaseUnitCode}; the sending branch's holds {factor.ToString("0.###", CultureInfo.InvariantCulture)}.";
        return null;
    }

    [RelayCommand]
    private void Choose()
    {
        if (Selected is null) { Error = "Find your item and choose it."; return; }
        if (Problem is { } problem) { Error = $"{problem} Choose another item, or count the goods in as a new item."; return; }
        Complete();
    }
}
