using System.Text.Json;
using System.Text.RegularExpressions;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Fiscal;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Fiscal;

/// <summary>The fiscal route: queues each completed sale/return under a TaxProfile snapshot, sends it under an
/// explicit breaker, records every attempt, and keeps the terminal states (failed/unknown/cancelled) honest. The
/// ordinary receipt is printed independently (<see cref="ReportAfterPostingAsync"/> never throws).</summary>
public sealed partial class FiscalService
{
    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly IEnumerable<IFiscalAdapter> _adapters;
    private readonly ISecretProtector _secrets;
    private readonly PralOptions _pral;
    private readonly FiscalCircuit _circuit;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly SettingsSnapshots _snapshots;

    public FiscalService(IStoreDb db, UnitOfWork uow, IEnumerable<IFiscalAdapter> adapters, ISecretProtector secrets,
        PralOptions pral, FiscalCircuit circuit, Audit audit, IClock clock, SettingsSnapshots snapshots)
    {
        _db = db;
        _uow = uow;
        _adapters = adapters;
        _secrets = secrets;
        _pral = pral;
        _circuit = circuit;
        _audit = audit;
        _clock = clock;
        _snapshots = snapshots;
    }

    private static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(2);

    /// <summary>The Re 1 FBR POS service fee added to a bill while FBR POS reporting is on and the fee is
    /// switched on.</summary>
    public const decimal PosServiceFee = 1.00m;
    /// <summary>The Settings → FBR POS page's introduction.</summary>
    private const string FbrExplanation =
        "Every sale is reported to FBR right after it is saved, and a return as a credit note. Choose Sandbox "
        + "(testing) while you test and Production (live) once FBR confirms your POS. Receipts carry FBR's "
        + "invoice number and QR code in both. With the fee on, Re 1 is added to every bill while reporting is on.";

    // ------------------------------------------------------------ configuration

