/*
 * Builds one snapshot of the store's identity, sync, fiscal, licence and settings state for a
 * caller in a single async read. GetAsync loads the lone StoreSettings row first, and every later
 * query keys off its TenantId and BranchId. Most settings sections come from static mappers over
 * that row. Database and service calls run one after another because each is awaited in turn.
 */
using PriveLio.Application.Fiscal;
using PriveLio.Application.Licensing;
using PriveLio.Application.Settings;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Identity;

/// <summary>Whole-store facts and settings gathered in one read. Read-only.</summary>
public sealed class StoreInfoService(
    IStoreDb db, SyncOptions syncOptions, LicenceService licence,
    FiscalService fiscal, IClock clock, BusinessDay businessDay, BackupDefaults backupDefaults)
{
    public async Task<StoreInfoDto> GetAsync(CancellationToken ct)
    {
        // SingleOrDefaultAsync expects at most one settings row. Zero rows become the
        // "setup.required" DomainException, so nothing else is read for a store that has not been
        // set up.
        var s = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct)
            ?? throw new DomainException("setup.required", "This store has not been set up yet.");
        // SingleAsync throws if the tenant or branch named by the settings row is missing, rather
        // than returning a partial snapshot.
        var tenant = await db.Tenants.AsNoTracking().SingleAsync(t => t.Id == s.TenantId, ct);
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        // Only active counters of this branch are listed, ordered by Code. The price-mode section
        // below loads the branch's counters again without the IsActive filter.
        var counters = await db.Counters.AsNoTracking()
            .Where(c => c.BranchId == s.BranchId && c.IsActive).OrderBy(c => c.Code)
            .Select(c => new CounterDto(c.Id, c.Code, c.Name)).ToListAsync(ct);
        // These two counts cover every outbox event, not only this tenant's. They feed the sync
        // description as queued and dead-lettered totals.
        var queued = await db.OutboxEvents.CountAsync(e => e.Status == OutboxStatus.Pending, ct);
        var dead = await db.OutboxEvents.CountAsync(e => e.Status == OutboxStatus.DeadLetter, ct);
        var licenceState = await licence.StatusAsync(ct);
        // The till accounts are loaded once and reused by both the payments section and the till
        // section.
        var tills = await MoneyAccountService.AllAsync(db, s.TenantId, ct);
        // The stored cutoff is pushed into the injected BusinessDay on each call, before the DTO
        // is assembled.
        businessDay.Set(s.BusinessDayCutoffMinutes);
        // The constructor arguments are positional and must stay in StoreInfoDto's order. Each
        // inline await runs left to right. The final argument counts all BillingScales rows
        // without a tenant filter.
        return new StoreInfoDto(
            tenant.Id, tenant.Name, branch.Id, branch.Code, branch.Name, branch.Address, branch.Phone,
            s.DefaultLocationId, counters, s.AuthorityEpoch, clock.BusinessDate(clock.UtcNow),
            s.ReceiptHeader, s.ReceiptFooter,
            CloudSyncService.Describe(s, queued, dead, syncOptions, clock, await licence.CurrentGrantAsync(ct)),
            await fiscal.StatusAsync(s.TenantId, ct),
            licenceState,
            Settings.StoreProfileService.ReceiptOf(s),
            Settings.StoreProfileService.BusinessOf(tenant, branch, s),
            Settings.SecuritySettingsService.Of(s),
            Settings.StorePresetService.Of(s),
            Settings.ShopSettingsService.PaymentsOf(s, tills),
            Settings.ShopSettingsService.SalesOf(s),
            Settings.ShopSettingsService.CashOf(s),
            Settings.ShopSettingsService.AlertsOf(s),
            Settings.MoneyAccountService.ForTills(tills),
            DiscountLimitService.Of(s, await db.RoleSettings.AsNoTracking().Where(r => r.TenantId == s.TenantId).ToListAsync(ct)),
            Settings.ShopSettingsService.BillNumbersOf(s),
            Settings.ShopSettingsService.WalkInOf(s),
            Settings.ShopSettingsService.PriceModeOf(s, await db.Counters.AsNoTracking().Where(c => c.BranchId == s.BranchId).ToListAsync(ct)),
            Settings.ShopSettingsService.HeldBillsOf(s),
            Settings.ShopSettingsService.KhataOf(s),
            Settings.ShopSettingsService.StatementsOf(s),
            Settings.LabelSettingsService.Of(s),
            Settings.ProductSettingsService.BarcodesOf(s),
            Settings.ProductSettingsService.ItemDefaultsOf(s),
            Settings.ProductSettingsService.ExpiryOf(s),
            Settings.BuyingSettingsService.BuyingOf(s),
            Settings.BuyingSettingsService.PurchaseNumbersOf(s),
            Settings.BuyingSettingsService.TransfersOf(s),
            Settings.BusinessSettingsService.BusinessDayOf(s),
            Settings.BusinessSettingsService.DocumentsOf(s),
            Settings.BusinessSettingsService.OpeningHoursOf(s),
            Settings.SignInPolicyService.Of(s),
            await PcAccessService.ReadAsync(db, ct),
            Settings.BackupSchedule.Of(s, backupDefaults),
            CloudSyncService.SyncSettingsOf(s, clock.UtcNow),
            Settings.DisplaySettingsService.Of(s),
            Settings.ProductSettingsService.QuickAddOf(s),
            Settings.ProductSettingsService.TaxPricesOf(s),
            await Parties.CustomerGroupService.AllAsync(db, s.TenantId, ct),
            Parties.LatePaymentChargeService.SettingsOf(s),
            Parties.SmsReminderSettingsService.Of(s),
            Restore.RestoreFinishService.NoticeOf(s),
            await db.BillingScales.AsNoTracking().CountAsync(ct));
    }
}
