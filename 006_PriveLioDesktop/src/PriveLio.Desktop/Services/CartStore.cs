using System.IO;
using System.Text.Json;

using PriveLio.Contracts;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.Services;

/// <summary>Carts on the terminal's disk: the counter's in-progress sale, mirrored so a power cut costs nothing.</summary>
/// <remarks>
/// One file, rewritten on every change — a counter's cart is a few lines, so there is no database and no queue to get wrong.
/// The write is temp-then-move, so a crash mid-save leaves the previous cart, not half of one.
/// </remarks>
public sealed class CartStore
{
    private readonly string folder;

    /// <summary>A store rooted at a folder. Tests hand it a temporary one; the app hands it its runtime folder.</summary>
    public CartStore(string folder) => this.folder = folder;

    /// <summary>The app's store, where a checkout actually runs.</summary>
    public CartStore()
        : this(TerminalSettings.Folder)
    {
    }

    /// <summary>One cart per counter: the terminal files them by counter, so two counters on one box never share — or overwrite — a cart.</summary>
    private string CurrentPath(Guid counterId) => Path.Combine(folder, $"cart-{counterId:N}.json");

    /// <summary>A counter's held ('ଧରା') bills: one small file each, so only the opened one is ever re-read.</summary>
    /// <remarks>Every bill of two different counters on one box would otherwise sit in a single shared file — never mixed up, but one file too many.</remarks>
    private string HeldFolder(Guid counterId) => Path.Combine(folder, "held", counterId.ToString("N"));

    /// <summary>Mirror the live cart so a crash never loses it.</summary>
    public void SaveCurrent(Guid counterId, Cart cart) => Write(CurrentPath(counterId), cart);

    /// <summary>The cart a counter was last running, or <c>null</c> when there is none (or the file cannot be read).</summary>
    public Cart? LoadCurrent(Guid counterId) => Read(CurrentPath(counterId));

    /// <summary>Drop the live cart once its sale is accepted — the next one starts clean.</summary>
    public void ClearCurrent(Guid counterId) => Delete(CurrentPath(counterId));

    /// <summary>Hold the current cart as a ধরা bill — a file of its own, alongside the other held bills.</summary>
    public void Hold(Guid counterId, Cart cart) => Write(Path.Combine(HeldFolder(counterId), $"{cart.Id:N}.json"), cart);

    /// <summary>A counter's held carts, oldest first — one file each, so resuming one opens only that file.</summary>
    public List<Cart> Held(Guid counterId)
    {
        var folder = HeldFolder(counterId);
        if (!Directory.Exists(folder))
        {
            return [];
        }

        return Directory.EnumerateFiles(folder, "*.json").Select(Read).OfType<Cart>().OrderBy(c => c.SavedAtUtc).ToList();
    }

    /// <summary>Let one hold go — a resumed bill, or its own status swept elsewhere — without touching the cart under the till.</summary>
    public void Release(Guid counterId, Guid cartId) => Delete(Path.Combine(HeldFolder(counterId), $"{cartId:N}.json"));

    private static void Delete(string path)
    {
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>Every held bill left on this box, with the counter each belongs to — the service sweeps them once the server resolves.</summary>
    /// <remarks>
    /// Whoever loaded the box last resumed under their own counter; what they left behind belongs to the counter it was held under.
    /// Found by enumerating the folders that are there — the store is the same across poses, so no pose-only knowledge is needed to reach it.
    /// </remarks>
    public IReadOnlyList<(Guid CounterId, Cart Cart)> AllHeld()
    {
        var root = Path.Combine(folder, "held");
        if (!Directory.Exists(root)) return Array.Empty<(Guid, Cart)>();

        return Directory.EnumerateDirectories(root)
            .Select(d => { Guid.TryParseExact(Path.GetFileName(d), "N", out var id); return id; })
            .Where(counter => counter != Guid.Empty)
            .SelectMany(counter => Held(counter).Select(cart => (counter, cart)))
            .OrderBy(x => x.cart.SavedAtUtc)
            .ToList();
    }

    private static void Write(string path, Cart cart)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(cart, ApiJson.Options));
        File.Move(temp, path, overwrite: true);
    }

    private static Cart? Read(string path)
    {
        try
        {
            return File.Exists(path) ? JsonSerializer.Deserialize<Cart>(File.ReadAllText(path), ApiJson.Options) : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            // An unreadable cart is a cart lost, not a crash: the till starts empty, as it would have without the file.
            return null;
        }
    }

    /// <summary>One line of a cart, exactly what the counter scanned — carried through a restart so it prices the same way again.</summary>
    public sealed record CartLine(Guid ProductId, Guid UnitId, string Sku, string Title, string UnitCode, decimal Qty, decimal? DiscountPercent, LineMeasureInput? Measure = null, decimal? UnitPrice = null);

    /// <summary>The counter's sale as it stands: lines, chosen customer, and — once a sale has been attempted — the request the terminal must keep retrying verbatim and the id that makes it safe to.</summary>
    public sealed record Cart(Guid Id, Guid? CustomerId, string? CustomerName, List<CartLine> Lines, DateTime SavedAtUtc, PostSaleRequest? PendingRequest, Guid? PaymentIntentId = null, Guid? BillCommandId = null, PriceTierDto? PriceTier = null, string? Note = null, string? BuyerName = null, string? BuyerPhone = null, Guid? HeldBillId = null, decimal? Total = null);
}
