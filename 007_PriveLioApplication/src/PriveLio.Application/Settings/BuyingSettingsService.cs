using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// <summary>
/// Buying & suppliers (design §24.B4): five durable, ETag-concurrent choices that become correct
/// the instant they are saved — no migration job, nothing to restate. Receiving warns, never
/// blocks.
/// </summary>
public sealed class BuyingSettingsService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly Audit audit;
    private readonly Numbering numbering;
    private readonly IClock clock;

    public BuyingSettingsService(IStoreDb db, UnitOfWork uow, Audit audit, Numbering numbering, IClock clock)
    {
        this.db = db;
        this.uow = uow;
        this.audit = audit;
        this.numbering = numbering;
        this.clock = clock;
    }

    /// <summary>The five buying-and-supplier choices, for this tenant (design §24.B4).</summary>
    public async Task<BuyingSettingsDto> BuyingAsync(Actor actor, CancellationToken ct)
    {
        actor.Require(Permissions.StoreConfigure);
        return BuyingOf(await this.db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    /// <summary>
    /// Save the five buying-and-supplier choices (design §24.B4): default credit days, a pinned
    /// payment tender, the landed-cost method, supplier-return approval and the return limit.
    /// ETag-concurrent; an audit row records the change. Nothing is restated.
    /// </summary>
    public async Task<BuyingSettingsDto> SaveBuyingAsync(
        Actor actor, SaveBuyingSettingsRequest r, CancellationToken ct)
    {
        actor.Require(Permissions.StoreConfigure);

        var problems = new Dictionary<string, object>();
        if (r.SupplierCreditDays is { } days && (days < 0 || days > 365))
            problems["supplierCreditDays"] = "Enter 0 to " + 365 + " days, or leave it blank for none.";
        var tender = string.IsNullOrWhiteSpace(r.SupplierPaymentTender)
            ? null
            : r.SupplierPaymentTender.Trim().ToLowerInvariant();
        if (tender is not null && BuyingSettingsDto.TenderOf(tender) is null)
            problems["supplierPaymentTender"] =
                "Use cash, bank_transfer, card, easy_paisa or jazz_cash, or leave it blank.";
        var method = (r.LandedCostMethod ?? string.Empty).Trim().ToLowerInvariant();
        if (!BuyingSettingsDto.MethodChoices.Contains(method))
            problems["landedCostMethod"] = "Use value or quantity.";
        var limit = (r.ReturnLimit ?? string.Empty).Trim().ToLowerInvariant();
        if (!BuyingSettingsDto.ReturnLimitChoices.Contains(limit))
            problems["returnLimit"] = "Use off, warn or block.";
        // A limit with no number of days is unusable either way; say so rather than save a
        // half-filled choice.
        else if (limit != "off"
            && r.ReturnLimitDays is not (>= 1 and <= 365))
            problems["returnLimitDays"] =
                "Enter within how many days of receiving them goods may go back (1 to " + 365 + ").";
        if (problems.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", problems);

        await this.uow.WriteAsync(async () =>
        {
            var s = await this.db.StoreSettings.SingleAsync(ct);
            ProductSettingsService.Expect(s.BuyingVersion, r.ExpectedVersion);
            var before = BuyingOf(s) with { Version = 0 };
            s.SupplierDefaultCreditDays = r.SupplierCreditDays;
            s.SupplierPaymentTender = tender;
            s.LandedCostMethod = method;
            s.SupplierReturnApproval = r.ReturnApproval;
            s.SupplierReturnLimit = limit;
            s.SupplierReturnLimitDays = limit == "off"
                ? null
                : r.ReturnLimitDays;
            s.BuyingVersion++;
            this.audit.Record(actor, actor.TenantId, "settings.buying", "store_settings", s.TenantId,
                before, BuyingOf(s) with { Version = 0 });
            return true;
        }, ct);

        return await this.BuyingAsync(actor, ct);
    }

    /// <summary>The five buying-and-supplier choices a row holds.</summary>
    public static BuyingSettingsDto BuyingOf(StoreSettings s)
    {
        var limit = BuyingSettingsDto.ReturnLimitChoices.Contains(s.SupplierReturnLimit)
            && s.SupplierReturnLimitDays is >= 1 and <= 365
                ? s.SupplierReturnLimit
                : "off";
        var credits = s.SupplierDefaultCreditDays is >= 0 and <= 365
            ? s.SupplierDefaultCreditDays
            : null;
        var tender = BuyingSettingsDto.TenderOf(s.SupplierPaymentTender) is { } pinned
            ? BuyingSettingsDto.TenderKey(pinned)
            : null;
        var method = BuyingSettingsDto.MethodChoices.Contains(s.LandedCostMethod)
            ? s.LandedCostMethod
            : "value";
        return new BuyingSettingsDto(credits, tender, method, s.SupplierReturnApproval, limit,
            limit == "off" ? null : s.SupplierReturnLimitDays,
            s.BuyingVersion);
    }

    /// <summary>Purchase numbering (design §24.B5): the three patterns plus the owner's next numbers.</summary>
    public async Task<PurchaseNumberSettingsDto> PurchaseNumbersAsync(Actor actor, CancellationToken ct)
    {
        actor.Require(Permissions.StoreConfigure);
        var s = await this.db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return PurchaseNumbersOf(s) with { Next = await this.NextAsync(s, PurchaseNumberRules.Of(s), ct) };
    }

    /// <summary>
    /// Check a draft of the three patterns against an owner's next purchase numbers, without saving
    /// (design §24.B5) — the screen calls this as they type, so no number is used in anger and no
    /// migration job exists.
    /// </summary>
    public async Task<PurchaseNumberSettingsDto> PreviewPurchaseNumbersAsync(
        Actor actor, SavePurchaseNumberSettingsRequest r, CancellationToken ct)
    {
        actor.Require(Permissions.StoreConfigure);
        var rules = await this.CheckAsync(r, ct);
        var s = await this.db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return new PurchaseNumberSettingsDto(rules.PurchasePattern, rules.ReturnPattern,
            rules.PaymentPattern, rules.Digits, rules.Restart, s.PurchaseNumbersVersion,
            await this.NextAsync(s, rules, ct));
    }

    /// <summary>
    /// Save the purchase-numbering patterns (design §24.B5). ETag-concurrent, and audited; nothing
    /// already on file is renumbered.
    /// </summary>
    public async Task<PurchaseNumberSettingsDto> SavePurchaseNumbersAsync(
        Actor actor, SavePurchaseNumberSettingsRequest r, CancellationToken ct)
    {
        actor.Require(Permissions.StoreConfigure);
        var rules = await this.CheckAsync(r, ct);
        await this.uow.WriteAsync(async () =>
        {
            var s = await this.db.StoreSettings.SingleAsync(ct);
            ProductSettingsService.Expect(s.PurchaseNumbersVersion, r.ExpectedVersion);
            var before = PurchaseNumbersOf(s) with { Version = 0 };
            s.PurchaseNumberPattern = rules.PurchasePattern;
            s.SupplierReturnNumberPattern = rules.ReturnPattern;
            s.SupplierPaymentNumberPattern = rules.PaymentPattern;
            s.PurchaseNumberDigits = rules.Digits;
            s.PurchaseNumberRestart = rules.Restart;
            s.PurchaseNumbersVersion++;
            this.audit.Record(actor, actor.TenantId, "settings.purchase_numbers", "store_settings",
                s.TenantId, before, PurchaseNumbersOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await this.PurchaseNumbersAsync(actor, ct);
    }

    /// <summary>The purchase-numbering settings a row holds, without the next numbers.</summary>
    public static PurchaseNumberSettingsDto PurchaseNumbersOf(StoreSettings s)
    {
        var rules = PurchaseNumberRules.Of(s);
        return new PurchaseNumberSettingsDto(rules.PurchasePattern, rules.ReturnPattern,
            rules.PaymentPattern, rules.Digits, rules.Restart, s.PurchaseNumbersVersion, null);
    }

    private async Task<PurchaseNumberRules> CheckAsync(
        SavePurchaseNumberSettingsRequest r, CancellationToken ct)
    {
        var s = await this.db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var branch = await this.db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        var restart = (r.Restart ?? string.Empty).Trim().ToLowerInvariant();
        var problems = PurchaseNumberFormat.Validate(r.PurchasePattern, r.ReturnPattern,
            r.PaymentPattern, r.Digits, restart, branch.Code);
        if (problems.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                problems.ToDictionary(e => e.Key, e => (object)e.Value));
        return new PurchaseNumberRules(
            PurchaseNumberFormat.Canonical(r.PurchasePattern),
            PurchaseNumberFormat.Canonical(r.ReturnPattern),
            PurchaseNumberFormat.Canonical(r.PaymentPattern),
            r.Digits, restart);
    }

    private async Task<NextPurchaseNumbersDto?> NextAsync(
        StoreSettings s, PurchaseNumberRules rules, CancellationToken ct)
    {
        var branch = await this.db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        var today = this.clock.BusinessDate(this.clock.UtcNow);
        var purchase = await this.numbering.PeekPurchaseDocumentAsync(
            s.TenantId, branch, "purchase", today, rules, ct);
        var returns = await this.numbering.PeekPurchaseDocumentAsync(
            s.TenantId, branch, "supplier_return", today, rules, ct);
        var payment = await this.numbering.PeekPurchaseDocumentAsync(
            s.TenantId, branch, "supplier_payment", today, rules, ct);
        return new NextPurchaseNumbersDto(purchase, returns, payment);
    }

    /// <summary>Transfers: the two stock-movement choices.</summary>
    public async Task<TransferSettingsDto> TransfersAsync(Actor actor, CancellationToken ct)
    {
        actor.Require(Permissions.StoreConfigure);
        return TransfersOf(await this.db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    /// <summary>
    /// Save the two transfer choices — send approval, and whether a receipt that comes up short
    /// may be forced through as a loss. ETag-concurrent, and audited.
    /// </summary>
    public async Task<TransferSettingsDto> SaveTransfersAsync(
        Actor actor, SaveTransferSettingsRequest r, CancellationToken ct)
    {
        actor.Require(Permissions.StoreConfigure);
        await this.uow.WriteAsync(async () =>
        {
            var s = await this.db.StoreSettings.SingleAsync(ct);
            ProductSettingsService.Expect(s.TransfersVersion, r.ExpectedVersion);
            var before = TransfersOf(s) with { Version = 0 };
            s.TransferSendApproval = r.SendApproval;
            s.TransferReceiveShort = r.ReceiveShort;
            s.TransfersVersion++;
            this.audit.Record(actor, actor.TenantId, "settings.transfers", "store_settings",
                s.TenantId, before, TransfersOf(s) with { Version = 0 });
            return true;
        }, ct);
        return await this.TransfersAsync(actor, ct);
    }

    /// <summary>The transfer choices a row holds.</summary>
    public static TransferSettingsDto TransfersOf(StoreSettings s) => new(
        s.TransferSendApproval, s.TransferReceiveShort, s.TransfersVersion);
}
