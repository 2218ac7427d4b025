/*
 * Holds one sale line offered for return: the units it can be returned in, how much is returnable,
 * and the editable unit, quantity and damaged flag, which raise change notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

public sealed partial class ReturnRow : ObservableObject
{
    public ReturnRow(SaleLineDto line, IReadOnlyList<UnitDto> units)
    {
        Line = line;
        Units = units;
        // Starts on the line's own unit, else the first listed unit; an empty units list throws
        // here.
        _unit = units.FirstOrDefault(u => u.Id == line.UnitId) ?? units.First();
    }

    public SaleLineDto Line { get; }
    public IReadOnlyList<UnitDto> Units { get; }
    public string Returnable => $"{Line.ReturnableBaseQty:#,##0.###} {Units.FirstOrDefault(u => u.IsBase)?.Code ?? "base"}";

    [ObservableProperty]
    private UnitDto _unit;

    [ObservableProperty]
    private string _qty = string.Empty;

    [ObservableProperty]
    private bool _damaged;
}
