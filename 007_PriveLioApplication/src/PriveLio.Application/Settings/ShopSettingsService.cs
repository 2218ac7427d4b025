/*
 * Reads and replaces the shop's single store-settings row one group of fields at a time: payments,
 * sales, walk-in buyers, price mode, held bills, bill numbers, cash, khata, statements and alerts.
 * A save checks the "store.configure" permission and gathers every field problem into one map,
 * keyed by field path, thrown as a single DomainException. It then reloads the tracked row inside
 * uow.WriteAsync, checks the group's own version with Expect, snapshots the group, writes it,
 * bumps only that version, audits the before and after, and returns a fresh read. The static ...Of
 * projections build the DTOs for both reads and audit snapshots, and most replace an unknown
 * stored value with a default. Payments also reach into money accounts, and bill numbers share one
 * validation between preview and save.
 */
using System.Text.Json;
using PriveLio.Application.Payments;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// <summary>
/// The shop's own settings: how a sale is taken, how
/// a bill is numbered, how the cash drawer is closed.
///
/// Every screen follows the org/sheets/books pattern: one group of fields, its own
/// version, an audited replacement of exactly that group. A screen saves the group
/// it shows and nothing else, so another change being allowed does not stop it and
/// two screens opened at once cannot undo each other.
/// </summary>
public sealed class ShopSettingsService(
    IStoreDb db, UnitOfWork uow, Audit audit, MoneyAccountService moneyAccounts,
    PaymentGatewaySettingsService gateways, Numbering numbering, IClock clock)
{
    /// <summary>
    /// Upper bound on a tender's trimmed account label, checked before the label is used to rename
    /// a money account.
    /// </summary>
    public const int AccountLabelMax = 120;
    /// <summary>
    /// Shared day limit: it bounds both the alert's near-expiry days and the khata overdue days, so
    /// both accept 1 to 365.
    /// </summary>
    public const int NearExpiryDaysMax = 365;

    /// <summary>
    /// Loads the tenant's money accounts alongside the row so PaymentsOf can fold each account
    /// tender's current account id and label into the rules; SavePaymentsAsync returns through this
    /// read.
    /// </summary>
    public async Task<PaymentSettingsDto> PaymentsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var accounts = await MoneyAccountService.AllAsync(db, s.TenantId, ct);
        return PaymentsOf(s, accounts);
    }

    /// <summary>Replaces the payment-tender group. Cash cannot be switched off.
    /// A tender takes an account only where it leaves the drawer: naming one for
    /// cash or for on-account sales is refused, as is pointing a tender at a
    /// bank, wallet or terminal account of some other kind.</summary>
    public async Task<PaymentSettingsDto> SavePaymentsAsync(Actor actor, SavePaymentSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");

        // A null list is treated as empty; the write below still rewrites the stored rules (labels
        // dropped) and bumps PaymentsVersion.
        var given = r.Tenders ?? [];

        // Maps a field path such as "tenders.card.gateway" to its message. A later problem written
        // under the same key replaces the earlier one.
        var careless = new Dictionary<string, object?>();
        // Duplicates are reported once per tender. For example, two card entries give one message
        // under "tenders.card", whatever the card entries say.
        foreach (var g in given.GroupBy(t => t.Tender).Where(g => g.Count() > 1))
            careless[$"tenders.{Name(g.Key)}"] = $"{Tenders.Label(g.Key)} is listed twice.";

        // Each `continue` stops the checks for that entry at its first problem, so one entry
        // yields at most one message from this loop.
        foreach (var t in given)
        {
            var prefix = $"tenders.{Name(t.Tender)}";
            // An out-of-range enum value has no snake-case name worth showing, so it is reported
            // under the plain "tenders" key.
            if (!Enum.IsDefined(t.Tender))
            { careless["tenders"] = "Use cash, card, bank_transfer, easy_paisa, jazz_cash, on_account or advance."; continue; }
            // Refused here, and the write forces Enabled true for cash as well, so cash stays on
            // both ways.
            if (t.Tender == TenderDto.Cash && !t.Enabled)
            { careless[prefix] = "Cash is always taken: it cannot be switched off."; continue; }
            // A tender outside WithAccount may not carry a label or demand a reference, because
            // there is no outside account for either to describe.
            if (!PaymentSettingsDto.WithAccount.Contains(t.Tender) && (Clean(t.AccountLabel) is not null || t.ReferenceRequired))
            { careless[prefix] = $"{Tenders.Label(t.Tender)} goes to no outside account: it has no account label or reference."; continue; }
            // Clean trims first, so the length limit counts only the visible text, and an
            // all-space label counts as none.
            var label = Clean(t.AccountLabel);
            if (label is not null && label.Length > AccountLabelMax)
            { careless[$"{prefix}.accountLabel"] = $"Keep the account shown to the cashier to {AccountLabelMax} characters."; continue; }
            // This catches a default account on a tender that has no label or reference; a label
            // or reference on such a tender was already caught above.
            if (t.DefaultMoneyAccountId is not null && !PaymentSettingsDto.WithAccount.Contains(t.Tender))
            { careless[$"{prefix}.defaultMoneyAccountId"] = $"{Tenders.Label(t.Tender)} goes to no bank or wallet account."; continue; }
            // Null and "off" skip the gateway checks: "off" clears the gateway at write time,
            // while null keeps the stored one.
            if (t.Gateway is not null and not "off")
            {
                if (!PaymentSettingsDto.WithAccount.Contains(t.Tender))
                { careless[$"{prefix}.gateway"] = $"{Tenders.Label(t.Tender)} is not taken through an online gateway."; continue; }
                var entry = GatewayCatalog.Find(t.Gateway);
                if (entry is null) { careless[$"{prefix}.gateway"] = "Unknown gateway."; continue; }
                // A non-null result is the reason the gateway can't be used yet. Its trailing
                // period is trimmed and added back, so "Keys missing." shows as "<gateway>: Keys
                // missing." with a single period.
                var problem = await gateways.NotReadyAsync(t.Gateway, ct);
                if (problem is not null)
                    careless[$"{prefix}.gateway"] = $"{GatewayProviders.Name(t.Gateway)}: {problem.TrimEnd('.')}.";
                else if (!entry.Tenders.Contains(t.Tender))
                    careless[$"{prefix}.gateway"] = $"{GatewayProviders.Name(t.Gateway)} does not take {Tenders.Label(t.Tender)}.";
            }
        }
        // Loaded before the write and reused at the write's start for the "before" snapshot.
        var accounts = await MoneyAccountService.AllAsync(db, actor.TenantId, ct);
        // Second pass: the chosen account must be one of this tenant's accounts and of the kind
        // that maps back to the same tender. Non-account tenders were already reported above.
        foreach (var t in given.Where(t => t.DefaultMoneyAccountId is not null && PaymentSettingsDto.WithAccount.Contains(t.Tender)))
        {
            var prefix = $"tenders.{Name(t.Tender)}.defaultMoneyAccountId";
            var account = accounts.SingleOrDefault(a => a.Id == t.DefaultMoneyAccountId);
            // The tender comparison goes through a numeric cast from TenderDto to the domain
            // Tender.
            if (account is null || MoneyAccountKinds.TenderOf(account.Kind) != (Tender)t.Tender)
                careless[prefix] = $"Choose one of the shop's {Tenders.Label(t.Tender)} accounts.";
            else if (!account.IsActive)
                careless[prefix] = $"{account.Name} is switched off: switch it on first (Settings › Bank & wallet accounts).";
        }
        // Nothing is written while any message stands.
        if (careless.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", careless);

        await uow.WriteAsync(async () =>
        {
            // The tracked row is read again inside the write so the changes below are saved with
            // it.
            var s = await db.StoreSettings.SingleAsync(ct);
            // Throws a conflict if another save raised PaymentsVersion after the screen loaded
            // this group.
            Expect(s.PaymentsVersion, r.ExpectedVersion);
            // Version is zeroed in both snapshots so the audit shows field changes rather than the
            // version bump.
            var before = PaymentsOf(s, accounts) with { Version = 0 };

            // Starts from every stored rule, so tenders left out of the request keep their stored
            // settings. Labels are dropped because a label lives on the money account, not in the
            // JSON.
            var rules = Tenders.Parse(s.TendersJson)
                .ToDictionary(t => t.Tender, t => t with { AccountLabel = null });
            foreach (var t in given)
            {
                // The gateway becomes the requested one, or the stored one when the request sends
                // null; "off" or a non-account tender leaves none.
                var gateway = PaymentSettingsDto.WithAccount.Contains(t.Tender) && t.Gateway != "off"
                    ? (t.Gateway ?? rules[t.Tender].Gateway)
                    : null;
                // Replaces the whole rule. A null DefaultMoneyAccountId keeps the stored account,
                // so the account can't be cleared by sending null; non-account tenders never keep
                // one.
                rules[t.Tender] = new TenderSettingDto(t.Tender,
                    Enabled: t.Tender == TenderDto.Cash || t.Enabled, null,
                    ReferenceRequired: t.ReferenceRequired,
                    DefaultMoneyAccountId: PaymentSettingsDto.WithAccount.Contains(t.Tender)
                        ? (t.DefaultMoneyAccountId ?? rules[t.Tender].DefaultMoneyAccountId)
                        : null,
                    Gateway: gateway);
            }
            // A label the cashier is shown is the account's name: stating it
            // renames the tender's account; leaving it blank leaves the account as it is.
            foreach (var t in given.Where(t => PaymentSettingsDto.WithAccount.Contains(t.Tender) && Clean(t.AccountLabel) is not null))
            {
                // ForTender gives a kind for account tenders, and only those reach this loop.
                var kind = MoneyAccountKinds.ForTender((Tender)t.Tender)!.Value;
                // Reads the rule just built, so a newly chosen account is the one renamed.
                var chosen = rules[t.Tender].DefaultMoneyAccountId;
                // Uses the chosen account by id, or else the tenant's main account of the tender's
                // kind.
                var account = chosen is { } id
                    ? await db.MoneyAccounts.SingleOrDefaultAsync(a => a.Id == id, ct)
                    : await db.MoneyAccounts.FirstOrDefaultAsync(a => a.TenantId == actor.TenantId && a.Kind == kind && a.IsMain, ct);
                // With no account to rename, the label is dropped without a message.
                if (account is null) continue;
                var label = Clean(t.AccountLabel)!;
                // Renames only when the label differs from both what the cashier already sees and
                // the account's name, so resending the shown label causes no rename. Number and
                // active state pass through unchanged.
                if (label != MoneyAccountService.TillLabel(account) && label != account.Name)
                    await moneyAccounts.ApplyAsync(actor, account, label, account.Number, account.IsActive, ct);
            }
            // Written in PaymentSettingsDto.Order, so the stored order is fixed however the
            // request lists tenders.
            s.TendersJson = Tenders.Serialize(PaymentSettingsDto.Order.Select(t => rules[t]));
            s.PaymentsVersion++;
            // Saved before the audit so the "after" snapshot reads accounts as renamed.
            await db.SaveChangesAsync(ct);
            audit.Record(actor, actor.TenantId, "settings.payments", "store_settings", s.TenantId,
                before, PaymentsOf(s, await MoneyAccountService.AllAsync(db, actor.TenantId, ct)) with { Version = 0 });
            return true;
        }, ct);
        // Returns a fresh read outside the write, folding in the accounts again.
        return await PaymentsAsync(actor, ct);
    }

    /// <summary>
    /// Without accounts, every label is stripped. With them, each account tender shows its resolved
    /// account through TillFor.
    /// </summary>
    public static PaymentSettingsDto PaymentsOf(StoreSettings s, IReadOnlyList<MoneyAccount>? accounts = null) => new(
        Tenders.Parse(s.TendersJson).Select(t => accounts is not null && PaymentSettingsDto.WithAccount.Contains(t.Tender)
            ? TillFor(t, accounts)
            : t with { AccountLabel = null })
        .ToList(), s.PaymentsVersion);

    /// <summary>The stored rule with the shop's store account folded in.</summary>
    private static TenderSettingDto TillFor(TenderSettingDto t, IReadOnlyList<MoneyAccount> accounts)
    {
        var kind = MoneyAccountKinds.ForTender((Tender)t.Tender)!.Value;
        // Prefers the rule's default account if it is active and of the right kind, else the main
        // account of that kind. For example, a default pointing at a switched-off wallet resolves
        // to the main wallet, and that main wallet's id is returned.
        var account = accounts.FirstOrDefault(a => a.Id == t.DefaultMoneyAccountId && a.IsActive && a.Kind == kind)
                      ?? accounts.FirstOrDefault(a => a.Kind == kind && a.IsMain);
        return t with
        {
            DefaultMoneyAccountId = account?.Id ?? t.DefaultMoneyAccountId,
            AccountLabel = account is null || MoneyAccountService.IsUntouched(account)
                ? null : MoneyAccountService.TillLabel(account),
        };
    }

    public async Task<SalesSettingsDto> SalesAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Untracked read: nothing here is saved.
        return SalesOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    public async Task<SalesSettingsDto> SaveSalesAsync(Actor actor, SaveSalesSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Allows 0 to 100 with at most two decimals. 12.5 passes; 12.345 differs from its
        // two-decimal rounding and is refused.
        if (r.MaxDiscountPercent is < 0 or > 100 || r.MaxDiscountPercent != Math.Round(r.MaxDiscountPercent, 2))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?>
                {
                    ["maxDiscountPercent"] = "Enter a percentage from 0 to 100, with at most 2 decimals.",
                });
        // Same versioned write pattern as payments, but limited to the discount cap.
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.SalesSettingsVersion, r.ExpectedVersion);
            var before = SalesOf(s) with { Version = 0 };
            s.MaxDiscountPercent = r.MaxDiscountPercent;
            s.SalesSettingsVersion++;
            audit.Record(actor, actor.TenantId, "settings.sales", "store_settings", s.TenantId,
                before, SalesOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await SalesAsync(actor, ct);
    }

    /// <summary>
    /// Plain projection with no fallback for the stored value.
    /// </summary>
    public static SalesSettingsDto SalesOf(StoreSettings s) => new(
        s.MaxDiscountPercent, s.SalesSettingsVersion);

    public async Task<WalkInSettingsDto> WalkInAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return WalkInOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    public async Task<WalkInSettingsDto> SaveWalkInAsync(Actor actor, SaveWalkInSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");

        var careless = new Dictionary<string, object?>();
        // WalkInNameProblem returns a message or null.
        var nameProblem = WalkInBuyer.WalkInNameProblem(r.Name);
        if (nameProblem is not null) careless["name"] = nameProblem;
        // Trimmed and lower-cased, so " Required " is accepted; a null mode becomes "" and fails
        // the choice check.
        var mode = (r.BuyerDetails ?? "").Trim().ToLowerInvariant();
        // The amount is checked only under "required": 0 is refused, 150.5 passes, 150.555 is
        // refused for its third decimal.
        if (!WalkInSettingsDto.Choices.Contains(mode)) careless["buyerDetails"] = "Use off, optional or required.";
        else if (mode == "required" && r.BuyerRequiredFrom is null)
            careless["buyerRequiredFrom"] = "Enter the bill amount (Rs) from which the buyer's name or mobile is required.";
        else if (mode == "required" && r.BuyerRequiredFrom is { } from
                 && (from <= 0 || from > 100_000_000m || Math.Round(from, 2) != from))
            careless["buyerRequiredFrom"] = "Enter an amount above 0 (up to 100,000,000) with at most 2 decimals.";
        if (careless.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", careless);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.WalkInVersion, r.ExpectedVersion);
            var before = WalkInOf(s) with { Version = 0 };
            // The stored name goes through CleanWalkInName rather than being stored raw.
            s.WalkInName = WalkInBuyer.CleanWalkInName(r.Name);
            s.WalkInBuyerDetails = mode;
            // Any mode other than "required" clears the amount, so switching to optional drops it.
            s.WalkInBuyerRequiredFrom = mode == "required" ? r.BuyerRequiredFrom : null;
            // Stored as given, with no check.
            s.CustomerRequired = r.CustomerRequired;
            s.WalkInVersion++;
            audit.Record(actor, actor.TenantId, "settings.walk_in", "store_settings", s.TenantId,
                before, WalkInOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await WalkInAsync(actor, ct);
    }

    /// <summary>Always reads a known buyer-details mode (whatever was stored before or
    /// bypassing the API) so the screen can't be left unable to pick one; and only
    /// keeps a "from" amount when tracked specifically from an amount.</summary>
    public static WalkInSettingsDto WalkInOf(StoreSettings s)
    {
        // An unknown stored mode reads as "off".
        var mode = WalkInSettingsDto.Choices.Contains(s.WalkInBuyerDetails)
            ? s.WalkInBuyerDetails : "off";
        // A blank stored name reads as the default "Walk-in customer".
        var name = string.IsNullOrWhiteSpace(s.WalkInName) ? "Walk-in customer" : s.WalkInName!;
        return new(name, mode,
            mode == "required" ? s.WalkInBuyerRequiredFrom : null,
            s.CustomerRequired, s.WalkInVersion);
    }

    // --- how the shop prices a sale (BRD #25c: price tiers) ---

    public async Task<PriceModeSettingsDto> PriceModeAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // Takes the counters of the settings row's branch; PriceModeOf then keeps only the active
        // ones.
        var counters = await db.Counters.AsNoTracking().Where(c => c.BranchId == s.BranchId).ToListAsync(ct);
        return PriceModeOf(s, counters);
    }

    public async Task<PriceModeSettingsDto> SavePriceModeAsync(Actor actor, SavePriceModeSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");

        var careless = new Dictionary<string, object?>();
        // Normalised like the other choice fields; null becomes "" and is refused.
        var mode = (r.Mode ?? "").Trim().ToLowerInvariant();
        if (!PriceModeSettingsDto.Choices.Contains(mode)) careless["mode"] = "Use retail, retail_and_wholesale or wholesale.";

        // An untracked read outside the write, used only to learn which counter ids belong to this
        // branch.
        var s0 = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var ids = await db.Counters.AsNoTracking().Where(c => c.BranchId == s0.BranchId).Select(c => c.Id).ToListAsync(ct);
        var given = r.Counters ?? [];
        // One message at most per entry, in this order: unknown counter, undefined tier, repeat.
        // Only the later copy of a repeat is flagged, e.g. the same counter at 0 and 2 gives
        // "counters[2].counterId".
        for (var i = 0; i < given.Count; i++)
        {
            if (!ids.Contains(given[i].CounterId)) careless[$"counters[{i}].counterId"] = "Choose one of this branch's counters.";
            else if (!Enum.IsDefined(given[i].StartingTier)) careless[$"counters[{i}].startingTier"] = "Use retail or wholesale.";
            else if (given.Take(i).Any(c => c.CounterId == given[i].CounterId)) careless[$"counters[{i}].counterId"] = "This counter is listed twice.";
        }
        if (careless.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", careless);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.PriceModeVersion, r.ExpectedVersion);
            // Tracked here so the StartingTier changes are saved with the row.
            var counters = await db.Counters.Where(c => c.BranchId == s.BranchId).ToListAsync(ct);
            var before = PriceModeOf(s, counters) with { Version = 0 };
            s.PriceMode = mode;
            s.WholesaleNeedsCustomer = r.WholesaleNeedsCustomer;
            // Counters left out of the request keep their tier. Single finds each id because the
            // ids were checked against this branch's counters.
            foreach (var c in given) counters.Single(x => x.Id == c.CounterId).StartingTier = (PriceTier)c.StartingTier;
            s.PriceModeVersion++;
            audit.Record(actor, actor.TenantId, "settings.price_mode", "store_settings", s.TenantId,
                before, PriceModeOf(s, counters) with { Version = 0 });
            return true;
        }, ct);
        return await PriceModeAsync(actor, ct);
    }

    /// <summary>
    /// Lists only active counters of the row's branch, ordered by code with ordinal comparison, so
    /// "C10" sorts before "C2".
    /// </summary>
    public static PriceModeSettingsDto PriceModeOf(StoreSettings s, IEnumerable<Counter> counters) =>
        new(ModeOf(s), s.WholesaleNeedsCustomer,
            counters.Where(c => c.BranchId == s.BranchId && c.IsActive).OrderBy(c => c.Code, StringComparer.Ordinal)
                .Select(c => new CounterPriceDto(c.Id, c.Code, c.Name, (PriceTierDto)c.StartingTier)).ToList(),
            s.PriceModeVersion);

    /// <summary>The mode for a known value; an unreadable stored value reads as "retail" rather than failing.</summary>
    public static string ModeOf(StoreSettings s) =>
        PriceModeSettingsDto.Choices.Contains(s.PriceMode) ? s.PriceMode! : "retail";

    public async Task<HeldBillSettingsDto> HeldBillsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return HeldBillsOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    public async Task<HeldBillSettingsDto> SaveHeldBillsAsync(Actor actor, SaveHeldBillSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");

        var careless = new Dictionary<string, object?>();
        // All three choices are normalised the same way before checking and storing.
        var seenBy = (r.SeenBy ?? "").Trim().ToLowerInvariant();
        var note = (r.Note ?? "").Trim().ToLowerInvariant();
        var policy = (r.Policy ?? "").Trim().ToLowerInvariant();
        if (!HeldBillSettingsDto.SeenByChoices.Contains(seenBy)) careless["seenBy"] = "Use this_counter or any_counter.";
        // Blank means no limit; a number must be 1 to 50.
        if (r.MaxPerCounter is not (null or (>= 1 and <= 50)))
            careless["maxPerCounter"] = $"Enter 1 to {50} held bills a counter, or leave it blank for no limit.";
        if (!HeldBillSettingsDto.NoteChoices.Contains(note)) careless["note"] = "Use optional or required.";
        // The hours are checked only for "discard_after"; other policies ignore them.
        if (!HeldBillSettingsDto.PolicyChoices.Contains(policy)) careless["policy"] = "Use keep, settle_at_close or discard_after.";
        else if (policy == "discard_after" && r.DiscardAfterHours is not (>= 1 and <= 72))
            careless["discardAfterHours"] = $"Enter 1 to {72} hours.";
        if (careless.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", careless);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.HeldBillsVersion, r.ExpectedVersion);
            var before = HeldBillsOf(s) with { Version = 0 };
            s.HeldBillsSeenBy = seenBy;
            s.HeldBillsMaxPerCounter = r.MaxPerCounter;
            s.HeldBillsNote = note;
            s.HeldBillsPolicy = policy;
            // Hours are kept only for "discard_after", so other policies store none.
            s.HeldBillsDiscardAfterHours = policy == "discard_after" ? r.DiscardAfterHours : null;
            s.HeldBillsVersion++;
            audit.Record(actor, actor.TenantId, "settings.held_bills", "store_settings", s.TenantId,
                before, HeldBillsOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await HeldBillsAsync(actor, ct);
    }

    public static HeldBillSettingsDto HeldBillsOf(StoreSettings s)
    {
        // An unknown stored policy reads as "keep".
        var policy = HeldBillSettingsDto.PolicyChoices.Contains(s.HeldBillsPolicy) ? s.HeldBillsPolicy! : "keep";
        // Hours outside 1 to 72 are treated as unusable.
        var hours = policy == "discard_after" && s.HeldBillsDiscardAfterHours is (>= 1 and <= 72)
            ? s.HeldBillsDiscardAfterHours : null;
        return new(
            HeldBillSettingsDto.SeenByChoices.Contains(s.HeldBillsSeenBy) ? s.HeldBillsSeenBy! : "this_counter",
            s.HeldBillsMaxPerCounter is >= 1 and <= 50 ? s.HeldBillsMaxPerCounter : null,
            HeldBillSettingsDto.NoteChoices.Contains(s.HeldBillsNote) ? s.HeldBillsNote! : "optional",
            // Discarding without a usable duration reads as keeping.
            hours is null && policy == "discard_after" ? "keep" : policy,
            hours,
            s.HeldBillsVersion);
    }

    public async Task<BillNumberSettingsDto> BillNumbersAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // Fills Next with the numbers each active counter would issue under the stored rules.
        return BillNumbersOf(s) with { Next = await NextNumbersAsync(s, BillNumberRules.Of(s), ct) };
    }

    /// <summary>What saving <paramref name="r"/> would number the next bill and
    /// return, per counter, without saving it. Checks the pattern exactly as
    /// saving checks it, so the preview is of the numbering and nothing else:
    /// raising the digits, switching the restart or the scope changes what is
    /// shown, not what is stored.</summary>
    public async Task<BillNumberSettingsDto> PreviewBillNumbersAsync(Actor actor, SaveBillNumberSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Throws exactly the validation error a save would raise for the same request.
        var rules = await CheckBillNumbersAsync(r, ct);
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // Carries the requested rules with the stored version, and previews the next numbers under
        // the requested rules; nothing is written.
        return new(rules.BillPattern, rules.ReturnPattern, rules.Digits, rules.Scope, rules.Restart,
            s.BillNumbersVersion, await NextNumbersAsync(s, rules, ct));
    }

    /// <summary>Replaces the numbering group. A malformed pattern is rejected with
    /// the reason.</summary>
    public async Task<BillNumberSettingsDto> SaveBillNumbersAsync(Actor actor, SaveBillNumberSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Validation runs before the write from its own untracked reads.
        var rules = await CheckBillNumbersAsync(r, ct);
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.BillNumbersVersion, r.ExpectedVersion);
            var before = BillNumbersOf(s) with { Version = 0 };
            s.BillNumberPattern = rules.BillPattern;
            s.ReturnNumberPattern = rules.ReturnPattern;
            s.BillNumberDigits = rules.Digits;
            s.BillNumberScope = rules.Scope;
            s.BillNumberRestart = rules.Restart;
            s.BillNumbersVersion++;
            audit.Record(actor, actor.TenantId, "settings.bill_numbers", "store_settings", s.TenantId,
                before, BillNumbersOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await BillNumbersAsync(actor, ct);
    }

    public static BillNumberSettingsDto BillNumbersOf(StoreSettings s)
    {
        // Next is null here; BillNumbersAsync fills it.
        var rules = BillNumberRules.Of(s);
        return new(rules.BillPattern, rules.ReturnPattern, rules.Digits, rules.Scope, rules.Restart, s.BillNumbersVersion, null);
    }

    /// <summary>Checks the requested group against the branch's code and the codes
    /// of its counters.</summary>
    private async Task<BillNumberRules> CheckBillNumbersAsync(SaveBillNumberSettingsRequest r, CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        // Only codes are needed, so patterns can be checked against them.
        var counters = await db.Counters.AsNoTracking().Where(c => c.BranchId == s.BranchId).Select(c => c.Code).ToListAsync(ct);
        // Scope and restart are normalised before both validation and storage.
        var scope = (r.Scope ?? "").Trim().ToLowerInvariant();
        var restart = (r.Restart ?? "").Trim().ToLowerInvariant();
        // Validate returns field keys and messages; an empty map means the group is acceptable.
        var errors = BillNumberFormat.Validate(r.BillPattern, r.ReturnPattern,
            r.Digits, scope, restart, branch.Code, counters);
        if (errors.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                errors.ToDictionary(e => e.Key, e => (object?)e.Value));
        // Patterns are kept in canonical form, so equivalent spellings store alike; the digit
        // count is stored as given.
        return new(BillNumberFormat.Canonical(r.BillPattern), BillNumberFormat.Canonical(r.ReturnPattern),
            r.Digits, scope, restart);
    }

    /// <summary>The next sale and return number each active counter of the branch would issue.</summary>
    private async Task<IReadOnlyList<NextBillNumberDto>> NextNumbersAsync(
        StoreSettings s, BillNumberRules rules, CancellationToken ct)
    {
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        // Inactive counters get no preview row.
        var counters = await db.Counters.AsNoTracking()
            .Where(c => c.BranchId == s.BranchId && c.IsActive).OrderBy(c => c.Code).ToListAsync(ct);
        // The business date, not the UTC date, decides where a restart period begins.
        var today = clock.BusinessDate(clock.UtcNow);
        var next = new List<NextBillNumberDto>();
        // Asks numbering for both the next sale and the next return number of each counter.
        foreach (var counter in counters)
            next.Add(new(counter.Id, counter.Code, counter.Name,
                await numbering.PeekBillAsync(s.TenantId, branch, counter, "sale", today, rules, ct),
                await numbering.PeekBillAsync(s.TenantId, branch, counter, "return", today, rules, ct)));
        return next;
    }

    public async Task<CashSettingsDto> CashAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return CashOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    public async Task<CashSettingsDto> SaveCashAsync(Actor actor, SaveCashSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var careless = new Dictionary<string, object?>();
        // Blank is allowed; a value must be 0 to 10,000,000 with at most two decimals.
        if (r.OpeningFloatDefault is { } f && (f < 0 || Math.Round(f, 2) != f || f > 10_000_000m))
            careless["openingFloatDefault"] = "Enter the usual opening cash in rupees (0 to 10,000,000, at most 2 decimals), or leave it blank.";
        // Applies only when approval is switched on. If the amount is null or out of range, the
        // first clause is true and the second is skipped, so .Value is read only for an in-range
        // amount.
        if (r.TransferApproval == true && r.TransferApprovalFrom is not (> 0m and <= 100_000_000m)
            || r.TransferApproval == true && Math.Round(r.TransferApprovalFrom!.Value, 2) != r.TransferApprovalFrom)
            careless["transferApprovalFrom"] = "Enter the amount (Rs) from which moving cash needs a manager's approval: above 0, at most 100,000,000, with at most 2 decimals.";
        if (careless.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", careless);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.CashSettingsVersion, r.ExpectedVersion);
            var before = CashOf(s) with { Version = 0 };
            // A float of 0 is stored as null, so 0 and blank read the same.
            s.OpeningFloatDefault = r.OpeningFloatDefault is 0 ? null : r.OpeningFloatDefault;
            s.BlindClose = r.BlindClose;
            s.CountByDenomination = r.CountByDenomination;
            // Three states: true sets the amount, false clears it, and null keeps the stored
            // amount untouched.
            s.TransferApprovalFrom = r.TransferApproval switch
            {
                true => r.TransferApprovalFrom,
                false => null,
                null => s.TransferApprovalFrom,
            };
            s.CashSettingsVersion++;
            audit.Record(actor, actor.TenantId, "settings.cash", "store_settings", s.TenantId,
                before, CashOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await CashAsync(actor, ct);
    }

    /// <summary>
    /// A stored amount of zero or less reads as no approval threshold.
    /// </summary>
    public static CashSettingsDto CashOf(StoreSettings s) => new(
        s.OpeningFloatDefault, s.BlindClose, s.CountByDenomination,
        s.CashSettingsVersion,
        s.TransferApprovalFrom is > 0 ? s.TransferApprovalFrom : null);

    public async Task<KhataSettingsDto> KhataAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return KhataOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    public async Task<KhataSettingsDto> SaveKhataAsync(Actor actor, SaveKhataSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var careless = new Dictionary<string, object?>();
        // Normalised like the other choice fields before checking and storing.
        var overLimit = (r.OverLimit ?? "").Trim().ToLowerInvariant();
        var overdue = (r.Overdue ?? "").Trim().ToLowerInvariant();
        var allocation = (r.PaymentAllocation ?? "").Trim().ToLowerInvariant();
        if (!KhataSettingsDto.OverLimitChoices.Contains(overLimit)) careless["overLimit"] = "Use block, warn or approval.";
        // Days are required unless overdue is "off", and share the 1 to 365 range.
        if (!KhataSettingsDto.OverdueChoices.Contains(overdue)) careless["overdue"] = "Use off, block, warn or approval.";
        else if (overdue != "off" && r.OverdueDays is not (>= 1 and <= NearExpiryDaysMax))
            careless["overdueDays"] = $"Enter after how many days an unpaid bill is overdue (1 to {NearExpiryDaysMax}).";
        if (!KhataSettingsDto.AllocationChoices.Contains(allocation)) careless["paymentAllocation"] = "Use oldest_first or choose_bills.";
        if (careless.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", careless);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.KhataVersion, r.ExpectedVersion);
            var before = KhataOf(s) with { Version = 0 };
            s.KhataOverLimit = overLimit;
            s.KhataOverdue = overdue;
            // Switching overdue off clears the days.
            s.KhataOverdueDays = overdue == "off" ? null : r.OverdueDays;
            s.PaymentAllocation = allocation;
            s.KhataVersion++;
            audit.Record(actor, actor.TenantId, "settings.khata", "store_settings", s.TenantId,
                before, KhataOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await KhataAsync(actor, ct);
    }

    /// <summary>Always reads known choices (whatever was stored before or bypassing
    /// the API) so the screen has no limit or allocation that can't be shown.</summary>
    public static KhataSettingsDto KhataOf(StoreSettings s)
    {
        // Overdue reads as "off" unless both the mode is known and the stored days are in range.
        var overdue = KhataSettingsDto.OverdueChoices.Contains(s.KhataOverdue) && s.KhataOverdueDays is >= 1 and <= NearExpiryDaysMax
            ? s.KhataOverdue! : "off";
        // Unknown stored values fall back to "block" for over-limit and "oldest_first" for
        // allocation.
        return new(
            KhataSettingsDto.OverLimitChoices.Contains(s.KhataOverLimit) ? s.KhataOverLimit! : "block",
            overdue,
            overdue == "off" ? null : s.KhataOverdueDays,
            KhataSettingsDto.AllocationChoices.Contains(s.PaymentAllocation) ? s.PaymentAllocation! : "oldest_first",
            s.KhataVersion);
    }

    public async Task<StatementSettingsDto> StatementsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return StatementsOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    /// <summary>Replaces the statement group.</summary>
    public async Task<StatementSettingsDto> SaveStatementsAsync(Actor actor, SaveStatementSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var careless = new Dictionary<string, object?>();
        var detail = (r.Detail ?? "").Trim().ToLowerInvariant();
        var show = (r.Show ?? "").Trim().ToLowerInvariant();
        var paper = (r.Paper ?? "").Trim().ToLowerInvariant();
        if (!StatementSettingsDto.DetailChoices.Contains(detail)) careless["detail"] = "Use lines or bills.";
        if (!StatementSettingsDto.ShowChoices.Contains(show)) careless["show"] = "Use all or unpaid.";
        if (!StatementSettingsDto.PaperChoices.Contains(paper)) careless["paper"] = "Use a4 or receipt.";
        // FooterProblem returns a message or null; the same check filters the footer again on
        // read.
        if (StatementSettingsDto.FooterProblem(r.FooterNote) is { } footerProblem) careless["footerNote"] = footerProblem;
        if (careless.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", careless);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.StatementsVersion, r.ExpectedVersion);
            var before = StatementsOf(s) with { Version = 0 };
            s.StatementDetail = detail;
            s.StatementShow = show;
            // Stored as given, with no check.
            s.StatementItems = r.Items;
            // The footer is stored in cleaned form.
            s.StatementFooterNote = StatementSettingsDto.CleanFooter(r.FooterNote);
            s.StatementPaper = paper;
            s.StatementsVersion++;
            audit.Record(actor, actor.TenantId, "settings.statements", "store_settings", s.TenantId,
                before, StatementsOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await StatementsAsync(actor, ct);
    }

    /// <summary>Always reads known choices (whatever was stored before or bypassing
    /// the API) so the screen can't be left unable to show a statement.</summary>
    public static StatementSettingsDto StatementsOf(StoreSettings s) => new(
        StatementSettingsDto.DetailChoices.Contains(s.StatementDetail) ? s.StatementDetail! : "lines",
        StatementSettingsDto.ShowChoices.Contains(s.StatementShow) ? s.StatementShow! : "all",
        s.StatementItems,
        StatementSettingsDto.FooterProblem(s.StatementFooterNote) is null ? StatementSettingsDto.CleanFooter(s.StatementFooterNote) : null,
        StatementSettingsDto.PaperChoices.Contains(s.StatementPaper) ? s.StatementPaper! : "a4",
        s.StatementsVersion);

    public async Task<AlertSettingsDto> AlertsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return AlertsOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    public async Task<AlertSettingsDto> SaveAlertsAsync(Actor actor, SaveAlertSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // The day range is enforced even when near-expiry alerts are switched off.
        if (r.NearExpiryDays is < 1 or > NearExpiryDaysMax)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["nearExpiryDays"] = $"Enter 1 to {NearExpiryDaysMax} days." });
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            Expect(s.AlertsVersion, r.ExpectedVersion);
            var before = AlertsOf(s) with { Version = 0 };
            s.AlertLowStock = r.LowStock;
            s.AlertNearExpiry = r.NearExpiry;
            s.AlertNearExpiryDays = r.NearExpiryDays;
            s.AlertOverCreditLimit = r.OverCreditLimit;
            s.AlertsVersion++;
            audit.Record(actor, actor.TenantId, "settings.alerts", "store_settings", s.TenantId,
                before, AlertsOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await AlertsAsync(actor, ct);
    }

    /// <summary>
    /// Plain projection with no fallbacks for stored values.
    /// </summary>
    public static AlertSettingsDto AlertsOf(StoreSettings s) => new(
        s.AlertLowStock, s.AlertNearExpiry, s.AlertNearExpiryDays, s.AlertOverCreditLimit, s.AlertsVersion);

    /// <summary>
    /// A group's save is refused unless the screen holds the current version. For example, a screen
    /// loaded at version 3 after another save raised it to 4 gets a conflict carrying both numbers.
    /// </summary>
    private static void Expect(int current, int expected)
    {
        if (current != expected)
            throw new ConflictException("concurrency.version_mismatch",
                "These settings were changed by someone else. Reload and try again.",
                new Dictionary<string, object?> { ["expected"] = expected, ["current"] = current });
    }

    /// <summary>The enum member's name in the API's own snake-case spelling.</summary>
    private static string Name(TenderDto tender) => JsonNamingPolicy.SnakeCaseLower.ConvertName(tender.ToString());

    /// <summary>A trimmed non-empty string, or null: the way we clear a label.</summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
