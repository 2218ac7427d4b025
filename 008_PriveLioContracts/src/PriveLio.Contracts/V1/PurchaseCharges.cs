namespace PriveLio.Contracts.V1;

public static class PurchaseCharges
{
    public const string Freight = "freight";
    public const string Loading = "loading";
    public const string Other = "other";

    public const int Max = 10;

    public const int DescriptionMax = 120;

    /// <summary>Charge kinds in display order - freight first (R10); "other" goes last and is
    /// the rare option.</summary>
    public static IReadOnlyList<string> Kinds { get; } = [Freight, Loading, Other];

    /// <summary>Tenders a charge settlement is taken with - everything a shopkeeper hands over for
    /// a delivery/loading/other charge: cash, bank transfer, card, or a microfinance channel
    /// (<b>EasyPaisa</b> and <b>JazzCash</b>). Owned by the API so client and server agree on
    /// what the wire means. V1#64.</summary>
    public static IReadOnlyList<TenderDto> Tenders { get; } =
        [TenderDto.Cash, TenderDto.BankTransfer, TenderDto.Card, TenderDto.EasyPaisa, TenderDto.JazzCash];

    /// <summary>"Freight" / "Loading and unloading" / "Other charge" - as the value-flow workbench
    /// wordings (set 2026-07-16) name each charge kind across the purchase-side surface.</summary>
    public static string Label(string kind) => kind switch
    {
        Freight => "Freight",
        Loading => "Loading and unloading",
        _ => "Other charge",
    };

    /// <summary>Split <paramref name="total"/> across the lines (the shared API routine):
    /// by-amount weights each line by its line total, by-quantity by units, and a zero-basis
    /// share falls back to quantity. Each share is floored to the paisa, then the shortfall is
    /// handed out one paisa at a time in descending-remainder order (input-order tie-break), so
    /// the shares sum to <paramref name="total"/> exactly. V2#30.</summary>
    public static decimal[] Share(decimal total, string method, IReadOnlyList<(decimal Amount, decimal Quantity)> lines)
    {
        var basis = lines.Select(l => method == "quantity" ? l.Quantity : l.Amount).ToList();
        if (basis.Sum() == 0) basis = lines.Select(l => l.Quantity).ToList();
        var total2 = basis.Sum();
        if (lines.Count == 0 || total2 <= 0m) return new decimal[lines.Count];
        var totalPaisa = decimal.ToInt64(total * 100m);
        var portions = new long[lines.Count];
        var remainders = new decimal[lines.Count];
        long floorSum = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var exact = totalPaisa * basis[i] / total2;
            portions[i] = decimal.ToInt64(Math.Floor(exact));
            remainders[i] = exact - portions[i];
            floorSum += portions[i];
        }
        foreach (var i in Enumerable.Range(0, lines.Count).OrderByDescending(i => remainders[i]).ThenBy(i => i).Take((int)(totalPaisa - floorSum)))
            portions[i]++;
        return portions.Select(p => p / 100m).ToArray();
    }
}
