/*
 * Keeps each shop PC's sign-in preset (what the device serves: till, back office or both, and
 * which roles may sign in there) and each person's own allow or block rule per PC, plus their
 * only-allowed-PCs flag. Reads start from the single store settings row and the branch's eligible
 * devices from PcsAsync, and Person merges a person's rule rows with the device presets into one
 * card. Both saves check every entry before writing, then inside uow.WriteAsync pass the stored
 * and expected PcAccessVersion to ProductSettingsService.Expect, check the devices again, apply
 * the changes, bump the version, record an audit entry and read the result back. The static
 * helpers decide whether a role or a person may sign in on a device, trim held permissions to what
 * the device serves, and build the refusal; an owner on the store PC passes every one of these
 * checks.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Identity;

/// <summary>
/// Which devices a sign-in may serve, and where each person may sign in: the shop's
/// PC presets, and each person's own choices per PC. A preset chooses what the device
/// serves and, independently, who may sign in there.
/// </summary>
public sealed class PcAccessService(IStoreDb db, UnitOfWork uow, Audit audit)
{
    /// <summary>
    /// On a device whose use is "till", Limit keeps only the held permissions that appear in this
    /// set.
    /// </summary>
    public static readonly IReadOnlySet<string> TillPermissions = new HashSet<string>
    {
        "sale.post", "sale.on_account", "sale.return", "sale.void",
        "sale.price_override", "sale.wholesale", "sale.below_cost",
        "sale.credit_override", "sale.expired_override", "order.cancel",
        "print.reprint", "payment.receive", "shift.operate", "stock.view",
        "profile.password", "crash.report", "catalog.quick_add"
    };

    /// <summary>
    /// On a device whose use is "office", Limit removes these permissions and keeps everything else
    /// held.
    /// </summary>
    public static readonly IReadOnlySet<string> BillingPermissions = new HashSet<string>
    {
        "sale.post", "shift.operate"
    };

    /// <summary>The settings screen: the PC presets and who works on them.</summary>
    public async Task<PcAccessSettingsDto> GetAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return await ReadAsync(db, ct);
    }

    /// <summary>
    /// The shop's PC presets, with every person who has rules of their own.
    /// </summary>
    public static async Task<PcAccessSettingsDto> ReadAsync(IStoreDb db, CancellationToken ct)
    {
        // SingleAsync throws unless exactly one settings row is visible, so every read and save
        // depends on that row existing.
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var devices = await PcsAsync(db, s, ct);
        var rules = await db.StaffPcRules.AsNoTracking().ToListAsync(ct);
        // Rule rows are loaded without a tenant filter; Person later picks each person's own rows
        // by staff id.
        var withRules = rules.Select(r => r.StaffId).ToHashSet();
        // Staff are narrowed to the tenant in the query, then in memory to those with the
        // only-allowed flag or at least one rule row, ordered by display name, and finally to
        // cards reporting HasRules.
        var people = (await db.Staff.AsNoTracking().Where(x => x.TenantId == s.TenantId).ToListAsync(ct))
            .Where(x => x.OnlyAllowedPcs || withRules.Contains(x.Id))
            .OrderBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .Select(x => Person(x, devices, s.StoreHostDeviceId, rules, s.PcAccessVersion))
            .Where(p => p.HasRules).ToList();
        // The version is returned so the client can send it back as ExpectedVersion on its next
        // save.
        return new PcAccessSettingsDto(
            [..devices.Select(d => ToDto(d, s.StoreHostDeviceId))], s.PcAccessVersion, people);
    }

    /// <summary>The devices of the shop's branch worth presetting: the store PC and any till paired to use.</summary>
    private static async Task<List<Device>> PcsAsync(IStoreDb db, StoreSettings s, CancellationToken ct)
        => (await db.Devices.AsNoTracking()
                .Where(d => d.BranchId == s.BranchId && d.Status == DeviceStatus.Active
                            && (d.Id == s.StoreHostDeviceId || d.Kind == DeviceKind.Terminal))
                .ToListAsync(ct))
            .OrderBy(d => d.Id == s.StoreHostDeviceId ? 0 : 1)
            .ThenBy(d => d.Name, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>One person's PCs and every PC of the shop, for the editor on their card.</summary>
    public async Task<PersonPcRulesDto> PersonAsync(Actor actor, Guid staffId, CancellationToken ct)
    {
        // Reading one card needs only staff.manage, while saving it also needs store.configure.
        actor.Require("staff.manage");
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // A staff id belonging to another tenant gives the same not-found error as an id that does
        // not exist.
        var staff = await db.Staff.AsNoTracking().SingleOrDefaultAsync(x => x.Id == staffId && x.TenantId == actor.TenantId, ct)
                    ?? throw new NotFoundException("Staff member", staffId);
        var rules = await db.StaffPcRules.AsNoTracking().Where(r => r.StaffId == staffId).ToListAsync(ct);
        var devices = await PcsAsync(db, s, ct);
        return Person(staff, devices, s.StoreHostDeviceId, rules, s.PcAccessVersion);
    }

    /// <summary>The editor saves together: <c>ExpectedVersion</c> plus every PC's rule.</summary>
    public async Task<PersonPcRulesDto> SavePersonAsync(Actor actor, Guid staffId, SavePersonPcRulesRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        actor.Require("staff.manage");
        // A missing list counts as empty. An empty list clears the person's rules on every current
        // PC, because each of those rules then has no matching entry in clean.
        var pcs = r.Pcs ?? [];
        var errors = new Dictionary<string, object>();
        var clean = new Dictionary<Guid, string>();
        for (var i = 0; i < pcs.Count; i++)
        {
            // The rule is trimmed and lowercased first, so " Allow " is stored as "allow".
            var rule = (pcs[i].Rule ?? string.Empty).Trim().ToLowerInvariant();
            // Errors are keyed by list index, so the screen can highlight the entry. When a device
            // repeats, the first rule is kept in clean and the later entry is flagged.
            if (!PersonPcRules.All.Contains(rule))
                errors[$"pcs[{i}].rule"] = "Choose as their role allows, allowed here, or blocked here.";
            else if (!clean.TryAdd(pcs[i].DeviceId, rule))
                errors[$"pcs[{i}].deviceId"] = "This PC is listed twice.";
        }
        // Shape errors are thrown before the unit of work starts, so nothing is read from or
        // written to the database for malformed input.
        if (errors.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            ProductSettingsService.Expect(s.PcAccessVersion, r.ExpectedVersion);
            var staff = await db.Staff.SingleOrDefaultAsync(x => x.Id == staffId && x.TenantId == actor.TenantId, ct)
                        ?? throw new NotFoundException("Staff member", staffId);
            var devices = await PcsAsync(db, s, ct);
            var known = devices.ToDictionary(d => d.Id);
            for (var i = 0; i < pcs.Count; i++)
            {
                // A device counts as known only if PcsAsync still lists it: active, in this
                // branch, and either the store PC or a terminal.
                if (!known.ContainsKey(pcs[i].DeviceId))
                    errors[$"pcs[{i}].deviceId"] = "This PC is not a PC of this branch any more (a till whose pairing was withdrawn). Reload the page.";
                else if (pcs[i].DeviceId == s.StoreHostDeviceId && staff.Role == StaffRole.Owner
                         && clean[pcs[i].DeviceId] == "block")
                    errors[$"pcs[{i}].rule"] = "Owners always sign in on the store PC, so nobody can be locked out of the shop's settings.";
            }
            if (errors.Count > 0)
                throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
            // These rows are tracked, because the rule changes and removals below are applied to
            // them directly.
            var existing = await db.StaffPcRules.Where(x => x.StaffId == staffId).ToListAsync(ct);
            // The version argument is 0 because only the Summary of this snapshot is used, for the
            // audit record.
            var before = Person(staff, devices, s.StoreHostDeviceId, existing, 0);
            // "role" is stored as the absence of a row, so entries set to "role" and current PCs
            // left out of the request lose their row. Rows for devices that are no longer known
            // are left untouched.
            foreach (var x in existing.Where(x => known.ContainsKey(x.DeviceId) && (!clean.TryGetValue(x.DeviceId, out var rule) || rule == "role")))
                db.StaffPcRules.Remove(x);
            var kept = new List<StaffPcRule>();
            foreach (var (deviceId, rule) in clean.Where(c => c.Value != "role"))
            {
                // An existing row for the device is reused and updated, so each person keeps at
                // most one row per device.
                var x = existing.FirstOrDefault(x => x.DeviceId == deviceId);
                if (x is null)
                {
                    x = new StaffPcRule { TenantId = staff.TenantId, StaffId = staffId, DeviceId = deviceId, Rule = rule };
                    db.StaffPcRules.Add(x);
                }
                x.Rule = rule;
                kept.Add(x);
            }
            // Rows on devices that are no longer known are still in the table, so they are added
            // to kept so that the after snapshot reflects what is stored.
            kept.AddRange(existing.Where(x => !known.ContainsKey(x.DeviceId)));
            // The only-allowed flag is taken from the request on every save, even when no PC
            // entries are sent.
            staff.OnlyAllowedPcs = r.OnlyAllowedPcs;
            var after = Person(staff, devices, s.StoreHostDeviceId, kept, 0);
            // Bumping the shared version makes a save from any editor opened at the old version
            // fail its Expect check.
            s.PcAccessVersion++;
            audit.Record(actor, actor.TenantId, "settings.pc_access", "staff", staff.Id, new { staff.DisplayName, before.Summary }, new { staff.DisplayName, after.Summary });
            return true;
        }, ct);
        // The card is read again after the write, so the caller gets the stored rules and the new
        // version.
        return await PersonAsync(actor, staffId, ct);
    }

    /// <summary>One person's card on the settings screen: their choice for every PC of the shop.</summary>
    public static PersonPcRulesDto Person(Staff staff, IReadOnlyList<Device> devices, Guid storePcId,
        IEnumerable<StaffPcRule> rules, int version)
    {
        // ReadAsync passes every staff member's rules, so rows are filtered to this person here.
        // ToDictionary throws if this person has two rows for one device.
        var byDevice = rules.Where(r => r.StaffId == staff.Id).ToDictionary(r => r.DeviceId, r => r.Rule);
        return new PersonPcRulesDto(
            staff.Id, staff.DisplayName, RoleKey(staff.Role), staff.OnlyAllowedPcs,
            devices.Select(d => {
                var rule = byDevice.GetValueOrDefault(d.Id);
                var isStore = d.Id == storePcId;
                // Any stored value other than "allow" or "block" is shown as "role". Each PC gets
                // two answers: whether the role alone may sign in there, and whether this person
                // may after their own rule.
                return new PersonPcRuleDto(d.Id, d.Name, isStore, rule is "allow" or "block" ? rule : "role",
                    Allows(d, isStore, staff.Role), AllowsPerson(d, isStore, staff, rule));
            }).ToList(), version);
    }

    /// <summary>Where on the shop's PCs each of its staff may sign in, for the settings screen's cards.</summary>
    public static async Task<Dictionary<Guid, string>> SummariesAsync(IStoreDb db, CancellationToken ct)
        => ((await ReadAsync(db, ct)).People ?? []).ToDictionary(p => p.StaffId, p => p.Summary);

    /// <summary>A person's own rule for one device, if any.</summary>
    public static Task<string?> PersonRuleAsync(IStoreDb db, Guid staffId, Guid deviceId, CancellationToken ct)
        => db.StaffPcRules.AsNoTracking()
            .Where(r => r.StaffId == staffId && r.DeviceId == deviceId).Select(r => r.Rule).FirstOrDefaultAsync(ct);

    /// <summary>Whether the person may sign in on the device, from their own choice first.</summary>
    public static bool AllowsPerson(Device device, bool isStorePc, Staff staff, string? rule)
    {
        // This check comes before the rule, so an owner's "block" row cannot lock them out of the
        // store PC.
        if (isStorePc && staff.Role == StaffRole.Owner)
            return true;
        // With no rule, the only-allowed flag decides. For example, rule null and OnlyAllowedPcs
        // true gives false, so such a person signs in only where an explicit "allow" row exists.
        return rule switch { "block" => false, "allow" => true, _ => !staff.OnlyAllowedPcs && Allows(device, isStorePc, staff.Role) };
    }

    /// <summary>The refusal a person who may not sign in here gets, with the setting to change it named in the data.</summary>
    public static DomainException NotHere(Device? device, Staff staff, string? rule)
    {
        // When neither the person's own block nor their only-allowed flag caused the refusal, the
        // role-level message explains it instead.
        if (rule != "block" && !staff.OnlyAllowedPcs)
            return NotHere(device, staff.Role);
        // A device with no name is called "this PC" in the message and in the data.
        var pc = device?.Name is { Length: > 0 } name ? name : "this PC";
        return new DomainException("auth.not_on_this_pc",
            $"{staff.DisplayName} does not sign in on {pc}: the owner chose this for them under Settings › PCs & sign-in. Sign in on another PC, or ask the owner to change it.",
            new Dictionary<string, object> { ["pc"] = pc, ["role"] = RoleKey(staff.Role), ["use"] = Use(device), ["person"] = true });
    }

    /// <summary>Saves the shop's PC presets; <c>ExpectedVersion</c> must be the version it was read at.</summary>
    public async Task<PcAccessSettingsDto> SaveAsync(Actor actor, SavePcAccessRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        actor.Require("staff.manage");
        var pcs = r.Pcs ?? [];
        var errors = new Dictionary<string, object>();
        // Each entry holds the device id, the normalised use, and the roles in canonical order.
        var clean = new List<(Guid IdGuid, string Use, List<string> Roles)>();
        for (var i = 0; i < pcs.Count; i++)
        {
            var use = (pcs[i].Use ?? string.Empty).Trim().ToLowerInvariant();
            // Role names are trimmed, lowercased and de-duplicated, so ["Owner", " owner"] becomes
            // ["owner"].
            var roles = (pcs[i].Roles ?? []).Select(x => (x ?? string.Empty).Trim().ToLowerInvariant()).Distinct().ToList();
            if (!PcUses.All.Contains(use))
                errors[$"pcs[{i}].use"] = "Choose till and back office, till only, or back office only.";
            if (roles.Count == 0)
                errors[$"pcs[{i}].roles"] = "Choose at least one role that may sign in on this PC.";
            else if (roles.FirstOrDefault(x => !StaffRoles.All.Contains(x)) is { } unknown)
                errors[$"pcs[{i}].roles"] = $"\"{unknown}\" is not a role: use owner, manager, cashier, accountant, warehouse or auditor.";
            // The duplicate check runs before this entry is added, so only the second occurrence
            // is flagged.
            if (clean.Any(c => c.IdGuid == pcs[i].DeviceId))
                errors[$"pcs[{i}].deviceId"] = "This PC is listed twice.";
            // Roles are rewritten in StaffRoles.All order, so the same choice is always stored as
            // the same comma list, whatever order it was sent in.
            clean.Add((pcs[i].DeviceId, use, StaffRoles.All.Where(roles.Contains).ToList()));
        }
        if (errors.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            ProductSettingsService.Expect(s.PcAccessVersion, r.ExpectedVersion);
            var ids = clean.Select(c => c.IdGuid).ToList();
            // Devices are loaded tracked and limited to this branch, so the assignments below are
            // the changes that get saved.
            var devices = await db.Devices.Where(d => ids.Contains(d.Id) && d.BranchId == s.BranchId).ToDictionaryAsync(d => d.Id, ct);
            // This repeats the PcsAsync eligibility test, because a device can be deactivated or
            // moved between the read and the save.
            for (var i = 0; i < clean.Count; i++)
                if (!devices.TryGetValue(clean[i].IdGuid, out var d) || d.Status != DeviceStatus.Active
                    || (d.Id != s.StoreHostDeviceId && d.Kind != DeviceKind.Terminal))
                    errors[$"pcs[{i}].deviceId"] = "This PC is not a PC of this branch any more (a till whose pairing was withdrawn). Reload the page.";
                else if (d.Id == s.StoreHostDeviceId && !clean[i].Roles.Contains("owner"))
                    errors[$"pcs[{i}].roles"] = "Owners always sign in on the store PC, so nobody can be locked out of the shop's settings.";
            if (errors.Count > 0)
                throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
            var changed = new List<object>();
            var changedTo = new List<object>();
            foreach (var (deviceId, use, roles) in clean)
            {
                var d = devices[deviceId];
                var before = ToDto(d, s.StoreHostDeviceId);
                d.PcUse = use;
                // Choosing every role is stored as null, which Roles reads back as all roles, so
                // that setting is stored the same way as a device never restricted.
                d.SignInRoles = roles.Count == StaffRoles.All.Count ? null : string.Join(',', roles);
                var after = ToDto(d, s.StoreHostDeviceId);
                // Before and after are compared through ToDto, so only devices whose normalised
                // use or role list really changed are audited.
                if (before.Use != after.Use || !before.Roles.SequenceEqual(after.Roles))
                {
                    changed.Add(new { before.Name, before.Use, Roles = string.Join(", ", before.Roles) });
                    changedTo.Add(new { after.Name, after.Use, Roles = string.Join(", ", after.Roles) });
                }
            }
            s.PcAccessVersion++;
            // The audit entry is keyed to the store settings entity by tenant id and lists only
            // the changed devices.
            audit.Record(actor, actor.TenantId, "settings.pc_access", "store_settings", s.TenantId, new { Devices = changed }, new { Devices = changedTo });
            return true;
        }, ct);
        return await GetAsync(actor, ct);
    }

    /// <summary>A device's presets as it is shown (and saved) anywhere.</summary>
    public static PcAccessDto ToDto(Device d, Guid storePcId)
        => new(d.Id, d.Name, d.Id == storePcId, Use(d), Roles(d), d.LastSeenAtUtc);

    /// <summary>The device asked for, or the store PC when none is given, and whether it is the store PC.</summary>
    public static async Task<(Device Device, bool IsStorePc)> DeviceAsync(IStoreDb db, StoreSettings s, Guid? deviceId, CancellationToken ct)
    {
        // With no device id given, the store host device is looked up, and the flag is then true.
        var id = deviceId ?? s.StoreHostDeviceId;
        var d = await db.Devices.AsNoTracking().SingleOrDefaultAsync(x => x.Id == id, ct);
        return (d!, id == s.StoreHostDeviceId);
    }

    /// <summary>
    /// The owner-on-store-PC exception comes first; otherwise the role's key must appear in the
    /// device's role list, which is every role when none was chosen.
    /// </summary>
    public static bool Allows(Device device, bool isStorePc, StaffRole role)
        => (isStorePc && role == StaffRole.Owner) || Roles(device).Contains(RoleKey(role));

    /// <summary>What a device lets a person do, of what their role may do.</summary>
    public static IReadOnlySet<string> Limit(IReadOnlySet<string> held, Device device, bool isStorePc, StaffRole role)
    {
        // An owner on the store PC keeps every permission held, whatever use that PC is set to.
        if (isStorePc && role == StaffRole.Owner)
            return held;
        // For example, held {"sale.post", "store.configure"} becomes {"sale.post"} on a till,
        // {"store.configure"} on an office device, and stays unchanged on a device that serves
        // both.
        IReadOnlySet<string> allowed = Use(device) switch
        {
            "till" => held.Where(TillPermissions.Contains).ToHashSet(),
            "office" => held.Where(p => !BillingPermissions.Contains(p)).ToHashSet(),
            _ => held
        };
        return allowed;
    }

    public static DomainException NotHere(Device? device, StaffRole role)
    {
        var pc = device?.Name is { Length: > 0 } name ? name : "this PC";
        return new DomainException(
            "auth.not_on_this_pc",
            $"{StaffRoles.Label(RoleKey(role))} do not sign in on {pc} ({PcUses.Label(Use(device)).ToLowerInvariant()}). Sign in on another PC, or ask the owner " +
            "to change it under Settings › PCs & sign-in.",
            new Dictionary<string, object> { ["pc"] = pc, ["role"] = RoleKey(role), ["use"] = Use(device) });
    }

    /// <summary>
    /// The enum name lowercased, for example Owner gives "owner", which is the key used in stored
    /// role lists and error data.
    /// </summary>
    public static string RoleKey(StaffRole role)
        => role.ToString().ToLowerInvariant();

    /// <summary>
    /// A missing device or an unknown stored use counts as "till_and_office", so a device never
    /// given a use serves both.
    /// </summary>
    public static string Use(Device? d)
        => d is not null && PcUses.All.Contains(d.PcUse) ? d.PcUse : "till_and_office";

    public static IReadOnlyList<string> Roles(Device? d)
    {
        // The stored comma list is split, with blank entries dropped and entries trimmed and
        // lowercased, so "Manager, owner" gives {"manager", "owner"}.
        var chosen = d?.SignInRoles is { Length: > 0 } raw
            ? raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(x => x.ToLowerInvariant()).ToHashSet()
            : null;
        // Names are returned in StaffRoles.All order with unknown names dropped; if nothing valid
        // remains, or nothing was stored, all roles are allowed.
        var roles = chosen is null ? null : StaffRoles.All.Where(chosen.Contains).ToList();
        return roles is { Count: > 0 } ? roles : StaffRoles.All;
    }
}
