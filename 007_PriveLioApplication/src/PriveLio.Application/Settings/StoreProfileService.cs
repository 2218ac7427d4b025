/*
 * Reads and saves a shop's receipt print settings, its receipt logo and its business details, all
 * hung off a single store settings row. Each save checks every field first and throws one
 * validation error that lists every bad field. Only then does it open a write in which
 * EditableAsync checks the caller's expected version and bumps ProfileVersion. The save then edits
 * the entities, records an audit entry and queues a settings snapshot, and finally returns a fresh
 * read. ReceiptOf and BusinessOf build the outgoing shapes for both reads and audit entries.
 */
using System.Text.RegularExpressions;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Store;
using PriveLio.Application.Posting;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

public sealed partial class StoreProfileService(IStoreDb db, UnitOfWork uow, Audit audit, SettingsSnapshots snapshots, IClock clock)
{
    private readonly IStoreDb _db = db;
    private readonly UnitOfWork _uow = uow;
    private readonly Audit _audit = audit;
    private readonly SettingsSnapshots _snapshots = snapshots;
    private readonly IClock _clock = clock;

    /// <summary>
    /// The paper widths a receipt may be printed on. Anything else is a mistake
    /// and is rejected at the desk rather than stored.
    /// </summary>
    public static readonly IReadOnlyList<int> PaperWidths = [58, 76, 80];

    /// <summary>
    /// The print widths: 0 prints at the device's own width; 32/40 suit 58 mm and
    /// 42/48 suit 80 mm, so a width decides what the lines wrap into.
    /// </summary>
    public static readonly IReadOnlyList<int> CharsPerLine = [0, 32, 40, 42, 48];

    /// <summary>
    /// The longest return policy statement a receipt carries.
    /// </summary>
    public const int ReturnPolicyMax = 300;

