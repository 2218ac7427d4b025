/*
 * Collects sets and lookup tables of existing records; Add indexes one stock item at a time by its
 * scale code, by each of its codes and by its key.
 */
namespace PriveLio.Application.Imports;

public sealed class ExistingRecords
{
    public HashSet<string> Barcodes { get; } = [];
    public Dictionary<string, string> ProductKeys { get; } = new();
    public Dictionary<string, string> ScaleCodes { get; } = new();
    public bool HasBillingScale { get; set; }
    public HashSet<string> PartyPhones { get; } = [];
    public HashSet<string> PartyNames { get; } = [];

    public Dictionary<string, StockItem> ItemsByScaleCode { get; } = new();
    public Dictionary<string, List<(StockItem Item, string Code)>> ItemsByCode { get; } = new();
    public Dictionary<string, List<StockItem>> ItemsByKey { get; } = new();

    public void Add(StockItem item, string? scaleCode, string key,
        IEnumerable<(string Code, string Source)> codes)
    {
        if (scaleCode is not null)
            ItemsByScaleCode.TryAdd(scaleCode, item);
        foreach (var (code, source) in codes)
        {
            if (!ItemsByCode.TryGetValue(code, out var list))
                list = ItemsByCode[code] = [];
            // Matching on Item.Id lists an item once per code, keeping the first source if that
            // code repeats.
            if (!list.Exists(e => e.Item.Id == item.Id))
                list.Add((item, source));
        }
        if (!ItemsByKey.TryGetValue(key, out var keyList))
            keyList = ItemsByKey[key] = [];
        // There is no duplicate check here, so adding the same item twice under one key lists it
        // twice.
        keyList.Add(item);
    }
}