    public async Task<TaxProfileDto> ProfileAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return ToDto(await LatestAsync(actor.TenantId, ct));
    }

    /// <summary>Saves the fiscal profile's off/test mode; FBR POS reporting itself is saved through
    /// <see cref="SaveFbrPosAsync"/>.</summary>
    public async Task<TaxProfileDto> SaveProfileAsync(Actor actor, SaveTaxProfileRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var mode = r.Mode switch
        {
            "disabled" => FiscalMode.Disabled,
            "mock" => FiscalMode.Mock,
            "live" => throw new DomainException("fiscal.live_disabled",
                "Live FBR submission is not set here: FBR POS reporting through PRAL, sandbox or production, "
                + "is set under Settings → FBR POS (ADR 0015)."),
            "pral" => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?>
                {
                    ["mode"] = "FBR POS reporting is set under Settings → FBR POS."
                }),
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["mode"] = "Choose off or test mode." })
        };
        var route = r.Route switch
        {
            "fbr_pos" => FiscalRoute.FbrPos,
            "digital_invoicing" => FiscalRoute.DigitalInvoicing,
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["route"] = "Choose FBR POS or Digital Invoicing." })
        };
        var behaviour = r.MockBehaviour switch
        {
            null or "accept" => MockBehaviour.Accept,
            "reject" => MockBehaviour.Reject,
            "timeout" => MockBehaviour.Timeout,
            "down" => MockBehaviour.Down,
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["mockBehaviour"] = "Unknown test behaviour." })
        };
        await _uow.WriteAsync(async () =>
        {
            var profile = await EditableAsync(actor, r.ExpectedVersion, ct);
            profile.Mode = mode;
            profile.Route = route;
            profile.Ntn = Clean(r.Ntn);
            profile.Strn = Clean(r.Strn);
            profile.RegisteredName = Clean(r.RegisteredName);
            profile.RegisteredAddress = Clean(r.RegisteredAddress);
            profile.EffectiveFrom = r.EffectiveFrom ?? _clock.BusinessDate(_clock.UtcNow);
            profile.OutageQueueAllowed = r.OutageQueueAllowed;
            profile.MockBehaviour = behaviour;
            _audit.Record(actor, actor.TenantId, "fiscal.profile", "tax_profile", profile.Id, null,
                new { profile.Mode, profile.Route, profile.EffectiveFrom, profile.OutageQueueAllowed,
                     profile.MockBehaviour });
            return true;
        }, ct);
        return await ProfileAsync(actor, ct);
    }

    /// <summary>The FBR POS page's current values: never the token itself — only whether one is saved.</summary>
    public async Task<FbrPosSettingsDto> FbrPosAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return ToFbrDto(await LatestAsync(actor.TenantId, ct));
    }

    /// <summary>Saves FBR POS reporting. The <see cref="PralInvoice"/> rules apply here too, as
    /// <c>validation.failed</c> naming the field. A blank token keeps the saved one.</summary>
    public async Task<FbrPosSettingsDto> SaveFbrPosAsync(Actor actor, SaveFbrPosSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var errors = new Dictionary<string, object?>();
        var connection = PralConnection.Online;
        var environment = PralEnvironment.Sandbox;
        string? posId = null;
        string? pct = null;
        var token = string.IsNullOrWhiteSpace(r.Token) ? null : r.Token.Trim();

        T Field<T>(string field, string message, T fallback)
        {
            errors[field] = message;
            return fallback;
        }

        if (r.Enabled)
        {
            connection = r.Connection switch
            {
                null or "" or "online" => PralConnection.Online,
                "fiscal_component" => PralConnection.FiscalComponent,
                _ => Field("connection", "Choose FBR's online API or the Fiscal Component on this PC.", PralConnection.Online)
            };
            environment = r.Environment switch
            {
                null or "" or "sandbox" => PralEnvironment.Sandbox,
                "production" => PralEnvironment.Production,
                _ => Field("environment", "Choose the sandbox or production.", PralEnvironment.Sandbox)
            };
            posId = PralInvoice.NormalizePosId(r.PosId);
            if (posId is null)
            {
                errors["posId"] = string.IsNullOrWhiteSpace(r.PosId)
                    ? "Enter this branch's FBR POS ID (the POS registration number from the FBR portal)."
                    : "The FBR POS ID is a number of up to 12 digits.";
            }
            pct = PralInvoice.NormalizePct(r.DefaultPctCode);
            if (pct is null)
            {
                errors["defaultPctCode"] = string.IsNullOrWhiteSpace(r.DefaultPctCode)
                    ? "Enter the PCT code FBR should get for items without their own. PriveLio does not choose one for you."
                    : "A PCT code has 8 digits (dots allowed, for example 1234.5678).";
            }
            if (token is not null && token.Length > 2000) errors["token"] = "That token is too long.";
            var ntn = Clean(r.Ntn);
            if (ntn?.Length > 20) errors["ntn"] = "An NTN has at most 20 characters.";
            var strn = Clean(r.Strn);
            if (strn?.Length > 20) errors["strn"] = "An STRN has at most 20 characters.";
        }
        if (errors.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        await _uow.WriteAsync(async () =>
        {
            var profile = await EditableAsync(actor, r.ExpectedVersion, ct);
            if (!r.Enabled)
            {
                // Disabling returns the store to ordinary receipts, and the decision is audited.
                if (profile.Mode == FiscalMode.Pral) profile.Mode = FiscalMode.Disabled;
                _audit.Record(actor, actor.TenantId, "fiscal.fbr_pos", "tax_profile", profile.Id, null,
                    new { Enabled = false });
                await _snapshots.QueueAsync(actor, ct);
                return true;
            }
            if (connection == PralConnection.Online && token is null && profile.TokenProtected is null)
            {
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object?> { ["token"] = "Paste the access token FBR gave for this POS." });
            }
            profile.Mode = FiscalMode.Pral;
            profile.Route = FiscalRoute.FbrPos;
            profile.PralConnection = connection;
            profile.PralEnvironment = environment;
            profile.PosId = posId;
            // The registered person: left blank, the receipt falls back to the store's own NTN.
            profile.Ntn = Clean(r.Ntn);
            profile.Strn = Clean(r.Strn);
            profile.PosFeeEnabled = r.PosFee;
            profile.DefaultPctCode = pct;
            if (token is not null) profile.TokenProtected = _secrets.Protect(token);
            if (profile.EffectiveFrom > _clock.BusinessDate(_clock.UtcNow))
            {
                // FBR can be switched on the day it is configured; a future date would be a surprise.
                profile.EffectiveFrom = _clock.BusinessDate(_clock.UtcNow);
            }
            _audit.Record(actor, actor.TenantId, "fiscal.fbr_pos", "tax_profile", profile.Id, null,
                new { Enabled = true, Connection = ConnectionName(connection), Environment = EnvironmentOf(profile), profile.PosId,
                     profile.Ntn, profile.Strn, profile.PosFeeEnabled, profile.DefaultPctCode, TokenChanged = token is not null });
            await _snapshots.QueueAsync(actor, ct);
            return true;
        }, ct);
        return await FbrPosAsync(actor, ct);
    }

    /// <summary>The fee to add to a bill on the given date: <see cref="PosServiceFee"/> while FBR POS reporting
    /// is on with the fee switched on, otherwise nothing.</summary>
    public async Task<decimal> PosFeeAsync(Guid tenantId, DateOnly date, CancellationToken ct)
    {
        var profile = await ActiveAsync(tenantId, date, ct);
        return profile is { Mode: FiscalMode.Pral, PosFeeEnabled: true } ? PosServiceFee : 0m;
    }

    // ------------------------------------------------------------ queueing

    /// <summary>Queued in the same transaction as the sale: the invoice is frozen in the payload, so a later
    /// setting change cannot change what was already recorded.</summary>
    public async Task EnqueueAsync(Sale sale, CancellationToken ct)
    {
        var profile = await ActiveAsync(sale.TenantId, sale.BusinessDate, ct);
        if (profile is null) return;
        // The sale reads as pending from this moment.
        sale.FiscalStatus = FiscalStatus.Pending;
        var doc = new FiscalDocument
        {
            Id = Ids.New(), TenantId = sale.TenantId, Kind = FiscalDocumentKind.Sale, SaleId = sale.Id,
            SaleNumber = sale.Number, Usin = sale.Number, Mode = profile.Mode, Route = profile.Route,
            Status = FiscalStatus.Pending, CreatedAtUtc = _clock.UtcNow, UpdatedAtUtc = _clock.UtcNow,
            PosFee = sale.PosFee
        };
        if (profile.Mode == FiscalMode.Pral)
        {
            var tenant = await _db.Tenants.AsNoTracking().SingleAsync(t => t.Id == sale.TenantId, ct);
            doc.Environment = EnvironmentOf(profile);
            doc.PosId = profile.PosId;
            doc.SellerNtn = profile.Ntn ?? tenant.Ntn;
            doc.SellerStrn = profile.Strn;
            if (profile.PosId is { } posId && profile.DefaultPctCode is { } pct)
            {
                doc.PayloadJson = PralInvoice.ForSale(sale, posId, pct, await BuyerPhoneAsync(sale, ct), decimal.Zero);
            }
            else
            {
                doc.Status = sale.FiscalStatus = FiscalStatus.Failed;
                doc.PayloadJson = "{}";
                doc.LastMessage = "The FBR POS ID or the default PCT code is missing, so this invoice could not be made. "
                    + "Complete Settings → FBR POS.";
            }
        }
        else
        {
            // The mock sees the same snapshot shape so its references stay deterministic for a given sale.
            doc.PayloadJson = JsonSerializer.Serialize(new
            {
                _Note = "PriveLio invoice snapshot for the fiscal route. Not an FBR schema.",
                Seller = new { profile.Ntn, profile.Strn, profile.RegisteredName },
                sale.Number, sale.BusinessDate, sale.PostedAtUtc, sale.GrossTotal, sale.DiscountTotal,
                sale.TaxTotal, sale.Total,
                Items = sale.Lines.Select(l => new
                {
                    l.Sku, l.Description, l.UnitCode, l.Qty, l.UnitPrice, l.Discount, l.TaxCategory, l.TaxRate, l.Tax, l.Total
                })
            }, ApiJson.Options);
        }
        _db.FiscalDocuments.Add(doc);
    }

    public async Task EnqueueReturnAsync(SaleReturn ret, Sale sale, CancellationToken ct)
    {
        var original = await _db.FiscalDocuments.AsNoTracking()
            .SingleOrDefaultAsync(d => d.SaleId == sale.Id && d.Kind == FiscalDocumentKind.Sale, ct);
        if (original is null || original.Mode != FiscalMode.Pral) return;
        var profile = await LatestAsync(ret.TenantId, ct);
        var posId = original.PosId ?? profile?.PosId;
        var reported = ReportedPctCodes(original.PayloadJson, sale);
        var pct = profile?.DefaultPctCode ?? reported.Values.FirstOrDefault();
        var doc = new FiscalDocument
        {
            Id = Ids.New(), TenantId = ret.TenantId, Kind = FiscalDocumentKind.CreditNote, SaleId = sale.Id,
            SaleNumber = sale.Number, SaleReturnId = ret.Id, Usin = ret.Number, Mode = FiscalMode.Pral,
            Route = FiscalRoute.FbrPos, Environment = original.Environment, PosId = posId,
            SellerNtn = original.SellerNtn, SellerStrn = original.SellerStrn,
            Status = FiscalStatus.Pending, CreatedAtUtc = _clock.UtcNow, UpdatedAtUtc = _clock.UtcNow
        };
        if (posId is not null && pct is not null)
        {
            doc.PayloadJson = PralInvoice.ForReturn(ret, sale, posId, pct, await BuyerPhoneAsync(sale, ct), reported);
        }
        else
        {
            doc.Status = FiscalStatus.Failed;
            doc.PayloadJson = "{}";
            doc.LastMessage = "The FBR POS ID or PCT code is missing, so this credit note could not be made. "
                + "Complete Settings → FBR POS.";
        }
        _db.FiscalDocuments.Add(doc);
    }

    /// <summary>A void is reported as a credit note for the whole original sale, dated when the bill was voided.
    /// A sale not yet with FBR is cancelled instead, so nothing is sent.</summary>
    public async Task EnqueueVoidAsync(Sale sale, DateTime voidedAtUtc, CancellationToken ct)
    {
        var original = await _db.FiscalDocuments.SingleOrDefaultAsync(
            d => d.SaleId == sale.Id && d.Kind == FiscalDocumentKind.Sale, ct);
        // No sale document means reporting was off at queue time; a mock document stays a mock cancellation.
        if (original is null) return;
        if (original.Status is FiscalStatus.Pending or FiscalStatus.Retrying
            // Never with FBR: cancel it, with no credit note to FBR.
            or FiscalStatus.Rejected or FiscalStatus.Failed)
        {
            Cancel(original, $"{sale.Number} was voided before FBR had it, so it is never sent.");
            sale.FiscalStatus = original.Status;
            return;
        }
        if (original.Mode != FiscalMode.Pral || original.Status == FiscalStatus.Cancelled) return;
        var profile = await LatestAsync(sale.TenantId, ct);
        var posId = original.PosId ?? profile?.PosId;
        var reported = ReportedPctCodes(original.PayloadJson, sale);
        var pct = profile?.DefaultPctCode ?? reported.Values.FirstOrDefault();
        var doc = new FiscalDocument
        {
            Id = Ids.New(), TenantId = sale.TenantId, Kind = FiscalDocumentKind.VoidCreditNote, SaleId = sale.Id,
            SaleNumber = sale.Number, Usin = PralInvoice.VoidUsin(sale.Number), Mode = FiscalMode.Pral,
            Route = FiscalRoute.FbrPos, Environment = original.Environment, PosId = posId,
            SellerNtn = original.SellerNtn, SellerStrn = original.SellerStrn,
            Status = FiscalStatus.Pending, CreatedAtUtc = _clock.UtcNow, UpdatedAtUtc = _clock.UtcNow
        };
        if (posId is not null && pct is not null)
        {
            doc.PayloadJson = PralInvoice.ForVoid(sale, posId, pct, await BuyerPhoneAsync(sale, ct), voidedAtUtc, reported);
        }
        else
        {
            doc.Status = FiscalStatus.Failed;
            doc.PayloadJson = "{}";
            doc.LastMessage = "The FBR POS ID or PCT code is missing, so this credit note could not be made. "
                + "Complete Settings → FBR POS.";
        }
        _db.FiscalDocuments.Add(doc);
    }

    /// <summary>A return with no matching bill: a credit note made from the given lines under the store's POS ID
    /// and default PCT code.</summary>
    public async Task EnqueueReturnWithoutBillAsync(SaleReturn ret, IReadOnlyList<PralInvoice.CreditLine> lines,
        string? buyerName, CancellationToken ct)
    {
        var profile = await ActiveAsync(ret.TenantId, ret.BusinessDate, ct);
        if (profile is not { Mode: FiscalMode.Pral }) return; // no credit note when reporting is off
        var tenant = await _db.Tenants.AsNoTracking().SingleAsync(t => t.Id == ret.TenantId, ct);
        var doc = new FiscalDocument
        {
            Id = Ids.New(), TenantId = ret.TenantId, Kind = FiscalDocumentKind.CreditNote, SaleId = null,
            SaleNumber = string.Empty, SaleReturnId = ret.Id, Usin = ret.Number, Mode = FiscalMode.Pral,
            Route = FiscalRoute.FbrPos, Environment = EnvironmentOf(profile), PosId = profile.PosId,
            SellerNtn = profile.Ntn ?? tenant.Ntn, SellerStrn = profile.Strn,
            Status = FiscalStatus.Pending, CreatedAtUtc = _clock.UtcNow, UpdatedAtUtc = _clock.UtcNow
        };
        if (profile.PosId is not null && profile.DefaultPctCode is not null)
        {
            doc.PayloadJson = PralInvoice.ForReturnWithoutBill(ret, lines, profile.PosId, profile.DefaultPctCode,
                buyerName, await PhoneAsync(ret.CustomerId, ct));
        }
        else
        {
            doc.Status = FiscalStatus.Failed;
            doc.PayloadJson = "{}";
            doc.LastMessage = "The FBR POS ID or the default PCT code is missing, so this credit note could not be made. "
                + "Complete Settings → FBR POS.";
        }
        _db.FiscalDocuments.Add(doc);
    }

    /// <summary>The void credit note for a sale, if one exists.</summary>
    public Task<FiscalDocument?> ForVoidAsync(Guid saleId, CancellationToken ct) =>
        _db.FiscalDocuments.AsNoTracking()
            .SingleOrDefaultAsync(d => d.SaleId == saleId && d.Kind == FiscalDocumentKind.VoidCreditNote, ct);

    // ------------------------------------------------------------ the outbox

    /// <summary>Called after a post or void has committed: makes one immediate attempt unless the breaker is
    /// open. Never throws.</summary>
    public async Task ReportAfterPostingAsync(Guid? saleId, Guid? returnId, bool voided = false)
    {
        // While the breaker is open the background scan sends it later.
        if (_circuit.IsOpen(_clock.UtcNow)) return;
        try
        {
            var query = _db.FiscalDocuments.AsNoTracking().Where(d => d.Mode == FiscalMode.Pral);
            var kind = voided ? FiscalDocumentKind.VoidCreditNote : FiscalDocumentKind.Sale;
            query = returnId is { } rid
                ? query.Where(d => d.SaleReturnId == rid)
                : query.Where(d => d.SaleId == saleId && d.Kind == kind);
            var id = await query.Select(d => (Guid?)d.Id).FirstOrDefaultAsync();
            if (id is not null) await SendAsync(id.Value, atCounter: true, force: false, ct: CancellationToken.None);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { /* the ordinary receipt is unaffected */ }
    }

    /// <summary>The background scan: recovers stuck claims and sends what is due, bounded per cycle. PRAL
    /// documents are skipped while the breaker is open.</summary>
    public async Task<int> SubmitDueAsync(CancellationToken ct)
    {
        var now = _clock.UtcNow;
        var stuck = await _db.FiscalDocuments.AsNoTracking()
            .Where(d => d.Status == FiscalStatus.Submitting).ToListAsync(ct);
        foreach (var d in stuck.Where(d => now - d.UpdatedAtUtc > StuckAfter))
        {
            await RecordAsync(d.Id, "submit", "unknown", null,
                "The submission was interrupted; its outcome is unknown. Reconcile before sending again.",
                FiscalStatus.UnknownOutcome, null, ct);
        }
        var tried = 0;
        // Documents that wait stay queued without being claimed, so the scan pages past them to reach later ones.
        for (var skip = 0; tried < 20;)
        {
            var due = await _db.FiscalDocuments.AsNoTracking()
                .Where(d => d.Status == FiscalStatus.Pending || d.Status == FiscalStatus.Retrying)
                .Where(d => d.NextAttemptAtUtc == null || d.NextAttemptAtUtc <= now)
                .OrderBy(d => d.CreatedAtUtc).ThenBy(d => d.Id).Skip(skip).Take(100).ToListAsync(ct);
            var claimed = 0;
            foreach (var doc in due)
            {
                if (tried >= 20) break;
                // The breaker is re-checked per document, so an outage mid-batch stops the remaining PRAL sends.
                if (doc.Mode == FiscalMode.Pral && _circuit.IsOpen(_clock.UtcNow)) continue;
                if (await SendAsync(doc.Id, atCounter: false, force: false, ct) != Sent.NotClaimed)
                {
                    tried++;
                    claimed++;
                }
            }
            if (due.Count < 100) break;
            skip += due.Count - claimed;
        }
        return tried;
    }

    /// <summary>Owner-initiated: makes the attempt now, still under the single-claim rule.</summary>
    public async Task<FiscalDocumentDto> SendNowAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("store.configure");
        await _uow.WriteAsync(async () =>
        {
            var d = await _db.FiscalDocuments.SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Fiscal document", id);
            if (d.Status is FiscalStatus.UnknownOutcome) throw new DomainException("fiscal.not_retryable",
                "Its outcome is unknown: reconcile it first, so it is not issued twice.");
            if (d.Status is FiscalStatus.Accepted) throw new DomainException("fiscal.not_retryable", "It is already accepted.");
            if (d.Status is FiscalStatus.Submitting) throw new ConflictException("fiscal.in_flight", "It is being sent right now.");
            // A cancelled document is final.
            if (d.Status is FiscalStatus.Cancelled) throw new DomainException("fiscal.not_retryable",
                "It was cancelled: its bill was voided before FBR had it.");
            d.Status = FiscalStatus.Pending;
            d.NextAttemptAtUtc = null;
            d.UpdatedAtUtc = _clock.UtcNow;
            await MirrorAsync(d, ct);
            _audit.Record(actor, actor.TenantId, "fiscal.send_now", "fiscal_document", d.Id, null,
                new { d.Usin });
            return true;
        }, ct);
        await SendAsync(id, atCounter: true, force: true, ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>Unknown ⇒ asks the route for the document's status, never a resend. An answer the route cannot
    /// give leaves it Unknown, with the offer to enter FBR's own answer (see <see cref="ResolveAsync"/>).</summary>
    public async Task<FiscalDocumentDto> ReconcileAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("store.configure");
        var doc = await _db.FiscalDocuments.AsNoTracking().SingleOrDefaultAsync(d => d.Id == id && d.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Fiscal document", id);
        if (doc.Status != FiscalStatus.UnknownOutcome)
        {
            throw new DomainException("fiscal.not_unknown", "Only a document whose outcome is unknown is reconciled.");
        }
        var answer = await Adapter(doc.Mode).StatusAsync(doc.Id, ct);
        var status = answer.Outcome switch
        {
            "accepted" => FiscalStatus.Accepted,
            "rejected" => FiscalStatus.Rejected,
            // The route has no record of it: back to Pending so it is sent again; the attempt stays in the trail.
            "not_found" => FiscalStatus.Pending,
            _ => FiscalStatus.UnknownOutcome
        };
        await RecordAsync(doc.Id, "reconcile", answer.Outcome, answer.Reference,
            answer.Outcome == "not_found" ? "The route has no record of it: it will be sent again." : answer.Message,
            status, null, ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>The owner's own answer for an Unknown document, read from FBR's records: received ⇒ Accepted with
    /// FBR's number; not received ⇒ back to Pending and a fresh send.</summary>
    public async Task<FiscalDocumentDto> ResolveAsync(Actor actor, Guid id, ResolveFiscalRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var number = Clean(r.InvoiceNumber);
        var received = r.Outcome switch
        {
            "received" => true,
            "not_received" => false,
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["outcome"] = "Say whether FBR's records show this invoice." })
        };
        if (received && (number is null || !InvoiceNumberPattern().IsMatch(number)))
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?>
                {
                    ["invoiceNumber"] = "Type the FBR invoice number exactly as FBR's records show it."
                });
        }
        await _uow.WriteAsync(async () =>
        {
            var d = await _db.FiscalDocuments.SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Fiscal document", id);
            if (d.Status != FiscalStatus.UnknownOutcome)
            {
                throw new DomainException("fiscal.not_unknown", "Only a document whose outcome is unknown is reconciled.");
            }
            var note = Clean(r.Note);
            var read = note is null ? string.Empty : " Note: " + note;
            var message = received
                ? $"{actor.StaffName} checked FBR's records: FBR has it as {number}.{read}"
                : $"{actor.StaffName} checked FBR's records: FBR does not have it, so it will be sent again." + read;
            Attempt(d, "reconcile", received ? "confirmed_received" : "confirmed_not_received",
                received ? number : null, message, received ? FiscalStatus.Accepted : FiscalStatus.Pending, null);
            await MirrorAsync(d, ct);
            _audit.Record(actor, actor.TenantId, "fiscal.resolve", "fiscal_document", d.Id, null,
                new { d.Usin, received, number }, note);
            return true;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    /// <summary>Manual retry: puts a pending, retrying, rejected or failed document back in the queue.</summary>
    public async Task<FiscalDocumentDto> RetryAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("store.configure");
        await _uow.WriteAsync(async () =>
        {
            var d = await _db.FiscalDocuments.SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Fiscal document", id);
            if (d.Status is not (FiscalStatus.Pending or FiscalStatus.Retrying or FiscalStatus.Rejected or FiscalStatus.Failed))
            {
                var because = d.Status == FiscalStatus.UnknownOutcome
                    ? "Its outcome is unknown: reconcile it first, so it is not issued twice."
                    : d.Status == FiscalStatus.Cancelled
                        ? "It was cancelled: its bill was voided before FBR had it."
                        : "It is already accepted.";
                throw new DomainException("fiscal.not_retryable", because);
            }
            d.Status = FiscalStatus.Pending;
            d.NextAttemptAtUtc = null;
            d.UpdatedAtUtc = _clock.UtcNow;
            await MirrorAsync(d, ct);
            _audit.Record(actor, actor.TenantId, "fiscal.retry", "fiscal_document", d.Id, null,
                new { d.SaleNumber, d.Usin });
            return true;
        }, ct);
        return await GetAsync(actor, id, ct);
    }

    public async Task<FiscalDocumentDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("store.configure");
        var doc = await _db.FiscalDocuments.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Fiscal document", id);
        var attempts = await _db.FiscalAttempts.AsNoTracking()
            .Where(a => a.DocumentId == id).OrderBy(a => a.AttemptNo).ToListAsync(ct);
        return ToDto(doc, attempts);
    }

    public async Task<IReadOnlyList<FiscalDocumentDto>> ListAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var items = await _db.FiscalDocuments.AsNoTracking().Where(d => d.TenantId == actor.TenantId)
            .OrderByDescending(d => d.CreatedAtUtc).Take(100).ToListAsync(ct);
        return items.Select(d => ToDto(d, Array.Empty<FiscalAttempt>())).ToList();
    }

    /// <summary>The fiscal document for a sale, if one was queued (the receipt shows a badge and offers retry).</summary>
    public Task<FiscalDocument?> ForSaleAsync(Guid saleId, CancellationToken ct) =>
        _db.FiscalDocuments.AsNoTracking().SingleOrDefaultAsync(d => d.SaleId == saleId && d.Kind == FiscalDocumentKind.Sale, ct);
    public Task<FiscalDocument?> ForReturnAsync(Guid returnId, CancellationToken ct) =>
        _db.FiscalDocuments.AsNoTracking().SingleOrDefaultAsync(d => d.SaleReturnId == returnId, ct);

    /// <summary>The receipt's FBR mark: given for PRAL documents, with their status; mock-mode documents render
    /// without it.</summary>
    public static FbrReceiptDto? ReceiptOf(FiscalDocument? d) => d is { Mode: FiscalMode.Pral }
        ? new FbrReceiptDto(d.Id, d.Kind == FiscalDocumentKind.Sale ? "sale" : "credit_note",
            d.Environment ?? "sandbox", Snake(d.Status), d.ProviderReference, d.PosId, d.SellerNtn,
            d.SellerStrn)
        : null;

    // ------------------------------------------------------------ the status banner

    /// <summary>The header banner's classification of the store's fiscal reporting.</summary>
    public async Task<FiscalStatusDto> StatusAsync(Guid tenantId, CancellationToken ct)
    {
        var p = await ActiveAsync(tenantId, null, ct);
        if (p is null) return new FiscalStatusDto("not_configured",
            "No FBR integration profile is configured. Receipts are ordinary sales receipts, not fiscal invoices.", null, 0, 0);
        var waiting = await _db.FiscalDocuments.CountAsync(
            d => d.TenantId == tenantId && d.Status != FiscalStatus.Accepted && d.Status != FiscalStatus.Cancelled, ct);
        if (p.Mode == FiscalMode.Mock) return new FiscalStatusDto("mock",
            "Fiscal TEST MODE: invoices go to a mock inside PriveLio; nothing is sent to FBR, and MOCK- references "
              + $"are not FBR invoice numbers. {waiting} not accepted.", null, 0, waiting);
        var environment = EnvironmentOf(p);
        var fee = await PosFeeAsync(tenantId, _clock.BusinessDate(_clock.UtcNow), ct);
        var mode = environment == "sandbox"
            ? "FBR POS (sandbox): every invoice is reported to FBR's sandbox (testing) through PRAL IMS. "
                + $"{waiting} not with FBR yet."
            : $"FBR POS ({(environment == "fiscal_component" ? "the FBR Fiscal Component on this PC" : "FBR's online API")}): "
                + $"invoices are reported to FBR through PRAL IMS. {waiting} not with FBR yet.";
        return new FiscalStatusDto("pral", mode, environment, fee, waiting);
    }

    // ------------------------------------------------------------ attempts (circuit-gated, single-claim)

    private enum Sent { NotClaimed, Accepted, Rejected, Unknown, Unreachable, NotSent }

    private async Task<Sent> SendAsync(Guid id, bool atCounter, bool force, CancellationToken ct)
    {
        var now = _clock.UtcNow;
        FiscalDocument? doc = null;
        TaxProfile? profile = null;
        string? blocked = null;
        if (!await _uow.WriteAsync(async () =>
        {
            var d = await _db.FiscalDocuments.SingleAsync(x => x.Id == id, ct);
            // Only queued or due retryable work is claimed; a manual send ignores the retry time.
            if (d.Status is not (FiscalStatus.Pending or FiscalStatus.Retrying)
                || (!force && d.NextAttemptAtUtc > now))
            {
                return false;
            }
            // Voided while queued: cancelled unsent, so a manual send on such a document is refused too.
            if (await CancelledByVoidAsync(d, ct)) return false;
            var p = await ActiveAsync(d.TenantId, null, ct);
            // A queued document is sent only while the tenant's current reporting mode and environment match it;
            // otherwise it waits with a message saying why.
            if (p is null || p.Mode != d.Mode) { blocked = "Fiscal reporting is switched off or changed, so this document waits."; return false; }
            blocked = d.Mode == FiscalMode.Pral ? await BlockedAsync(d, p, ct) : null;
            if (blocked is not null)
            {
                if (d.LastMessage != blocked)
                {
                    d.LastMessage = blocked;
                    d.UpdatedAtUtc = now;
                }
                return false;
            }
            d.Status = FiscalStatus.Submitting;
            d.UpdatedAtUtc = now;
            await MirrorAsync(d, ct);
            doc = d;
            profile = p;
            return true;
        }, ct))
        {
            // A blocked manual send tells the owner why; the scan stays quiet.
            if (force && blocked is not null)
                throw new DomainException("fiscal.blocked", blocked);
            return Sent.NotClaimed;
        }
        var pralDoc = doc!.Mode == FiscalMode.Pral;
        try
        {
            var answer = await Adapter(doc.Mode).SubmitAsync(
                new FiscalSubmission(doc.Id, doc.SaleNumber, doc.PayloadJson, profile!, atCounter, doc.Environment, doc.Usin), ct);
            var accepted = answer.Outcome == "accepted";
            await RecordAsync(doc.Id, "submit", answer.Outcome, answer.Reference, answer.Message,
                accepted ? FiscalStatus.Accepted : FiscalStatus.Rejected, null, ct);
            if (pralDoc) _circuit.Reset(); // any answer means the provider is reachable
            return accepted ? Sent.Accepted : Sent.Rejected;
        }
        catch (FiscalTimeoutException ex)
        {
            // Timeout after the request may have been received: no automatic retry, so the same invoice is not
            // reported twice; it is reconciled first.
            await RecordAsync(doc.Id, "submit", "unknown", null,
                ex.Message + " Reconcile it before it is sent again.", FiscalStatus.UnknownOutcome, null, ct);
            Trip(pralDoc);
            return Sent.Unknown;
        }
        catch (FiscalUnreachableException ex)
        {
            // Connection failure: known not delivered. Queued as retrying only where the profile allows the
            // outage queue; otherwise it stays pending and is tried again later.
            var next = _clock.UtcNow + Backoff(doc.Attempts + 1);
            if (profile!.OutageQueueAllowed)
            {
                await RecordAsync(doc.Id, "submit", "unreachable", null,
                    ex.Message + " Queued under the outage procedure; sent when the route is back.",
                    FiscalStatus.Retrying, next, ct);
            }
            else
            {
                await RecordAsync(doc.Id, "submit", "unreachable", null,
                    ex.Message + " Blocked: no outage procedure is verified for this route, so it is not queued as "
                    + "issued. Tried again later.", FiscalStatus.Pending, next, ct);
            }
            Trip(pralDoc);
            return Sent.Unreachable;
        }
        catch (FiscalNotSentException ex)
        {
            await RecordAsync(doc.Id, "submit", "not_sent", null, ex.Message, FiscalStatus.Pending,
                _clock.UtcNow.AddMinutes(15), ct);
            return Sent.NotSent;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            await RecordAsync(doc.Id, "submit", "unknown", null,
                "The submission failed (" + ex.Message + "); its outcome is unknown. Reconcile before sending again.",
                FiscalStatus.UnknownOutcome, null, ct);
            return Sent.Unknown;
        }
    }

    /// <summary>Why a PRAL document may not be sent now, or null when it may.</summary>
    private async Task<string?> BlockedAsync(FiscalDocument d, TaxProfile p, CancellationToken ct)
    {
        var env = EnvironmentOf(p);
        if (d.Environment != env)
            return $"Made for FBR {EnvName(d.Environment)}; FBR POS is now set to {EnvName(env)}, so it is not sent there.";
        if ((d.Kind == FiscalDocumentKind.CreditNote && d.SaleId is not null || d.Kind == FiscalDocumentKind.VoidCreditNote)
            // Credit notes and void credit notes wait until FBR has accepted the original invoice.
            && await _db.FiscalDocuments.AsNoTracking().Where(x => x.SaleId == d.SaleId && x.Kind == FiscalDocumentKind.Sale)
                .Select(x => (FiscalStatus?)x.Status).SingleOrDefaultAsync(ct) is not FiscalStatus.Accepted)
            return $"Waits until FBR has accepted the original invoice {d.SaleNumber}.";
        return null;
    }

    /// <summary>The race guard for a void before the queue drains (see <see cref="EnqueueVoidAsync"/>): a sale
    /// voided before it reached FBR is cancelled with its unsent void credit notes, and a void credit note whose
    /// original FBR refused or never had is cancelled too.</summary>
    private async Task<bool> CancelledByVoidAsync(FiscalDocument d, CancellationToken ct)
    {
        if (d.Kind == FiscalDocumentKind.Sale)
        {
            var sale = await _db.Sales.SingleAsync(s => s.Id == d.SaleId, ct);
            if (sale.Status != DocumentStatus.Voided) return false;
            Cancel(d, $"{d.SaleNumber} was voided before FBR had it, so it is never sent.");
            sale.FiscalStatus = d.Status; // Cancelled
            // The void may already ask FBR to cancel something that was never sent — cancel that too.
            foreach (var v in await _db.FiscalDocuments
                         .Where(x => x.SaleId == d.SaleId && x.Kind == FiscalDocumentKind.VoidCreditNote).ToListAsync(ct))
            {
                if (v.Status is not (FiscalStatus.Submitting or FiscalStatus.Accepted or FiscalStatus.UnknownOutcome))
                {
                    Cancel(v, $"FBR never had {d.SaleNumber}, so there is nothing to cancel there.");
                }
            }
            return true;
        }
        if (d.Kind == FiscalDocumentKind.VoidCreditNote)
        {
            var original = await _db.FiscalDocuments.SingleOrDefaultAsync(
                x => x.SaleId == d.SaleId && x.Kind == FiscalDocumentKind.Sale, ct);
            // An original FBR refused is never sent again once its bill is voided.
            if (original is not null && original.Status is FiscalStatus.Rejected or FiscalStatus.Failed)
            {
                Cancel(original, $"{d.SaleNumber} was voided and FBR refused it, so it is not sent again.");
                var sale = await _db.Sales.SingleAsync(s => s.Id == d.SaleId, ct);
                sale.FiscalStatus = original.Status;
            }
            if (original is null || original.Status != FiscalStatus.Cancelled) return false;
            Cancel(d, $"FBR never had {d.SaleNumber}, so there is nothing to cancel there.");
            return true;
        }
        return false;
    }

    private void Cancel(FiscalDocument d, string message)
    {
        d.Status = FiscalStatus.Cancelled;
        d.NextAttemptAtUtc = null;
        d.LastMessage = message;
        d.UpdatedAtUtc = _clock.UtcNow;
    }

    private void Trip(bool pralDoc)
    {
        if (pralDoc) _circuit.Trip(_clock.UtcNow, _pral.BreakerOpenFor);
    }

    internal static TimeSpan Backoff(int attempts) =>
        TimeSpan.FromSeconds(Math.Min(30d * 60, 30d * Math.Pow(2, Math.Clamp(attempts - 1, 0, 6))));

    private IFiscalAdapter Adapter(FiscalMode mode) =>
        _adapters.FirstOrDefault(a => a.Mode == mode) ?? throw new InvalidOperationException($"No fiscal adapter for {mode}.");

    // ------------------------------------------------------------ configuration and plumbing

    private Task<TaxProfile?> LatestAsync(Guid tenantId, CancellationToken ct) =>
        _db.TaxProfiles.AsNoTracking().Where(x => x.TenantId == tenantId)
            .OrderByDescending(x => x.EffectiveFrom).FirstOrDefaultAsync(ct);

    private async Task<TaxProfile> EditableAsync(Actor actor, int? expectedVersion, CancellationToken ct)
    {
        var profile = await _db.TaxProfiles.Where(x => x.TenantId == actor.TenantId)
            .OrderByDescending(x => x.EffectiveFrom).FirstOrDefaultAsync(ct);
        if (profile is null)
        {
            profile = new TaxProfile { Id = Ids.New(), TenantId = actor.TenantId, EffectiveFrom = _clock.BusinessDate(_clock.UtcNow) };
            _db.TaxProfiles.Add(profile);
        }
        else if (expectedVersion != profile.Version)
        {
            throw new ConflictException("concurrency.version_mismatch",
                "The fiscal settings were changed by someone else. Reload and try again.");
        }
        else
        {
            profile.Version++;
        }
        profile.UpdatedAtUtc = _clock.UtcNow;
        profile.UpdatedBy = actor.StaffId;
        return profile;
    }

    /// <summary>The settings in force at the sale's trading date (not "now"): a sale posted before a change stays
    /// governed by the profile then in force.</summary>
    private async Task<TaxProfile?> ActiveAsync(Guid tenantId, DateOnly? on, CancellationToken ct)
    {
        var date = on ?? _clock.BusinessDate(_clock.UtcNow);
        var p = await _db.TaxProfiles.AsNoTracking().Where(x => x.TenantId == tenantId && x.EffectiveFrom <= date)
            .OrderByDescending(x => x.EffectiveFrom).FirstOrDefaultAsync(ct);
        return p is null || p.Mode == FiscalMode.Disabled ? null : p;
    }

    /// <summary>A sale's buyer phone as saved: the walk-up phone, else the linked customer's.</summary>
    private async Task<string?> BuyerPhoneAsync(Sale sale, CancellationToken ct) =>
        sale.CustomerId is null ? sale.BuyerPhone : await PhoneAsync(sale.CustomerId, ct);

    /// <summary>The linked customer's phone; null when there is none to give FBR.</summary>
    private async Task<string?> PhoneAsync(Guid? customerId, CancellationToken ct) =>
        customerId is not { } id ? null
            : await _db.Customers.AsNoTracking().Where(c => c.Id == id).Select(c => c.Phone).SingleOrDefaultAsync(ct);

    /// <summary>The PCT code reported to FBR for each original sale line, keyed by SaleLine id — read from the
    /// original payload's Items in list order, matched to the sale's lines in line order. A payload that cannot be
    /// read gives an empty map.</summary>
    private static Dictionary<Guid, string> ReportedPctCodes(string payloadJson, Sale sale)
    {
        var map = new Dictionary<Guid, string>();
        try
        {
            using var doc = JsonDocument.Parse(payloadJson);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("Items", out var items)
                && items.ValueKind == JsonValueKind.Array)
            {
                var lines = sale.Lines.OrderBy(l => l.LineNo).ToList();
                var i = 0;
                foreach (var item in items.EnumerateArray().Take(lines.Count))
                {
                    if (item.TryGetProperty("PCTCode", out var pct) && pct.ValueKind == JsonValueKind.String
                        && pct.GetString() is { Length: > 0 } code)
                    {
                        map[lines[i].Id] = code;
                    }
                    i++;
                }
            }
        }
        catch (JsonException) { /* an old or mock-shaped payload: nothing to read, fall back to the default code */ }
        return map;
    }

    private Task RecordAsync(Guid id, string kind, string outcome, string? reference, string? message,
        FiscalStatus status, DateTime? next, CancellationToken ct) =>
        _uow.WriteAsync(async () =>
        {
            var d = await _db.FiscalDocuments.SingleAsync(x => x.Id == id, ct);
            Attempt(d, kind, outcome, reference, message, status, next);
            await MirrorAsync(d, ct);
            return true;
        }, ct);

    private void Attempt(FiscalDocument d, string kind, string outcome, string? reference, string? message,
        FiscalStatus status, DateTime? next)
    {
        d.Attempts++;
        d.Status = status;
        d.ProviderReference = reference ?? d.ProviderReference;
        d.LastMessage = message;
        d.NextAttemptAtUtc = next;
        d.UpdatedAtUtc = _clock.UtcNow;
        _db.FiscalAttempts.Add(new FiscalAttempt
        {
            Id = Ids.New(), DocumentId = d.Id, AttemptNo = d.Attempts, Kind = kind,
            StartedAtUtc = _clock.UtcNow, FinishedAtUtc = _clock.UtcNow, Outcome = outcome, Message = message
        });
    }

    /// <summary>A sale document's status is mirrored onto Sale.FiscalStatus so the receipt needs no join; other
    /// documents mirror nothing.</summary>
    private async Task MirrorAsync(FiscalDocument d, CancellationToken ct)
    {
        if (d.Kind != FiscalDocumentKind.Sale) return;
        var sale = await _db.Sales.SingleAsync(s => s.Id == d.SaleId, ct);
        sale.FiscalStatus = d.Status;
    }

    internal static string EnvironmentOf(TaxProfile p) => p.PralConnection switch
    {
        PralConnection.FiscalComponent => "fiscal_component",
        _ => p.PralEnvironment == PralEnvironment.Production ? "production" : "sandbox"
    };

    private static string ConnectionName(PralConnection c) => c == PralConnection.FiscalComponent ? "fiscal_component" : "online";

    public static string ModeName(FiscalMode mode) => mode switch
    {
        FiscalMode.Mock => "mock",
        FiscalMode.Pral => "pral",
        _ => "disabled"
    };

    private static TaxProfileDto ToDto(TaxProfile? p) => p is null
        ? new TaxProfileDto("disabled", "fbr_pos",
            null, null, null, null, null, false, "accept", 0,
            "Off: sales are ordinary receipts. FBR POS reporting through PRAL is set under Settings → FBR POS.")
        : new TaxProfileDto(ModeName(p.Mode),
            p.Route == FiscalRoute.FbrPos ? "fbr_pos" : "digital_invoicing",
            p.Ntn, p.Strn, p.RegisteredName, p.RegisteredAddress, p.EffectiveFrom, p.OutageQueueAllowed,
            p.MockBehaviour.ToString().ToLowerInvariant(), p.Version,
            p.Mode switch
            {
                FiscalMode.Mock => "TEST MODE: every sale gets a fiscal document sent to a mock inside PriveLio. Nothing "
                    + "reaches FBR; MOCK- references are not FBR invoice numbers and no QR is printed.",
                FiscalMode.Pral => "FBR POS reporting through PRAL is on (Settings → FBR POS).",
                _ => "Off: sales are ordinary receipts."
            });

    /// <summary>Everything the page shows, never the token itself: the store's saved section, or the defaults
    /// when there is none.</summary>
    private static FbrPosSettingsDto ToFbrDto(TaxProfile? p) => p is null
        ? new FbrPosSettingsDto(false, "online", "sandbox", null, false, null, null, false, null, 0, FbrExplanation)
        : new FbrPosSettingsDto(p.Mode == FiscalMode.Pral, ConnectionName(p.PralConnection),
            p.PralEnvironment == PralEnvironment.Production ? "production" : "sandbox",
            p.PosId, p.TokenProtected is not null, p.Ntn, p.Strn, p.PosFeeEnabled, p.DefaultPctCode, p.Version,
            FbrExplanation);

    private static FiscalDocumentDto ToDto(FiscalDocument d, IReadOnlyList<FiscalAttempt> attempts) => new(
        d.Id, d.SaleId, d.SaleNumber, ModeName(d.Mode),
        d.Route == FiscalRoute.FbrPos ? "fbr_pos" : "digital_invoicing",
        Snake(d.Status), d.ProviderReference, d.LastMessage, d.Attempts, d.CreatedAtUtc, d.UpdatedAtUtc,
        attempts.Select(a => new FiscalAttemptDto(a.AttemptNo, a.Kind, a.StartedAtUtc, a.Outcome, a.Message)).ToList(),
        KindName(d.Kind), string.IsNullOrEmpty(d.Usin) ? d.SaleNumber : d.Usin, d.Environment, d.NextAttemptAtUtc);

    private static string KindName(FiscalDocumentKind kind) => kind switch
    {
        FiscalDocumentKind.CreditNote => "credit_note",
        FiscalDocumentKind.VoidCreditNote => "void_credit_note",
        _ => "sale"
    };

    public static string Snake(FiscalStatus s) =>
        System.Text.Json.JsonNamingPolicy.SnakeCaseLower.ConvertName(s.ToString());

    /// <summary>The environment names as Settings → FBR POS words them.</summary>
    internal static string EnvName(string? environment) => environment switch
    {
        "fiscal_component" => "Fiscal Component",
        "production" => "production",
        _ => "sandbox"
    };

    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>FBR's invoice-number shape: letters, digits and hyphens only, 60 at most.</summary>
    [GeneratedRegex("^[A-Za-z0-9-]{1,60}$")]
    private static partial Regex InvoiceNumberPattern();
}
