// The store PC's work with a billing scale. The scale sends nothing: the store PC asks,
// over one link held for the job.
//   test    — reads the first sales record and changes nothing
//   items   — sends what changed in the catalogue (all of them when asked)
//   keys    — sent only after they were set in PriveLio
//   clock   — set once a day when the scale's settings ask for it
//   collect — reads records until the scale has none left, saves them by number,
//             posts them, then clears the scale when clearing is on
namespace PriveLio.Application.Scales;

using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq.Expressions;
using PriveLio.Application.Operations;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Scales;
using Microsoft.EntityFrameworkCore;
using PriveLio.Domain.Store;
using PriveLio.Hardware.Scales;
using PriveLio.Hardware.Scales.Dahua;

/// <summary>
/// Every public action runs through WithScaleAsync, which loads the scale, takes its lock and opens
/// one Session for the whole action; RunDueAsync is the background path and takes the lock itself.
/// BillingScaleMemory.State per scale (Connected, SendFailures, NextSendAtUtc, NextCollectAtUtc)
/// outlives each session and steers the next pass, while rows in the store database are changed
/// only inside uow.WriteAsync.
/// </summary>
public sealed class BillingScaleSync(
    IStoreDb db, UnitOfWork uow, IClock clock, IBillingScaleConnector connector,
    BillingScaleLocks locks, BillingScaleOptions options, BillingScaleMemory memory,
    BillingScalePosting posting, ShiftService shifts)
{
    /// <summary>
    /// SendKeysCoreAsync returns this with Ok true and Sent false, so a combined action or
    /// background pass does not fail just because the keys were never set.
    /// </summary>
    public const string KeysNotSetWords = "The scale's keys were left as they are on the scale: nobody has set them in PriveLio yet. Set them under Scale keys (Save keys, Fill in order or Fill by best sellers); from then on they are sent.";
    public const string EmptyKeysWords = "The keys were not sent: no key has an item in PriveLio, so sending them would empty every button on the scale. Give the keys their items under Scale keys first (Fill in order, Fill by best sellers, or choose the items).";
    public const string NotInChargeWords = "PriveLio is not in charge of this scale (it is switched off), so it neither collects nor clears the scale's sales: the shop's other software may still count them. To look at a sale without changing anything, use Read one record to check. To let PriveLio collect, put it in charge (Put PriveLio in charge, on the scale's card).";

    /// <summary>
    /// Exchanges holds at most the session's last 40 command and reply pairs. It is empty when the
    /// action stopped before a link was opened.
    /// </summary>
    public sealed record Outcome(bool Ok, string Message, IReadOnlyList<BillingScaleExchangeDto> Exchanges);

    /// <summary>
    /// Asks only for record 1 and writes nothing. A reply that does not parse still gives Ok true,
    /// because the scale did answer; a link failure becomes Ok false in WithScaleAsync.
    /// </summary>
    public async Task<Outcome> TestAsync(Guid scaleId, CancellationToken ct)
        => await WithScaleAsync(scaleId, ct, async (s, _) =>
        {
            string raw = await s.SendAsync(DahuaTm.RecordRequest(1), ct);
            DahuaTmRecordReply r = DahuaTmRecordReply.Parse(raw);
            // The three cases: End means the scale holds no records, a parsed Record means a
            // normal answer, and anything else quotes the parser's Problem.
            string words = r.End
                ? "The scale answered: it holds no sales records now."
                : r.Record is not null
                    ? "The scale answered with its first sales record (nothing was changed)."
                    : "The scale answered, but not as a Dahua TM scale should: " + r.Problem;
            return new Outcome(true, words, s.Exchanges);
        });

    // Used when the user asks: all items, and the keys if they were confirmed.
    public async Task<Outcome> SendAllItemsAsync(Guid scaleId, CancellationToken ct)
        => await WithScaleAsync(scaleId, ct, async (s, scale) =>
        {
            // The deadline is the lock wait time past now. Items not reached by then are left for
            // the background pass, and Unfinished is set.
            ItemsResult items = await SendItemsCoreAsync(s, scale, all: true, until: clock.UtcNow + options.BusyWait, ct);
            // Keys are not tried when the link broke or items were left unsent, and the action
            // reports failure.
            if (items.LinkError is not null || items.Unfinished)
                return new Outcome(false, items.Words, s.Exchanges);
            (bool keysOk, bool _, string keysWords) = await SendKeysCoreAsync(s, scale, force: true, ct);
            // keysOk is also true when the keys are unset or all empty, so those cases do not fail
            // this action; only refused items or refused key rows do.
            return new Outcome(items.Failed == 0 && keysOk, $"{items.Words} {keysWords}", s.Exchanges);
        });

    public async Task<Outcome> ClearItemsAndSendAsync(Guid scaleId, CancellationToken ct)
        => await WithScaleAsync(scaleId, ct, async (s, scale) =>
        {
            // IsActive comes from the snapshot WithScaleAsync loaded, so an inactive scale gets no
            // clear command at all.
            if (!scale.IsActive)
                return new Outcome(false,
                    "PriveLio is not in charge of this scale (it is switched off), so the scale's items were not cleared: they may be the shop's other software's. Put PriveLio in charge first (on the scale's card).",
                    []);

            // 0IA clears every item; the sent marks of the deleted rows must go too,
            // or their unchanged hash would never be sent again.
            await s.SendAsync("!0IA", ct);
            // Rows keep their other fields so the send below refills them. Orphan rows become
            // cleared, because the clear removed their PLU from the scale.
            await uow.WriteAsync<bool>(async () =>
            {
                foreach (BillingScaleItem row in await db.BillingScaleItems
                    .Where(i => i.ScaleId == scale.Id).ToListAsync(ct))
                {
                    row.SentHash = null;
                    if (row.Status == "orphan") { row.Status = "cleared"; row.Error = null; }
                }
                return true;
            }, ct);

            // all: true sends every sendable item whatever its stored hash.
            ItemsResult items = await SendItemsCoreAsync(s, scale, all: true, until: clock.UtcNow + options.BusyWait, ct);
            (bool keysOk, bool _, string keys) = items.LinkError is null && !items.Unfinished
                ? await SendKeysCoreAsync(s, scale, force: true, ct)
                : (false, false, string.Empty);
            // Trim drops the trailing space when the keys part is empty after a link error or
            // unfinished send.
            return new Outcome(items.Failed == 0 && keysOk, ("The scale's items were cleared. " + items.Words + " " + keys).Trim(), s.Exchanges);
        });

    public async Task<Outcome> SendKeysAsync(Guid scaleId, CancellationToken ct)
        => await WithScaleAsync(scaleId, ct, async (s, scale) =>
        {
            (bool ok, bool sent, string words) = await SendKeysCoreAsync(s, scale, force: true, ct);
            // Unlike the combined actions, this needs Sent too, so unset or empty keys are
            // reported as a failure here.
            return new Outcome(ok && sent, words, s.Exchanges);
        });

    public async Task<Outcome> SetClockAsync(Guid scaleId, CancellationToken ct)
        => await WithScaleAsync(scaleId, ct, async (s, scale) =>
        {
            (bool ok, string message) = await SetClockCoreAsync(s, scale, ct);
            // SetClockCoreAsync returns ok in every case it handles; any other link failure
            // escapes to WithScaleAsync and becomes Ok false.
            return new Outcome(ok, message, s.Exchanges);
        });

    // Collection is permitted only while PriveLio is in charge of the scale.
    public async Task<Outcome> CollectAsync(Guid scaleId, CancellationToken ct)
    {
        // Checked before the lock is taken, so an inactive scale opens no link. A missing row
        // gives null, which becomes NotFoundException.
        bool? active = await db.BillingScales.AsNoTracking()
            .Where(s => s.Id == scaleId).Select(s => (bool?)s.IsActive).SingleOrDefaultAsync(ct);
        if (active is null) throw new NotFoundException("Billing scale", scaleId);
        if (!active.Value)
            return new Outcome(false,
                BillingScaleSync.NotInChargeWords, []);

        return await WithScaleAsync(scaleId, ct, async (s, scale) =>
        {
            // CollectCoreAsync also posts the saved records, so one call reads, saves, posts and
            // may clear.
            CollectResult r = await CollectCoreAsync(s, scale, ct);
            return new Outcome(r.Ok, r.Message, s.Exchanges);
        });
    }

    // Reads the first stored record and explains every field; never writes anything.
    public async Task<BillingScaleReadOneDto> ReadOneAsync(Guid scaleId, CancellationToken ct)
    {
        // Set inside the callback; it stays null when WithScaleAsync returned early (lock busy) or
        // caught a link failure.
        BillingScaleReadOneDto? result = null;
        Outcome o = await WithScaleAsync(scaleId, ct, async (s, scale) =>
        {
            string raw = await s.SendAsync(DahuaTm.RecordRequest(1), ct);
            DahuaTmRecordReply reply = DahuaTmRecordReply.Parse(raw);
            // End on record 1 means the scale is empty; the result still counts as a successful
            // read.
            if (reply.End)
            {
                result = new BillingScaleReadOneDto(true,
                    "The scale holds no sales records now. Make one test sale on the scale, then read again.",
                    raw, [], s.Exchanges);
                return new Outcome(true, result.Message, s.Exchanges);
            }
            // A reply that is neither End nor a record is shown with its raw text and the parser's
            // Problem, flagged not ok.
            if (reply.Record is not { } rec)
            {
                result = new BillingScaleReadOneDto(false, "Record 0001 does not read: " + reply.Problem, raw, [], s.Exchanges);
                return new Outcome(true, result.Message, s.Exchanges);
            }
            (List<BillingScaleFieldDto> fields, string verdict) = await ExplainAsync(scale, rec, ct);
            result = new BillingScaleReadOneDto(true, verdict, raw, fields.ToArray(), s.Exchanges);
            return new Outcome(true, result.Message, s.Exchanges);
        });
        // No record was read (the scale was busy or did not answer).
        return result ?? new BillingScaleReadOneDto(false, o.Message, null, [], o.Exchanges);
    }

    // Posts waiting records (oldest first); used by the daily pass and right after a collection.
    public async Task<int> PostWaitingAsync(Guid scaleId, CancellationToken ct)
    {
        // Only pending records of this scale, oldest sale first. Ties are broken by epoch and then
        // record number, so records from one minute post in scale order.
        List<Guid> ids = await db.BillingScaleRecords.AsNoTracking()
            .Where(r => r.ScaleId == scaleId && r.Status == "pending")
            .OrderBy(r => r.SoldAtUtc).ThenBy(r => r.Epoch).ThenBy(r => r.RecordNo)
            .Select(r => r.Id).ToListAsync(ct);
        int posted = 0;
        foreach (Guid id in ids)
            posted += await PostOneAsync(id, ct) == "posted" ? 1 : 0;
        return posted;
    }

    // A posting that cannot be done is left for review.
    public async Task<string> PostOneAsync(Guid recordId, CancellationToken ct)
    {
        // Cancellation is let through so the caller stops; any other failure is turned into a
        // review mark instead of ending the loop in PostWaitingAsync.
        try { return await posting.PostAsync(recordId, ct); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return await uow.WriteAsync<string>(async () =>
            {
                BillingScaleRecord rec = await db.BillingScaleRecords.SingleAsync(x => x.Id == recordId, ct);
                rec.Status = "review";
                // The note is cut to 600 characters: a 700-character note keeps its first 600.
                rec.Problem = ("Could not be posted: " + e.Message).Length <= 600
                    ? "Could not be posted: " + e.Message
                    : ("Could not be posted: " + e.Message).Substring(0, 600);
                // Attempts and the attempt time grow on each failed posting, and the method
                // returns "review".
                rec.Attempts++; rec.LastAttemptAtUtc = clock.UtcNow;
                return rec.Status;
            }, ct);
        }
    }

    // The background pass over every active scale: post what waits, close yesterday's own
    // shift, send what changed, set the clock and collect when they are due.
    public async Task RunDueAsync(bool catalogChanged, CancellationToken ct)
    {
        // The list of active scales is read once, so a scale switched on during the pass waits for
        // the next one.
        List<Guid> scales = await db.BillingScales.AsNoTracking()
            .Where(s => s.IsActive).Select(s => s.Id).ToListAsync(ct);
        foreach (Guid id in scales)
        {
            ct.ThrowIfCancellationRequested();
            // TimeSpan.Zero means no wait. The using releases the lock at the end of each loop
            // turn, also after an exception.
            using var held = await locks.TryEnterAsync(id, TimeSpan.Zero, ct);
            if (held is null) continue;    // busy with a manual action — next pass
            // A failure on one scale is written to its row and the loop goes on to the next scale;
            // cancellation still ends the whole pass.
            try { await RunScaleAsync(id, catalogChanged, ct); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                await NoteAsync(id, false, "The store PC could not work with the scale: " + e.Message, ct);
            }
        }
    }

    private async Task RunScaleAsync(Guid id, bool catalogChanged, CancellationToken ct)
    {
        Guid scaleId = id;
        // Waiting records are posted first: a shift with a waiting record is not closed.
        await PostWaitingAsync(scaleId, ct);
        // Runs after posting so a shift whose last waiting record was just posted can close in
        // this same pass.
        await CloseOldShiftAsync(scaleId, ct);
        // No tracking: this snapshot only decides what is due, and each later write reloads the
        // row.
        BillingScale scale = await db.BillingScales.AsNoTracking().SingleAsync(s => s.Id == scaleId, ct);
        BillingScaleMemory.State state = memory.For(scaleId);
        DateTime now = clock.UtcNow;
        // Collection needs both the retry time in memory and the scale's own interval, with at
        // least one minute. Example: last collect 10:00, every 15 minutes, now 10:05 gives not
        // due; a setting of 0 is treated as 1. The clock is due when the daily setting is on and
        // either the link was lost, no clock was ever set, or the last set was on an earlier
        // calendar date.
        bool collectDue = now >= state.NextCollectAtUtc
            && (scale.LastCollectAtUtc is not { } c || now - c >= TimeSpan.FromMinutes(Math.Max(1, scale.CollectEveryMinutes)));
        // The clock is set once a day, or again after the scale was out of reach, and
        // always before the collection.
        bool clockDue = scale.SetClockDaily
            && (!state.Connected || scale.LastClockAtUtc is not { } lastClock
                || clock.CalendarDate(lastClock) < clock.CalendarDate(now));
        // ChangesWaitAsync is queried only when the send backoff has passed and the caller did not
        // already report a catalogue change.
        bool sendChanges = now >= state.NextSendAtUtc
                           && (catalogChanged || await ChangesWaitAsync(scale, ct));
        // Nothing due means no link is opened at all.
        if (!collectDue && !clockDue && !sendChanges) return;

        // Saved before the session starts, since every send overwrites state.Connected.
        bool wasConnected = state.Connected;
        BillingScaleSync.Session session = new(connector.Open(scale), state);
        await using (session)
        {
            try
            {
                if (sendChanges)
                {
                    // The background send stops two minutes after the pass began; the rest waits
                    // for the next pass.
                    ItemsResult items = await SendItemsCoreAsync(session, scale, all: false, until: now + TimeSpan.FromMinutes(2), ct);
                    bool ok = items.LinkError is null && items.Failed == 0;
                    if (items.LinkError is null)
                    {
                        (bool keysOk, bool _, string _k) = await SendKeysCoreAsync(session, scale, force: false, ct);
                        ok = ok && keysOk;
                    }
                    // A fully successful send resets the backoff; a link failure, a refused item
                    // or refused keys lengthen it.
                    Backoff(state, ok && items.Failed == 0);
                    // After a link failure the clock and collection are skipped; a due collection
                    // is retried about a minute later instead of waiting its full interval.
                    if (items.LinkError is not null)
                    {
                        if (collectDue)
                            state.NextCollectAtUtc = clock.UtcNow + TimeSpan.FromMinutes(1);   // try the collection soon
                        return;
                    }
                }
                // The clock is set after sending and before collecting, also when the scale was
                // unreachable at the start and answered in this session.
                if (scale.SetClockDaily && (clockDue || (!wasConnected && session.Answered)))
                    await SetClockCoreAsync(session, scale, ct);
                if (collectDue)
                {
                    CollectResult r = await CollectCoreAsync(session, scale, ct);
                    // Success resets the retry time to MinValue so only CollectEveryMinutes
                    // decides the next collection; a failed collection is retried a minute later.
                    state.NextCollectAtUtc = r.Ok ? DateTime.MinValue : clock.UtcNow + TimeSpan.FromMinutes(1);
                }
            }
            catch (DahuaTmLinkException e)
            {
                // Link failures from the clock or collection steps end up here; other exceptions
                // go up to RunDueAsync.
                await NoteAsync(scaleId, false, e.Message, ct);
                if (collectDue)
                    state.NextCollectAtUtc = clock.UtcNow + TimeSpan.FromMinutes(1);
            }
        }
    }

    private void Backoff(BillingScaleMemory.State state, bool ok)
    {
        // Success clears the count and lets the next pass send at once.
        if (ok) { state.SendFailures = 0; state.NextSendAtUtc = DateTime.MinValue; return; }
        state.SendFailures++;
        // The wait doubles per failure and caps at ten minutes: failures 1, 2, 3, 4, 5 give 1, 2,
        // 4, 8, then 10 minutes.
        state.NextSendAtUtc = clock.UtcNow
            + TimeSpan.FromMinutes(Math.Min(10, Math.Pow(2, state.SendFailures - 1)));
    }

    // Does the catalogue want anything the scale does not already hold?
    public async Task<bool> ChangesWaitAsync(BillingScale scale, CancellationToken ct)
    {
        StoreSettings settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        DateOnly today = clock.BusinessDate(clock.UtcNow);
        List<BillingScaleWant> wants = await BillingScaleCatalog.WantedAsync(db, scale, settings, today, ct);
        var sent = await db.BillingScaleItems.AsNoTracking().Where(i => i.ScaleId == scale.Id)
            .ToDictionaryAsync(i => i.Plu, i => i, ct);
        // True when a sendable wanted item has no row, or its row holds another hash or product.
        // Items that cannot be sent never trigger a pass.
        if (wants.Any(w => w.Sendable && (!sent.TryGetValue(w.Plu, out BillingScaleItem? s)
                || s.SentHash != w.Hash || s.ProductId != w.Product.Id)))
            return true;
        List<BillingScaleKeyDto> keys = await BillingScaleCatalog.KeysAsync(db, scale, settings, today, ct);
        // Keys count as a change only under the same rules SendKeysCoreAsync applies (set, not all
        // empty, hash differs), so the pass is not started for keys that would not be sent.
        return scale.KeysConfirmedAtUtc is not null && !BillingScaleCatalog.NoKeyHasAnItem(keys)
            && BillingScaleCatalog.HotkeyRows(keys).Hash != scale.KeysSentHash;
    }

    // At a new shop day the device shift of YESTERDAY closes with no count: the scale is
    // a recorder, not a drawer. A shift that still has a waiting record of its day stays open.
    public async Task CloseOldShiftAsync(Guid scaleId, CancellationToken ct)
    {
        // Business date, not calendar date, decides which shift is old.
        DateOnly today = clock.BusinessDate(clock.UtcNow);
        await uow.WriteAsync<bool>(async () =>
        {
            BillingScale scale = await db.BillingScales.SingleAsync(s => s.Id == scaleId, ct);
            // Only the shift this scale opened for itself is considered.
            if (scale.AutoShiftId is not { } shiftId) return false;
            Shift? shift = await db.Shifts.SingleOrDefaultAsync(x => x.Id == shiftId, ct);
            // A shift of today or later, a missing shift, or one no longer open is left alone.
            if (shift is null || shift.Status != ShiftStatus.Open || shift.BusinessDate >= today) return false;
            // Any pending record of the shift's day or earlier keeps it open, so it can still post
            // into it.
            bool hasPending = await db.BillingScaleRecords.AnyAsync(r =>
                r.ScaleId == scaleId && r.Status == "pending" && r.BusinessDate <= shift.BusinessDate, ct);
            if (hasPending) return false;
            StoreSettings settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            // The actor and close note come from BillingScalePosting, so the close is recorded
            // like the scale's other postings.
            await shifts.CloseWithoutCountAsync(BillingScalePosting.ActorOf(scale, settings), shift,
                BillingScalePosting.CloseNote(scale), ct);
            return true;
        }, ct);
    }

    // ----- the work steps -----

    private sealed record ItemsResult(
        int Sent, int Failed, int Blocked, int Unchanged, bool Unfinished, string? LinkError)
    {
        /// <summary>
        /// Example: Sent 5, Unchanged 2, Failed 1 gives "5 item(s) sent, 2 already on the scale, 1
        /// refused by the scale (tried again)." A link error replaces the whole sentence with the
        /// sent count and the error.
        /// </summary>
        public string Words => LinkError is null
            ? $"{Sent} item(s) sent"
              + (Unchanged > 0 ? $", {Unchanged} already on the scale" : string.Empty)
              + (Failed > 0 ? $", {Failed} refused by the scale (tried again)" : string.Empty)
              + (Blocked > 0 ? $", {Blocked} cannot be sent as they are (see the items list)" : string.Empty)
              + "."
              + (Unfinished ? " The rest are being sent by the store PC." : string.Empty)
            : $"{Sent} item(s) sent; the scale stopped answering: {LinkError} The rest are tried again.";
    }

    /// <summary>
    /// Number is the record number that was asked for; Raw is the whole reply, kept alongside the
    /// parsed record.
    /// </summary>
    private sealed record Read(int Number, string Raw, DahuaTmRecord Record);

    private sealed record CollectResult(bool Ok, string Message);

    // Sends the items the catalogue wants; an unchanged item is skipped unless all are asked for.
    // Unfinished ends the sending at a bounded time; LinkError says where the scale stopped answering.
    private async Task<ItemsResult> SendItemsCoreAsync(
        Session s, BillingScale scale, bool all, DateTime until, CancellationToken ct)
    {
        // The wanted list and its hashes are computed for today's business date.
        StoreSettings settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        List<BillingScaleWant> wants = await BillingScaleCatalog.WantedAsync(
            db, scale, settings, clock.BusinessDate(clock.UtcNow), ct);
        // Tracked rows keyed by PLU; the loop changes them in place and the write below saves
        // them.
        var rows = await db.BillingScaleItems.Where(i => i.ScaleId == scale.Id)
            .ToDictionaryAsync(i => i.Plu, ct);
        var changed = new Dictionary<int, BillingScaleItem>();
        // Gives one instance per PLU, reusing the stored row or creating a new waiting row, and
        // records it in changed so only touched rows are written.
        BillingScaleItem Row(int plu) => changed.TryGetValue(plu, out BillingScaleItem? r)
            ? r
            : changed[plu] = rows.TryGetValue(plu, out BillingScaleItem? existing) ? existing
                : new BillingScaleItem { Id = Ids.New(), TenantId = scale.TenantId,
                    ScaleId = scale.Id, Plu = plu, Status = "waiting" };

        int sent = 0, failed = 0, blocked = 0, unchanged = 0;
        bool unfinished = false;
        string? linkError = null;
        try
        {
            foreach (BillingScaleWant w in wants)
            {
                // An item that cannot be sent gets no command; its row shows why, with its product
                // and name on the scale.
                if (!w.Sendable)
                {
                    blocked++;
                    var b = Row(w.Plu); b.Status = "blocked"; b.Error = w.Problem;
                    b.ProductId = w.Product.Id; b.NameOnScale = w.NameOnScale;
                    continue;
                }
                // An item is skipped only on a normal send when its stored row is sent with the
                // same hash and product; all: true resends it.
                if (!all && rows.TryGetValue(w.Plu, out BillingScaleItem? have)
                    && have.SentHash == w.Hash && have.ProductId == w.Product.Id && have.Status == "sent")
                {
                    unchanged++; continue;
                }
                // The deadline is checked before each command, so a send already started finishes.
                if (clock.UtcNow > until) { unfinished = true; break; }

                BillingScaleItem r = Row(w.Plu);
                // TriedHash is set before sending so the link-failure handler can find the row
                // whose send was cut off. Attempts is reset to 0 on a confirmed send.
                r.Attempts++; r.LastAttemptAtUtc = clock.UtcNow; r.TriedHash = w.Hash;
                r.ProductId = w.Product.Id; r.NameOnScale = w.NameOnScale;
                string reply = await s.SendAsync(w.Command, ct);
                // Anything other than the item acknowledgement marks the row failed; the error
                // quotes the reply next to the expected acknowledgement.
                if (DahuaTmReply.IsItemAck(reply, out _))
                { r.Status = "sent"; r.Error = null; r.SentHash = w.Hash; r.SentAtUtc = clock.UtcNow; r.Attempts = 0; sent++; }
                else
                { r.Status = "failed"; r.Error = $"The scale answered {DahuaTmReply.Printable(reply)} instead of 0u{w.Plu:0000}aaaa."; failed++; }
            }
        }
        catch (DahuaTmLinkException e)
        {
            // The loop stops at the first link failure; items after it are left as they are.
            linkError = e.Message;
            // Rows touched in this run whose tried hash was never confirmed, the one in flight
            // included, are marked failed with the link error.
            foreach (BillingScaleItem r in changed.Values.Where(r => r.TriedHash is not null && r.SentHash != r.TriedHash && r.Status != "blocked"))
            { r.Status = "failed"; r.Error = e.Message; }
        }

        HashSet<int> wanted = wants.Select(w => w.Plu).ToHashSet();
        // A PLU that was sent before but is no longer wanted becomes orphan, since nothing here
        // deletes it from the scale; an orphan row is not rewritten.
        foreach (BillingScaleItem r in rows.Values.Where(r =>
            !wanted.Contains(r.Plu) && r.SentHash is not null && r.Status != "orphan"))
        { var o = Row(r.Plu); o.Status = "orphan";
          o.Error = $"PLU {r.Plu} is still on the scale ({r.NameOnScale}), but no item has it now. Use \"Clear the scale's items and send all again\" to remove it."; }
        // A PLU never sent and no longer wanted is marked cleared, because there is nothing on the
        // scale to remove.
        foreach (BillingScaleItem r in rows.Values.Where(r =>
            !wanted.Contains(r.Plu) && r.SentHash is null
            && r.Status is "blocked" or "failed" or "waiting"))
        { var c = Row(r.Plu); c.Status = "cleared"; c.Error = null; }

        // All changed rows and the scale's contact and error fields are saved in one write, even
        // after a link failure.
        await uow.WriteAsync<bool>(async () =>
        {
            foreach (BillingScaleItem r in changed.Values)
                if (rows.ContainsKey(r.Plu)) db.BillingScaleItems.Update(r);
                else db.BillingScaleItems.Add(r);
            BillingScale tracked = await db.BillingScales.SingleAsync(x => x.Id == scale.Id, ct);
            // LastItemsAtUtc moves only when at least one item was confirmed.
            if (sent > 0) tracked.LastItemsAtUtc = clock.UtcNow;
            Contact(tracked, s, linkError);
            return true;
        }, ct);

        return new ItemsResult(sent, failed, blocked, unchanged, unfinished, linkError);
    }

    // Keys are sent only once they were set, and never when no key has an item: sending
    // them then would empty every button on the scale.
    private async Task<(bool Ok, bool Sent, string Words)> SendKeysCoreAsync(
        Session s, BillingScale scale, bool force, CancellationToken ct)
    {
        // The scale is read again here so a keys confirmation or sent hash written after the
        // action began is seen.
        StoreSettings settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        BillingScale current = await db.BillingScales.AsNoTracking().SingleAsync(x => x.Id == scale.Id, ct);
        List<BillingScaleKeyDto> keysRead = await BillingScaleCatalog.KeysAsync(
            db, current, settings, clock.BusinessDate(clock.UtcNow), ct);
        (IReadOnlyList<string> commands, string hash) = BillingScaleCatalog.HotkeyRows(keysRead);
        if (current.KeysConfirmedAtUtc is null)
            return (true, false, KeysNotSetWords);
        // Refusing here keeps the scale's buttons instead of overwriting them all with nothing.
        if (BillingScaleCatalog.NoKeyHasAnItem(keysRead))
            return (true, false, EmptyKeysWords);
        if (!force && current.KeysSentHash == hash) return (true, false, "The keys are already on the scale.");
        // Keys with a Problem are counted for the message; they go out empty.
        int flagged = keysRead.Count(k => k.Problem is not null);
        // Rows are sent in order and the first refused row ends the send; no hash is saved, so the
        // keys are sent again next time.
        foreach (string row in commands)
        {
            string reply = await s.SendAsync(row, ct);
            if (!DahuaTmReply.IsHotkeyAck(reply))
                return (false, false, $"The scale answered {DahuaTmReply.Printable(reply)} to hotkey row {row.Substring(3, 2)}: the keys are tried again.");
        }
        // KeysSentHash is saved only after every row was acknowledged, and this is what stops a
        // normal pass from resending.
        await uow.WriteAsync<bool>(async () =>
        {
            BillingScale tracked = await db.BillingScales.SingleAsync(x => x.Id == scale.Id, ct);
            tracked.KeysSentHash = hash; tracked.KeysSentAtUtc = clock.UtcNow;
            Contact(tracked, s, null);
            return true;
        }, ct);
        // Filled counts keys that have an item and no problem.
        int filled = keysRead.Count(k => k.ProductId is not null && k.Problem is null);
        return (true, true, $"The scale's keys were sent ({filled} with an item"
            + (flagged > 0 ? $", {flagged} flagged and sent empty" : string.Empty) + ").");
    }

    // Sets the scale's clock to shop time.
    private async Task<(bool ok, string message)> SetClockCoreAsync(
        Session s, BillingScale scale, CancellationToken ct)
    {
        // The scale keeps shop local time, so UTC is converted with SystemClock.Karachi first.
        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(clock.UtcNow, DateTimeKind.Utc), SystemClock.Karachi);
        string message;
        try
        {
            // Only link failures count; the reply text is not checked.
            await s.SendAsync(DahuaTm.Clock(local), ct);
            message = $"The scale's clock was set to {local:dd-MM-yyyy HH:mm} (shop time).";
        }
        catch (DahuaTmLinkException e) when (e.Failure == DahuaTmLinkFailure.NoAnswer)
        {
            message = $"The clock ({local:dd-MM-yyyy HH:mm}) was sent; the scale gave no answer to it. Check the time on the scale once.";
        }
        // LastClockAtUtc is stamped even without an answer, so the daily check does not repeat the
        // same day while the scale stays connected.
        await uow.WriteAsync<bool>(async () =>
        {
            BillingScale tracked = await db.BillingScales.SingleAsync(x => x.Id == scale.Id, ct);
            tracked.LastClockAtUtc = clock.UtcNow;
            Contact(tracked, s, null);
            return true;
        }, ct);
        return (true, message);
    }

    /// <summary>
    /// Asks for records one by one from the given number up to 9999. It stops at End (complete), at
    /// a reply that does not parse, or at a link failure (both incomplete, with a problem).
    /// Example: from 1 with three records stored asks for 1 to 4, and 4 answers End, giving three
    /// records, complete.
    /// </summary>
    private static async Task<(List<Read> records, bool complete, string? problem)> ReadRecordsAsync(
        Session s, int from, CancellationToken ct)
    {
        var records = new List<Read>();
        for (int n = from; n <= 9999; n++)
        {
            string raw;
            try { raw = await s.SendAsync(DahuaTm.RecordRequest(n), ct); }
            catch (DahuaTmLinkException e) { return (records, false, e.Message); }
            DahuaTmRecordReply reply = DahuaTmRecordReply.Parse(raw);
            if (reply.End) return (records, true, null);
            if (reply.Record is null)
                return (records, false, $"Record {n} does not read: {reply.Problem}");
            records.Add(new Read(n, raw, reply.Record));
        }
        return (records, true, null);
    }

    // Reads every record, saves and posts the new ones, and clears the scale only when a
    // read after the last record finds nothing new.
    private async Task<CollectResult> CollectCoreAsync(Session s, BillingScale scale, CancellationToken ct)
    {
        // One collection id ties together every record saved in this run, the re-reads included.
        var collection = Ids.New();
        (List<Read> records, bool complete, string? problem) = await ReadRecordsAsync(s, 1, ct);
        (int saved, int aside) = await SaveAsync(scale.Id, collection, records, complete, 1, ct);
        // Posting runs whether or not the read was complete, so what was saved is not held back.
        int posted = await PostWaitingAsync(scale.Id, ct);
        string words = $"{records.Count} record(s) read, {saved} new, {posted} posted."
            + (aside > 0 ? $" {aside} were sold before PriveLio took over this scale: set aside, never posted." : string.Empty);

        // Any read problem leaves the scale's records in place; the numbers already saved are
        // recognised on the next read.
        if (problem is not null)
        {
            await NoteCollectAsync(scale.Id, s, saved, problem, false, ct);
            return new CollectResult(false, words + " The collection stopped: " + problem + " Nothing was cleared on the scale; the rest is read next time.");
        }
        // ClearAfterSave is read fresh so a change made during the collection counts. Zero records
        // means there is nothing to clear.
        if (!(await db.BillingScales.AsNoTracking().SingleAsync(x => x.Id == scale.Id, ct)).ClearAfterSave
            || records.Count == 0)
        {
            await NoteCollectAsync(scale.Id, s, saved, null, false, ct);
            return new CollectResult(true, words + (records.Count > 0 ? " The scale keeps its records (clearing is off)." : string.Empty));
        }

        int count = records.Count;
        // Before clearing, the numbers after the last one read are read again, up to three times.
        // Example: 12 read, then record 13 answers End, so the scale is cleared; if 13 and 14
        // appeared, they are saved and the next try starts at 15.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            (List<Read> more, bool moreComplete, string? again) = await ReadRecordsAsync(s, count + 1, ct);
            if (again is not null || !moreComplete)
            {
                await NoteCollectAsync(scale.Id, s, saved, again, false, ct);
                return new CollectResult(false, words + " The scale was not cleared: " + again);
            }
            if (more.Count == 0)
            {
                string? clearProblem = null;
                // The clear command's reply is not checked; only a link failure counts as
                // unconfirmed.
                try { await s.SendAsync("!0HA", ct); }
                catch (DahuaTmLinkException e) { clearProblem = e.Message; }
                // cleared is passed as true only when the clear command raised no link failure,
                // and NoteCollectAsync then starts a new epoch.
                await NoteCollectAsync(scale.Id, s, saved, clearProblem is null ? null
                    : "The clearing was not confirmed: " + clearProblem, clearProblem is null, ct);
                return clearProblem is null
                    ? new CollectResult(true, words + " The scale's records were cleared.")
                    : new CollectResult(true, words + " The scale did not confirm the clearing; its records are recognised if they are read again, and never posted twice.");
            }
            // Records that appeared while it was being read are saved as well.
            int savedAgain = (await SaveAsync(scale.Id, collection, more, true, count + 1, ct)).inserted;
            await PostWaitingAsync(scale.Id, ct);
            count += more.Count;
            saved += savedAgain;
        }
        // Reached only when all three re-reads found new records; the records stay on the scale
        // for the next collection.
        await NoteCollectAsync(scale.Id, s, saved, null, false, ct);
        return new CollectResult(true, words + " Sales kept coming in, so the scale was not cleared this time.");
    }

    // Saves the records the current epoch does not hold yet.
    private async Task<(int inserted, int setAside)> SaveAsync(
        Guid scaleId, Guid collection, IReadOnlyList<Read> records, bool complete, int from, CancellationToken ct)
    {
        // The epoch check and the inserts run in one write, so the epoch bump and the new records
        // are saved together.
        return await uow.WriteAsync<(int, int)>(async () =>
        {
            BillingScale scale = await db.BillingScales.SingleAsync(x => x.Id == scaleId, ct);
            StoreSettings settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            // Only records of the current epoch are compared; the epoch is stored as the text of
            // RecordEpoch.
            var existing = (await db.BillingScaleRecords.AsNoTracking()
                .Where(r => r.ScaleId == scaleId && r.Epoch == scale.RecordEpoch.ToString())
                .Select(r => new { r.RecordNo, r.Body, r.Kind }).ToListAsync(ct)).ToList();
            var byNumber = records.ToDictionary(r => r.Number);
            // Example: from 1 with 5 records gives last 5. Reads are consecutive, so every number
            // from from to last is in byNumber.
            int last = from + records.Count - 1;
            // A stored record that reads back with other text, or is missing from a complete
            // read, shows the scale was cleared or wrapped: a new epoch starts. Nothing stored
            // is deleted.
            if (!existing.All(x => x.RecordNo < from || (x.RecordNo <= last
                    ? byNumber[x.RecordNo].Record.Body == x.Body && KindOf(byNumber[x.RecordNo].Record) == x.Kind
                    : !complete)))
            {
                // The scale row is tracked, so the new epoch is saved with the inserts, and every
                // record read is then inserted under it.
                scale.RecordEpoch++;
                existing.Clear();
            }
            var known = existing.Select(x => x.RecordNo).ToHashSet();

            int inserted = 0, setAside = 0;
            DateTime now = clock.UtcNow;
            // Only numbers not yet held in this epoch are inserted; records dismissed as older
            // than the takeover are counted separately.
            foreach (Read r in records.Where(r => !known.Contains(r.Number)))
            {
                BillingScaleRecord rec = Build(scale, settings, r, collection, now);
                db.BillingScaleRecords.Add(rec);
                inserted++;
                if (rec.Status == "dismissed") setAside++;
            }
            return (inserted, setAside);
        }, ct);
    }

    // A negative record is a return; every other record is a sale.
    private static string KindOf(DahuaTmRecord r) => r.Negative ? "return" : "sale";

    // When the record was sold before PriveLio took over the scale (to the minute, shop time),
    // returns the takeover minute; otherwise null.
    public static DateTime? SoldBeforeTakeOver(BillingScale scale, DateTime soldAtLocal)
    {
        // Without a takeover time no record is set aside.
        if (scale.TakenOverAtUtc is not { } takenOver) return null;
        DateTime local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(takenOver, DateTimeKind.Utc), SystemClock.Karachi);
        // Seconds are dropped because the scale records sales only to the minute. Example:
        // takeover at 10:42:37 shop time gives a cut at 10:42; a sale at 10:41 is set aside, one
        // at 10:42 is kept.
        var cut = new DateTime(local.Year, local.Month, local.Day, local.Hour, local.Minute, 0);
        return soldAtLocal < cut ? cut : null;
    }

    private BillingScaleRecord Build(BillingScale scale, StoreSettings settings, Read r, Guid collection, DateTime now)
    {
        DahuaTmRecord raw = r.Record;
        // The scale's time is shop local time; the UTC value and the business date come from it.
        DateTime soldUtc = TimeZoneInfo.ConvertTimeToUtc(raw.SoldAt, SystemClock.Karachi);
        DateTime? beforeTakeOver = SoldBeforeTakeOver(scale, raw.SoldAt);
        // Raw is cut to 200 characters. Money fields are the raw integers scaled by the scale's
        // decimals, and Discount is amount before discount minus amount.
        var rec = new BillingScaleRecord
        {
            Id = Ids.New(), TenantId = scale.TenantId, ScaleId = scale.Id, Epoch = scale.RecordEpoch.ToString(),
            RecordNo = r.Number, Raw = r.Raw.Length <= 200 ? r.Raw : r.Raw[..200], Body = raw.Body, Kind = KindOf(raw),
            CollectionId = collection, CollectedAtUtc = now,
            WeighMode = raw.WeighMode, Department = raw.Department, Shop = raw.Shop,
            Plu = raw.Plu, WeightRaw = raw.Weight, PriceRaw = raw.UnitPrice,
            AmountBeforeDiscountRaw = raw.AmountBeforeDiscount, AmountRaw = raw.Amount,
            DiscountPacked = raw.DiscountPacked,
            SoldAtLocal = raw.SoldAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
            SoldAtUtc = soldUtc, BusinessDate = clock.BusinessDate(soldUtc),
            UnitPrice = BillingScaleCatalog.MoneyOf(raw.UnitPrice, scale.PriceDecimals),
            AmountBeforeDiscount = BillingScaleCatalog.MoneyOf(raw.AmountBeforeDiscount, scale.AmountDecimals),
            Amount = BillingScaleCatalog.MoneyOf(raw.Amount, scale.AmountDecimals),
            Discount = BillingScaleCatalog.MoneyOf(raw.AmountBeforeDiscount - raw.Amount, scale.AmountDecimals),
            Status = scale.RecordsMode == "keep" ? "kept" : "pending",
            Problem = scale.RecordsMode == "keep" ? "Kept only: this scale's labels are paid at a PriveLio till (Settings › Scales)." : null
        };
        // A sale before takeover is dismissed whatever the records mode, and the keep-mode problem
        // text is dropped.
        if (beforeTakeOver is { } cut)
        {
            rec.Status = "dismissed"; rec.Problem = null;
            rec.DismissedBy = "Store PC"; rec.DismissedAtUtc = now;
            rec.DismissReason = string.Create(CultureInfo.InvariantCulture,
                $"Sold before PriveLio took over this scale ({cut:dd-MM-yyyy HH:mm}).");
        }
        return rec;
    }

    // ----- small writers -----

    private Task NoteCollectAsync(Guid scaleId, Session s, int saved, string? problem, bool cleared, CancellationToken ct)
        => uow.WriteAsync<bool>(async () =>
        {
            // Always reloaded and tracked, so the stamps are saved by this write alone.
            BillingScale scale = await db.BillingScales.SingleAsync(x => x.Id == scaleId, ct);
            scale.LastCollectAtUtc = clock.UtcNow;
            scale.LastCollectRecords = saved;
            // After a clear the scale numbers its records from 1 again, so a new epoch keeps them
            // from being compared with the old records.
            if (cleared) { scale.RecordEpoch++; scale.LastClearedAtUtc = clock.UtcNow; }
            Contact(scale, s, problem);
            return true;
        }, ct);

    private void Contact(BillingScale tracked, Session s, string? problem)
    {
        // LastContactAtUtc moves only if the scale answered at least once in this session.
        if (s.Answered) tracked.LastContactAtUtc = clock.UtcNow;
        // A problem is stored cut to 600 characters. LastError is cleared only when there is no
        // problem and the scale answered; with no answer it stays.
        if (problem is not null)
        {
            tracked.LastError = problem.Length <= 600 ? problem : problem[..600];
            tracked.LastErrorAtUtc = clock.UtcNow;
        }
        else if (s.Answered)
            tracked.LastError = null;
    }

    // Records a failure (and the contact time) on the scale row.
    private Task NoteAsync(Guid scaleId, bool answered, string? problem, CancellationToken ct)
        => uow.WriteAsync<bool>(async () =>
        {
            // Unlike Contact, this works without a session; the background pass passes answered as
            // false, so only the error is stamped.
            BillingScale scale = await db.BillingScales.SingleAsync(x => x.Id == scaleId, ct);
            if (answered) scale.LastContactAtUtc = clock.UtcNow;
            if (problem is not null)
            {
                scale.LastError = problem.Length <= 600 ? problem : problem[..600];
                scale.LastErrorAtUtc = clock.UtcNow;
            }
            return true;
        }, ct);

    // The owned session every action uses: one action per scale at a time, open link, dispose.
    private async Task<Outcome> WithScaleAsync(Guid scaleId, CancellationToken ct,
        Func<Session, BillingScale, Task<Outcome>> work)
    {
        // A missing scale fails before the lock is taken.
        var scale = await db.BillingScales.AsNoTracking().SingleOrDefaultAsync(s => s.Id == scaleId, ct)
                    ?? throw new NotFoundException("Billing scale", scaleId);
        using IDisposable? held = await locks.TryEnterAsync(scaleId, options.BusyWait, ct);
        // The lock is awaited up to BusyWait; a scale still busy after that gets a message and no
        // link.
        if (held is null)
            return new Outcome(false,
                "The store PC is busy with this scale (collecting or sending). Try again in a minute.", []);

        // The session shares the scale's memory state, so Connected set here is seen by the next
        // background pass.
        Session s = new(connector.Open(scale), memory.For(scaleId));
        // Disposing the session closes the link once the work ends, also when it throws.
        await using var _ = s;
        // Only link failures are turned into an Outcome; other exceptions reach the caller.
        try { return await work(s, scale); }
        catch (DahuaTmLinkException e)
        {
            await NoteAsync(scaleId, s.Answered, e.Message, ct);
            return new Outcome(false, e.Message, s.Exchanges);
        }
    }

    private async Task<(List<BillingScaleFieldDto> Fields, string Verdict)> ExplainAsync(
        BillingScale scale, DahuaTmRecord r, CancellationToken ct)
    {
        string body = r.Body;
        // The scale's weight unit gives grams per raw weight unit, and ExplainAsync shows either 1
        // g or 10 g.
        int gramsPer = BillingScaleCatalog.GramsPerUnit(scale.WeightUnit);
        // Abs is used because a return carries a negative value; the display shows sizes only.
        long grams = Math.Abs(r.Weight) * gramsPer;
        string pluCode = r.Plu.ToString(CultureInfo.InvariantCulture);
        // The name sent to the scale for this PLU comes first; failing that, the title of a
        // product whose scale code equals the PLU.
        string? item = await db.BillingScaleItems.AsNoTracking()
            .Where(i => i.ScaleId == scale.Id && i.Plu == r.Plu)
            .Select(i => i.NameOnScale).FirstOrDefaultAsync(ct)
            ?? await db.Products.AsNoTracking().Where(p => p.TenantId == scale.TenantId && p.ScaleItemCode == pluCode)
                .Select(p => p.Title).FirstOrDefaultAsync(ct);
        // Weigh mode 0 is treated as sold by weight; any other mode is a count.
        bool perKg = r.WeighMode == 0;
        // Each field is a fixed slice of Body shown beside its decoded value, so the user can
        // match the raw digits to the meaning.
        var fields = new List<BillingScaleFieldDto>
        {
            new("Year", body.Substring(0, 2), r.Year.ToString(CultureInfo.InvariantCulture)),
            new("Month and weigh mode", body.Substring(2, 2), $"month {r.Month}, sold {BillingScaleCatalog.WeighModeName(r.WeighMode)} (month + 16 × mode)"),
            new("Day", body.Substring(4, 2), r.Day.ToString(CultureInfo.InvariantCulture)),
            new("Hour", body.Substring(6, 2), r.Hour.ToString("00", CultureInfo.InvariantCulture)),
            new("Minute", body.Substring(8, 2), FormattableString.Invariant($"{r.Minute:00} → sold {r.SoldAt:dd-MM-yyyy HH:mm} shop time (the scale keeps no seconds)")),
            new("Department", body.Substring(10, 2), r.Department.ToString(CultureInfo.InvariantCulture)),
            new("Shop", body.Substring(12, 2), r.Shop.ToString(CultureInfo.InvariantCulture)),
            new("PLU", body.Substring(14, 4), $"{r.Plu}{(item is null ? " — no item has this PLU in PriveLio" : " → " + item)}"),
            new("Weight", body.Substring(18, 5), perKg
                ? FormattableString.Invariant($"{Math.Abs(r.Weight)} × {(gramsPer == 1 ? "1 g" : "10 g")} = {grams:#,##0} g = {grams / 1000m:0.000} kg (unit set: {scale.WeightUnit})")
                : FormattableString.Invariant($"{Math.Abs(r.Weight)} (a count: the item is sold {BillingScaleCatalog.WeighModeName(r.WeighMode)})")),
            new("Unit price", body.Substring(23, 6), $"{MoneyText(r.UnitPrice, scale.PriceDecimals)}{(perKg ? " a kg" : " each")} ({scale.PriceDecimals} decimals set)"),
            new("Amount before discount", body.Substring(29, 7), MoneyText(Math.Abs(r.AmountBeforeDiscount), scale.AmountDecimals)),
            new("Amount", body.Substring(36, 7), MoneyText(Math.Abs(r.Amount), scale.AmountDecimals) + (r.Negative ? " (a refund: 0e)" : string.Empty)),
            new("Discount (packed)", body.Substring(43, 7), $"discount {Math.Abs(r.Discount)}, ratio {r.DiscountRatio}, discounted {(r.Discounted ? "yes" : "no")} (÷ 512, mod 512 ÷ 2, mod 2)")
        };
        // The expected amount before discount in raw amount units. Example: price raw 12000 with 2
        // price decimals (Rs 120.00 a kg), 1500 g, 2 amount decimals gives 12000 × 1500 / 1000 ×
        // 100 / 100 = 18000, which is Rs 180.00. A count of 0 is treated as 1.
        decimal expected = perKg
            ? (decimal)r.UnitPrice * grams / 1000m * BillingScaleCatalog.Pow10(scale.AmountDecimals) / BillingScaleCatalog.Pow10(scale.PriceDecimals)
            : (decimal)r.UnitPrice * Math.Max(1, Math.Abs(r.Weight)) * BillingScaleCatalog.Pow10(scale.AmountDecimals) / BillingScaleCatalog.Pow10(scale.PriceDecimals);
        // The tolerance is at least 2 raw units and at least a tenth of one currency unit; with 2
        // amount decimals it is 10 raw units (Rs 0.10).
        string verdict = Math.Abs(expected - Math.Abs(r.AmountBeforeDiscount)) < Math.Max(2m, 0.10m * BillingScaleCatalog.Pow10(scale.AmountDecimals))
            ? $"The figures agree with the units set ({scale.WeightUnit}, {scale.PriceDecimals} price decimals, {scale.AmountDecimals} amount decimals). Compare them with the printed receipt."
            : FormattableString.Invariant($"The figures do not agree with the units set: {(perKg ? "weight × price" : "count × price")} gives {expected / BillingScaleCatalog.Pow10(scale.AmountDecimals):0.00}, the scale says ")
              + FormattableString.Invariant($"{BillingScaleCatalog.MoneyOf(Math.Abs(r.AmountBeforeDiscount), scale.AmountDecimals):0.00}. Check the weight unit and the decimals against the printed receipt.");
        return (fields, verdict);
    }

    /// <summary>
    /// Formats a raw integer with the given decimals as rupees, for example 18000 with 2 decimals
    /// as Rs 180.00.
    /// </summary>
    internal static string MoneyText(long raw, int decimals)
        => "Rs " + BillingScaleCatalog.MoneyOf(raw, decimals).ToString("#,##0.00", CultureInfo.InvariantCulture);

    // One link to one scale; keeps the last 40 exchanges for the screen.
    private sealed class Session(IDahuaTmLink link, BillingScaleMemory.State state) : IAsyncDisposable
    {
        /// <summary>
        /// Every exchange is kept here; only the Exchanges view is trimmed.
        /// </summary>
        private readonly List<BillingScaleExchangeDto> _exchanges = [];

        /// <summary>
        /// Becomes true at the first reply and stays true for the session.
        /// </summary>
        public bool Answered { get; private set; }

        public string? Failure { get; private set; }

        /// <summary>
        /// With 55 exchanges the view holds the last 40.
        /// </summary>
        public IReadOnlyList<BillingScaleExchangeDto> Exchanges
            => _exchanges.Count > 40 ? _exchanges[^40..] : _exchanges;

        public async Task<string> SendAsync(string command, CancellationToken ct)
        {
            try
            {
                // Both sent text and reply are logged; the reply is shown in printable form.
                string reply = await link.SendAsync(command, ct);
                _exchanges.Add(new BillingScaleExchangeDto(command, DahuaTmReply.Printable(reply), null));
                Answered = true;
                // Any reply marks the scale reachable in the shared memory state.
                state.Connected = true;
                return reply;
            }
            catch (DahuaTmLinkException e)
            {
                _exchanges.Add(new BillingScaleExchangeDto(command, null, e.Message));
                Failure = e.Message;
                // A link failure marks the scale unreachable, except a missing answer to a command
                // starting with !0P.
                if (e.Failure != DahuaTmLinkFailure.NoAnswer || !command.StartsWith("!0P", StringComparison.Ordinal))
                    state.Connected = false;
                // The exception is rethrown after logging so callers decide what it means.
                throw;
            }
        }

        /// <summary>
        /// Disposing the session disposes the link.
        /// </summary>
        public ValueTask DisposeAsync() => link.DisposeAsync();
    }
}
