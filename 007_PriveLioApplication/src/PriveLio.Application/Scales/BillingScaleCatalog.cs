using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Scales;
using PriveLio.Domain.Store;
using PriveLio.Hardware.Scales.Dahua;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PriveLio.Application.Posting;
using PriveLio.Application.Trade;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Scales
{
    /// <summary>A product one scale is wanting, and what we would put on it: the PLU to use, the
    /// name line, the TM command, and its hash.</summary>
    /// <remarks>
    /// <para>
    /// <c>Problem</c> is a plain sentence for the screen instead of a product we cannot put on the scale
    /// (no price, a PLU outside the scale's range, ...); when it is set there is no command.
    /// </para>
    /// </remarks>
    public sealed record BillingScaleWant(int Plu, Product Product, string NameOnScale, decimal? Price,
        string? Command, string? Hash, string? Problem, int WeighMode)
    {
        public bool Sendable => Command != null;
    }

    /// <summary>What an agent would put on a store's billing scales. A pure query: nothing is sent, so a
    /// product the scale cannot take still shows up — as a reason, not a command.</summary>
    public static class BillingScaleCatalog
    {
        /// <summary>The weigh mode a product calls for: 0 by weight, 1 by count, 2 fixed price.</summary>
        public static int WeighModeOf(Product p, ProductUnit baseUnit)
        {
            if (p.AllowFractionalBase && new[] { "KG", "G" }.Contains(baseUnit.Code.ToUpperInvariant()))
                return 0;
            return PieceUnits.Contains(baseUnit.Code) ? 1 : 2;
        }

        public static string WeighModeName(int mode) => mode switch
        {
            0 => "by weight",
            1 => "by count",
            2 => "fixed price",
            _ => $"mode {mode}",
        };

        /// <summary>The PLU a catalogue item code (an all-digit PLU) is, or null for any other item.</summary>
        public static int? PluOf(string? scaleItemCode) =>
            int.TryParse(scaleItemCode, NumberStyles.None, CultureInfo.InvariantCulture, out var plu)
            && plu is >= 1 and <= 999_999
                ? plu
                : null;

        /// <summary>What one scale should hold should it run the import now.</summary>
        public static async Task<List<BillingScaleWant>> WantedAsync(IStoreDb db, BillingScale scale,
            StoreSettings settings, DateOnly today, CancellationToken ct)
        {
            var products = await db.Products.AsNoTracking()
                .Include(p => p.Units).Include(p => p.Prices)
                .Where(p => p.TenantId == scale.TenantId && p.ScaleItemCode != null
                    && p.Status == ProductStatus.Active && p.Kind == ProductKind.Goods)
                .ToListAsync(ct);
            return products
                .Select(p => Want(scale, settings, p, today))
                .Where(w => w.Plu > 0)
                .OrderBy(w => w.Plu)
                .ToList();
        }

        /// <summary>One product turned into what a scale would hold for it.</summary>
        public static BillingScaleWant Want(BillingScale scale, StoreSettings settings, Product p, DateOnly today)
        {
            var plu = PluOf(p.ScaleItemCode) ?? 0;
            var baseUnit = p.BaseUnit;
            var mode = WeighModeOf(p, baseUnit);
            IReadOnlyList<string> name = DahuaTm.NameLines(p.DisplayName, scale.NameChars, scale.NameLines);
            if (name.Count == 0)                                              // no display name: fall back to the SKU
                name = DahuaTm.NameLines(p.Sku, scale.NameChars, scale.NameLines);
            var nameOnScale = string.Join(" / ", name);

            var price = PriceOnScale(settings, p, baseUnit, mode, today);
            string? problem =
                plu < scale.PluMin || plu > scale.PluMax || plu > 4000
                    ? $"Scale item code {p.ScaleItemCode} is outside this scale's PLUs {scale.PluMin}–{scale.PluMax}."
                : price is null
                    ? "No price today: give the item a retail price."
                : price.Value * Pow10(scale.PriceDecimals) != decimal.Truncate(price.Value * Pow10(scale.PriceDecimals))
                    ? FormattableString.Invariant($"Rs {price.Value:0.00} has more decimals than the scale's price ({scale.PriceDecimals}).")
                : price.Value * Pow10(scale.PriceDecimals) > 999_999
                    ? FormattableString.Invariant($"Rs {price.Value:#,##0.00} is more than the scale's 6-digit price can hold.")
                : null;
            if (problem != null)
                return new BillingScaleWant(plu, p, nameOnScale, price, null, null, problem, mode);

            var code = scale.BarcodeFlag + plu.ToString("00000", CultureInfo.InvariantCulture);
            var item = new DahuaTmItem(plu, code, (int)(price!.Value * Pow10(scale.PriceDecimals)), mode, name)
            {
                ShelfLifeDays = p.TrackExpiry ? Math.Clamp(scale.ShelfLifeDays, 0, 999) : 0,
            };
            var command = DahuaTm.Item(item);
            return new BillingScaleWant(plu, p, nameOnScale, price, command,
                RequestHash.OfText(command), null, mode);
        }

        /// <summary>One base unit's price on one scale, today, with tax added when prices do not
        /// already include it.</summary>
        public static decimal? PriceOnScale(StoreSettings settings, Product p, ProductUnit baseUnit, int mode, DateOnly day)
        {
            var perOne = ReturnWithoutBillService.TodayPrice(p, baseUnit, day);
            // a per-gram price is quoted per kg on the scale
            if (perOne is { } v && mode == 0 && baseUnit.Code.Equals("G", StringComparison.OrdinalIgnoreCase))
                perOne = v * 1000m;

            if (perOne is { } retail && !settings.PricesIncludeTax && p.TaxRate > 0)
                perOne = Money.Round(retail * (100 + p.TaxRate) / 100);
            return perOne;
        }

        /// <summary>10 ^ <paramref name="n"/> for a scale's price decimals (0 to 3).</summary>
        public static decimal Pow10(int n)
        {
            if ((uint)n <= 3) return Pow10Pow[n];
            throw new ArgumentOutOfRangeException(nameof(n));
        }
        private static readonly decimal[] Pow10Pow = [1m, 10m, 100m, 1000m];

        /// <summary>The scale's own key content (<see cref="BillingScale.KeysJson"/>); unreadable
        /// content reads as no keys.</summary>
        public static List<KeyEntry> ReadKeys(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return [];
            try
            {
                return JsonSerializer.Deserialize<List<KeyEntry>>(json, ApiJson.Options) ?? [];
            }
            catch (JsonException)
            {
                return [];
            }
        }

        /// <summary>The key content as the settings screen keeps it. Keys in order, so the stored
        /// text does not change when the rows are only reordered.</summary>
        public static string WriteKeys(IEnumerable<KeyEntry> keys) =>
            JsonSerializer.Serialize(keys.OrderBy(k => k.Key).ToList(), ApiJson.Options);

        /// <summary>What a scale's keys should read — <paramref name="scale"/>'s assignments turned
        /// into PLUs and names, with the same problem marker a scale product gets.</summary>
        public static async Task<List<BillingScaleKeyDto>> KeysAsync(
            IStoreDb db, BillingScale scale, StoreSettings settings, DateOnly today, CancellationToken ct)
        {
            var entries = ReadKeys(scale.KeysJson).Where(k => k.Key is >= 1 && k.Key <= scale.KeyCount)
                .ToDictionary(k => k.Key, k => k.ProductId);
            var ids = entries.Values.Distinct().ToList();
            var products = await db.Products.AsNoTracking()
                .Include(p => p.Units).Include(p => p.Prices)
                .Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
            var keys = new List<BillingScaleKeyDto>(scale.KeyCount);
            for (var key = 1; key <= scale.KeyCount; key++)
            {
                if (!entries.TryGetValue(key, out var pid))
                    keys.Add(new BillingScaleKeyDto(key, null, null, null, null, null, null, null));
                else if (!products.TryGetValue(pid, out var p))
                    keys.Add(new BillingScaleKeyDto(key, pid, null, "(item not found)", null, null, null,
                        "The item is no longer in the catalogue: the key is sent empty."));
                else
                {
                    var want = Want(scale, settings, p, today);
                    var keyProblem = p.ScaleItemCode == null
                            ? "The item has no scale item code (PLU) any more: the key is sent empty."
                            : p.Status != ProductStatus.Active
                                ? "The item is discontinued, so it is not on the scale: the key is sent empty."
                                : p.Kind != ProductKind.Goods
                                    ? "A service is not sent to the scale: the key is sent empty."
                                    : want.Problem is { } wp ? wp + " The key is sent empty." : null;
                    keys.Add(new BillingScaleKeyDto(key, p.Id, keyProblem == null ? want.Plu : PluOf(p.ScaleItemCode),
                        p.DisplayName, p.UrduName, want.Price, p.BaseUnit.Code, keyProblem));
                }
            }
            return keys;
        }

        /// <summary>Whether a key list has no item — an empty keypad is not worth printing.</summary>
        public static bool NoKeyHasAnItem(IReadOnlyList<BillingScaleKeyDto> keys) =>
            !keys.Any(k => k.Key is >= 1 and <= 144 && k.Problem == null && k.Plu is >= 1 and <= 4000);

        /// <summary>The scale's hot-key rows (row i = key i+1) and their hash.</summary>
        public static (IReadOnlyList<string> Rows, string Hash) HotkeyRows(
            IReadOnlyList<BillingScaleKeyDto> keys)
        {
            var plus = new int[144];
            foreach (var k in keys.Where(k => k.Key is >= 1 and <= 144
                && k.Problem == null && k.Plu is <= 4000))
                plus[k.Key - 1] = k.Plu!.Value;
            var rows = DahuaTm.HotkeyRows(plus);
            return (rows, RequestHash.OfText(string.Join("\n", rows)));
        }

        /// <summary>How many grams one weighing unit is: 10 for a <c>"10g"</c> scale, else 1.</summary>
        public static int GramsPerUnit(string weightUnit) => weightUnit == "10g" ? 10 : 1;

        /// <summary>A raw scale amount with <paramref name="decimals"/> implied decimals as money.</summary>
        public static decimal MoneyOf(long raw, int decimals) => raw / Pow10(decimals);

        public static readonly IReadOnlySet<string> PieceUnits = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PCS", "PC", "EA", "NOS", "PIECE", "PCE", "UNIT",
        };

        /// <summary>One key assignment: key number and the product on it.</summary>
        public sealed record KeyEntry(int Key, Guid ProductId);
    }
}
