/*
 * Reads and saves three groups of tenant-wide settings kept on the single StoreSettings row: the
 * business-day cutoff, document formatting, and opening hours. Each save first validates the
 * request. Inside uow.WriteAsync it then reloads the row, passes that group's stored and expected
 * versions to ProductSettingsService.Expect, writes the new values, bumps only that group's
 * version, and audits old against new. Afterwards it re-reads the group through its read method to
 * return fresh values. The static *Of methods turn stored columns into DTOs with fallbacks and
 * serve both the reads and the audit records.
 */
using PriveLio.Application.Payments;
using PriveLio.Application.Posting;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// <summary>Tenant-wide business day, document and opening-hours preferences.</summary>
public sealed class BusinessSettingsService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly Audit audit;
    private readonly IClock clock;
    /// <summary>
    /// In-memory business-day cutoff, updated through Set only from the commit callback in
    /// SaveBusinessDayAsync.
    /// </summary>
    private readonly BusinessDay businessDay;
    private readonly SettingsSnapshots snapshots;

    public BusinessSettingsService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock, BusinessDay businessDay,
        SettingsSnapshots snapshots)
    {
        this.db = db;
        this.uow = uow;
        this.audit = audit;
        this.clock = clock;
        this.businessDay = businessDay;
        this.snapshots = snapshots;
    }

    /// <summary>
    /// The business day cutoff — the time of day at which the business date rolls over.
    /// </summary>
    public async Task<BusinessDaySettingsDto> BusinessDayAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        // SingleAsync throws unless exactly one settings row exists for the query.
        StoreSettings row = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return BusinessDayOf(row);
    }

    public async Task<BusinessDaySettingsDto> SaveBusinessDayAsync(Actor actor, SaveBusinessDaySettingsRequest r,
        CancellationToken ct)
    {
        actor.Require("store.configure");

        // The cutoff must convert to minutes and be at most 720 (12:00); a null from MinutesOf is
        // rejected the same way.
        int? minutes = BusinessDaySettingsDto.MinutesOf(r.Cutoff);
        if (minutes is null || minutes > 720)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["cutoff"] = "Enter a time from 00:00 (midnight) to 12:00 as HH:mm, e.g. 04:00." });
        }

        await uow.WriteAsync(async () =>
        {
            StoreSettings row = await db.StoreSettings.SingleAsync(ct);
            ProductSettingsService.Expect(row.BusinessDayVersion, r.ExpectedVersion);

            // Only allow the change while the business date is the same under the old and the new cutoff,
            // so no day's figures are split.
            DateTime now = clock.UtcNow;
            // Clamping keeps an out-of-range stored value from skewing the date comparison; a
            // stored 900 is treated as 720.
            int previousMinutes = Math.Clamp(row.BusinessDayCutoffMinutes, 0, 720);
            // Subtracting the cutoff from now gives the business date. For example, at 10:00 with
            // an old cutoff of 04:00 (240), 06:00 gives date D. A new cutoff of 11:00 (660) gives
            // 23:00 on D-1, so the change is refused. At 15:00 both give D. Because cutoffs stop
            // at 12:00, any time from noon to midnight passes.
            DateOnly dayAtPreviousCutoff = clock.CalendarDate(now.AddMinutes(-previousMinutes));
            DateOnly dayAtNewCutoff = clock.CalendarDate(now.AddMinutes(-minutes!.Value));
            // Resaving the same cutoff is never refused by this check, even before noon, and it
            // still bumps the version.
            if (minutes != previousMinutes && dayAtPreviousCutoff != dayAtNewCutoff)
            {
                throw new DomainException("business_day.change_later", string.Concat(
                    $"Right now the business date is {dayAtPreviousCutoff:dd-MM-yyyy}, and with {BusinessDaySettingsDto.TimeOf(minutes.Value)} it would be {dayAtNewCutoff:dd-MM-yyyy}. ",
                    "Change it between 12:00 noon and midnight, when the date is the same either way, so no day's figures are split."),
                    new Dictionary<string, object>
                    {
                        ["cutoff"] = "Change this between 12:00 noon and midnight.",
                        ["businessDate"] = dayAtPreviousCutoff,
                        ["wouldBe"] = dayAtNewCutoff
                    });
            }

            // Version is zeroed in both audit snapshots so the record compares setting values
            // only.
            BusinessDaySettingsDto? oldValues = BusinessDayOf(row) with { Version = 0 };
            // minutes was checked for null before the write began, so Value is present here.
            row.BusinessDayCutoffMinutes = minutes!.Value;
            row.BusinessDayVersion++;
            audit.Record(actor, actor.TenantId, "settings.business_day", "store_settings", row.TenantId, oldValues,
                BusinessDayOf(row) with { Version = 0 });
            // The snapshot is queued inside the same write as the change.
            await snapshots.QueueAsync(actor, ct);
            // Update the cached clock only once the change is safely saved.
            uow.AfterCommit(() => businessDay.Set(minutes.GetValueOrDefault()));
            return true;
        }, ct);
        // Re-reading after the write returns the incremented version, which the client must send
        // as ExpectedVersion next time.
        return await BusinessDayAsync(actor, ct);
    }

    /// <summary>
    /// A stored value outside 0–720 is shown as 00:00 here, while SaveBusinessDayAsync clamps it
    /// for its date check.
    /// </summary>
    public static BusinessDaySettingsDto BusinessDayOf(StoreSettings s)
    {
        int minutes = s.BusinessDayCutoffMinutes;
        bool valid = minutes >= 0 && minutes <= 720;
        return new BusinessDaySettingsDto(BusinessDaySettingsDto.TimeOf(valid ? s.BusinessDayCutoffMinutes : 0), s.BusinessDayVersion);
    }

    public async Task<DocumentSettingsDto> DocumentsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        StoreSettings row = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return DocumentsOf(row);
    }

    public async Task<DocumentSettingsDto> SaveDocumentsAsync(Actor actor, SaveDocumentSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");

        // Errors for all three fields are collected before throwing, so one response names every
        // bad field. Language and grouping are lowercased, but the date format is only trimmed,
        // because case matters in the pattern (MM is month, mm is minutes).
        Dictionary<string, object> errors = new();
        string language = (r.Language ?? string.Empty).Trim().ToLowerInvariant();
        string grouping = (r.NumberGrouping ?? string.Empty).Trim().ToLowerInvariant();
        string dateFormat = (r.DateFormat ?? string.Empty).Trim();
        if (!ReceiptLanguages.All.Contains(language)) { errors["language"] = "Use en, ur or both."; }
        if (!DocumentSettingsDto.DateFormats.Contains(dateFormat)) { errors["dateFormat"] = "Use dd-MM-yyyy or dd MMM yyyy."; }
        if (!DocumentSettingsDto.NumberGroupings.Contains(grouping)) { errors["numberGrouping"] = "Use western or south_asian."; }
        if (errors.Count > 0) { throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors); }

        await uow.WriteAsync(async () =>
        {
            StoreSettings row = await db.StoreSettings.SingleAsync(ct);
            // Each settings group has its own version counter, so saving documents does not
            // conflict with a concurrent cutoff or hours save.
            ProductSettingsService.Expect(row.DocumentsVersion, r.ExpectedVersion);

            DocumentSettingsDto? oldValues = DocumentsOf(row) with { Version = 0 };
            row.DocumentLanguage = language;
            row.DocumentDateFormat = dateFormat;
            row.DocumentNumberGrouping = grouping;
            row.DocumentsVersion++;

            audit.Record(actor, actor.TenantId, "settings.documents", "store_settings", row.TenantId, oldValues,
                DocumentsOf(row) with { Version = 0 });
            return true;
        }, ct);
        return await DocumentsAsync(actor, ct);
    }

    public static DocumentSettingsDto DocumentsOf(StoreSettings s)
    {
        // Backstop: unknown stored values fall back to the defaults.
        return new DocumentSettingsDto(
            ReceiptLanguages.All.Contains(s.DocumentLanguage) ? s.DocumentLanguage : "en",
            DocumentSettingsDto.DateFormats.Contains(s.DocumentDateFormat) ? s.DocumentDateFormat : "dd-MM-yyyy",
            DocumentSettingsDto.NumberGroupings.Contains(s.DocumentNumberGrouping) ? s.DocumentNumberGrouping : "western",
            s.DocumentsVersion);
    }

    // --- store opening hours ---------------------------------------------------------------------------------

    /// <summary>The store's opening hours — tenant-wide and so the same on every device. "Not set"
    /// means no schedule has been stored.</summary>
    public async Task<OpeningHoursDto> OpeningHoursAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        StoreSettings row = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return OpeningHoursOf(row);
    }

    public async Task<OpeningHoursDto> SaveOpeningHoursAsync(Actor actor, SaveOpeningHoursRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");

        // Validate returns a field-to-message map; its values are cast to object to fit
        // DomainException's details dictionary.
        Dictionary<string, string> errors = OpeningHoursDto.Validate(r.Set, r.Days);
        if (errors.Count > 0)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                errors.ToDictionary(e => e.Key, e => (object)e.Value));
        }

        await uow.WriteAsync(async () =>
        {
            StoreSettings row = await db.StoreSettings.SingleAsync(ct);
            ProductSettingsService.Expect(row.OpeningHoursVersion, r.ExpectedVersion);
            OpeningHoursDto? oldValues = OpeningHoursOf(row) with { Version = 0 };

            // When Set is false, null is stored, which OpeningHoursOf reads as "not set".
            // Otherwise the cleaned days are written as JSON with ApiJson.Options, the same
            // options used to read them back.
            row.OpeningHoursJson = r.Set ? System.Text.Json.JsonSerializer.Serialize(OpeningHoursDto.Clean(r.Days), ApiJson.Options) : null;
            row.OpeningHoursVersion++;
            audit.Record(actor, actor.TenantId, "settings.opening_hours", "store_settings", row.TenantId, oldValues,
                OpeningHoursOf(row) with { Version = 0 });
            // Opening-hours changes queue a settings snapshot in the same write, as cutoff changes
            // do.
            await snapshots.QueueAsync(actor, ct);
            return true;
        }, ct);
        return await OpeningHoursAsync(actor, ct);
    }

    /// <summary>Reads what is stored, defensively — a bad blob yields "not set" rather than a crash, and a
    /// later save writes a fresh one.</summary>
    public static OpeningHoursDto OpeningHoursOf(StoreSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.OpeningHoursJson))
        {
            // Blank storage means "not set". The version is still returned so the next save's
            // ExpectedVersion matches.
            return new OpeningHoursDto(false, [], s.OpeningHoursVersion);
        }

        try
        {
            List<OpeningDayDto>? days = System.Text.Json.JsonSerializer.Deserialize<List<OpeningDayDto>>(s.OpeningHoursJson, ApiJson.Options);
            // Stored days are revalidated with Set true. A list that parses but fails validation
            // is reported as "not set" rather than partly returned. Only JsonException is caught;
            // other exceptions propagate.
            return days is not null && OpeningHoursDto.Validate(true, days).Count == 0
                ? new OpeningHoursDto(true, OpeningHoursDto.Clean(days), s.OpeningHoursVersion)
                : new OpeningHoursDto(false, [], s.OpeningHoursVersion);
        }
        catch (System.Text.Json.JsonException)
        {
            return new OpeningHoursDto(false, [], s.OpeningHoursVersion);
        }
    }
}
