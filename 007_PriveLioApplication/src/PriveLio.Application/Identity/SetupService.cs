/*
 * Reports on and performs first-run creation of the store. StatusAsync reads the settings row, if
 * there is one, and returns the tenant name and branch code it points to; otherwise it returns the
 * preset choices. SetupAsync normalizes and validates the request, then enters the posting gate
 * and a database transaction. It checks again that no settings row exists, adds every new entity,
 * saves once and commits. The settings row also marks that setup has finished, so both StatusAsync
 * and that check rely on it.
 */
using System.Text.RegularExpressions;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace PriveLio.Application.Identity;

/// <summary>
/// First-run setup. Creates the single tenant + branch (+ shop location, first counter, the store-host
/// device) with the system account chart and an Owner login — and exactly one transaction — only while the
/// store has *no* settings row. After that first row exists this can never run again.
/// </summary>
public sealed class SetupService
{
    /// <summary>
    /// Codes are upper-cased before matching, so "main" passes as "MAIN", while "M" or "MAINSTORE1"
    /// fail on length.
    /// </summary>
    private static readonly Regex BranchCodePattern = new("^[A-Z0-9]{2,8}$", RegexOptions.Compiled);
    /// <summary>
    /// Matched after trimming and lower-casing, so " Admin.1 " is accepted as "admin.1".
    /// </summary>
    private static readonly Regex UsernamePattern = new("^[a-z0-9._-]{3,32}$", RegexOptions.Compiled);

    private readonly IStoreDb _db;
    private readonly PasswordHasher _hasher;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly PostingGate _gate;

    public SetupService(IStoreDb db, PasswordHasher hasher, Audit audit, IClock clock, PostingGate gate)
    {
        _db = db;
        _hasher = hasher;
        _audit = audit;
        _clock = clock;
        _gate = gate;
    }