    public async Task<ReceiptSettingsDto> ReceiptAsync(Actor actor, CancellationToken ct)
    {
        // Both the read and the save need the store.configure permission, so a save's closing
        // re-read passes the same check.
        actor.Require("store.configure");
        return ReceiptOf(await _db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    /// <summary>
    /// Validation runs before any database read, so a bad request never reaches the version check
    /// or bumps a version.
    /// </summary>
    public async Task<ReceiptSettingsDto> SaveReceiptAsync(Actor actor, SaveReceiptSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");

        // Collects field name to message so the client can show every problem at once, not only
        // the first.
        var bad = new Dictionary<string, object?>();
        if (!PaperWidths.Contains(r.PaperWidthMm)) bad["paperWidthMm"] = "Choose 58, 76 or 80 mm paper.";
        if (!CharsPerLine.Contains(r.CharsPerLine))
            bad["charsPerLine"] = "Choose automatic, 32, 40, 42 or 48 characters per line.";
        // The pattern is inclusive at both ends: 1, 2 and 3 pass, while 0 and 4 are rejected.
        if (r.Copies is < 1 or > 3) bad["copies"] = "Print 1 to 3 copies of each receipt.";
        if (r.FeedLines is < 0 or > 10) bad["feedLines"] = "Use 0 to 10 blank lines before the cut.";
        // Lengths are measured after trimming, so a note padded with spaces to 125 characters that
        // trims to 115 passes.
        var note = Clean(r.HeaderNote);
        if (note is { Length: > 120 }) bad["headerNote"] = "Keep the line under your details to 120 characters.";
        if (Clean(r.Footer) is { Length: > 200 } footer) bad["footer"] = "Keep the footer to 200 characters.";
        if (r.Rounding is not null && !CashRounding.IsValid(r.Rounding))
            bad["rounding"] = "Choose no rounding, or the nearest 1, 5 or 10 rupees.";
        if (Clean(r.ReturnPolicy) is { Length: > ReturnPolicyMax } policy)
            bad["returnPolicy"] = $"Keep the return policy to {ReturnPolicyMax} characters.";

        // Which words the receipt carries — checked before the shop is touched.
        var language = r.Language?.Trim().ToLowerInvariant();
        // Choice values are trimmed and lower-cased before checking, so "  EN " is compared as
        // "en"; null means keep the stored choice.
        var itemNames = r.ItemNames?.Trim().ToLowerInvariant();
        var fontSize = r.FontSize?.Trim().ToLowerInvariant();
        if (language is not null && !ReceiptLanguages.All.Contains(language))
            bad["language"] = "Choose English, Urdu or both for the receipt's words.";
        if (itemNames is not null && !ReceiptItemNames.All.Contains(itemNames))
            bad["itemNames"] = "Choose the English name, the Urdu name or both for item lines.";
        if (fontSize is not null && !ReceiptFontSizes.All.Contains(fontSize))
            bad["fontSize"] = "Choose the normal or the large font size.";

        // The logo: an empty string takes the shop back to the plain receipt; an
        // image is stored only if the logo rules accept it.
        var removeLogo = r.LogoPng is not null && string.IsNullOrWhiteSpace(r.LogoPng);
        (byte[] Png, RgbImage image)? logo = null;
        // LogoPng has three cases: null leaves the logo alone, blank text removes it, and any
        // other text is a new image to check.
        if (r.LogoPng is not null && !removeLogo)
        {
            // The limit is applied to the base64 text before decoding, so an oversized upload is
            // refused without decoding it.
            if (r.LogoPng.Length > 699112)
                bad["logo"] = "The logo is too large. Keep it to 512 KB.";
            else
            {
                try
                {
                    // Accept gives back the PNG bytes with the read image, or null with the
                    // refusal message in refused.
                    logo = ReceiptLogoRules.Accept(Convert.FromBase64String(r.LogoPng.Trim()), out var refused);
                    if (logo is null) bad["logo"] = refused;
                }
                catch (FormatException)
                {
                    // Text that is not valid base64 makes Convert.FromBase64String throw
                    // FormatException, which becomes a field error instead of a failed request.
                    bad["logo"] = "The logo could not be read. Choose the image again.";
                }
            }
        }
        // Asking to remove the logo and show it in the same request cannot be satisfied, so it is
        // refused up front.
        if (removeLogo && r.ShowLogo == true)
            bad["showLogo"] = "There is no logo to print: choose its image first.";
        if (bad.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", bad);

        // The version check, edits, audit record and snapshot queue all run inside one WriteAsync
        // call.
        await _uow.WriteAsync(async () =>
        {
            var s = await EditableAsync(r.ExpectedVersion, ct);
            // Version is zeroed in both audit shapes so the recorded before and after differ only
            // in the settings themselves.
            var before = ReceiptOf(s) with { Version = 0 };

            s.ReceiptPaperWidthMm = r.PaperWidthMm;
            s.ReceiptCharsPerLine = r.CharsPerLine;
            s.ReceiptCopies = r.Copies;
            s.ReceiptFeedLines = r.FeedLines;
            s.ReceiptAutoPrint = r.AutoPrint;
            s.ReceiptAutoCut = r.AutoCut;
            s.ReceiptOpenDrawer = r.OpenDrawer;
            s.ReceiptHeaderNote = Clean(r.HeaderNote);
            // An empty footer is stored as an empty string, which ReceiptOf turns back into null.
            s.ReceiptFooter = Clean(r.Footer) ?? string.Empty;
            s.ReceiptShowCashier = r.ShowCashier;
            s.ReceiptShowCustomer = r.ShowCustomer;
            s.ReceiptShowSavings = r.ShowSavings;
            s.ReceiptShowBarcode = r.ShowBarcode;
            s.ReceiptShowNtn = r.ShowNtn;
            // Rounding, the balance flag and the three word choices follow the same rule: null
            // keeps the stored value, and anything else replaces it.
            s.CashRounding = r.Rounding ?? s.CashRounding;
            // Null keeps the policy; an empty string clears it (no policy printed)
            // and an absent balance flag keeps the stored one.
            if (r.ReturnPolicy is not null) s.ReceiptReturnPolicy = Clean(r.ReturnPolicy);
            s.ReceiptShowCustomerBalance = r.ShowCustomerBalance ?? s.ReceiptShowCustomerBalance;
            s.ReceiptLanguage = language ?? s.ReceiptLanguage;
            s.ReceiptItemNames = itemNames ?? s.ReceiptItemNames;
            s.ReceiptFontSize = fontSize ?? s.ReceiptFontSize;

            if (removeLogo)
            {
                // Removing deletes the shop's stored image if one exists and clears the cached
                // hash and size, so nothing remains to print.
                var stored = await _db.ReceiptLogos.SingleOrDefaultAsync(l => l.TenantId == s.TenantId, ct);
                if (stored is not null) _db.ReceiptLogos.Remove(stored);
                s.ReceiptLogoHash = null;
                s.ReceiptLogoWidth = null;
                s.ReceiptLogoHeight = null;
                s.ReceiptShowLogo = false;
            }
            else if (logo is not null)
            {
                // One image per shop, upserted; its hash and size are kept on the settings.
                var bytes = logo.Value;
                var stored = await _db.ReceiptLogos.SingleOrDefaultAsync(l => l.TenantId == s.TenantId, ct);
                // Upsert: when the shop has no image row yet, one is added, and the fields below
                // fill either the new row or the existing one.
                if (stored is null) _db.ReceiptLogos.Add(stored = new ReceiptLogo { TenantId = s.TenantId });
                stored.Png = bytes.Png;
                stored.Hash = ReceiptLogoRules.Hash(bytes.Png);
                stored.Width = bytes.image.Width;
                stored.Height = bytes.image.Height;
                stored.UpdatedAtUtc = _clock.UtcNow;
                s.ReceiptLogoHash = stored.Hash;
                s.ReceiptLogoWidth = stored.Width;
                s.ReceiptLogoHeight = stored.Height;
            }

            // ?? binds tighter than the conditional, so this reads as removeLogo ? false :
            // (r.ShowLogo ?? stored flag); a removal always turns printing off.
            s.ReceiptShowLogo = removeLogo ? false : r.ShowLogo ?? s.ReceiptShowLogo;
            // Checked after the logo step, this catches a request to show a logo when none is
            // stored and none was sent, for example ShowLogo true with LogoPng null and no hash on
            // file.
            if (s.ReceiptShowLogo && s.ReceiptLogoHash is null)
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?> { ["showLogo"] = "There is no logo to print: choose its image first." });

            // ReceiptVersion is a separate counter from the ProfileVersion that EditableAsync
            // already bumped.
            s.ReceiptVersion++;
            _audit.Record(actor, actor.TenantId, "settings.receipt", "store_settings", s.TenantId, before,
                ReceiptOf(s) with { Version = 0 });
            await _snapshots.QueueAsync(actor, ct);
            return true;
        }, ct);
        // Returns a new untracked read, so the caller sees the stored values as ReceiptOf presents
        // them.
        return await ReceiptAsync(actor, ct);
    }

    /// <summary>The logo as a pull returns it: the bytes, or an empty answer when the shop has none.</summary>
    public async Task<ReceiptLogoDto> LogoAsync(Actor actor, CancellationToken ct)
    {
        var logo = await _db.ReceiptLogos.AsNoTracking()
            .SingleOrDefaultAsync(l => l.TenantId == actor.TenantId, ct);
        // When no row exists, the answer uses empty strings and zero sizes instead of null, so
        // callers can test for an empty hash.
        return logo is null ? new ReceiptLogoDto(string.Empty, 0, 0, string.Empty)
            : new ReceiptLogoDto(logo.Hash, logo.Width, logo.Height, Convert.ToBase64String(logo.Png));
    }

    /// <summary>
    /// The bytes of the logo the receipt prints. Null when no logo is printed or
    /// no image is stored.
    /// </summary>
    public async Task<byte[]?> PrintedLogoAsync(CancellationToken ct)
    {
        var s = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // Both the show flag and a stored hash must be set; otherwise no image query is made.
        if (!s.ReceiptShowLogo || s.ReceiptLogoHash is null) return null;
        return await _db.ReceiptLogos.AsNoTracking()
            .Where(l => l.TenantId == s.TenantId).Select(l => l.Png).SingleOrDefaultAsync(ct);
    }

    public async Task<BusinessProfileDto> BusinessAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var s = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var tenant = await _db.Tenants.AsNoTracking().SingleAsync(t => t.Id == s.TenantId, ct);
        var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        return BusinessOf(tenant, branch, s);
    }

    public async Task<BusinessProfileDto> SaveBusinessAsync(Actor actor, SaveBusinessProfileRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");

        var bad = new Dictionary<string, object?>();
        // Each text field is trimmed and blank becomes null before length checks, so blank input
        // clears the field rather than failing.
        if (Clean(r.ShopName) is { Length: > 80 }) bad["shopName"] = "Keep the name on receipts to 80 characters.";
        if (Clean(r.LegalName) is { Length: > 150 }) bad["legalName"] = "Keep the registered name to 150 characters.";
        if (Clean(r.Phone) is { Length: > 30 }) bad["phone"] = "Keep the phone number to 30 characters.";
        var email = Clean(r.Email);
        if (email is not null && (email.Length > 120 || !EmailPattern().IsMatch(email)))
            bad["email"] = "Enter an email address like name@example.com.";
        if (Clean(r.Address) is { Length: > 200 }) bad["address"] = "Keep the address to 200 characters.";
        if (Clean(r.City) is { Length: > 60 }) bad["city"] = "Keep the city to 60 characters.";
        var ntn = Clean(r.Ntn);
        // Only letters, digits and dashes, 1 to 20 of them: "1234567-8" passes and "123 456" fails
        // on the space.
        if (ntn is not null && !NtnPattern().IsMatch(ntn))
            bad["ntn"] = "An NTN is up to 20 letters, digits or dashes, like 1234567-8.";
        if (bad.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", bad);

        await _uow.WriteAsync(async () =>
        {
            // EditableAsync bumps the same ProfileVersion as receipt saves, so saving either
            // section makes a form for the other, loaded earlier, fail with a version conflict.
            var s = await EditableAsync(r.ExpectedVersion, ct);
            var tenant = await _db.Tenants.SingleAsync(t => t.Id == s.TenantId, ct);
            var branch = await _db.Branches.SingleAsync(b => b.Id == s.BranchId, ct);
            var before = BusinessOf(tenant, branch, s) with { Version = 0 };

            // The shop name is stored as an empty string when blank, unlike the nullable tenant
            // and branch fields, and BusinessOf reads it back as null.
            s.ReceiptHeader = Clean(r.ShopName) ?? string.Empty;
            tenant.LegalName = Clean(r.LegalName);
            tenant.Email = Clean(r.Email);
            tenant.Ntn = Clean(r.Ntn);
            branch.Phone = Clean(r.Phone);
            branch.Address = Clean(r.Address);
            branch.City = Clean(r.City);

            // BusinessVersion counts business saves apart from ProfileVersion, which is the
            // version clients send back.
            s.BusinessVersion++;
            _audit.Record(actor, actor.TenantId, "settings.business", "tenant", tenant.Id, before,
                BusinessOf(tenant, branch, s) with { Version = 0 });
            await _snapshots.QueueAsync(actor, ct);
            return true;
        }, ct);
        return await BusinessAsync(actor, ct);
    }

    /// <summary>
    /// Version in the receipt shape is ProfileVersion, the value a later save must pass as
    /// ExpectedVersion.
    /// </summary>
    public static ReceiptSettingsDto ReceiptOf(StoreSettings s) => new(
        s.ReceiptPaperWidthMm, s.ReceiptCharsPerLine, s.ReceiptCopies, s.ReceiptFeedLines,
        s.ReceiptAutoPrint, s.ReceiptAutoCut, s.ReceiptOpenDrawer, s.ReceiptHeaderNote,
        string.IsNullOrWhiteSpace(s.ReceiptFooter) ? null : s.ReceiptFooter,
        s.ReceiptShowCashier, s.ReceiptShowCustomer, s.ReceiptShowSavings, s.ReceiptShowBarcode,
        s.ReceiptShowNtn, s.ProfileVersion, s.CashRounding, s.ReceiptReturnPolicy,
        s.ReceiptShowCustomerBalance,
        // A stored value this build does not know answers with its default.
        ReceiptLanguages.All.Contains(s.ReceiptLanguage) ? s.ReceiptLanguage : "en",
        ReceiptItemNames.All.Contains(s.ReceiptItemNames) ? s.ReceiptItemNames : "english",
        ReceiptFontSizes.All.Contains(s.ReceiptFontSize) ? s.ReceiptFontSize : "normal",
        s.ReceiptShowLogo && s.ReceiptLogoHash is not null,
        s.ReceiptLogoHash is null ? null
            : new ReceiptLogoInfoDto(s.ReceiptLogoHash, s.ReceiptLogoWidth.GetValueOrDefault(), s.ReceiptLogoHeight.GetValueOrDefault()));

    /// <summary>
    /// The tenant's own Name is only read here; SaveBusinessAsync never changes it.
    /// </summary>
    public static BusinessProfileDto BusinessOf(Tenant tenant, Branch branch, StoreSettings s) => new(
        tenant.Name,
        string.IsNullOrWhiteSpace(s.ReceiptHeader) ? null : s.ReceiptHeader,
        tenant.LegalName, branch.Phone, tenant.Email, branch.Address, branch.City, tenant.Ntn,
        s.ProfileVersion);

    /// <summary>
    /// Loads the tracked settings row for editing, after an optimistic version check: for example,
    /// a client that loaded version 7 after someone saved to 8 gets a conflict carrying expected 7
    /// and current 8.
    /// </summary>
    private async Task<StoreSettings> EditableAsync(int expectedVersion, CancellationToken ct)
    {
        var s = await _db.StoreSettings.SingleAsync(ct);
        if (s.ProfileVersion != expectedVersion)
            throw new ConflictException("concurrency.version_mismatch",
                "These settings were changed by someone else. Reload and try again.",
                new Dictionary<string, object> { ["expected"] = expectedVersion, ["current"] = s.ProfileVersion });
        // The bump happens before any edits, so the new version is saved with the changes and the
        // next save must send it.
        s.ProfileVersion++;
        return s;
    }

    /// <summary>
    /// Turns null, empty or whitespace-only input into null and trims the rest: "  Thanks  "
    /// becomes "Thanks".
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// Email and NTN patterns are built as source-generated regexes at compile time through the
    /// partial class.
    /// </summary>
    [GeneratedRegex("^[^@\\s]+@[^@\\s]+\\.[^@\\s]+$")]
    private static partial Regex EmailPattern();
    [GeneratedRegex("^[A-Za-z0-9-]{1,20}$")]
    private static partial Regex NtnPattern();
}
