/*
 * Handles receipt-settings changes that arrive from the cloud by giving the shared settings-change
 * base its receipt key table, a rule refusing logo keys, a read of the current values and a save.
 * The base parses the payload against Known. It then compares the payload's base version with the
 * one CurrentAsync reads, and either holds the change as a conflict or calls SaveAsync. SaveAsync
 * reads the receipt settings again and overlays only the keys the change carried, so every field
 * missing from the payload keeps its stored value.
 */
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

public sealed class ReceiptSettingsChangeHandler(IStoreDb db, StoreProfileService profiles) : SettingsChangeHandler
{
    public const string ChangeKind = "settings.receipt";
    public override string Kind => ChangeKind;
    protected override string Subject => "Receipt settings";

    /// <summary>
    /// Parse checks this before looking a key up in Known, so a logo key is refused with this
    /// reason rather than as an unknown setting, and the whole payload is rejected.
    /// </summary>
    protected override string? Forbidden(string key) => key is "logoPng" or "logo" or "showLogo"
        ? "The shop's logo is chosen in PriveLio on a PC of the shop (Settings › Counter & receipts). PriveLio Cloud does not carry it."
        : null;

    /// <summary>
    /// Each Describe lambda turns one value into a summary phrase. For example, charsPerLine 0
    /// reads as characters per line from the paper, and rounding "5" reads as cash rounding to the
    /// nearest Rs 5. Any other rounding text, null included, reads as no cash rounding, and a
    /// blanked footer reads as no footer.
    /// </summary>
    protected override IReadOnlyDictionary<string, Field> Fields => Known;

    /// <summary>
    /// Every key a receipt-settings change may carry, with how it reads in a
    /// change's summary.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, Field> Known = new Dictionary<string, Field>
    {
        ["paperWidthMm"] = new(FieldType.Int, v => $"paper {v} mm"),
        ["charsPerLine"] = new(FieldType.Int, v => v is 0 ? "characters per line from the paper" : $"{v} characters per line"),
        ["copies"] = new(FieldType.Int, v => v is 1 ? "1 copy" : $"{v} copies"),
        ["feedLines"] = new(FieldType.Int, v => $"{v} blank lines before the cut"),
        ["autoPrint"] = new(FieldType.Bool, v => $"print automatically {OnOff(v)}"),
        ["autoCut"] = new(FieldType.Bool, v => $"cut {OnOff(v)}"),
        ["openDrawer"] = new(FieldType.Bool, v => $"open the drawer on cash sales {OnOff(v)}"),
        ["headerNote"] = new(FieldType.Text, v => Quoted("line under the shop's details", v)),
        ["footer"] = new(FieldType.Text, v => Quoted("footer", v)),
        ["showCashier"] = new(FieldType.Bool, v => $"cashier {OnOff(v)}"),
        ["showCustomer"] = new(FieldType.Bool, v => $"customer {OnOff(v)}"),
        ["showSavings"] = new(FieldType.Bool, v => $"\"You saved\" {OnOff(v)}"),
        ["showBarcode"] = new(FieldType.Bool, v => $"bill barcode {OnOff(v)}"),
        ["showNtn"] = new(FieldType.Bool, v => $"NTN {OnOff(v)}"),
        ["rounding"] = new(FieldType.Text, v => v is "1" or "5" or "10" ? $"cash rounding to the nearest Rs {v}" : "no cash rounding"),
        ["returnPolicy"] = new(FieldType.Text, v => Quoted("return policy", v)),
        ["showCustomerBalance"] = new(FieldType.Bool, v => $"khata balance on on-account receipts {OnOff(v)}"),
        ["language"] = new(FieldType.Text, v => v switch { "ur" => "receipt words in Urdu", "both" => "receipt words in English and Urdu", _ => "receipt words in English" }),
        ["itemNames"] = new(FieldType.Text, v => v switch { "urdu" => "Urdu item names", "both" => "English and Urdu item names", _ => "English item names" }),
        ["fontSize"] = new(FieldType.Text, v => v is "large" ? "large font" : "normal font"),
    };