    public async Task<SetupStatusDto> StatusAsync(CancellationToken ct)
    {
        // SingleOrDefaultAsync throws if more than one settings row exists, so at most one is
        // expected.
        StoreSettings? settings = await _db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (settings is null)
            return new SetupStatusDto(false, null, null, StorePresetService.Choices());
        Tenant tenant = await _db.Tenants.AsNoTracking().SingleAsync(t => t.Id == settings.TenantId, ct);
        Branch branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == settings.BranchId, ct);
        return new SetupStatusDto(true, tenant.Name, branch.Code, null);
    }

    /// <summary>
    /// tenantId lets the caller fix the tenant id; when it is null, Ids.New() supplies one.
    /// </summary>
    public async Task SetupAsync(SetupRequest r, CancellationToken ct, Guid? tenantId = null)
    {
        string branchCode = (r.BranchCode ?? string.Empty).Trim().ToUpperInvariant();
        string username = (r.OwnerUsername ?? string.Empty).Trim().ToLowerInvariant();

        // Every failing field is collected under its own key, so the caller gets all problems in a
        // single exception rather than one per attempt.
        var errors = new Dictionary<string, object?>();
        if (string.IsNullOrWhiteSpace(r.BusinessName)) errors["businessName"] = "Enter the business name.";
        if (string.IsNullOrWhiteSpace(r.BranchName)) errors["branchName"] = "Enter the branch name.";
        if (!BranchCodePattern.IsMatch(branchCode)) errors["branchCode"] = "Use 2–8 letters or digits, e.g. MAIN.";
        if (string.IsNullOrWhiteSpace(r.CounterName)) errors["counterName"] = "Name the first counter, e.g. Counter 1.";
        if (!UsernamePattern.IsMatch(username)) errors["ownerUsername"] = "Use 3–32 lowercase letters, digits, dot, dash or underscore.";
        if (string.IsNullOrWhiteSpace(r.OwnerDisplayName)) errors["ownerDisplayName"] = "Enter the owner's name.";
        // A null password counts as empty and fails, and so does "abc1234" with seven characters.
        if ((r.OwnerPassword ?? string.Empty).Length < 8) errors["ownerPassword"] = "Use at least 8 characters.";
        // A null preset is allowed and is stored later as "general_store".
        if (r.Preset is not null && !StorePresets.IsKnown(r.Preset))
            errors["preset"] = "Choose kiryana, general store or mini mart.";
        if (errors.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        // Hold the posting gate while the store is built.
        using var _ = await _gate.EnterAsync(ct);
        IDbContextTransaction tx = await _db.Database.BeginTransactionAsync(ct);
        try
        {
            // Checked here, inside the gate and the transaction, because a status read earlier may
            // be stale; a call that arrives after a completed setup gets a conflict instead of a
            // second tenant.
            if (await _db.StoreSettings.AnyAsync(ct))
                throw new ConflictException("setup.already_done", "This store is already set up.");

            // One timestamp is read once and shared, so every row created here carries the same
            // time.
            DateTime now = _clock.UtcNow;
            var tenant = new Tenant { Id = tenantId ?? Ids.New(), Name = r.BusinessName.Trim(), CreatedAtUtc = now };
            var branch = new Branch
            {
                Id = Ids.New(), TenantId = tenant.Id, Code = branchCode, Name = r.BranchName.Trim(),
                Address = r.Address?.Trim(), Phone = r.Phone?.Trim(), CreatedAtUtc = now,
            };
            var location = new Location
                { Id = Ids.New(), TenantId = tenant.Id, BranchId = branch.Id, Code = "SHOP", Name = "Shop floor", Kind = LocationKind.ShopFloor };
            var counter = new Counter
                { Id = Ids.New(), TenantId = tenant.Id, BranchId = branch.Id, Code = "C1", Name = r.CounterName.Trim() };
            var device = new Device
                { Id = Ids.New(), TenantId = tenant.Id, BranchId = branch.Id, Name = Environment.MachineName, Kind = DeviceKind.StoreHost, EnrolledAtUtc = now };

            _db.Tenants.Add(tenant);
            _db.Branches.Add(branch);
            _db.Locations.Add(location);
            _db.Counters.Add(counter);
            _db.Devices.Add(device);
            _db.StoreSettings.Add(new StoreSettings
            {
                TenantId = tenant.Id, BranchId = branch.Id, DefaultLocationId = location.Id,
                StoreHostDeviceId = device.Id, ReceiptHeader = tenant.Name,
                Preset = r.Preset ?? "general_store",
                CreatedAtUtc = now, StockLotsBuiltAtUtc = now,
            });

            // Each chart entry becomes an account for the new tenant, flagged as a system account.
            foreach ((string code, string name, AccountType type) in SystemAccounts.Chart)
                _db.Accounts.Add(new Account
                    { Id = Ids.New(), TenantId = tenant.Id, Code = code, Name = name, Type = type, IsSystem = true });

            // Main money accounts.
            foreach (MoneyAccount moneyAccount in MoneyAccountService.MainAccounts(tenant.Id, now))
                _db.MoneyAccounts.Add(moneyAccount);

            // The owner is stored with only the password hash and gets the Owner role, which makes
            // it the first login for the store.
            var owner = new Staff
            {
                Id = Ids.New(), TenantId = tenant.Id, Username = username,
                DisplayName = r.OwnerDisplayName.Trim(), PasswordHash = _hasher.Hash(r.OwnerPassword),
                PasswordChangedAtUtc = now, Role = StaffRole.Owner, CreatedAtUtc = now,
            };
            _db.Staff.Add(owner);

            // Recorded with no actor, and it goes into the same unit of work as the entities, so
            // the audit entry is saved or lost together with them.
            _audit.Record(actor: null, tenantId: tenant.Id, action: "store.setup", entityType: "tenant", entityId: tenant.Id,
                after: new { storeName = tenant.Name, branchCode = branch.Code, owner = owner.Username });

            // Nothing reaches the database before this single save. If the save or the commit
            // throws, the transaction is disposed without a commit, so no partial store remains.
            await _db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        }
        finally
        {
            // Disposal runs on success and on every exception, including validation-free conflicts
            // raised inside the try.
            await tx.DisposeAsync();
        }
    }
}
