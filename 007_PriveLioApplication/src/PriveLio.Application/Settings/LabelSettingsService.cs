using System.Text.Json;
using System.Text.RegularExpressions;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// The Labels & cards page's layouts (one StoreSettings document): read,
/// and a change to layouts + default. Same permission, version check and audit as other
/// store-wide changes.
public sealed partial class LabelSettingsService(IStoreDb db, UnitOfWork uow, Audit audit)
{
    // `security.js` @labelLayoutIdRe (appLabels.js): [a-z0-9][a-z0-9_-]{0,39}.
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,39}$")]
    private static partial Regex IdPattern();

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<LabelSettingsDto> GetAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return Of(settings);
    }

    public async Task<LabelSettingsDto> SaveAsync(Actor actor, SaveLabelSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var layouts = (r.Layouts ?? []).Select(Clean).ToList();

        var errors = Validate(layouts, r.DefaultLayoutId?.Trim());
        if (errors.Count > 0)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        }

        await uow.WriteAsync(async () =>
        {
            var settings = await db.StoreSettings.SingleAsync(ct);
            if (settings.LabelLayoutsVersion != r.ExpectedVersion)
            {
                throw new ConflictException("concurrency.version_mismatch",
                    "These settings were changed by someone else. Reload and try again.",
                    new Dictionary<string, object?>
                    {
                        ["expected"] = r.ExpectedVersion,
                        ["current"] = settings.LabelLayoutsVersion,
                    });
            }

            var before = Of(settings) with { Version = 0 };
            settings.LabelLayoutsJson = JsonSerializer.Serialize(layouts, Json);
            settings.LabelDefaultLayout = r.DefaultLayoutId.Trim();
            settings.LabelLayoutsVersion++;
            audit.Record(actor, actor.TenantId, "settings.labels", "store_settings", settings.TenantId,
                before, Of(settings) with { Version = 0 });
            return true;
        }, ct);

        return await GetAsync(actor, ct);
    }

    /// The masters' type list, parsed like the app's `labelLayouts()`
    /// (appLabels.js): a stored list that will not parse or holds something the validator would
    /// refuse falls back to the built-ins, so a bad write cannot leave the printing page with
    /// nothing to offer.
    public static LabelSettingsDto Of(StoreSettings s)
    {
        List<LabelLayoutDto>? layouts = null;
        try
        {
            layouts = string.IsNullOrWhiteSpace(s.LabelLayoutsJson)
                ? null
                : JsonSerializer.Deserialize<List<LabelLayoutDto>>(s.LabelLayoutsJson, Json);
        }
        catch (JsonException)
        {
            // Fall through to the built-ins, as the app does.
        }

        if (layouts is not { Count: > 0 } || Validate(layouts, layouts[0].Id).Count > 0)
        {
            return LabelSettingsDto.Default with { Version = s.LabelLayoutsVersion };
        }

        var defaultId = layouts.Any(l => l.Id == s.LabelDefaultLayout) ? s.LabelDefaultLayout : layouts[0].Id;
        return new LabelSettingsDto(layouts, defaultId, s.LabelLayoutsVersion);
    }

    /// Trim the ids, names and the picked type, collapse runs of spaces in a name, and give a roll
    /// one cell with no gaps. A designed layout's elements keep their own order. The `shows…`
    /// flags go out as holding something to print, as the settings page builds them
    /// (appLabels.js `labelKindShows`).
    public static LabelLayoutDto Clean(LabelLayoutDto l)
    {
        var kind = (l.Kind ?? string.Empty).Trim().ToLowerInvariant();
        var roll = kind == "roll";
        var cleaned = l with
        {
            Id = (l.Id ?? string.Empty).Trim(),
            Name = string.Join(' ', (l.Name ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)),
            Kind = kind,
            Barcode = (l.Barcode ?? string.Empty).Trim().ToLowerInvariant(),
            Columns = roll ? 1 : l.Columns,
            Rows = roll ? 1 : l.Rows,
            GapXMm = roll ? 0 : l.GapXMm,
            GapYMm = roll ? 0 : l.GapYMm,
            Elements = l.Elements is { Count: > 0 } elements ? elements.Select(CleanElement).ToList() : null,
        };

        if (cleaned.Elements is not { Count: > 0 } kept)
        {
            return cleaned;
        }

        var barcode = kept.FirstOrDefault(e => e.Kind == "barcode");
        return cleaned with
        {
            ShowName = kept.Any(e => e.Kind is "name" or "detail"),
            ShowUrduName = kept.Any(e => e.Kind == "urdu"),
            ShowPrice = kept.Any(e => e.Kind is "price" or "wholesale"),
            ShowCode = kept.Any(e => e.Kind is "code" or "sku"
                || (e.Kind == "barcode" && e.HumanReadable)),
            Barcode = barcode is null ? "none" : barcode.Symbology == "code128"
                ? "code128"
                : "auto",
        };
    }

    /// Trim one element's free text and its date option; force the colour to black (labels
    /// print monochrome). Like the app's `cleanLabelElement` (appLabels.js) it keeps every
    /// element's own key, so an unknown one still reaches the validator and is refused —
    /// never dropped on the way in (which would relocate an error to another field by index).
    /// Per kind, what the element does not draw is dropped (a code has no fixed size; words
    /// make no box), so a kind change leaves no stale option behind.
    private static LabelElementDto CleanElement(LabelElementDto e)
    {
        var kind = (e.Kind ?? string.Empty).Trim().ToLowerInvariant();
        var text = string.IsNullOrWhiteSpace(e.Text) ? null : e.Text.Trim();
        var date = kind == "date"
            ? (e.Date ?? string.Empty).Trim().ToLowerInvariant()
            : null;
        return e with
        {
            Kind = kind,
            Align = (e.Align ?? string.Empty).Trim().ToLowerInvariant(),
            Text = LabelElementDto.IsText(kind) ? text : null,
            Rupees = kind is "price" or "wholesale" ? e.Rupees : true,
            Symbology = kind == "barcode" ? (e.Symbology ?? string.Empty).Trim().ToLowerInvariant() : "auto",
            HumanReadable = kind != "barcode" || e.HumanReadable,
            Date = date,
            ExpiryDays = kind == "date" && date == "expiry" ? e.ExpiryDays : 0,
            LineMm = kind == "box" ? e.LineMm : 0.3m,
        };
    }

    private static void ValidateElements(LabelLayoutDto l, string key, Dictionary<string, object?> errors)
    {
        var elements = l.Elements;
        if (elements.Count > 40)
        {
            errors[$"{key}elements"] = "Keep at most 40 things on a label.";
        }

        for (var i = 0; i < elements.Count; i++)
        {
            var e = elements[i];
            var ep = $"{key}elements.{i}.";
            if (!LabelElementDto.Kinds.Contains(e.Kind))
            {
                errors[$"{ep}kind"] = "Choose what this element shows.";
                continue;
            }

            var inA4 = Mm(e.WidthMm, 0.1m, 297) && Mm(e.HeightMm, 0.1m, 297);
            var onLabel = Mm(e.XMm, 0, 297) && Mm(e.YMm, 0, 297);
            if (!inA4)
            {
                errors[$"{ep}widthMm"] = "An element is at least 0.1 mm wide and high (to a tenth of a mm).";
            }
            else if (!onLabel)
            {
                errors[$"{ep}xMm"] = "Place the element on the label (mm from its top left corner, to a tenth of a mm).";
            }
            else if (e.XMm + e.WidthMm > l.WidthMm || e.YMm + e.HeightMm > l.HeightMm)
            {
                errors[$"{ep}xMm"] = $"Keep the element inside the label ({l.WidthMm:0.#} × {l.HeightMm:0.#} mm).";
            }

            if (!LabelElementDto.Rotations.Contains(e.Rotation))
            {
                errors[$"{ep}rotation"] = "Turn it by 0, 90, 180 or 270 degrees.";
            }

            if (LabelElementDto.IsText(e.Kind) || e.Kind == "barcode")
            {
                if (e.FontPt is < 4 or > 72 || decimal.Round(e.FontPt * 2) != e.FontPt * 2)
                {
                    errors[$"{ep}fontPt"] = "Text is 4 to 72 points (to a half point).";
                }

                if (!LabelElementDto.Aligns.Contains(e.Align))
                {
                    errors[$"{ep}align"] = "Align it left, centre or right.";
                }
            }

            if (e.Text is { Length: > 40 })
            {
                errors[$"{ep}text"] = "Keep the words to 40 characters.";
            }

            switch (e.Kind)
            {
                case "text" when string.IsNullOrWhiteSpace(e.Text):
                    errors[$"{ep}text"] = "Type the words this text prints.";
                    break;
                case "barcode" when !LabelSymbology.All.Contains(e.Symbology):
                    errors[$"{ep}symbology"] = "Choose the barcode's type.";
                    break;
                case "date" when !LabelElementDto.Dates.Contains(e.Date ?? string.Empty):
                    errors[$"{ep}date"] = "Choose the packed or the expiry date.";
                    break;
                case "date" when e.ExpiryDays is < 0 or > 3650:
                    errors[$"{ep}expiryDays"] = "The days after packing are 0 to 3650.";
                    break;
                case "box" when !Mm(e.LineMm, 0.1m, 5):
                    errors[$"{ep}lineMm"] = "A frame's edge is 0.1 to 5 mm thick.";
                    break;
            }
        }
    }

    /// Mirrors `validateLabelLayouts` (security.js, a mirror of the app's form validator):
    /// keys `layouts.{i}.<field>`, plus `defaultLayoutId`.
    public static Dictionary<string, object?> Validate(IReadOnlyList<LabelLayoutDto> layouts, string defaultId)
    {
        var errors = new Dictionary<string, object?>();
        if (layouts.Count == 0)
        {
            errors["layouts"] = "Keep at least one label layout.";
            return errors;
        }

        if (layouts.Count > 20)
        {
            errors["layouts"] = "Keep at most 20 label layouts.";
        }

        for (var i = 0; i < layouts.Count; i++)
        {
            var l = layouts[i];
            var key = $"layouts.{i}.";
            if (!IdPattern().IsMatch(l.Id ?? string.Empty))
            {
                errors[$"{key}id"] = "A layout's id is up to 40 lower-case letters, digits, _ or -.";
            }
            else if (layouts.Take(i).Any(x => x.Id == l.Id))
            {
                errors[$"{key}id"] = "Two layouts have the same id.";
            }

            if (string.IsNullOrWhiteSpace(l.Name))
            {
                errors[$"{key}name"] = "Give the layout a name.";
            }
            else if (l.Name.Length > 60)
            {
                errors[$"{key}name"] = "Keep the name to 60 characters.";
            }
            else if (layouts.Take(i).Any(x => string.Equals(x.Name, l.Name, StringComparison.OrdinalIgnoreCase)))
            {
                errors[$"{key}name"] = "Give each layout its own name.";
            }

            var isSheet = l.Kind == "sheet";
            if (!LabelLayoutDto.Kinds.Contains(l.Kind))
            {
                errors[$"{key}kind"] = "Choose an A4 sheet or a roll.";
            }

            var w = Mm(l.WidthMm, 15, 210);
            var h = Mm(l.HeightMm, 10, 297);
            if (!w)
            {
                errors[$"{key}widthMm"] = "A label is 15 to 210 mm wide (to a tenth of a mm).";
            }

            if (!h)
            {
                errors[$"{key}heightMm"] = "A label is 10 to 297 mm high (to a tenth of a mm).";
            }

            if (isSheet)
            {
                var cols = l.Columns is >= 1 and <= 10;
                var rows = l.Rows is >= 1 and <= 30;
                var gx = Mm(l.GapXMm, 0, 20);
                var gy = Mm(l.GapYMm, 0, 20);
                if (!cols)
                {
                    errors[$"{key}columns"] = "A sheet has 1 to 10 labels across.";
                }

                if (!rows)
                {
                    errors[$"{key}rows"] = "A sheet has 1 to 30 labels down.";
                }

                if (!gx)
                {
                    errors[$"{key}gapXMm"] = "The space between labels is 0 to 20 mm.";
                }

                if (!gy)
                {
                    errors[$"{key}gapYMm"] = "The space between labels is 0 to 20 mm.";
                }

                // Whether the labels fit on the A4 sheet (`sheetLabelLayoutFits`): a row that
                // does not fit would be clipped by the printer.
                if (w && cols && gx && l.SheetMarginLeftMm < 0)
                {
                    errors[$"{key}columns"] = $"{l.Columns} labels of {l.WidthMm:0.#} mm do not fit across an A4 sheet (210 mm).";
                }

                if (h && rows && gy && l.SheetMarginTopMm < 0)
                {
                    errors[$"{key}rows"] = $"{l.Rows} labels of {l.HeightMm:0.#} mm do not fit down an A4 sheet (297 mm).";
                }
            }

            if (l.IsDesigned)
            {
                ValidateElements(l, key, errors);
            }
            else if (!LabelLayoutDto.Barcodes.Contains(l.Barcode))
            {
                errors[$"{key}barcode"] = "Choose automatic, Code 128 or no barcode.";
            }
            else if (l.Barcode == "none" && !l.ShowName && !l.ShowUrduName && !l.ShowPrice && !l.ShowCode)
            {
                errors[$"{key}barcode"] = "The label would be blank: print the name, the price, the code or a barcode.";
            }
        }

        if (string.IsNullOrWhiteSpace(defaultId) || layouts.All(l => l.Id != defaultId))
        {
            errors["defaultLayoutId"] = "Choose the layout the label dialog starts from.";
        }

        return errors;
    }

    /// A dimension's own check: at least `min`, at most `max`, and given to a tenth of a
    /// millimetre at most.
    private static bool Mm(decimal value, decimal min, decimal max)
    {
        return value >= min && value <= max && decimal.Round(value, 1) == value;
    }
}
