/*
 * Manages the counter billing scales of the actor's branch: it checks and saves their settings,
 * reports their status, forwards manual actions to the sync component, edits the key sheet, and
 * handles collected sale records that wait for an operator. Writes go through _uow.WriteAsync and
 * write their audit entry inside that same call. Settings and key-sheet writes then call
 * _signal.Changed(), and the caller gets a DTO rebuilt from fresh queries. Two counters guard
 * concurrent edits: Version for the settings and KeysVersion for the key sheet. Talking to a scale
 * (testing, sending, collecting, posting one record) is left to BillingScaleSync, called by scale
 * or record id outside any transaction this service opens.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Scales;
using PriveLio.Domain.Store;
using PriveLio.Hardware.Scales;
using PriveLio.Hardware.Scales.Dahua;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Scales;

/// <summary>
/// The counter billing scales: their settings, the items and keys sent to them, their clock,
/// the records collected from them, and the records held for an operator (map to an item,
/// retry, or set aside).
/// </summary>
public sealed partial class BillingScaleService
{
    /// <summary>The weight units a scale bills in: grams or tens of grams.</summary>
    public static readonly IReadOnlyList<string> WeightUnits = new[] { "g", "10g" };

    /// <summary>
    /// Web defaults use camelCase property names and match names case-insensitively when reading.
    /// The same options serve both the Deserialize and the Serialize in AddLabelLayoutAsync, so a
    /// list written there reads back the same way.
    /// </summary>
    private static readonly JsonSerializerOptions LabelJson = new(JsonSerializerDefaults.Web);

    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly Audit _audit;
    private readonly IClock _clock;
    /// <summary>
    /// Every exchange with a scale is passed to _sync by scale or record id, not by the entities
    /// read here.
    /// </summary>
    private readonly BillingScaleSync _sync;
    /// <summary>
    /// Changed() is called after each committed settings or key-sheet write: add, update and key
    /// save.
    /// </summary>
    private readonly BillingScaleSignal _signal;
    /// <summary>
    /// Hands out the simulated scale for a scale id; SimulatorSaleAsync writes sales into it
    /// directly.
    /// </summary>
    private readonly BillingScaleSimulators _simulators;
    /// <summary>
    /// Supplies FindOnly, FindPort and FindTimeout, which only the network search uses.
    /// </summary>
    private readonly BillingScaleOptions _options;

    public BillingScaleService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock, BillingScaleSync sync,
        BillingScaleSignal signal, BillingScaleSimulators simulators, BillingScaleOptions options)
    {
        _db = db;
        _uow = uow;
        _audit = audit;
        _clock = clock;
        _sync = sync;
        _signal = signal;
        _simulators = simulators;
        _options = options;
    }

    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9.\\-]{0,99}$")]
    private static partial Regex HostPattern();

    /// <summary>
    /// Accepts COM1 to COM999 in any letter case. The first digit is 1–9 and at most two more
    /// digits follow, so com3 and COM12 pass while COM0 and COM01 fail.
    /// </summary>
    [GeneratedRegex("^COM[1-9][0-9]{0,2}$", RegexOptions.IgnoreCase)]
    private static partial Regex ComPattern();

    /// <summary>
    /// Returns the fixed model list after the permission check; no database is read.
    /// </summary>
    public async Task<IReadOnlyList<BillingScaleModelDto>> ModelsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Keeps the method asynchronous in shape although nothing is awaited.
        await Task.CompletedTask;
        return BillingScaleModels.All;
    }

    /// <summary>
    /// Orders the branch's scales by ScaleNo, then Name. Each DTO is built in turn with ToDtoAsync,
    /// which runs several status queries per scale, so the cost grows with the number of scales.
    /// </summary>
    public async Task<IReadOnlyList<BillingScaleDto>> ListAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var scales = await _db.BillingScales.AsNoTracking().Where(s => s.BranchId == actor.BranchId)
            .OrderBy(s => s.ScaleNo).ThenBy(s => s.Name).ToListAsync(ct);
        var result = new List<BillingScaleDto>(scales.Count);
        foreach (var s in scales)
            result.Add(await ToDtoAsync(s, ct));
        return result;
    }

    public async Task<BillingScaleDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("store.configure");
        var scale = await FindAsync(actor, id, ct);
        return await ToDtoAsync(scale, ct);
    }

    /// <summary>
    /// Adds a scale inside one write in four steps: check the counter, insert the scale switched
    /// off, add the model's label layout for its flag, and fill a first key sheet.
    /// KeysConfirmedAtUtc stays null, so the sheet is an unconfirmed draft that KeysWaiting ignores
    /// until keys are saved or sent. After the write and the signal, the result is reloaded through
    /// GetAsync.
    /// </summary>
    public async Task<BillingScaleDto> AddAsync(Actor actor, SaveBillingScaleRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var model = Validate(r);                                        // raises its own DomainException
        var id = await _uow.WriteAsync(async () =>
        {
            await CheckCounterAsync(actor, r.CounterId, null, ct);      // inside the transaction: serialized
            var now = _clock.UtcNow;
            var scale = new BillingScale
            {
                Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                Model = model.Id, Protocol = model.Protocol,
                CreatedBy = actor.StaffId, CreatedAtUtc = now, UpdatedAtUtc = now,
            };
            Apply(scale, r);
            scale.IsActive = false;                                     // adding is never taking over
            _db.BillingScales.Add(scale);
            // Saves the insert first; the later steps go on changing the same tracked scale and
            // the store settings.
            await _db.SaveChangesAsync(ct);

            var layout = await AddLabelLayoutAsync(actor, model, scale.BarcodeFlag, ct);
            var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
            // Passes the business date of now to WantedAsync, the same way StatusAsync and
            // ItemsAsync call it.
            var wanted = await BillingScaleCatalog.WantedAsync(_db, scale, settings,
                _clock.BusinessDate(now), ct);
            // Only sendable items get keys. They are numbered from 1 in the order WantedAsync
            // returns them and cut at KeyCount. With KeyCount 3 and five sendable items, keys 1–3
            // go to the first three; with KeyCount 0 the sheet is empty.
            scale.KeysJson = BillingScaleCatalog.WriteKeys(wanted.Where(w => w.Sendable)
                .Take(scale.KeyCount).Select((w, i) => new BillingScaleCatalog.KeyEntry(i + 1, w.Product.Id)));

            // The note names the model and mentions the layout only when one was added, since
            // AddLabelLayoutAsync returns null when a layout with that prefix or name already
            // exists.
            _audit.Record(actor, actor.TenantId, "settings.billing_scale", "billing_scale", scale.Id, null,
                Snapshot(scale), $"Added from the model {model.Name}" +
                (layout == null ? "" : $"; label layout \"{layout}\" added") + "; switched off until PriveLio is put in charge.");
            return scale.Id;
        }, ct);
        // Runs only after WriteAsync returns, so nothing is signalled when the counter check or
        // the save throws.
        _signal.Changed();
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Replaces every setting of one branch scale under an optimistic version check.
    /// r.ExpectedVersion must equal the stored Version, which is then raised by one. If two editors
    /// both start from version 4, the second gets a ConflictException carrying expected 4 and
    /// current 5.
    /// </summary>
    public async Task<BillingScaleDto> UpdateAsync(Actor actor, Guid id, SaveBillingScaleRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var model = Validate(r);
        await _uow.WriteAsync(async () =>
        {
            var scale = await _db.BillingScales.SingleOrDefaultAsync(s => s.Id == id && s.BranchId == actor.BranchId, ct)
                ?? throw new NotFoundException("Billing scale", id);
            if (scale.Version != r.ExpectedVersion)
                throw new ConflictException("concurrency.version_mismatch",
                    "This scale's settings were changed by someone else. Reload and try again.",
                    new Dictionary<string, object?> { ["expected"] = r.ExpectedVersion, ["current"] = scale.Version });
            if (r.Active)                                               // the exclusive-counter index backs this up
                await CheckCounterAsync(actor, r.CounterId, id, ct);

            var before = Snapshot(scale);
            if (scale.CounterId != r.CounterId)
                scale.AutoShiftId = null;                               // the auto shift was opened on the old counter's terminal
            // Keeps the old IsActive because Apply overwrites it. The before and after values
            // decide whether this save is a takeover, a switch-off or neither.
            var wasActive = scale.IsActive;
            scale.Model = model.Id;
            scale.Protocol = model.Protocol;
            Apply(scale, r);
            scale.Version++;
            scale.UpdatedAtUtc = _clock.UtcNow;
            string? next = null;
            if (scale.IsActive && !wasActive)
            {
                // Switching on stamps the takeover time and staff name, and the note gives that
                // moment in local time through Local. Switching on again after a switch-off stamps
                // a new time. Saving a scale that was already active leaves the stamp alone and
                // writes no note.
                scale.TakenOverAtUtc = _clock.UtcNow; scale.TakenOverBy = actor.StaffName;
                next = $"PriveLio put in charge of the scale: its sales from before {Local(_clock.UtcNow):dd-MM-yyyy HH:mm} are set aside, never posted.";
            }
            else if (!scale.IsActive && wasActive)
                next = "Switched off: the store PC no longer sends items, keys or the clock to the scale, nor collects its sales.";

            _audit.Record(actor, actor.TenantId, "settings.billing_scale", "billing_scale", scale.Id, before,
                Snapshot(scale), next);
            return true;
        }, ct);
        _signal.Changed();
        return await GetAsync(actor, id, ct);
    }

    /// <summary>
    /// Copies the request onto the entity once Validate has passed. Text is trimmed, Connection and
    /// RecordsMode are lowercased and ComPort is uppercased. Host is kept only for tcp and ComPort
    /// only for serial, so moving a scale from tcp to serial clears its host. Port and BaudRate
    /// fall back to 4001 and 9600 when absent, whatever the connection.
    /// </summary>
    private static void Apply(BillingScale s, SaveBillingScaleRequest r)
    {
        s.Name = r.Name.Trim();
        s.ScaleNo = r.ScaleNo;
        s.Connection = r.Connection.Trim().ToLowerInvariant();
        s.Host = s.Connection == "tcp" ? r.Host?.Trim() : null;
        s.Port = r.Port ?? 4001;
        s.ComPort = s.Connection == "serial" ? r.ComPort?.Trim().ToUpperInvariant() : null;
        s.BaudRate = r.BaudRate ?? 9600;
        s.CounterId = r.CounterId;
        s.PluMin = r.PluMin; s.PluMax = r.PluMax;
        s.NameChars = r.NameChars; s.NameLines = r.NameLines;
        s.WeightUnit = r.WeightUnit.Trim();
        s.PriceDecimals = r.PriceDecimals; s.AmountDecimals = r.AmountDecimals;
        s.CollectEveryMinutes = r.CollectEveryMinutes;
        s.ClearAfterSave = r.ClearAfterSave; s.SetClockDaily = r.SetClockDaily;
        s.BarcodeFlag = r.BarcodeFlag.Trim(); s.ShelfLifeDays = r.ShelfLifeDays;
        s.RecordsMode = r.RecordsMode.Trim().ToLowerInvariant();
        s.IsActive = r.Active;
        s.KeyCount = r.KeyCount; s.KeyColumns = r.KeyColumns;
    }

    /// <summary>The scale's settings as recorded in the audit log.</summary>
    private static object Snapshot(BillingScale s) => new
    {
        s.Name, s.ScaleNo, s.Model, s.Connection, s.Host, s.Port, s.ComPort, s.BaudRate, s.CounterId,
        s.PluMin, s.PluMax, s.NameChars, s.NameLines, s.WeightUnit, s.PriceDecimals, s.AmountDecimals,
        s.CollectEveryMinutes, s.ClearAfterSave, s.SetClockDaily, s.BarcodeFlag, s.ShelfLifeDays,
        s.RecordsMode, s.IsActive, s.TakenOverAtUtc, s.KeyCount, s.KeyColumns
    };

    /// <summary>
    /// Converts a UTC instant to the SystemClock.Karachi zone. SpecifyKind marks the value as UTC
    /// first, because ConvertTimeFromUtc rejects a DateTime whose Kind is Local.
    /// </summary>
    private static DateTime Local(DateTime utc) =>
        TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), SystemClock.Karachi);

    /// <summary>
    /// Everything the operator typed, checked BEFORE anything is saved. Returns the chosen model.
    /// </summary>
    private static BillingScaleModelDto Validate(SaveBillingScaleRequest r)
    {
        // Gathers errors by field name rather than throwing at the first one, so one response can
        // flag every bad field.
        var errors = new Dictionary<string, object?>();
        var model = BillingScaleModels.Find(r.Model);
        if (model == null) errors["model"] = "Choose the scale's model from the list.";

        if (string.IsNullOrWhiteSpace(r.Name) || r.Name.Trim().Length > 60)
            errors["name"] = "Name the scale (up to 60 characters), e.g. Meat counter scale.";
        if (r.ScaleNo < 1 || r.ScaleNo > 99)
            errors["scaleNo"] = "The scale's number is 1 to 99.";

        // A null Connection falls to the default case. Only the chosen connection's own fields are
        // checked. A tcp scale needs a host and an explicit port, since a null Port fails the
        // range pattern. A serial scale needs a COM port and a baud rate from
        // SerialSettings.BaudRates. The simulator needs nothing further.
        switch (r.Connection?.Trim().ToLowerInvariant())
        {
            case "tcp":
                if (string.IsNullOrWhiteSpace(r.Host) || !HostPattern().IsMatch(r.Host.Trim()))
                    errors["host"] = "Type the scale's IP address, e.g. 192.168.0.150 (set on the scale or with ZLG's ZNetCom tool).";
                if (r.Port is not (>= 1 and <= 65535))
                    errors["port"] = "The port is 1 to 65535 (4001 on this model).";
                break;
            case "serial":
                if (string.IsNullOrWhiteSpace(r.ComPort) || !ComPattern().IsMatch(r.ComPort.Trim()))
                    errors["comPort"] = "Choose the COM port the scale is on, e.g. COM3.";
                if (r.BaudRate is not { } baud || !SerialSettings.BaudRates.Contains(baud))
                    errors["baudRate"] = "Choose a baud rate from the list (9600 unless the scale is set otherwise).";
                break;
            case "simulator":
                break;
            default:
                errors["connection"] = "Choose Ethernet (IP address), a COM port, or the simulator.";
                break;
        }

        // One message under pluMax covers three cases: PluMin below 1, PluMax above 4000, or a
        // reversed range. So 100–50 fails, while 1–4000 and 7–7 pass.
        if (r.PluMin < 1 || r.PluMax > 4000 || r.PluMin > r.PluMax)
            errors["pluMax"] = "The scale's PLUs are 1 to 4000, first to last.";
        // Both limits report under nameChars: 1–25 characters per line and 1–3 lines.
        if (r.NameChars is < 1 or > 25 || r.NameLines is < 1 or > 3)
            errors["nameChars"] = "A name is up to 3 lines of up to 25 characters.";
        // WeightUnit is trimmed before the lookup and again by Apply, so " 10g " passes and is
        // stored as 10g; a null unit fails.
        if (!WeightUnits.Contains(r.WeightUnit?.Trim()))
            errors["weightUnit"] = "A record's weight is in grams (g) or tens of grams (10g).";
        if (r.PriceDecimals is < 0 or > 2) errors["priceDecimals"] = "Prices have 0, 1 or 2 decimals on the scale.";
        if (r.AmountDecimals is < 0 or > 2) errors["amountDecimals"] = "Amounts have 0, 1 or 2 decimals on the scale.";
        if (r.CollectEveryMinutes is < 1 or > 1440) errors["collectEveryMinutes"] = "Collect every 1 to 1440 minutes.";

        // The flag is checked as given, without trimming, and must be exactly two ASCII digits: 22
        // passes, while 2, 220 and 2a fail. It later becomes the label layout's prefix.
        var flag = r.BarcodeFlag;
        if (flag == null || flag.Length != 2 || !flag.All(char.IsAsciiDigit))
            errors["barcodeFlag"] = "The labels' flag is two digits, e.g. 22.";
        if (r.ShelfLifeDays is < 0 or > 999) errors["shelfLifeDays"] = "Shelf life is 0 (none) to 999 days.";

        // Compares the trimmed, lowercased mode with BillingScaleRecordModes.All, the same form
        // Apply stores.
        if (!BillingScaleRecordModes.All.Contains(r.RecordsMode?.Trim().ToLowerInvariant()))
            errors["recordsMode"] = "Choose whether the scale's sales are posted (sell on the scale) or only kept.";
        if (r.KeyCount is < 0 or > 144)
            errors["keyCount"] = "The scale has 0 to 144 keys.";
        if (r.KeyColumns is < 1 or > 36)
            errors["keyColumns"] = "The key sheet has 1 to 36 columns.";

        if (errors.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        // model cannot be null here: a null Find result adds the model error, and the throw above
        // then fires.
        return model!;
    }

    /// <summary>
    /// A billing scale bills on an active counter of its own: no other active scale may
    /// have the same counter.
    /// </summary>
    private async Task CheckCounterAsync(Actor actor, Guid counterId, Guid? self, CancellationToken ct)
    {
        // The counter must belong to the actor's branch and be active; a missing counter and an
        // inactive one get the same field error.
        var counter = await _db.Counters.AsNoTracking().SingleOrDefaultAsync(c => c.Id == counterId &&
            c.BranchId == actor.BranchId, ct);
        if (counter == null || !counter.IsActive)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["counterId"] = "Choose an active counter for the scale, or add one (Settings › Counters)." });
        // Any other active scale on this counter blocks it. self leaves out the scale being
        // edited; with self null, as when adding, no scale is left out, because no Id equals null.
        var busy = await _db.BillingScales.AsNoTracking().FirstOrDefaultAsync(
            s => s.CounterId == counterId && s.IsActive && s.Id != self, ct);
        if (busy != null)
            throw new DomainException("billing_scale.counter_taken",
                $"{counter.Name} is already the counter of the billing scale {busy.Name}. Each billing scale bills on a counter of its own.",
                new Dictionary<string, object?> { ["counterId"] = $"{counter.Name} is the counter of {busy.Name}." });
    }

    /// <summary>
    /// Adds the model's label layout with the scale's flag as its prefix, unless a layout
    /// already has that prefix or name. A layout that fails validation with the active ones,
    /// or whose prefix starts existing 13-digit item barcodes, is added switched off.
    /// </summary>
    private async Task<string?> AddLabelLayoutAsync(Actor actor, BillingScaleModelDto model, string flag,
        CancellationToken ct)
    {
        var settings = await _db.StoreSettings.SingleAsync(ct);      // tracked: the save writes it
        // A blank ScaleLabelsJson, or JSON that reads as null, starts from an empty list.
        var layouts = string.IsNullOrWhiteSpace(settings.ScaleLabelsJson)
            ? new List<ScaleLabelLayoutDto>()
            : JsonSerializer.Deserialize<List<ScaleLabelLayoutDto>>(settings.ScaleLabelsJson, LabelJson) ?? new();
        // Copies the model's preset with the scale's flag as its prefix; the preset itself stays
        // unchanged.
        var layout = model.LabelLayout with { Prefix = flag };
        // Prefixes must match exactly, while names match ignoring case, so an existing "meat"
        // layout blocks a preset named "Meat".
        if (layouts.Any(l => l.Prefix == layout.Prefix || l.Name.Equals(layout.Name, StringComparison.OrdinalIgnoreCase)))
            return null;                                             // one already carries this prefix or name
        // Validates only the active layouts plus the new one. A DomainException from ValidateSet
        // turns into ok = false instead of failing the whole add.
        var profiles = layouts.Where(l => l.Active).Select(ScaleLabelService.ToProfile).Append(
            ScaleLabelService.ToProfile(layout)).ToList();
        bool ok;
        try { ScaleLabels.ValidateSet(profiles); ok = true; }
        catch (DomainException) { ok = false; }
        // Runs the barcode check only when the set is valid. Any tenant barcode of exactly 13
        // characters that starts with the prefix switches the layout off. With flag 22, an
        // existing 2200123000005 does so, while the 12-character 220012300000 does not.
        if (ok)
            ok = !await _db.ProductBarcodes.AsNoTracking().AnyAsync(
                b => b.TenantId == actor.TenantId && b.Code.Length == 13 && b.Code.StartsWith(layout.Prefix), ct);
        layout = layout with { Active = ok };
        // Keeps a copy of the list without the new layout as the audit's before value.
        // ScaleLabelsVersion goes up with each change to the JSON.
        var before = layouts.ToList();
        layouts.Add(layout);
        settings.ScaleLabelsJson = JsonSerializer.Serialize(layouts, LabelJson);
        settings.ScaleLabelsVersion++;
        _audit.Record(actor, actor.TenantId, "settings.scale_labels", "store_settings",
            settings.TenantId, before, layouts, $"The {model.Name} preset's label layout{(ok ? "" : " (switched off: it overlaps another layout or item barcodes)")}.");
        return layout.Name;
    }

    /// <summary>
    /// Loads a scale untracked and only within the actor's branch, so another branch's id is
    /// reported as not found, just like an unknown id.
    /// </summary>
    private async Task<BillingScale> FindAsync(Actor actor, Guid id, CancellationToken ct) =>
        await _db.BillingScales.AsNoTracking().SingleOrDefaultAsync(s => s.Id == id && s.BranchId == actor.BranchId, ct)
        ?? throw new NotFoundException("Billing scale", id);

    /// <summary>
    /// Builds the full DTO from three sources. The counter name shows as "(no counter)" when the
    /// counter row is gone. The model name falls back to the stored model id when the model is no
    /// longer listed. The status is freshly computed.
    /// </summary>
    public async Task<BillingScaleDto> ToDtoAsync(BillingScale s, CancellationToken ct)
    {
        var counter = await _db.Counters.AsNoTracking().Where(c => c.Id == s.CounterId).Select(c => c.Name)
            .SingleOrDefaultAsync(ct) ?? "(no counter)";
        var model = BillingScaleModels.Find(s.Model);
        var status = await StatusAsync(s, ct);
        return new BillingScaleDto(s.Id, s.Name, s.ScaleNo, s.Model, model?.Name ?? s.Model, s.Protocol, s.Connection,
            s.Host, s.Port, s.ComPort, s.BaudRate, s.CounterId, counter, s.PluMin, s.PluMax,
            s.NameChars, s.NameLines, s.WeightUnit, s.PriceDecimals, s.AmountDecimals,
            s.CollectEveryMinutes, s.ClearAfterSave, s.SetClockDaily, s.BarcodeFlag, s.ShelfLifeDays,
            s.RecordsMode, s.IsActive, s.KeyCount, s.KeyColumns, s.Version, status,
            s.TakenOverAtUtc, s.TakenOverBy, s.KeysConfirmedAtUtc, s.KeysConfirmedBy);
    }

    /// <summary>
    /// What the scale holds, what of it still waits, the records by status and the problems
    /// to show the operator.
    /// </summary>
    private async Task<BillingScaleStatusDto> StatusAsync(BillingScale s, CancellationToken ct)
    {
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var today = _clock.BusinessDate(_clock.UtcNow);
        // Recomputes what should be on the scale for today's business date and compares it, PLU by
        // PLU, with the item rows held for the scale.
        var wanted = await BillingScaleCatalog.WantedAsync(_db, s, settings, today, ct);
        var held = await _db.BillingScaleItems.AsNoTracking().Where(i => i.ScaleId == s.Id).ToListAsync(ct);
        // ToDictionary throws on a repeated PLU, so this requires at most one item row per PLU for
        // a scale.
        var byPlu = held.ToDictionary(r => r.Plu);
        var items = held.Count(r => r.Status == "sent");
        // A sendable item waits when its PLU has no row, was last sent with another Hash, or now
        // holds another product. For example, a PLU moved from one item to another counts as
        // waiting even when the hash is unchanged.
        var waiting = wanted.Count(w => w.Sendable &&
            (!byPlu.TryGetValue(w.Plu, out var r) || r.SentHash != w.Hash || r.ProductId != w.Product.Id));
        // Adds the failed and orphan rows on the scale to the wanted items that cannot be sent at
        // all.
        var missing = held.Count(r => r.Status is "failed" or "orphan") + wanted.Count(w => !w.Sendable);
        var keys = await BillingScaleCatalog.KeysAsync(_db, s, settings, today, ct);
        var keysWaiting = KeysWaiting(s, keys);
        var keysError = keys.Count(k => k.Problem != null);
        // One grouped query returns the count per status. A status with no records is absent and
        // reads as 0 through GetValueOrDefault.
        var counts = (await _db.BillingScaleRecords.AsNoTracking().Where(r => r.ScaleId == s.Id)
            .GroupBy(r => r.Status).Select(g => new { g.Key, Count = g.Count() }).ToListAsync(ct))
            .ToDictionary(c => c.Key, c => c.Count);
        // Counts posted records whose PriceDifference is set and not zero, the same condition as
        // the differences filter of RecordsAsync.
        var differences = await _db.BillingScaleRecords.AsNoTracking().CountAsync(r => r.ScaleId == s.Id &&
            r.Status == "posted" && r.PriceDifference != null && r.PriceDifference != 0, ct);

        string state, message;
        // Chooses the state in this order. A switched-off scale is off. It is error when LastError
        // is set and there was either no contact or the error is newer than the last contact.
        // After any contact it is ok, or simulator for a simulated connection. Otherwise it is
        // never. A null LastErrorAtUtc makes the newer-than test false.
        if (!s.IsActive) (state, message) = ("off", "Switched off");
        else if (s.LastError != null && (s.LastContactAtUtc == null || s.LastErrorAtUtc > s.LastContactAtUtc))
            (state, message) = ("error", "Not answering");
        else if (s.LastContactAtUtc != null)
            (state, message) = s.Connection == "simulator"
                ? ("simulator", "SIMULATOR — not a real scale") : ("ok", "Answering");
        else (state, message) = ("never", "Not reached yet");

        var problems = new List<string>();
        // Lists the last error only while it is current. It always appears in the error state, but
        // for a switched-off scale only when it is newer than the last contact, so an error
        // answered since is not repeated.
        if (s.LastError != null && (state == "error" ||
            (state == "off" && (s.LastContactAtUtc == null || s.LastErrorAtUtc > s.LastContactAtUtc))))
            problems.Add(s.LastError);
        if (counts.GetValueOrDefault("review") is var toReview && toReview > 0)
            problems.Add($"{toReview} record(s) wait for you under Records to review.");
        var unsendable = wanted.Count(w => !w.Sendable);
        if (unsendable > 0)
            problems.Add($"{unsendable} item(s) cannot be sent as they are (no price, PLU outside the range, or a price too high).");
        var orphans = held.Count(r => r.Status == "orphan");
        if (orphans > 0)
            problems.Add($"{orphans} PLU(s) are still on the scale but no item has them now: clear the scale's items and send all again.");
        // Empty-key warnings appear only once the sheet is confirmed, so the draft sheet from
        // AddAsync raises none.
        if (keysError > 0 && s.KeysConfirmedAtUtc != null)
            problems.Add($"{keysError} key(s) are sent empty: their item lost its PLU, was discontinued or is outside the range.");

        return new BillingScaleStatusDto(state, message, s.LastContactAtUtc, s.LastError, s.LastErrorAtUtc,
            s.LastCollectAtUtc, s.LastCollectRecords, s.LastClearedAtUtc, s.LastItemsAtUtc,
            items, waiting, missing, s.KeysSentAtUtc, keysWaiting, keysError, s.LastClockAtUtc,
            counts.GetValueOrDefault("pending"), counts.GetValueOrDefault("review"), differences, problems);
    }

    /// <summary>
    /// The keys the scale holds are not the keys PriveLio would send now — only once the
    /// sheet is confirmed, and only when some key has an item.
    /// </summary>
    private static bool KeysWaiting(BillingScale s, IReadOnlyList<BillingScaleKeyDto> keys) =>
        s.KeysConfirmedAtUtc != null && !BillingScaleCatalog.NoKeyHasAnItem(keys) &&
        BillingScaleCatalog.HotkeyRows(keys).Item2 != s.KeysSentHash;

    /// <summary>
    /// Covers every active scale in the database, ordered by ScaleNo, with no actor or branch
    /// filter, and runs StatusAsync for each. The error text is passed on only in the error state.
    /// </summary>
    public async Task<IReadOnlyList<BillingScaleHealthDto>> HealthAsync(CancellationToken ct)
    {
        var scales = await _db.BillingScales.AsNoTracking().Where(s => s.IsActive).OrderBy(s => s.ScaleNo).ToListAsync(ct);
        var result = new List<BillingScaleHealthDto>();
        foreach (var s in scales)
        {
            var status = await StatusAsync(s, ct);
            result.Add(new(s.Id, s.Name, status.State, s.LastContactAtUtc, s.LastCollectAtUtc,
                status.RecordsToReview, status.RecordsWaiting, status.ItemsFailed,
                status.State == "error" ? s.LastError : null));
        }
        return result;
    }

    /// `test`, `send-items`, `clear-items`, `send-keys`, `set-clock` and `collect`.
    public async Task<BillingScaleActionDto> ActAsync(Actor actor, Guid id, string action, CancellationToken ct)
    {
        actor.Require("store.configure");
        var scale = await FindAsync(actor, id, ct);
        // Awaits each action's sync call before the result is built. An unknown action name throws
        // NotFoundException, not a validation error.
        var outcome = action switch
        {
            "test" => await _sync.TestAsync(scale.Id, ct),
            "send-items" => await _sync.SendAllItemsAsync(scale.Id, ct),
            "clear-items" => await _sync.ClearItemsAndSendAsync(scale.Id, ct),
            "send-keys" => await SendKeysNowAsync(actor, scale, ct),
            "set-clock" => await _sync.SetClockAsync(scale.Id, ct),
            "collect" => await _sync.CollectAsync(scale.Id, ct),
            _ => throw new NotFoundException("Billing scale action", action)
        };
        // Reads the scale again after the action, so the returned DTO shows whatever contact,
        // error or send times the action wrote.
        return new BillingScaleActionDto(outcome.Ok, outcome.Message, outcome.Exchanges, await ToDtoAsync(await FindAsync(actor, id, ct), ct));
    }

    /// <summary>
    /// Sending the keys confirms them: the first confirmation is recorded in the audit log.
    /// A sheet where no key has an item is not sent.
    /// </summary>
    private async Task<BillingScaleSync.Outcome> SendKeysNowAsync(Actor actor, BillingScale scale, CancellationToken ct)
    {
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // Checks the keys as they would be sent now. When no key has an item, it returns a failed
        // outcome without writing anything or contacting the scale.
        if (BillingScaleCatalog.NoKeyHasAnItem(
            await BillingScaleCatalog.KeysAsync(_db, scale, settings, _clock.BusinessDate(_clock.UtcNow), ct)))
            return new(false, "The keys were not sent: no key has an item in PriveLio, so sending them would empty every button on the scale. Give the keys their items under Scale keys first (Fill in order, Fill by best sellers, or choose the items).", Array.Empty<BillingScaleExchangeDto>());
        await _uow.WriteAsync(async () =>
        {
            // Loads the scale tracked inside the write. Only a first confirmation, with
            // KeysConfirmedAtUtc still null, is audited; later sends only move the confirmation
            // time and name.
            var s = await _db.BillingScales.SingleAsync(x => x.Id == scale.Id, ct);
            if (s.KeysConfirmedAtUtc == null)
                _audit.Record(actor, actor.TenantId, "settings.billing_scale_keys", "billing_scale",
                    s.Id, null, BillingScaleCatalog.ReadKeys(s.KeysJson),
                    "Keys set with Send keys now: the store PC sends key changes to the scale from now on.");
            s.KeysConfirmedAtUtc = _clock.UtcNow; s.KeysConfirmedBy = actor.StaffName;
            return true;
        }, ct);
        // Sends the keys only after the confirmation is committed, so the confirmation stays
        // recorded even when the send fails.
        return await _sync.SendKeysAsync(scale.Id, ct);
    }

    /// <summary>Reads one PLU's item back from the scale.</summary>
    public async Task<BillingScaleReadOneDto> ReadOneAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("store.configure");
        // FindAsync keeps the call within the actor's branch; _sync does the reading itself.
        var scale = await FindAsync(actor, id, ct);
        return await _sync.ReadOneAsync(scale.Id, ct);
    }

    /// <summary>
    /// A sale or refund made on a simulated scale; the next collection picks it up like a
    /// real record.
    /// </summary>
    public async Task<BillingScaleActionDto> SimulatorSaleAsync(Actor actor, Guid id, SimulatorSaleRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var scale = await FindAsync(actor, id, ct);
        // Only a scale whose Connection is simulator accepts this call; a real scale is refused
        // with a DomainException.
        if (scale.Connection != "simulator")
            throw new DomainException("billing_scale.not_simulator", "Sales can be made here only on the simulator. A real scale sells on its own keys.", null);
        var sim = _simulators.For(scale.Id);
        // The PLU must already be among the simulator's items, which means items were sent to it
        // before.
        if (!sim.Items.ContainsKey(r.Plu))
            throw new DomainException("billing_scale.simulator_plu",
                $"PLU {r.Plu} is not on the simulated scale yet: send the items first.", new Dictionary<string, object?> { ["plu"] = r.Plu });
        var now = Local(_clock.UtcNow);
        // Raises WeightOrCount to at least 1 and Discount to at least 0, so a 0 or negative weight
        // becomes 1 and a negative discount becomes 0. The sale time is local time from Local.
        var record = r.Refund ? sim.Refund(r.Plu, Math.Max(1L, r.WeightOrCount), now)
            : sim.Sell(r.Plu, Math.Max(1L, r.WeightOrCount), now, Math.Max(0L, r.Discount), 0, 0);
        // Formats with the invariant culture and shows the absolute amount, so a refund appears
        // without a sign. The DTO is built from the scale as read before the sale.
        return new BillingScaleActionDto(true,
            FormattableString.Invariant($"{(r.Refund ? "A refund" : "A sale")} of PLU {r.Plu} was made on the SIMULATOR (Rs {BillingScaleCatalog.MoneyOf(Math.Abs(record.Amount), scale.AmountDecimals):0.00}). Collect sales to post it."),
            Array.Empty<BillingScaleExchangeDto>(), await ToDtoAsync(scale, ct));
    }

    /// <summary>
    /// Lists one scale's wanted items with their send state, filtered by q and capped at 500. A
    /// blank q matches all. Otherwise an item matches when its PLU equals q exactly as text, or q
    /// occurs in its display name or search names ignoring case, or in its Urdu name with exact
    /// case.
    /// </summary>
    public async Task<IReadOnlyList<BillingScaleItemDto>> ItemsAsync(Actor actor, Guid id, string? q, CancellationToken ct)
    {
        actor.Require("store.configure");
        var scale = await FindAsync(actor, id, ct);
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var wanted = await BillingScaleCatalog.WantedAsync(_db, scale, settings,
            _clock.BusinessDate(_clock.UtcNow), ct);
        var rows = await _db.BillingScaleItems.AsNoTracking().Where(i => i.ScaleId == scale.Id)
            .ToDictionaryAsync(i => i.Plu, ct);
        var text = q?.Trim();
        return wanted
            .Where(w => text is not { Length: > 0 } || w.Plu.ToString(CultureInfo.InvariantCulture) == text
                || w.Product.DisplayName.Contains(text, StringComparison.OrdinalIgnoreCase)
                || (w.Product.UrduName?.Contains(text, StringComparison.Ordinal) ?? false)
                || (w.Product.SearchNames?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false))
            .Take(500)
            .Select(w =>
            {
                rows.TryGetValue(w.Plu, out var row);
                // Gives each item one status: blocked when it cannot be sent, sent when the row
                // matches its current hash and product, failed when the row's last send failed,
                // and waiting otherwise. A sent row whose item's Hash has since changed becomes
                // waiting, not failed.
                var status = w.Sendable
                    ? (row != null && row.SentHash == w.Hash && row.ProductId == w.Product.Id ? "sent"
                       : row is { Status: "failed" } ? "failed" : "waiting")
                    : "blocked";
                // The item's own problem comes first; the row's send error is shown only for a
                // failed item.
                return new BillingScaleItemDto(w.Product.Id, w.Plu, w.Product.DisplayName, w.Product.UrduName,
                    w.Product.BaseUnit.Code, w.Price, w.NameOnScale, w.Problem ?? (status == "failed" ? row?.Error : null),
                    status, row?.SentAtUtc);
            })
            .ToList();
    }

    /// <summary>
    /// Returns the key sheet as it would be sent now, and whether it differs from the sheet last
    /// sent.
    /// </summary>
    public async Task<BillingScaleKeysDto> KeysAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("store.configure");
        var scale = await FindAsync(actor, id, ct);
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var keys = await BillingScaleCatalog.KeysAsync(_db, scale, settings, _clock.BusinessDate(_clock.UtcNow), ct);
        // Takes the name of the first Tenants row, with no filter.
        var tenant = await _db.Tenants.AsNoTracking().Select(t => t.Name).FirstOrDefaultAsync(ct);
        return new(scale.Id, scale.Name, scale.KeyCount, scale.KeyColumns, keys, scale.KeysVersion, scale.KeysSentAtUtc,
            KeysWaiting(scale, keys), tenant, scale.KeysConfirmedAtUtc, scale.KeysConfirmedBy);
    }

    /// <summary>The keys changed by hand.</summary>
    public async Task<BillingScaleKeysDto> SaveKeysAsync(Actor actor, Guid id, SaveBillingScaleKeysRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var scale = await FindAsync(actor, id, ct);
        // Drops keys without a product, so such a key is not stored and has no item; a null Keys
        // array clears the sheet.
        var inputs = (r.Keys ?? Array.Empty<BillingScaleKeyInput>()).Where(k => k.ProductId != null).ToList();
        var errors = new Dictionary<string, object?>();
        // Loads the products in one query over the distinct ids, limited to the actor's tenant, so
        // another tenant's item counts as not in the catalogue.
        var ids = inputs.Select(k => k.ProductId!.Value).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(p => ids.Contains(p.Id) && p.TenantId == actor.TenantId)
            .ToDictionaryAsync(p => p.Id, ct);
        var seen = new HashSet<int>();
        // Gives each key at most one error, checked in this order: the number is within
        // 1–KeyCount, it is not repeated, the product is found, and the PLU from its ScaleItemCode
        // lies in PluMin–PluMax. With KeyCount 40 and range 1–500, key 41 fails the first test,
        // and a product whose code gives PLU 600 fails the last.
        foreach (var k in inputs)
        {
            if (k.Key < 1 || k.Key > scale.KeyCount) { errors[$"keys.{k.Key}"] = $"The scale has keys 1 to {scale.KeyCount}."; continue; }
            if (!seen.Add(k.Key)) { errors[$"keys.{k.Key}"] = $"Key {k.Key} is given twice."; continue; }
            if (!products.TryGetValue(k.ProductId!.Value, out var product)) { errors[$"keys.{k.Key}"] = "That item is not in the catalogue."; continue; }
            if (BillingScaleCatalog.PluOf(product.ScaleItemCode) is { } v && v >= scale.PluMin && v <= scale.PluMax) continue;
            errors[$"keys.{k.Key}"] = $"'{product.DisplayName}' has no scale item code (PLU) in this scale's range {scale.PluMin}–{scale.PluMax}: give it one first.";
        }
        if (errors.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted keys.", errors);
        // Writes the sheet only after every key has passed; the private SaveKeysAsync checks the
        // caller's KeysVersion.
        await SaveKeysAsync(actor, id, r.ExpectedVersion,
            inputs.Select(k => new BillingScaleCatalog.KeyEntry(k.Key, k.ProductId!.Value)),
            "Keys changed by hand.", ct);
        return await KeysAsync(actor, id, ct);
    }

    /// <summary>
    /// Fills the keys from the items the scale can hold: "order" by PLU, "best_sellers" by
    /// the value of completed sales in the last 90 days (then by PLU).
    /// </summary>
    public async Task<BillingScaleKeysDto> FillKeysAsync(Actor actor, Guid id, FillBillingScaleKeysRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var scale = await FindAsync(actor, id, ct);
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var today = _clock.BusinessDate(_clock.UtcNow);
        // Only sendable items can take keys.
        var wanted = (await BillingScaleCatalog.WantedAsync(_db, scale, settings, today, ct)).Where(w => w.Sendable).ToList();
        List<BillingScaleWant> ordered;
        string message;
        switch (r.How?.Trim().ToLowerInvariant())
        {
            case "order":
                ordered = wanted.OrderBy(w => w.Plu).ToList();
                message = "Keys filled in PLU order.";
                break;
            case "best_sellers":
                var ids = wanted.Select(w => w.Product.Id).ToList();
                var since = today.AddDays(-90);
                // Sums the Net of sale lines for these items per product, over posted sales with a
                // business date from 90 days ago onward. The join runs in the database and the
                // grouping in memory.
                var sold = (await _db.SaleLines.AsNoTracking().Where(l => ids.Contains(l.ProductId))
                    .Join(_db.Sales.AsNoTracking().Where(s => s.BusinessDate >= since && s.Status == DocumentStatus.Posted),
                        l => l.SaleId, s => s.Id, (l, s) => new { l.ProductId, l.Net })
                    .ToListAsync(ct)).GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.Sum(x => x.Net));
                // Items not sold in the window get 0 and come after the sold ones. Ties, including
                // all those zeros, go by PLU. Values of 500 for PLU 7 and 900 for PLU 3, with PLUs
                // 1 and 2 unsold, give keys in the order PLU 3, 7, 1, 2.
                ordered = wanted.OrderByDescending(w => sold.GetValueOrDefault(w.Product.Id)).ThenBy(w => w.Plu).ToList();
                message = "Keys filled by best sellers (PriveLio's sales of the last 90 days, by value).";
                break;
            default:
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?> { ["how"] = "Fill in order or by best sellers." });
        }
        // Cuts the ordered list at KeyCount and numbers it from key 1.
        await SaveKeysAsync(actor, id, r.ExpectedVersion,
            ordered.Take(scale.KeyCount).Select((w, i) => new BillingScaleCatalog.KeyEntry(i + 1, w.Product.Id)),
            message, ct);
        return await KeysAsync(actor, id, ct);
    }

    /// <summary>
    /// Both public key-saving paths end here: SaveKeysAsync and FillKeysAsync. It writes a new
    /// sheet under the KeysVersion check and raises KeysVersion by one. It marks the sheet
    /// confirmed by the actor and audits the sheets before and after. The change signal follows the
    /// commit.
    /// </summary>
    private async Task SaveKeysAsync(Actor actor, Guid id, int expectedVersion,
        IEnumerable<BillingScaleCatalog.KeyEntry> keys, string reason, CancellationToken ct)
    {
        await _uow.WriteAsync(async () =>
        {
            // Finds the scale by id alone; each caller has already checked it against the actor's
            // branch with FindAsync.
            var scale = await _db.BillingScales.SingleAsync(s => s.Id == id, ct);
            if (scale.KeysVersion != expectedVersion)
                throw new ConflictException("concurrency.version_mismatch",
                    "The scale's keys were changed by someone else. Reload and try again.",
                    new Dictionary<string, object?> { ["expected"] = expectedVersion, ["current"] = scale.KeysVersion });
            var before = BillingScaleCatalog.ReadKeys(scale.KeysJson);
            scale.KeysJson = BillingScaleCatalog.WriteKeys(keys);
            scale.KeysVersion++;
            // A key set by hand is a decision: an unconfirmed draft gives way to it.
            scale.KeysConfirmedAtUtc = _clock.UtcNow; scale.KeysConfirmedBy = actor.StaffName;
            _audit.Record(actor, actor.TenantId, "settings.billing_scale_keys", "billing_scale",
                scale.Id, before, BillingScaleCatalog.ReadKeys(scale.KeysJson), reason);
            return true;
        }, ct);
        _signal.Changed();
    }

    /// <summary>
    /// Pages scale records of the actor's tenant, and of one scale when scaleId is given.
    /// </summary>
    public async Task<Paged<BillingScaleRecordDto>> RecordsAsync(Actor actor, Guid? scaleId, string? filter,
        int page, int pageSize, CancellationToken ct)
    {
        actor.Require("store.configure");
        var q = _db.BillingScaleRecords.AsNoTracking().Where(r => r.TenantId == actor.TenantId);
        if (scaleId is { } sid) q = q.Where(r => r.ScaleId == sid);
        var wantedFilter = filter?.Trim().ToLowerInvariant();
        switch (wantedFilter)
        {
            // review also shows pending records, the same two statuses MapAsync and DismissAsync
            // accept. Any other filter is taken as a literal status, so "posted" or "dismissed"
            // work and a misspelt one returns nothing.
            case "review": q = q.Where(r => r.Status == "review" || r.Status == "pending"); break;
            case "differences":     // posted records whose price differs from the item's
                q = q.Where(r => r.Status == "posted" && r.PriceDifference != null && r.PriceDifference != 0); break;
            case null or "" or "all": break;
            default: q = q.Where(r => r.Status == wantedFilter); break;
        }
        // Keeps page at 1 or more and pageSize within 1–200. Page 0 with size 500 becomes page 1
        // with 200 rows, skipping none; page 3 with size 50 skips 100.
        page = Math.Max(1, page); pageSize = Math.Clamp(pageSize, 1, 200);
        var total = await q.CountAsync(ct);
        // Puts the newest sale first; RecordNo breaks ties between records sold at the same
        // moment.
        var rows = await q.OrderByDescending(r => r.SoldAtUtc).ThenByDescending(r => r.RecordNo)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return new Paged<BillingScaleRecordDto>(await ToDtosAsync(rows, ct), page, pageSize, total);
    }

    /// <summary>
    /// Looks up scale names and product names for a batch of records with one query each, not one
    /// per row. A scale that is gone shows as "?". A record with no product, or an unknown one, has
    /// no item name, and a product with a variant reads "Title (Variant)".
    /// </summary>
    private async Task<List<BillingScaleRecordDto>> ToDtosAsync(IReadOnlyList<BillingScaleRecord> rows, CancellationToken ct)
    {
        var scaleIds = rows.Select(r => r.ScaleId).Distinct().ToList();
        var names = await _db.BillingScales.AsNoTracking().Where(s => scaleIds.Contains(s.Id))
            .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        var productIds = rows.Where(r => r.ProductId != null).Select(r => r.ProductId!.Value).Distinct().ToList();
        var products = await _db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Title, p.Variant, p.UrduName })
            .ToDictionaryAsync(p => p.Id, ct);
        return rows.Select(r =>
        {
            var p = r.ProductId is { } pid ? products.GetValueOrDefault(pid) : null;
            return new BillingScaleRecordDto(r.Id, r.ScaleId, names.GetValueOrDefault(r.ScaleId, "?"),
                r.RecordNo, r.Kind, r.SoldAtUtc, r.BusinessDate, r.Plu, BillingScaleCatalog.WeighModeName(r.WeighMode), r.QtyBase,
                r.UnitCode, r.UnitPrice, r.AmountBeforeDiscount, r.Discount, r.Amount, r.Status, r.Problem,
                r.ProductId, p == null ? null : p.Variant == null ? p.Title : $"{p.Title} ({p.Variant})", p?.UrduName,
                r.DocumentId, r.DocumentNumber, r.PriveLioAmount, r.PriceDifference, r.Raw, r.CollectedAtUtc);
        }).ToList();
    }

    /// <summary>
    /// Map the held record to an item and post it; with <c>samePlu</c> every other held
    /// record of the SAME scale and PLU takes that item too, and each is posted in date
    /// order. Records that cannot be posted yet simply stay held.
    /// </summary>
    public async Task<IReadOnlyList<BillingScaleRecordDto>> MapAsync(Actor actor, Guid recordId, MapBillingScaleRecordRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Checks the product against the tenant before the write opens, so an unknown item fails
        // without touching any record.
        var product = await _db.Products.AsNoTracking().SingleOrDefaultAsync(p => p.Id == r.ProductId && p.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Product", r.ProductId);
        var ids = await _uow.WriteAsync(async () =>
        {
            var held = await _db.BillingScaleRecords.SingleOrDefaultAsync(x => x.Id == recordId && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Scale record", recordId);
            // Only held records can be mapped; one already posted or dismissed gets a conflict
            // that names its status.
            if (held.Status is not ("review" or "pending"))
                throw new ConflictException("billing_scale.record_done", $"Record {held.RecordNo} is already {held.Status}.", null);
            // With SamePlu, the group is every held record of the same scale and PLU. It includes
            // the chosen record, which is held too. Records on other scales with that PLU are left
            // alone.
            var group = r.SamePlu
                ? await _db.BillingScaleRecords.Where(x => x.ScaleId == held.ScaleId && x.Plu == held.Plu &&
                    (x.Status == "review" || x.Status == "pending")).ToListAsync(ct)
                : new List<BillingScaleRecord> { held };
            foreach (var rec in group)
            {
                rec.ProductId = product.Id; rec.MappedBy = actor.StaffName; rec.MappedAtUtc = _clock.UtcNow;
            }
            _audit.Record(actor, actor.TenantId, "billing_scale.record_map", "billing_scale_record",
                held.Id, null, new { held.Plu, product = product.DisplayName, count = group.Count },
                $"PLU {held.Plu} mapped to {product.DisplayName}.");
            // Returns the ids in sale order, by SoldAtUtc then RecordNo, so the records are posted
            // in the order the sales were made.
            return group.OrderBy(x => x.SoldAtUtc).ThenBy(x => x.RecordNo).Select(x => x.Id).ToList();
        }, ct);
        // Posts one record at a time after the mapping is committed; a record that cannot be
        // posted stays held but keeps its new mapping.
        foreach (var rid in ids)
            await _sync.PostOneAsync(rid, ct);
        // Reads the rows again so the result shows each record's status after posting.
        var rows = await _db.BillingScaleRecords.AsNoTracking().Where(x => ids.Contains(x.Id)).ToListAsync(ct);
        return await ToDtosAsync(rows, ct);
    }

    /// Post one held record now (the operator corrected what blocked it).
    public async Task<BillingScaleRecordDto> RetryAsync(Actor actor, Guid recordId, CancellationToken ct)
    {
        actor.Require("store.configure");
        // The record must belong to the actor's tenant. Its status is not checked here;
        // PostOneAsync does the posting.
        var rec = await _db.BillingScaleRecords.AsNoTracking().SingleOrDefaultAsync(x => x.Id == recordId && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Scale record", recordId);
        await _sync.PostOneAsync(rec.Id, ct);
        // Reads the row again, after posting, for the returned DTO.
        var row = await _db.BillingScaleRecords.AsNoTracking().SingleAsync(x => x.Id == recordId, ct);
        return (await ToDtosAsync(new[] { row }, ct))[0];
    }

    public async Task<BillingScaleRecordDto> DismissAsync(Actor actor, Guid recordId, DismissBillingScaleRecordRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Requires a reason of 1–300 characters after trimming; it is stored and audited trimmed.
        if (string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Trim().Length > 300)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["reason"] = "Say why it is not posted (up to 300 characters), e.g. test sale." });
        await _uow.WriteAsync(async () =>
        {
            var rec = await _db.BillingScaleRecords.SingleOrDefaultAsync(x => x.Id == recordId && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Scale record", recordId);
            // As in MapAsync, only review and pending records can be dismissed. The audit keeps
            // the PLU, record number, amount and local sale time.
            if (rec.Status is not ("review" or "pending"))
                throw new ConflictException("billing_scale.record_done", $"Record {rec.RecordNo} is already {rec.Status}.", null);
            rec.Status = "dismissed"; rec.DismissedBy = actor.StaffName; rec.DismissedAtUtc = _clock.UtcNow;
            rec.DismissReason = r.Reason.Trim();
            _audit.Record(actor, actor.TenantId, "billing_scale.record_dismiss", "billing_scale_record",
                rec.Id, null, new { rec.Plu, rec.RecordNo, rec.Amount, rec.SoldAtLocal }, r.Reason.Trim());
            return true;
        }, ct);
        var row = await _db.BillingScaleRecords.AsNoTracking().SingleAsync(x => x.Id == recordId, ct);
        return (await ToDtosAsync(new[] { row }, ct))[0];
    }

    /// <summary>
    /// Every held record (review or pending) of one billing scale is set aside with one
    /// reason, in a single audit line that lists up to 500 of the records.
    /// </summary>
    public async Task<BillingScaleSetAsideDto> DismissAllAsync(Actor actor, Guid scaleId, DismissBillingScaleRecordRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        if (string.IsNullOrWhiteSpace(r.Reason) || r.Reason.Trim().Length > 300)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["reason"] = "Say why they are not posted (up to 300 characters), e.g. sold under the old software." });
        var scale = await FindAsync(actor, scaleId, ct);        // the scale exists and belongs to this branch (404 otherwise)
        var count = await _uow.WriteAsync(async () =>
        {
            // Loads the held records in sale order, so the 500 listed in the audit entry are the
            // oldest ones.
            var held = await _db.BillingScaleRecords.Where(x => x.ScaleId == scale.Id && x.TenantId == actor.TenantId &&
                (x.Status == "review" || x.Status == "pending")).OrderBy(x => x.SoldAtUtc).ThenBy(x => x.RecordNo).ToListAsync(ct);
            // With nothing held, no audit line is written and 0 is returned.
            if (held.Count == 0) return 0;
            // Uses one timestamp for the whole batch, so every record in it gets the same
            // DismissedAtUtc.
            var now = _clock.UtcNow;
            foreach (var rec in held)
            {
                rec.Status = "dismissed"; rec.DismissedBy = actor.StaffName; rec.DismissedAtUtc = now;
                rec.DismissReason = r.Reason.Trim();
            }
            _audit.Record(actor, actor.TenantId, "billing_scale.record_dismiss_all", "billing_scale",
                scale.Id, null, new
                {
                    scale.Name, count = held.Count,
                    records = held.Take(500).Select(x => new { x.Id, x.RecordNo, x.Plu, x.Amount, x.SoldAtLocal }),
                }, r.Reason.Trim());
            return held.Count;
        }, ct);
        return new BillingScaleSetAsideDto(count, count == 0 ? $"No record of {scale.Name} waits for review."
            : $"{count} record(s) of {scale.Name} set aside: kept with the reason, never posted.");
    }

    /// <summary>The serial ports the store PC has now.</summary>
    public async Task<BillingScalePortsDto> PortsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        await Task.CompletedTask;
        IReadOnlyList<string> ports;
        // These exception types from listing ports give an empty list, which brings the advice
        // message; other exceptions propagate.
        try { ports = SerialSettings.Ports(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException)
        { ports = Array.Empty<string>(); }
        return new BillingScalePortsDto(ports, ports.Count == 0
            ? "The store PC shows no COM port now. Plug the scale's USB–RS-232 cable into the store PC and install the cable's driver (then it shows as a COM port), and refresh; or connect the scale by Ethernet."
            : null);
    }

    /// <summary>
    /// The store PC's own network addresses, and the machines on them that answer on the
    /// scale port or carry a ZLG network module.
    /// </summary>
    public async Task<BillingScaleSearchDto> FindOnNetworkAsync(Actor actor, string? host, CancellationToken ct)
    {
        actor.Require("store.configure");
        var own = DahuaTmFinder.OwnAddresses();
        // The settings can pin the candidates; otherwise every subnet this PC is on is scanned.
        IReadOnlyList<IPAddress> candidates = _options.FindOnly is { } only
            ? only.Select(IPAddress.Parse).ToList()
            : DahuaTmFinder.Candidates(own);
        // Probes each candidate on FindPort within FindTimeout, and puts the addresses that
        // answered into a set for lookups.
        var open = (await DahuaTmFinder.ProbeAsync(candidates, _options.FindPort, _options.FindTimeout, ct)).ToHashSet();
        var tried = candidates.ToHashSet();
        // Keeps neighbour entries only for addresses that were tried, one per address, taking the
        // first when an address repeats.
        var neighbours = DahuaTmFinder.Neighbours()
            .Where(n => tried.Contains(n.Address)).GroupBy(n => n.Address).ToDictionary(g => g.Key, g => g.First());
        var found = candidates.Where(a => open.Contains(a) || (neighbours.TryGetValue(a, out var n) && n.IsZlg))
            .Select(a =>
            {
                // The last argument tells whether the address lies in one of the store PC's own
                // networks.
                var mac = neighbours.GetValueOrDefault(a);
                return new FoundBillingScaleDto(a.ToString(), open.Contains(a), mac?.Mac, mac?.IsZlg ?? false,
                    own.Any(o => o.Contains(a)));
            })
            .OrderByDescending(f => f.PortOpen && f.Zlg).ThenByDescending(f => f.PortOpen).ThenBy(f => f.Ip, StringComparer.Ordinal).ToList();
        // Returns the found list, the PC's own addresses as text, the port, how many addresses
        // were tried, and the advice text.
        return new BillingScaleSearchDto(found, own.Select(o => o.ToString()).ToList(), _options.FindPort, candidates.Count,
            SearchWords(found, own, host, _options.FindPort));
    }

    /// The words shown under the search buttons: what was found, and advice when nothing was.
    public static string SearchWords(IReadOnlyList<FoundBillingScaleDto> found, IReadOnlyList<DahuaTmFinder.OwnAddress> own,
        string? host, int port)
    {
        // Quotes the PC's networks, without repeats, in the advice.
        var networks = string.Join(", ", own.Select(o => o.Network).Distinct());
        var help = new List<string>();
        // Adds advice for two cases: the PC has no address at all, or a typed IPv4 host lies
        // outside every own network. A host that is not an IPv4 address gives no advice.
        if (own.Count == 0)
            help.Add("The store PC has no network address now (no IPv4): connect it to the shop's router or switch, or use a COM port.");
        else if (IPAddress.TryParse(host?.Trim(), out var typed) && typed.AddressFamily == AddressFamily.InterNetwork &&
            !own.Any(o => o.Contains(typed)))
            help.Add($"The store PC is on {networks}, so a scale at {typed} most likely cannot be reached from it: give the scale an address on the store PC's network " +
                "(on the scale, or with ZLG's ZNetCom tool), or give the store PC a second address on the scale's network.");
        // open holds the devices whose port answered; zlg holds the rest that carry the module
        // flag, so no device is in both.
        var open = found.Where(f => f.PortOpen).ToList();
        var zlg = found.Where(f => !f.PortOpen && f.Zlg).ToList();
        // Inserts the summary at index 0 so it reads before any advice. One open device is named,
        // and several are all listed. With none open, a flagged module is named; with nothing
        // found while the PC has an address, the general no-answer advice is given.
        if (open.Count == 1)
            help.Insert(0, $"A scale answered at {open[0].Ip} (port {port})" +
                $"{(open[0].Zlg ? $", and its network module is ZLG's ({open[0].Mac})" : "")}. " +
                "Its address is filled in: Save, then Test connection.");
        else if (open.Count > 1)
            help.Insert(0, $"{open.Count} devices answered on port {port}: {string.Join(", ", open.Select(f => f.Zlg ? $"{f.Ip} (ZLG module)" : f.Ip))}. " +
                "Choose the scale's address (each scale has its own; on the scale it is in its network settings).");
        else if (zlg.Count > 0)
            help.Insert(0, $"No device answered on port {port}, but a ZLG network module (a TM-30F's) is at {string.Join(", ", zlg.Select(f => f.Ip))}: " +
                $"check with ZLG's ZNetCom tool that it works as a TCP server on port {port}.");
        else if (own.Count > 0)
            help.Insert(0, $"No scale answered on port {port} from the store PC, which is on {networks}. Check that the scale is switched on and its network cable goes to " +
                "the same router or switch as the store PC. A TM-30F often comes set to 192.168.0.150: if the store PC is on another network, give the scale an address on the store PC's network (on the scale, or with ZLG's ZNetCom tool).");
        // Joins the sentences with spaces. With no own address and nothing found, the text is only
        // the no-address line.
        return string.Join(" ", help);
    }
}
