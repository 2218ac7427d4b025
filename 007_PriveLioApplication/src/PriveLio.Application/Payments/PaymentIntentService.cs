using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;

using Microsoft.EntityFrameworkCore;

using PriveLio.Application.Licensing;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Payments;

/// <summary>
/// One customer payment taken through an online payment gateway (card, bank transfer, EasyPaisa, JazzCash).
///
/// The till starts a payment while it holds the sale; the customer pays on their own phone or at their bank, and only when the gateway confirms it
/// may the bill post with it (<see cref="ClaimAsync"/>: same shop, tender, amount and command ID).
///
/// An open payment (Pending / Processing) is checked with the gateway when it is read, and one past its time is cancelled there. A gateway that cannot be
/// reached is marked unreachable and asked again later. Every gateway call for one payment runs under <see cref="GatewayCallGate"/>, so a cancel cannot
/// race the call that would have paid.
/// </summary>
public sealed partial class PaymentIntentService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly Audit audit;
    private readonly IClock clock;
    private readonly PaymentGatewaySettingsService gateways;
    private readonly MoneyAccountService moneyAccounts;
    private readonly GatewayCallGate gate;
    private readonly PaymentIntentOptions options;
    private readonly ILicenceGate licence;

    public const int ReferenceMax = 80;
    public const int NoteMax = 400;

    /// <summary>A Pakistani mobile number once spaces and dashes are gone: `03001234567` or `+923001234567`.</summary>
    [GeneratedRegex(@"^(?:\+?92|0)?3\d{9}$")]
    private static partial Regex MobilePattern();

    public PaymentIntentService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock, PaymentGatewaySettingsService gateways,
        MoneyAccountService moneyAccounts, GatewayCallGate gate, PaymentIntentOptions options, ILicenceGate licence)
    {
        this.db = db; this.uow = uow; this.audit = audit; this.clock = clock; this.gateways = gateways;
        this.moneyAccounts = moneyAccounts; this.gate = gate; this.options = options; this.licence = licence;
    }

    #region Starting

    /// <summary>
    /// Start a payment with the gateway for this bill's total. This does not post the bill, does not change stock, and does not touch the cash drawer: it only
    /// opens a request the customer answers, and the till holds the sale until it is answered.
    ///
    /// A repeat (same key, same request: a retry after a lost answer or a restart) returns the same payment. The same key with another request is a conflict.
    /// If the gateway could not be reached when the payment was started, the call is refused with <see cref="GatewayUnavailableException"/>.
    /// </summary>
    public async Task<PaymentIntentDto> CreateAsync(Actor actor, CreatePaymentIntentRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");

        var errors = new Dictionary<string, object?>();
        if (r.IdempotencyKey == Guid.Empty)
        {
            errors["idempotencyKey"] = "Send a key made once for this payment, and the same key on a retry.";
        }
        if (r.BillCommandId == Guid.Empty)
        {
            errors["billCommandId"] = "Send the command ID the bill will be posted with.";
        }
        if (r.Amount <= 0 || Money.Round(r.Amount) != r.Amount)
        {
            errors["amount"] = "Enter an amount above 0 with at most 2 decimals.";
        }
        if (!PaymentSettingsDto.WithAccount.Contains(r.Tender))
        {
            errors["tender"] = "Only card, bank transfer, EasyPaisa and JazzCash go through an online gateway.";
        }
        string? phone = null;
        if (!string.IsNullOrWhiteSpace(r.CustomerPhone))
        {
            var digits = new string(r.CustomerPhone.Where(c => char.IsDigit(c) || c == '+').ToArray());
            if (r.Tender is not (TenderDto.EasyPaisa or TenderDto.JazzCash))
            {
                errors["customerPhone"] = "Only a wallet payment is sent to the customer's phone.";
            }
            else if (!MobilePattern().IsMatch(digits))
            {
                errors["customerPhone"] = "Enter the customer's mobile number, e.g. 0300 1234567.";
            }
            else
            {
                phone = SimulatorGateway.MaskPhone(digits);
            }
        }
        string? cnicLast6 = null;
        if (!string.IsNullOrWhiteSpace(r.CustomerCnic))
        {
            var digits = new string(r.CustomerCnic.Where(c => !char.IsWhiteSpace(c) && c != '-').ToArray());
            if (r.Tender is not (TenderDto.EasyPaisa or TenderDto.JazzCash))
            {
                errors["customerCnic"] = "Only a wallet payment asks for the customer's CNIC.";
            }
            else if (JazzCashGateway.Cnic(digits) == null)
            {
                errors["customerCnic"] = "Enter the last 6 digits of the customer's CNIC.";
            }
            else
            {
                cnicLast6 = JazzCashGateway.Cnic(digits)!;
            }
        }
        if (errors.Count > 0)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        }

        // Whether this shop takes the tender through a gateway at all is read first.
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var payments = ShopSettingsService.PaymentsOf(settings);
        var label = Tenders.Label(r.Tender);
        if (!payments.Takes(r.Tender))
        {
            throw new DomainException("payment.tender_disabled", label + " is switched off for this shop (Settings › Payments). Choose another way to pay.",
                new Dictionary<string, object?> { ["tender"] = Snake(r.Tender) });
        }
        if (payments.For(r.Tender).Gateway is not { } provider)
        {
            throw new DomainException("payment.gateway_off", label + " is not taken through an online gateway (Settings › Payments). Record it the manual way with its reference.",
                new Dictionary<string, object?> { ["tender"] = Snake(r.Tender) });
        }
        var ext = gateways.Adapter(provider) ?? throw new DomainException("gateway.not_connected", $"{GatewayProviders.Name(provider)}: {PaymentGatewaySettingsService.NotBuiltText(provider)}.", new Dictionary<string, object?> { ["provider"] = provider });
        var secrets = await gateways.ConfigAsync(provider, ct);
        var problem = ext.Problem(secrets.Setup);
        if (problem != null)
        {
            throw new DomainException("gateway.not_connected", $"{GatewayProviders.Name(provider)}: {problem}", new Dictionary<string, object?> { ["provider"] = provider });
        }
        if (GatewayProviders.AsksForPhone(provider) && phone == null)
        {
            errors["customerPhone"] = $"{GatewayProviders.ShortName(provider)} sends the request to the customer's phone: enter their mobile number, e.g. 0300 1234567.";
        }
        if (GatewayProviders.AsksForCnic(provider) && cnicLast6 == null)
        {
            errors["customerCnic"] = $"{GatewayProviders.ShortName(provider)} needs the last 6 digits of the customer's CNIC.";
        }
        if (errors.Count > 0)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        }

        var counter = await db.Counters.AsNoTracking()
            .SingleOrDefaultAsync(c => c.Id == r.CounterId && c.BranchId == actor.BranchId, ct);
        if (counter == null)
        {
            throw new NotFoundException("Counter", r.CounterId);
        }

        // Only a store licensed to post sales may take a payment.
        await licence.EnsureCanPostAsync("sales", ct);
        var shift = await db.Shifts.AsNoTracking().AnyAsync(s => s.CounterId == counter.Id && s.Status == ShiftStatus.Open, ct);
        if (!shift)
        {
            throw new DomainException("shift.not_open", $"Open a shift on {counter.Name} before taking a payment.");
        }

        // The money account the payment is routed to, chosen before the row is written.
        var choice = await moneyAccounts.ChooseAsync(actor.TenantId, (Tender)r.Tender, r.MoneyAccountId, ct);

        var hash = RequestHash.Of(r with { CustomerPhone = phone, CustomerCnic = null });
        var repeated = false;
        var intentId = await uow.WriteAsync(async () =>
        {
            var existing = await db.PaymentIntents.AsNoTracking().SingleOrDefaultAsync(i => i.IdempotencyKey == r.IdempotencyKey, ct);
            if (existing != null)
            {
                if (existing.TenantId != actor.TenantId || existing.RequestHash != hash)
                {
                    throw new ConflictException("payment_intent.key_reused", "This key was already used to start another payment. Nothing was started.", new Dictionary<string, object?> { ["idempotencyKey"] = r.IdempotencyKey });
                }
                repeated = true;
                return existing.Id;
            }
            var now = clock.UtcNow;
            var i = new PaymentIntent
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                BranchId = actor.BranchId,
                Provider = provider,
                Tender = (Tender)r.Tender,
                Amount = r.Amount,
                MoneyAccountId = choice.MoneyAccountId,
                MoneyAccountName = choice.Name,
                BillCommandId = r.BillCommandId,
                IdempotencyKey = r.IdempotencyKey,
                RequestHash = hash,
                CustomerPhone = phone,
                CreatedAtUtc = now,
                UpdatedAtUtc = now,
                ExpiresAtUtc = now + ext.Lifetime,
                CreatedByStaffId = actor.StaffId,
                CreatedByName = actor.StaffName,
                CounterId = r.CounterId,
                DeviceName = actor.DeviceName,
                Message = "Starting the payment with the gateway.",
            };
            db.PaymentIntents.Add(i);
            return i.Id;
        }, ct);

        // Locked after the commit: the first request to reach the gateway records the answer for everyone else.
        using (await gate.EnterAsync(intentId, ct))
        {
            var intent = await LoadAsync(intentId, ct);
            if (intent.Status == PaymentIntentStatus.Pending)
            {
                await StartLockedAsync(intent, DigitsOf(r.CustomerPhone), cnicLast6, refuseWhenUnreachable: true, retry: repeated, ct);
                intent = await LoadAsync(intentId, ct);
            }
            if (intent is { Status: PaymentIntentStatus.Failed, FailureCode: "gateway_unreachable" })
            {
                // A gateway that was down when this payment was started: the till is refused and asked again
                // rather than holding a bill on a payment nobody could have paid.
                throw new GatewayUnavailableException(UnreachableText(intent, null), intent.Id, intent.Message);
            }
        }
        return await DtoAsync(actor.TenantId, intentId, ct);
    }

    /// <summary>
    /// Ask the gateway for the payment. The caller holds this intent's <see cref="GatewayCallGate"/> slot, so a cancel cannot race this call.
    /// With <paramref name="refuseWhenUnreachable"/> an unreachable gateway fails the intent as unreachable; otherwise the intent is kept and
    /// asked again later. An answer that did not arrive is recorded as 'unknown'.
    /// </summary>
    private async Task StartLockedAsync(PaymentIntent intent, string? customerPhone, string? customerCnic, bool refuseWhenUnreachable, bool retry, CancellationToken ct)
    {
        var adapter = gateways.Adapter(intent.Provider);
        if (adapter == null)
        {
            await UpdateAsync(intent.Id, i => Fail(i, "gateway_not_connected", GatewayProviders.Name(i.Provider) + " is no longer connected."), ct);
            return;
        }
        var config = await gateways.ConfigAsync(intent.Provider, ct);
        var call = Call(intent, config, customerPhone, customerCnic, retry);
        GatewayStarted started;
        try
        {
            started = await adapter.StartAsync(call, ct);
        }
        catch (GatewayUnreachableException) when (!refuseWhenUnreachable)
        {
            await UpdateAsync(intent.Id, i =>
            {
                i.GatewayReachable = false;
                i.LastCheckedAtUtc = clock.UtcNow;
                i.Message = "No answer from the gateway yet; the store PC keeps asking.";
            }, ct);
            return;
        }
        catch (GatewayAnswerUnknownException ex)
        {
            // The gateway may already have the payment: it is recorded as unknown until the gateway is asked again.
            await UpdateAsync(intent.Id, i =>
            {
                i.LastCheckedAtUtc = clock.UtcNow;
                i.FailureCode = "unknown";
                i.Message = ex.Message;
            }, ct);
            return;
        }
        catch (GatewayUnreachableException ex)
        {
            await UpdateAsync(intent.Id, i =>
            {
                Fail(i, "gateway_unreachable", UnreachableText(intent, ex.Message));
                i.GatewayReachable = false;
                i.LastCheckedAtUtc = clock.UtcNow;
            }, ct);
            return;
        }
        await UpdateAsync(intent.Id, i =>
        {
            i.Status = PaymentIntentStatus.Processing;
            i.ProviderIntentId = started.ProviderIntentId;
            i.QrPayload = started.QrPayload;
            i.Deeplink = started.Deeplink;
            i.ProviderData = started.ProviderData;
            i.GatewayReachable = true;
            i.LastCheckedAtUtc = clock.UtcNow;
            i.FailureCode = null;
            i.Message = started.QrPayload != null ? "Waiting for the customer to scan the QR code and pay."
                : "Waiting for the customer to approve it on their phone.";
            if (started.Answered is { } answer)
            {
                Apply(i, answer, clock.UtcNow, null);
            }
        }, ct);
    }
    #endregion

    #region Reading and refreshing

    /// <summary>
    /// One payment. Unless <paramref name="check"/> is false, an open one is checked against the gateway first, at most once a second per intent.
    /// </summary>
    public async Task<PaymentIntentDto> GetAsync(Actor actor, Guid id, CancellationToken ct, bool check = true)
    {
        actor.RequireAny("sale.post", "sale.return", "reports.view");
        var intent = await db.PaymentIntents.AsNoTracking()
            .SingleOrDefaultAsync(i => i.Id == id && i.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("PaymentIntent", id);
        if (check && intent.IsOpen && (intent.LastCheckedAtUtc == null || clock.UtcNow - intent.LastCheckedAtUtc.Value >= TimeSpan.FromSeconds(1)))
        {
            await RefreshAsync(id, ct);
        }
        return await DtoAsync(actor.TenantId, id, ct);
    }

    /// <summary>Settle one open payment with its gateway.</summary>
    public async Task RefreshAsync(Guid id, CancellationToken ct)
    {
        using var _ = await gate.EnterAsync(id, ct);
        var intent = await LoadAsync(id, ct);
        if (!intent.IsOpen)
        {
            return;
        }

        // A start whose answer never arrived: ask again with the same key, so the gateway returns the payment it already has rather than a second one.
        if (intent is { Status: PaymentIntentStatus.Pending, ProviderIntentId: null } && clock.UtcNow < intent.ExpiresAtUtc)
        {
            await StartLockedAsync(intent, null, null, refuseWhenUnreachable: false, retry: true, ct);
            return;
        }

        var adapter = gateways.Adapter(intent.Provider);
        if (adapter == null)
        {
            await UpdateAsync(id, i => i.Message = GatewayProviders.Name(i.Provider) + " is no longer connected; its payment cannot be checked.", ct);
            return;
        }
        var config = await gateways.ConfigAsync(intent.Provider, ct);
        var call = Call(intent, config, null);
        GatewayState state;
        var now = clock.UtcNow;
        string? expiring = null;
        try
        {
            if (intent is { Status: PaymentIntentStatus.Pending, ProviderIntentId: null })
            {
                // Past its time and never answered: the start may still have reached the gateway, so it is cancelled there too.
                expiring = "timeout";
                state = await adapter.CancelAsync(call, ct);
            }
            else if (intent.CancelRequestedAtUtc != null)
            {
                state = await adapter.CancelAsync(call, ct);
            }
            else
            {
                state = await adapter.StatusAsync(call, ct);
                if (state.Outcome == GatewayOutcome.Pending && now >= intent.ExpiresAtUtc)
                {
                    expiring = "timeout";
                    state = await adapter.CancelAsync(call with { ProviderData = state.ProviderData ?? call.ProviderData }, ct);
                }
            }
        }
        catch (GatewayUnreachableException)
        {
            await UpdateAsync(id, i => { i.GatewayReachable = false; i.LastCheckedAtUtc = now; }, ct);
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // No final answer is not 'paid', 'failed' or 'cancelled': keep what is being waited on.
            await UpdateAsync(id, i => { i.GatewayReachable = false; i.LastCheckedAtUtc = now; }, ct);
            return;
        }
        await UpdateAsync(id, i => Apply(i, state, now, expiring), ct);
    }

    /// <summary>
    /// Check every open intent that is due one, so a payment made while nobody is looking at its screen still reaches its bill.
    /// </summary>
    public async Task<int> RefreshOpenAsync(CancellationToken ct)
    {
        var now = clock.UtcNow;
        var open = await db.PaymentIntents.AsNoTracking()
            .Where(i => i.Status == PaymentIntentStatus.Pending || i.Status == PaymentIntentStatus.Processing)
            .Select(i => new { i.Id, i.Status, i.CreatedAtUtc, i.ExpiresAtUtc, i.LastCheckedAtUtc })
            .ToListAsync(ct);
        var due = open
            .Where(i => (i.Status != PaymentIntentStatus.Pending || now - i.CreatedAtUtc >= TimeSpan.FromSeconds(30))
                && now <= i.ExpiresAtUtc + options.StopPollingAfter
                && (i.LastCheckedAtUtc == null || now - i.LastCheckedAtUtc.Value >= (now < i.ExpiresAtUtc ? options.PollEvery : options.PollAfterExpiryEvery)))
            .Select(i => i.Id)
            .ToList();
        foreach (var dueId in due)
        {
            await RefreshAsync(dueId, ct);
        }
        return due.Count;
    }

    public async Task<PaymentIntentDto> CancelAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.RequireAny("sale.post", "sale.return");
        using var _ = await gate.EnterAsync(id, ct);
        var i = await db.PaymentIntents.AsNoTracking().SingleOrDefaultAsync(i => i.Id == id && i.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("PaymentIntent", id);
        if (!i.IsOpen)
        {
            return await DtoAsync(actor.TenantId, id, ct);
        }
        var now = clock.UtcNow;
        var adapter = gateways.Adapter(i.Provider);
        GatewayState? state = null;
        if (adapter != null)
        {
            try
            {
                state = await adapter.CancelAsync(Call(i, await gateways.ConfigAsync(i.Provider, ct), null), ct);
            }
            catch (Exception ex) when (ex is GatewayUnreachableException or HttpRequestException or TimeoutException || (ex is TaskCanceledException && !ct.IsCancellationRequested))
            {
                state = null;
            }
        }
        await UpdateAsync(id, i =>
        {
            if (state == null)
            {
                // The gateway could not be reached to withdraw the payment. If the customer pays anyway, the payment is listed for a manager.
                i.GatewayReachable = false;
                i.LastCheckedAtUtc = now;
                i.CancelRequestedAtUtc ??= now;
                i.FailureCode = "cashier_cancelled";
                i.Message = "The gateway could not be reached to cancel. If the customer pays anyway, the payment is listed under Online payments for a manager.";
            }
            else
            {
                i.CancelRequestedAtUtc ??= now;
                // What the gateway answered (paid, failed or cancelled) decides what the payment is.
                i.FailureCode ??= "cashier_cancelled";
                Apply(i, state, now, null);
            }
        }, ct);
        await uow.WriteAsync(async () =>
        {
            var after = await LoadAsync(id, ct);
            audit.Record(actor, actor.TenantId, "payment_intent.cancel", "payment_intent", id,
                new { status = Snake(i.Status) },
                new { status = Snake(after.Status), reachable = !after.IsOpen, after.Provider, after.Amount });
            return true;
        }, ct);
        return await DtoAsync(actor.TenantId, id, ct);
    }
    #endregion

    #region Lists and counts

    /// <summary>The shop's payments, newest first; with <paramref name="attentionOnly"/> only those that need a manager's eye.</summary>
    public async Task<PaymentIntentListDto> ListAsync(Actor actor, bool attentionOnly, int page, int pageSize, CancellationToken ct)
    {
        actor.RequireAny("sale.return", "reports.view");
        pageSize = Math.Clamp(pageSize, 1, 200);
        page = Math.Max(1, page);
        var now = clock.UtcNow;
        // 'Needs attention' is read in memory: it turns on when a paid payment has sat long enough to be worth asking about, which is a
        // threshold rather than a column.
        var all = await db.PaymentIntents.AsNoTracking()
            .Where(i => i.TenantId == actor.TenantId && ((i.Status == PaymentIntentStatus.Paid && i.SaleId == null) || i.Status == PaymentIntentStatus.Pending || i.Status == PaymentIntentStatus.Processing || i.ProviderRefundedAmount > i.RefundedAmount))
            .ToListAsync(ct);
        var list = all.Where(i => Attention(i, now) != null).OrderByDescending(i => i.CreatedAtUtc).ToList();
        if (attentionOnly)
        {
            return new PaymentIntentListDto(await DtosAsync(list.Skip((page - 1) * pageSize).Take(pageSize).ToList(), ct), list.Count, list.Count, page, pageSize);
        }
        var total = await db.PaymentIntents.AsNoTracking().CountAsync(i => i.TenantId == actor.TenantId, ct);
        var pageIntents = await db.PaymentIntents.AsNoTracking().Where(i => i.TenantId == actor.TenantId)
            .OrderByDescending(i => i.CreatedAtUtc).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return new PaymentIntentListDto(await DtosAsync(pageIntents, ct), list.Count, total, page, pageSize);
    }

    /// <summary>How many payments need a manager's eye: for the Online payments badge.</summary>
    public async Task<int> AttentionCountAsync(Guid tenantId, CancellationToken ct)
    {
        var now = clock.UtcNow;
        return (await db.PaymentIntents.AsNoTracking()
            .Where(i => i.TenantId == tenantId && ((i.Status == PaymentIntentStatus.Paid && i.SaleId == null) || i.Status == PaymentIntentStatus.Pending || i.Status == PaymentIntentStatus.Processing || i.ProviderRefundedAmount > i.RefundedAmount))
            .ToListAsync(ct)).Count(i => Attention(i, now) != null);
    }

    #endregion

    #region Refunds

    /// <summary>
    /// Record that a paid gateway payment with no bill was given back outside PriveLio (through the gateway's merchant portal), with the refund's reference.
    /// A payment that is on a bill is returned or voided with that bill instead.
    /// </summary>
    public async Task<PaymentIntentDto> MarkRefundedAsync(Actor actor, Guid id, MarkPaymentIntentRefundedRequest r, CancellationToken ct)
    {
        actor.Require("sale.return");
        var reference = Clean(r.Reference);
        if (reference == null || reference.Length > ReferenceMax || (Clean(r.Note) is { Length: > NoteMax } bad && bad.Length > 0))
        {
            throw new DomainException(
                "validation.failed",
                "Please correct the highlighted fields.",
                reference == null || reference.Length > ReferenceMax
                    ? new Dictionary<string, object?> { ["reference"] = $"Enter the refund's reference from the gateway's merchant portal (up to {ReferenceMax} characters)." }
                    : new Dictionary<string, object?> { ["note"] = $"Keep the note to {NoteMax} characters." });
        }
        await uow.WriteAsync(async () =>
        {
            var i = await EditableAsync(actor, id, r.ExpectedVersion, ct);
            if (i.Status != PaymentIntentStatus.Paid || i.SaleId != null)
            {
                throw new DomainException("payment_intent.not_refundable", i.SaleId != null
                    ? "This payment is on a bill: return or void that bill instead."
                    : $"Only a paid payment with no bill can be marked refunded; this one is {PaymentIntents.Label((PaymentIntentStatusDto)i.Status).ToLowerInvariant()}.",
                    new Dictionary<string, object?> { ["status"] = Snake(i.Status) });
            }
            var now = clock.UtcNow;
            i.Status = PaymentIntentStatus.Refunded;
            i.RefundedAmount = i.Amount;
            i.RefundReference = reference;
            i.RefundNote = Clean(r.Note);
            i.RefundedByStaffId = actor.StaffId == Guid.Empty ? null : actor.StaffId;
            i.RefundedByName = actor.StaffName;
            i.RefundedAtUtc = now;
            i.UpdatedAtUtc = now;
            i.Version++;
            audit.Record(actor, actor.TenantId, "payment_intent.refunded", "payment_intent", id,
                new { status = "paid" }, new { status = "refunded", i.Provider, i.Amount, reference, i.RefundNote }, "Refunded outside PriveLio");
            return true;
        }, ct);
        return await DtoAsync(actor.TenantId, id, ct);
    }

    /// <summary>
    /// Let a paid payment that is on no bill pay for another bill, under that bill's command ID. A command ID that was already used is refused.
    /// </summary>
    public async Task<PaymentIntentDto> AssignAsync(Actor actor, Guid id, AssignPaymentIntentRequest r, CancellationToken ct)
    {
        actor.Require("sale.return");
        if (r.BillCommandId == Guid.Empty)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?> { ["billCommandId"] = "Send the command ID the new bill will be posted with." });
        }
        await uow.WriteAsync(async () =>
        {
            var i = await EditableAsync(actor, id, r.ExpectedVersion, ct);
            if (i.Status != PaymentIntentStatus.Paid || i.SaleId != null)
            {
                throw new DomainException("payment_intent.not_assignable", i.SaleId != null
                    ? "This payment is already on a bill."
                    : "Only a paid payment with no bill can be used for a new bill.",
                    new Dictionary<string, object?> { ["status"] = Snake(i.Status) });
            }
            if (await db.CommandRecords.AsNoTracking().AnyAsync(c => c.CommandId == r.BillCommandId, ct))
            {
                throw new ConflictException("command.id_reused", "That command ID was already used. Start a new bill.",
                    new Dictionary<string, object?> { ["billCommandId"] = r.BillCommandId });
            }
            var from = i.BillCommandId;
            i.BillCommandId = r.BillCommandId;
            i.UpdatedAtUtc = clock.UtcNow;
            i.Version++;
            audit.Record(actor, actor.TenantId, "payment_intent.assign", "payment_intent", id,
                new { billCommandId = from },
                new { billCommandId = r.BillCommandId, i.Provider, i.Amount, tender = Snake(i.Tender) });
            return true;
        }, ct);
        return await DtoAsync(actor.TenantId, id, ct);
    }
    #endregion

    #region What the bill posting does, inside its own transaction

    /// <summary>Is this what a posting may pay a bill with: belongs to the shop, started at this command ID, paid with the amount the bill charges, and waiting for a bill. A fresh read, because only the server may say paid.</summary>
    internal static async Task<PaymentIntent> ClaimAsync(IStoreDb db, Guid tenantId, Guid intentId, TenderDto tender, decimal amount, Guid commandId, string field, CancellationToken ct)
    {
        var i = await db.PaymentIntents.SingleOrDefaultAsync(i => i.Id == intentId && i.TenantId == tenantId, ct)
            ?? throw new DomainException("payment_intent.unknown", "That online payment was not found. Take the payment again.", new Dictionary<string, object?> { [field] = intentId });
        var gateway = GatewayProviders.ShortName(i.Provider);
        if (i.SaleId != null)
        {
            throw new ConflictException("payment_intent.used", "That online payment is already on a bill. It cannot pay for another one.", new Dictionary<string, object?> { [field] = intentId, ["saleId"] = i.SaleId });
        }
        if (i.Status != PaymentIntentStatus.Paid)
        {
            throw new DomainException("payment_intent.not_paid", $"The {gateway} payment is {PaymentIntents.Label((PaymentIntentStatusDto)i.Status).ToLowerInvariant()}, not paid. Take the payment another way.", new Dictionary<string, object?> { [field] = intentId, ["status"] = Snake(i.Status) });
        }
        if ((int)i.Tender != (int)tender)
        {
            throw new DomainException("payment_intent.tender_mismatch", $"That online payment was taken as {Tenders.Label(i.Tender)}, not {Tenders.Label(tender)}.", new Dictionary<string, object?> { [field] = intentId, ["tender"] = Snake(i.Tender) });
        }
        if (i.Amount != amount)
        {
            throw new DomainException("payment_intent.amount_mismatch", $"That online payment was for Rs {Money.Format(i.Amount)}, not Rs {Money.Format(amount)}.", new Dictionary<string, object?> { [field] = intentId, ["amount"] = i.Amount });
        }
        if (i.BillCommandId != commandId)
        {
            throw new ConflictException("payment_intent.other_bill", "That online payment was taken for another bill. A manager can let this bill use it (Online payments).", new Dictionary<string, object?> { [field] = intentId });
        }
        return i;
    }
    #endregion

    #region Refunds of a returned or voided bill

    /// <summary>
    /// Records the given-back <paramref name="amount"/> of a returned or voided bill against its gateway payments of this tender, oldest first and never
    /// more than what is left on each. Returns the part taken from payments whose gross account is 1040.
    /// </summary>
    /// <remarks>
    /// Writes to the caller's open transaction and does not save: it is meant to be called from the bill's own return or void.
    /// </remarks>
    internal static async Task<decimal> RecordRefundAsync(IStoreDb db, Actor actor, Guid saleId, Tender tender, decimal amount, string reference, string? note, DateTime now, CancellationToken ct)
    {
        var intents = await db.PaymentIntents
            .Where(i => i.SaleId == saleId && i.Tender == tender)
            .OrderBy(i => i.CreatedAtUtc)
            .ToListAsync(ct);
        var left = amount;
        var unaccounted = 0m;
        foreach (var payment in intents.Where(i => i.RefundedAmount < i.Amount))
        {
            if (left <= 0)
            {
                break;
            }
            var share = Math.Min(left, payment.Amount - payment.RefundedAmount);
            left -= share;
            if (payment.GrossAccountCode == "1040")
            {
                unaccounted += share;
            }
            payment.RefundedAmount += share;
            payment.RefundReference = reference;
            payment.RefundNote = note;
            payment.RefundedByStaffId = actor.StaffId == Guid.Empty ? null : actor.StaffId;
            payment.RefundedByName = actor.StaffName;
            payment.RefundedAtUtc = now;
            payment.UpdatedAtUtc = now;
            if (payment.RefundedAmount == payment.Amount)
            {
                payment.Status = PaymentIntentStatus.Refunded;
            }
            payment.Version++;
        }
        return unaccounted;
    }
    #endregion

    #region Mapping

    private async Task<IReadOnlyList<PaymentIntentDto>> DtosAsync(IReadOnlyList<PaymentIntent> intents, CancellationToken ct)
    {
        // Lookups by id rather than one round trip per payment: bill numbers, counter codes and settlement numbers are each read once for the whole page.
        var saleIds = intents.Where(i => i.SaleId != null).Select(i => i.SaleId!.Value).Distinct().ToList();
        var sales = await db.Sales.AsNoTracking().Where(s => saleIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Number, ct);
        var counters = await db.Counters.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Code, ct);
        var settlementIds = intents.Where(i => i.SettlementId != null).Select(i => i.SettlementId!.Value).Distinct().ToList();
        var settlements = settlementIds.Count == 0 ? new Dictionary<Guid, string>()
            : await db.GatewaySettlements.AsNoTracking().Where(s => settlementIds.Contains(s.Id)).ToDictionaryAsync(s => s.Id, s => s.Number, ct);
        var now = clock.UtcNow;
        return intents.Select(i => ToDto(i, i.SaleId == null ? null : sales.GetValueOrDefault(i.SaleId.Value),
            i.CounterId == null ? null : counters.GetValueOrDefault(i.CounterId.Value), Attention(i, now),
            i.SettlementId == null ? null : settlements.GetValueOrDefault(i.SettlementId.Value))).ToList();
    }

    private static PaymentIntentDto ToDto(PaymentIntent i, string? saleNumber, string? counterCode, string? attention, string? settlementNumber) => new(
        i.Id, i.Provider, GatewayProviders.Name(i.Provider), GatewayProviders.IsTest(i.Provider), (TenderDto)i.Tender, i.Amount,
        i.MoneyAccountId, i.MoneyAccountName, i.BillCommandId, (PaymentIntentStatusDto)i.Status, i.ProviderReference,
        i.QrPayload, i.Deeplink, i.CustomerPhone, i.FailureCode, i.Message, i.CreatedAtUtc, i.ExpiresAtUtc, i.PaidAtUtc,
        i.UpdatedAtUtc, i.LastCheckedAtUtc, i.GatewayReachable, i.CancelRequestedAtUtc != null, i.CreatedByName, counterCode,
        i.SaleId, saleNumber, i.RefundedAmount, i.RefundReference, i.RefundNote, i.RefundedByName, i.RefundedAtUtc,
        attention!, i.Version, i.SettlementId, settlementNumber, i.SettledAtUtc, i.ProviderRefundedAmount, i.ProviderRefundReference);
    #endregion

    #region States and helpers

    /// <summary>Write what the gateway answered onto the intent.</summary>
    private void Apply(PaymentIntent i, GatewayState state, DateTime now, string? expiring)
    {
        i.ProviderData = state.ProviderData ?? i.ProviderData;
        i.GatewayReachable = true;
        i.LastCheckedAtUtc = now;
        var reason = expiring ?? i.FailureCode;
        switch (state.Outcome)
        {
            case GatewayOutcome.Paid:
                i.Status = PaymentIntentStatus.Paid;
                i.ProviderReference = state.ProviderReference;
                i.PaidAtUtc ??= now;
                i.FailureCode = null;
                i.Message = i.CancelRequestedAtUtc != null ? "Paid, although a cancel was asked: the customer's payment went through." : "Paid.";
                break;
            case GatewayOutcome.Failed:
                Fail(i, state.Code ?? "failed", state.Message ?? "The gateway refused the payment.");
                break;
            case GatewayOutcome.Cancelled when reason != "timeout":
                i.Status = PaymentIntentStatus.Cancelled;
                i.FailureCode = state.Code ?? reason ?? "cancelled";
                i.Message = state.Message ?? "Cancelled.";
                break;
            case GatewayOutcome.Cancelled:
            case GatewayOutcome.Expired:
                i.Status = PaymentIntentStatus.Expired;
                i.FailureCode = "timeout";
                i.Message = state.Outcome == GatewayOutcome.Expired && state.Message != null
                    ? state.Message
                    : $"Nobody paid within {(int)(i.ExpiresAtUtc - i.CreatedAtUtc).TotalSeconds} seconds; the request was cancelled at the gateway.";
                break;
            default:
                if (expiring != null)
                {
                    i.CancelRequestedAtUtc ??= now;
                    i.FailureCode = "timeout";
                    i.Message = state.Message ?? "Past its time and not cancelled by the gateway: the customer may still pay.";
                }
                else if (i.CancelRequestedAtUtc != null)
                {
                    i.Message = state.Message ?? "The gateway has not confirmed the cancel: the customer may still pay.";
                }
                if (state.Code == "unknown")
                {
                    // 'We don't know whether they paid': never a bill, same rule as a cancellation that didn't get through.
                    i.FailureCode = "unknown";
                    i.Message = state.Message ?? i.Message;
                }
                break;
        }
    }

    private static void Fail(PaymentIntent i, string? code, string message)
    {
        i.Status = PaymentIntentStatus.Failed;
        i.FailureCode = code;
        i.Message = message;
    }

    private string UnreachableText(PaymentIntent intent, string? detail)
        => $"The online gateway cannot be reached from the store PC. Take this {Tenders.Label(intent.Tender)} payment the manual way (its reference), or another way." + (detail == null ? string.Empty : $" ({detail})");

    private GatewayCall Call(PaymentIntent i, GatewayConfig config, string? customerPhone, string? customerCnic = null, bool retry = false)
        => new(i.Id, (TenderDto)i.Tender, i.Amount, i.CreatedAtUtc, i.ExpiresAtUtc, i.ProviderIntentId, i.ProviderData, customerPhone ?? i.CustomerPhone, config, clock.UtcNow, customerCnic, retry);

    private async Task UpdateAsync(Guid id, Action<PaymentIntent> change, CancellationToken ct)
    {
        await uow.WriteAsync(async () =>
        {
            var tracked = db.ChangeTracker.Entries<PaymentIntent>().FirstOrDefault(e => e.Entity.Id == id);
            if (tracked != null)
            {
                await tracked.ReloadAsync(ct);
            }
            var a = await db.PaymentIntents.SingleAsync(x => x.Id == id, ct);
            change(a);
            a.UpdatedAtUtc = clock.UtcNow;
            a.Version++;
            return true;
        }, ct);
    }

    private Task<PaymentIntent> LoadAsync(Guid id, CancellationToken ct)
        => db.PaymentIntents.AsNoTracking().SingleAsync(i => i.Id == id, ct);

    private async Task<PaymentIntent> EditableAsync(Actor actor, Guid id, int expectedVersion, CancellationToken ct)
    {
        var i = await db.PaymentIntents.SingleOrDefaultAsync(i => i.Id == id && i.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("PaymentIntent", id);
        if (i.Version != expectedVersion)
        {
            throw new ConflictException("concurrency.version_mismatch", "This payment changed since it was opened. Reload and try again.", new Dictionary<string, object?> { ["expected"] = expectedVersion, ["current"] = i.Version });
        }
        return i;
    }

    private async Task<PaymentIntentDto> DtoAsync(Guid tenantId, Guid id, CancellationToken ct)
    {
        var i = await db.PaymentIntents.AsNoTracking().SingleAsync(i => i.Id == id && i.TenantId == tenantId, ct);
        return (await DtosAsync([i], ct))[0];
    }

    public string? Attention(PaymentIntent i, DateTime now)
    {
        var gateway = GatewayProviders.ShortName(i.Provider);
        if (i is { Status: PaymentIntentStatus.Paid, SaleId: null, PaidAtUtc: { } paidAt } && now - paidAt >= options.ClaimWindow)
        {
            return $"Paid through {gateway} with no bill: complete a bill with it on a till, or give the money back and mark it refunded.";
        }
        // Given back through the gateway's own portal before PriveLio recorded it.
        if (i.SaleId != null && i.ProviderRefundedAmount > i.RefundedAmount)
        {
            return $"{gateway} says Rs {Money.Format(i.ProviderRefundedAmount)} of it was refunded; PriveLio has recorded Rs {Money.Format(i.RefundedAmount)}. " +
                "Record the return or void of its bill with that refund's reference.";
        }
        if (!i.IsOpen)
        {
            return null;
        }
        if (i.FailureCode == "unknown")
        {
            return $"PriveLio does not know whether the customer paid through {gateway}: check this payment in {gateway}'s merchant portal. It is never used on a bill " +
                "unless the gateway confirms it.";
        }
        if (i.CancelRequestedAtUtc != null)
        {
            return $"A cancel was asked and {gateway} has not confirmed it: the customer may still pay.";
        }
        if (!i.GatewayReachable && now - i.CreatedAtUtc >= TimeSpan.FromMinutes(1))
        {
            return $"The store PC cannot reach {gateway} to check this payment.";
        }
        return now >= i.ExpiresAtUtc + TimeSpan.FromMinutes(1) ? $"No final answer from {gateway}. Check again." : null;
    }

    private static string? DigitsOf(string? phone)
        => string.IsNullOrWhiteSpace(phone) ? null : new string(phone.Where(c => char.IsDigit(c) || c == '+').ToArray());

    private static string Snake<T>(T value) where T : struct, Enum
        => JsonNamingPolicy.SnakeCaseLower.ConvertName(value.ToString());

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    #endregion
}