    protected override async Task<(int Version, IReadOnlyDictionary<string, object?> Values)> CurrentAsync(Actor actor, CancellationToken ct)
    {
        // SingleAsync expects exactly one StoreSettings row; its ReceiptVersion is what
        // HandleAsync compares with the payload's baseVersion.
        var version = await db.StoreSettings.AsNoTracking().Select(s => s.ReceiptVersion).SingleAsync(ct);
        var r = await profiles.ReceiptAsync(actor, ct);
        // These keys mirror Known because on a conflict the base looks each changed key up here to
        // describe this PC's values, and it serializes the whole dictionary as the local snapshot.
        return (version, new Dictionary<string, object?>
        {
            ["paperWidthMm"] = r.PaperWidthMm,
            ["charsPerLine"] = r.CharsPerLine,
            ["copies"] = r.Copies,
            ["feedLines"] = r.FeedLines,
            ["autoPrint"] = r.AutoPrint,
            ["autoCut"] = r.AutoCut,
            ["openDrawer"] = r.OpenDrawer,
            ["headerNote"] = r.HeaderNote,
            ["footer"] = r.Footer,
            ["showCashier"] = r.ShowCashier,
            ["showCustomer"] = r.ShowCustomer,
            ["showSavings"] = r.ShowSavings,
            ["showBarcode"] = r.ShowBarcode,
            ["showNtn"] = r.ShowNtn,
            ["rounding"] = r.Rounding,
            ["returnPolicy"] = r.ReturnPolicy,
            ["showCustomerBalance"] = r.ShowCustomerBalance,
            ["language"] = r.Language,
            ["itemNames"] = r.ItemNames,
            ["fontSize"] = r.FontSize,
        });
    }

    /// <summary>
    /// Saves the receipt settings as they stand, with the fields the cloud's
    /// change carried laid over them, on the version just read.
    /// </summary>
    protected override async Task SaveAsync(Actor actor, IReadOnlyDictionary<string, object?> c, CancellationToken ct)
    {
        // ApplyOverAsync calls this without going through CurrentAsync, so the current values and
        // their version are read here.
        var cur = await profiles.ReceiptAsync(actor, ct);
        // Pick takes the payload's value when the key is present and the stored one otherwise, so
        // for {"copies": 2} only Copies becomes 2. ExpectedVersion comes from that same read.
        // Blank text arrives as null: ReturnPolicy, Language, ItemNames and FontSize then fall
        // back to empty, "en", "english" and "normal", while HeaderNote, Footer and Rounding pass
        // null on.
        await profiles.SaveReceiptAsync(actor, new SaveReceiptSettingsRequest(
            PaperWidthMm: Pick(c, "paperWidthMm", cur.PaperWidthMm),
            CharsPerLine: Pick(c, "charsPerLine", cur.CharsPerLine),
            Copies: Pick(c, "copies", cur.Copies),
            FeedLines: Pick(c, "feedLines", cur.FeedLines),
            AutoPrint: Pick(c, "autoPrint", cur.AutoPrint),
            AutoCut: Pick(c, "autoCut", cur.AutoCut),
            OpenDrawer: Pick(c, "openDrawer", cur.OpenDrawer),
            HeaderNote: Pick(c, "headerNote", cur.HeaderNote),
            Footer: Pick(c, "footer", cur.Footer),
            ShowCashier: Pick(c, "showCashier", cur.ShowCashier),
            ShowCustomer: Pick(c, "showCustomer", cur.ShowCustomer),
            ShowSavings: Pick(c, "showSavings", cur.ShowSavings),
            ShowBarcode: Pick(c, "showBarcode", cur.ShowBarcode),
            ShowNtn: Pick(c, "showNtn", cur.ShowNtn),
            ExpectedVersion: cur.Version,
            Rounding: Pick(c, "rounding", cur.Rounding),
            ReturnPolicy: Pick(c, "returnPolicy", cur.ReturnPolicy) ?? string.Empty,
            ShowCustomerBalance: Pick(c, "showCustomerBalance", cur.ShowCustomerBalance),
            Language: Pick(c, "language", cur.Language) ?? "en",
            ItemNames: Pick(c, "itemNames", cur.ItemNames) ?? "english",
            FontSize: Pick(c, "fontSize", cur.FontSize) ?? "normal"),
            ct);
    }
}
