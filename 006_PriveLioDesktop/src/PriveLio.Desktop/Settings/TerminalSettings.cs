/*
 * Persists one terminal's own settings in a JSON file: which store to reach, the pinned
 * certificate fingerprints, the paired device id with its token encrypted by Windows DPAPI for the
 * current user, the counter, printers and UI choices. DevicePrintSettings holds per-device
 * printing overrides, which Apply lays over the shop's receipt settings. Load reads the file and
 * lets an environment variable replace the store address. PairWith and UseThisPc reset the
 * store-related fields together and save. Pin rotation runs through LearnNextPin, then Trusts and
 * IsNextPin during handshakes, then PromoteNextPin.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using PriveLio.Contracts.V1;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

public sealed class DevicePrintSettings
{
    /// <summary>
    /// True only for a raw label language with a named printer; not serialized.
    /// </summary>
    [JsonIgnore]
    public bool LabelRaw => LabelPrinterLanguage.IsRaw(LabelLanguage)
                            && !string.IsNullOrWhiteSpace(LabelPrinterName);

    public LabelPrinterSetup? LabelSetup()
    {
        if (!LabelPrinterLanguage.IsRaw(LabelLanguage))
        {
            return null;
        }

        // Only 300 survives; every other value, including 600 or 0, becomes 203.
        var dpi = LabelDpi == 300 ? 300 : 203;

        // An unknown or null media falls back to gap.
        var media = PriveLio.Contracts.V1.LabelMedia.All.Contains(LabelMedia) ? LabelMedia! : "gap";

        // The gap is clamped to 0–15 mm, so 20 becomes 15. Darkness outside 1–15 and speed outside
        // 2–6 become null.
        var gap = Math.Clamp(LabelMediaGapMm, 0m, 15m);
        var darkness = LabelDarkness is >= 1 and <= 15 ? LabelDarkness : null;
        var speed = LabelSpeed is >= 2 and <= 6 ? LabelSpeed : null;

        return new LabelPrinterSetup(LabelLanguage!, dpi, media, gap,
                                     darkness, speed, LabelUpsideDown,
                                     LabelStockWidthMm, LabelStockHeightMm);
    }

    public string? LabelPrinterName { get; set; }

    public string? A4PrinterName { get; set; }

    public int ReceiptCopies { get; set; }

    public int ReceiptPaperWidthMm { get; set; }

    public int? ReceiptCharsPerLine { get; set; }

    public decimal ReceiptLeftMarginMm { get; set; }

    public decimal ReceiptRightMarginMm { get; set; }

    public decimal A4OffsetXMm { get; set; }

    public decimal A4OffsetYMm { get; set; }

    public decimal LabelOffsetXMm { get; set; }

    public decimal LabelOffsetYMm { get; set; }

    public int LabelDpi { get; set; } = 203;

    public decimal LabelMediaGapMm { get; set; } = 2;

    public decimal LabelGapMm { get; set; }

    public string? LabelLanguage { get; set; }

    public string? LabelMedia { get; set; }

    public int? LabelDarkness { get; set; }

    public int? LabelSpeed { get; set; }

    public bool LabelUpsideDown { get; set; }

    public decimal LabelStockWidthMm { get; set; }

    public decimal LabelStockHeightMm { get; set; }

    public ReceiptSettingsDto Apply(ReceiptSettingsDto shop)
    {
        // A paper width not among ReceiptLayout.PaperWidths, including the default 0, keeps the
        // shop's width.
        var paper = ReceiptLayout.PaperWidths.Contains(ReceiptPaperWidthMm)
                        ? ReceiptPaperWidthMm : shop.PaperWidthMm;

        // A valid characters-per-line override wins. Otherwise, when this device picks a different
        // valid paper width, 0 is written; in all other cases the shop's value stays. Copies from
        // 1 to 3 override the shop's; 0 or 5 keep the shop's value.
        return shop with
        {
            PaperWidthMm = paper,
            CharsPerLine = ReceiptCharsPerLine is { } chars
                           && ReceiptLayout.CharsPerLineChoices.Contains(chars)
                ? chars
                : ReceiptLayout.PaperWidths.Contains(ReceiptPaperWidthMm)
                  && ReceiptPaperWidthMm != shop.PaperWidthMm
                      ? 0
                      : shop.CharsPerLine,

            Copies = ReceiptCopies is >= 1 and <= 3 ? ReceiptCopies : shop.Copies,
        };
    }

    /// <summary>
    /// True when any override changes the result. Record equality compares fields, so overrides
    /// equal to the shop's values count as none.
    /// </summary>
    public bool OverridesReceipt(ReceiptSettingsDto shop) => Apply(shop) != shop;

    /// <summary>
    /// Offsets clamped to ±10 mm on each axis, so 14 becomes 10; not serialized.
    /// </summary>
    [JsonIgnore]
    public PageOffset A4Offset => new(
        Math.Clamp(A4OffsetXMm, -10m, 10m),
        Math.Clamp(A4OffsetYMm, -10m, 10m));
}

public sealed class TerminalSettings
{
    /// <summary>
    /// The same host and port as StoreAddress.ThisPc, without the trailing slash.
    /// </summary>
    public const string LocalStoreUrl = "http://127.0.0.1:47520";

    public static readonly string Folder;

    private static readonly string FilePath;

    /// <summary>
    /// Fixed extra entropy for DPAPI; unprotecting needs the same bytes that PairWith used to
    /// protect.
    /// </summary>
    private static readonly byte[] Entropy;

    /// <summary>
    /// Not saved; true when Load took StoreUrl from the environment variable.
    /// </summary>
    [JsonIgnore]
    public bool StoreUrlFromEnvironment { get; private set; }

    public string StoreUrl { get; set; } = LocalStoreUrl;

    public string? PinnedFingerprint { get; set; }

    public string? NextPinnedFingerprint { get; set; }

    /// <summary>
    /// A case-insensitive match against either the current pin or the next pin.
    /// </summary>
    public bool Trusts(string fingerprint)
    {
        return string.Equals(fingerprint, PinnedFingerprint, StringComparison.OrdinalIgnoreCase)
               || IsNextPin(fingerprint);
    }

    public bool IsNextPin(string fingerprint)
    {
        var next = NextPinnedFingerprint;

        return next is not null
               && string.Equals(fingerprint, next, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Records a fingerprint as the next pin only when a pin exists and the fingerprint is not
    /// already trusted, and returns whether it did. The stored value is upper-case; the comparisons
    /// ignore case anyway.
    /// </summary>
    public bool LearnNextPin(string fingerprint)
    {
        if (PinnedFingerprint is null || Trusts(fingerprint))
        {
            return false;
        }

        NextPinnedFingerprint = fingerprint.ToUpperInvariant();
        // A quiet save: if the write fails, the next pin is held in memory only.
        SaveQuietly();

        return true;
    }

    /// <summary>
    /// The next pin becomes current and is cleared; with no next pin, nothing changes.
    /// </summary>
    public void PromoteNextPin()
    {
        if (NextPinnedFingerprint is { } next)
        {
            PinnedFingerprint = next;
            NextPinnedFingerprint = null;
            SaveQuietly();
        }
    }

    public Guid? DeviceId { get; set; }

    public string? DeviceTokenProtected { get; set; }

    /// <summary>
    /// A pinned fingerprint is what marks this terminal as a LAN till; not serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsLanTill => PinnedFingerprint is not null;

    public Guid? CounterId { get; set; }

    public string? PrinterName { get; set; }

    public PrintMode PrintMode { get; set; }

    public ScaleDeviceSettings? Scale { get; set; }

    public string? LastUsername { get; set; }

    public DevicePrintSettings Printing { get; set; } = new();

    public bool? SidebarCompact { get; set; }

    public bool PosSidebarExpanded { get; set; }

    public int UiScalePercent { get; set; } = 100;

    /// <summary>
    /// A named network printer counts in any mode; any other name counts unless the mode is
    /// PreviewOnly.
    /// </summary>
    [JsonIgnore]
    public bool HasPrinter
        => !string.IsNullOrWhiteSpace(PrinterName)
           && (PrinterTarget.IsNetwork(PrinterName) || PrintMode != PrintMode.PreviewOnly);

    public string? DeviceToken()
    {
        if (DeviceTokenProtected is null)
        {
            return null;
        }

        try
        {
            // Decrypts with the same entropy and scope as PairWith. A token that fails to decrypt,
            // such as one protected under another Windows user, or text that is not base64, gives
            // null.
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(DeviceTokenProtected), Entropy,
                DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is CryptographicException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces address, pin, device id and token together, clears the next pin and the counter,
    /// then saves with errors propagating.
    /// </summary>
    public void PairWith(Uri storeUrl, string fingerprint, Guid deviceId, string deviceToken)
    {
        StoreUrl = storeUrl.ToString();
        PinnedFingerprint = fingerprint;
        NextPinnedFingerprint = null;
        DeviceId = deviceId;
        DeviceTokenProtected = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(deviceToken),
                                                                            Entropy,
                                                                            DataProtectionScope.CurrentUser));
        // The saved counter belonged to the previous store. With it cleared, PickCounter takes the
        // new store's first counter without flagging a replacement.
        CounterId = null;
        Save();
    }

    /// <summary>
    /// Returns to the local store address, forgets every pairing field and the counter, and saves.
    /// </summary>
    public void UseThisPc()
    {
        StoreUrl = LocalStoreUrl;
        PinnedFingerprint = null;
        NextPinnedFingerprint = null;
        DeviceId = null;
        DeviceTokenProtected = null;
        CounterId = null;
        Save();
    }

    /// <summary>
    /// When false, Save and SaveQuietly write nothing; not serialized.
    /// </summary>
    [JsonIgnore]
    public bool Persist { get; init; } = true;

    /// <summary>
    /// A printer profile built from the device-adjusted receipt settings; an unset printer name is
    /// shown as Receipt printer.
    /// </summary>
    public PrinterProfile Profile(ReceiptSettingsDto receipt) => PrinterProfile.For(
        Printing.Apply(receipt), PrinterName ?? "Receipt printer",
        Printing.ReceiptLeftMarginMm, Printing.ReceiptRightMarginMm);

    public ReceiptSettingsDto ReceiptFor(ReceiptSettingsDto shop) => Printing.Apply(shop);

    public static TerminalSettings Load()
    {
        try
        {
            // A missing file gives defaults.
            var loaded = File.Exists(FilePath)
                             ? JsonSerializer.Deserialize<TerminalSettings>(File.ReadAllText(FilePath))
                             : null;

            // Deserialize returns null for a file holding JSON null, and Printing can also come
            // back null; both are replaced with new instances.
            loaded ??= new();
            loaded.Printing ??= new();

            var environment = Environment.GetEnvironmentVariable("PRIVELIO_STORE_URL");

            // A non-empty PRIVELIO_STORE_URL replaces the saved address for this run and is
            // flagged.
            if (environment is { Length: > 0 })
            {
                loaded.StoreUrl = environment;
                loaded.StoreUrlFromEnvironment = true;
            }

            return loaded;
        }
        catch (Exception error) when (error is IOException or JsonException)
        {
            // Read or parse errors give defaults; other exceptions propagate.
            return new();
        }
    }

    public void Save()
    {
        if (!Persist)
        {
            return;
        }

        Directory.CreateDirectory(Folder);

        // Writes a staging file and then moves it over the real one, so a failed write leaves the
        // previous terminal.json whole.
        var staging = FilePath + ".tmp";

        File.WriteAllText(staging,
                          JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(staging, FilePath, true);
    }

    /// <summary>
    /// Used by pin rotation. IO and access errors are swallowed, so a failed write does not fail
    /// the request that triggered it.
    /// </summary>
    private void SaveQuietly()
    {
        if (!Persist)
        {
            return;
        }

        try
        {
            Save();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Folder comes from PRIVELIO_TERMINAL_DIR when set, otherwise a folder under local application
    /// data. The file name and the entropy bytes are fixed.
    /// </summary>
    static TerminalSettings()
    {
        var overridden = Environment.GetEnvironmentVariable("PRIVELIO_TERMINAL_DIR");

        Folder = overridden is { Length: > 0 }
                     ? overridden
                     : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "PriveLio");

        FilePath = Path.Combine(Folder, "terminal.json");
        Entropy = Encoding.UTF8.GetBytes("PriveLio.Desktop.DeviceToken.v1");
    }
}
