/*
 * Keeps the store's signed licence grant in the single settings row, verifies it again on every
 * read, and turns it into the status shown to users and the yes/no answer that gates new postings.
 * StatusAsync and CurrentGrantAsync only read the stored row and never call the network.
 * RefreshAsync is the only path that contacts the entitlement client: it writes back the adopted
 * grant, the check time, the last error, cached keys and a clock high-water mark, then re-reads
 * status. StoredGrant checks the stored grant against the keys from Trusted, which come from
 * pinned options or else from keys cached in the settings.
 */
using System.Text.Json;
using PriveLio.Application.Sync;
using PriveLio.Contracts.Releases;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Licensing;

/// <summary>The store entitlement, checked online and obeyed offline.</summary>
public sealed class LicenceService : ILicenceGate, ILicenceTerms
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading; the same options both write
    /// and read the cached key list, so the two sides match.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly IStoreDb db;
    private readonly IEntitlementClient cloud;
    private readonly ISecretProtector secrets;
    private readonly LicensingOptions options;
    private readonly IClock clock;

    public LicenceService(
        IStoreDb db,
        IEntitlementClient cloud,
        ISecretProtector secrets,
        LicensingOptions options,
        IClock clock)
    {
        this.db = db;
        this.cloud = cloud;
        this.secrets = secrets;
        this.options = options;
        this.clock = clock;
    }

    /// <summary>What the UI shows and the posting gate uses. Offline-safe: never phones home.</summary>
    public async Task<LicenceDto> StatusAsync(CancellationToken ct)
    {
        // SingleOrDefaultAsync yields null when no settings row exists, so everything below has to
        // cope with null settings.
        var settings = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        // The unverifiable flag is set only when a stored grant exists but fails verification;
        // grant is then null, and the state is forced to Restricted instead of NotActivated.
        var grant = StoredGrant(settings, out var unverifiable);
        var now = LicencePolicy.EffectiveNow(clock.UtcNow, settings?.LicenceClockHighWaterUtc, grant);
        var state = unverifiable ? LicenceState.Restricted : LicencePolicy.Evaluate(grant, now);
        // Despite its name, months holds whole days left in a trial, rounded up and floored at
        // zero: a PaidUntilUtc 2.3 days ahead gives 3, and a past one gives 0. It is null for
        // non-trials or when PaidUntilUtc is missing.
        var months = grant is { Trial: true, PaidUntilUtc: { } paid }
            ? (int?)Math.Max(0, Math.Ceiling((paid - now).TotalDays))
            : null;
        var perpetual = grant?.IsPerpetual ?? false;
        var instalments = grant?.PaidInInstalments == true ? grant.InstalmentDueUtc : null;
        // Builds the leading sentence. With no plan name it is empty unless perpetual. Otherwise
        // it is the plan title and edition, followed by the instalment due date, then the trial or
        // paid-until date, in that order of priority.
        var run = grant?.PlanName is null
            ? perpetual ? "Lifetime desktop licence: never expires. " : string.Empty
            : perpetual
                ? LicenceNames.PlanTitle(grant.PlanName) + ", lifetime desktop licence: never expires. "
                : LicenceNames.PlanTitle(grant.PlanName) + ", " + (grant.IsOfflineEdition ? "Offline" : "Cloud") + " edition" +
                  (instalments is { } due
                      ? ", paying in instalments: the next part is due on " + clock.CalendarDate(due).ToString("dd-MM-yyyy") + ". "
                      : grant.PaidUntilUtc is { } until
                          ? grant.Trial
                              ? ": free trial until " + clock.CalendarDate(until).ToString("dd-MM-yyyy") + " ("
                                + months + " " + (months == 1 ? "day" : "days") + " left). "
                              : ", paid until " + clock.CalendarDate(until).ToString("dd-MM-yyyy") + ". "
                          : ". ");
        // Add-on state and add-on detail are left out when the stored grant does not verify.
        var addon = unverifiable ? null : grant?.CloudAddonAt(now);
        var detail = unverifiable ? null : LicencePolicy.CloudAddonDetail(grant, now, clock);
        // The first matching arm wins, so perpetual is tested before the offline edition. Grace
        // checks instalments first, then a paid period or trial that ended on or after
        // PaidUntilUtc, then the generic case. The discard arm covers Restricted and any other
        // state.
        var text = unverifiable
            ? "The licence kept on this PC no longer verifies. New sales and purchases stop until the store reconnects to PriveLio Cloud for a new one."
            : state switch
        {
            LicenceState.NotActivated => settings?.IsPaired == true
                ? "No licence received from PriveLio Cloud yet. Nothing is restricted meanwhile."
                : "Not activated: this store is not connected to PriveLio Cloud. Nothing is restricted.",
            LicenceState.Active when perpetual => run + "This PC keeps selling for good, with or without internet, and checks the licence whenever it is online.",
            LicenceState.Active when grant!.IsOfflineEdition => run + "It keeps working without internet until then, and checks the licence whenever the PC is online.",
            LicenceState.Active => run + $"Licensed until {clock.CalendarDate(grant!.ExpiresAtUtc):dd-MM-yyyy}; renewed automatically while connected.",
            LicenceState.Grace when instalments is not null =>
                run + $"Pay it under Plan & billing in PriveLio Cloud before {clock.CalendarDate(grant!.ExpiresAtUtc.AddDays(grant.GraceDays)):dd-MM-yyyy} to keep selling.",
            LicenceState.Grace when grant!.PaidUntilUtc is { } spanUntil && grant.ExpiresAtUtc >= spanUntil =>
                run + (grant.Trial ? "The free trial" : "The paid period") + $" ended on {clock.CalendarDate(grant.ExpiresAtUtc):dd-MM-yyyy}. "
                + $"Choose a plan under Plan & billing in PriveLio Cloud before {clock.CalendarDate(grant.ExpiresAtUtc.AddDays(grant.GraceDays)):dd-MM-yyyy} to keep selling.",
            LicenceState.Grace => run + $"The licence expired on {clock.CalendarDate(grant!.ExpiresAtUtc):dd-MM-yyyy}. "
                + $"Connect to PriveLio Cloud before {clock.CalendarDate(grant.ExpiresAtUtc.AddDays(grant.GraceDays)):dd-MM-yyyy} to keep selling.",
            LicenceState.Suspended => "The licence is suspended by PriveLio. Records stay readable and money owed can be received; new sales and purchases are stopped.",
            _ => instalments is not null
                ? run + "Records, reports and exports stay available and money owed can be received; new sales and purchases start again once the part is paid under Plan & billing in PriveLio Cloud and this PC checks its licence again."
                : grant?.PaidUntilUtc is { } paidUntil && grant.ExpiresAtUtc >= paidUntil
                    ? run + "It ran out. Records stay readable and money owed can be received; new sales and purchases stop until a plan is paid for under Plan & billing in PriveLio Cloud and this PC checks its licence again."
                    : "The licence ran out. Records stay readable and money owed can be received; new sales and purchases stop until the store reconnects to PriveLio Cloud.",
        };
        // The add-on detail is appended after the state message; care detail follows only for a
        // verifiable grant.
        if (detail is not null)
        {
            text += " " + detail;
        }
        if (!unverifiable)
        {
            var care = LicencePolicy.CareDetail(grant, now, clock);
            if (care is not null)
            {
                text += " " + care;
            }
        }
        var last = settings?.EntitlementError;
        // A stored check error is shown only outside Active, so it stays hidden while selling
        // works even though it remains saved.
        if (last is not null && state != LicenceState.Active)
        {
            text += " Last check: " + last;
        }
        // Perpetual grants report no expiry, grace end or paid-until dates. Grace end is
        // ExpiresAtUtc plus GraceDays: expiring 10 March with 14 grace days gives 24 March.
        return new LicenceDto(
            state switch
            {
                LicenceState.NotActivated => "not_activated",
                LicenceState.Active => "active",
                LicenceState.Grace => "grace",
                LicenceState.Suspended => "suspended",
                _ => "restricted",
            },
            LicencePolicy.CanPost(state),
            grant?.IssuedAtUtc,
            perpetual ? null : grant?.ExpiresAtUtc,
            perpetual ? null : grant?.ExpiresAtUtc.AddDays(grant.GraceDays),
            grant?.Features ?? Array.Empty<string>(),
            settings?.EntitlementCheckedAtUtc,
            text,
            grant?.Edition,
            grant?.PlanCode,
            grant?.PlanName,
            grant?.Trial ?? false,
            perpetual ? null : grant?.PaidUntilUtc,
            months,
            grant?.Limits?.Branches,
            grant?.CounterLimit,
            grant?.UserLimit,
            grant?.Licence,
            grant?.CloudUntilUtc,
            addon switch { CloudAddonState.Active => "active", CloudAddonState.Grace => "grace", CloudAddonState.Ended => "ended", _ => null },
            grant?.HasCloudAddon == true ? grant.CloudSyncUntilUtc : null,
            grant?.StaffTotal,
            grant?.Limits?.OwnerSeats,
            grant?.CloudPlanName,
            unverifiable ? null : grant?.CareUntilUtc,
            unverifiable ? null : grant?.BackupUntilUtc,
            unverifiable ? null : grant?.BackupOnlyAt(now) switch { CloudAddonState.Active => "active", CloudAddonState.Grace => "grace", CloudAddonState.Ended => "ended", _ => null },
            unverifiable || grant is null ? null : grant.HostedBackupAt(now),
            unverifiable ? null : instalments);
    }

    /// <summary>The most recently verified licence grant, kept on this PC even after it expires.</summary>
    public async Task<GrantPayload?> CurrentGrantAsync(CancellationToken ct)
    {
        var settings = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        // Returns null both when there is no settings row and when the grant fails verification;
        // callers cannot tell the two apart.
        return settings is null ? null : StoredGrant(settings, out _);
    }

    /// <summary>Throws when the licence does not allow new postings.</summary>
    public async Task EnsureCanPostAsync(string what, CancellationToken ct)
    {
        // Reuses StatusAsync, so the exception text carries the same detail shown in the UI,
        // prefixed with the caller's wording.
        var status = await StatusAsync(ct);
        if (!status.CanPost)
        {
            throw new DomainException(
                "licence.restricted",
                $"New {what} are stopped: " + status.Detail,
                new Dictionary<string, object?> { ["state"] = status.State });
        }
    }

    /// <summary>Fetches the signed grant from Cloud and adopts it when newer.</summary>
    public async Task<LicenceDto> RefreshAsync(CancellationToken ct)
    {
        // Tracked and single, unlike the reads; it throws when no settings row exists.
        var settings = await db.StoreSettings.SingleAsync(ct);
        // The high-water mark is raised to the current time first, so it is recorded even when the
        // store is unpaired or the call fails.
        settings.LicenceClockHighWaterUtc = Max(settings.LicenceClockHighWaterUtc, clock.UtcNow);
        if (!settings.IsPaired)
        {
            // An unpaired store saves only the clock mark and reports status without any network
            // call.
            await db.SaveChangesAsync(ct);
            return await StatusAsync(ct);
        }
        var cloudUrl = new Uri(settings.CloudUrl);
        try
        {
            // This depends on a paired store having a protected device token; Unprotect receives
            // it with the null-forgiving operator.
            var signed = await cloud.CurrentGrantAsync(cloudUrl, secrets.Unprotect(settings.DeviceTokenProtected!), ct);
            var trusted = Trusted(settings);
            // Keys are fetched only when nothing is pinned and the grant's key ID is not already
            // cached.
            if (options.PinnedKeys.Count == 0 &&
                trusted.All(k => k.KeyId != signed.KeyId))
            {
                // Unpinned install: trust the keys the Relay currently publishes.
                var fetched = (await cloud.KeysAsync(cloudUrl, ct)).Keys
                    .Where(k => k.Algorithm == "ES256").ToList();
                // Cached keys keep precedence: only ES256 keys whose IDs are new are added. The
                // cache is saved at the end even if verification below throws.
                trusted = trusted.Concat(fetched.Where(f => trusted.All(t => t.KeyId != f.KeyId))).ToList();
                settings.EntitlementKeysJson = JsonSerializer.Serialize(trusted, Json);
            }
            // Verification binds the grant to this tenant, branch and store host device.
            var received = GrantVerifier.Verify(signed, trusted, settings.TenantId, settings.BranchId, settings.StoreHostDeviceId);
            // Passing a null grant means only the clock and the high-water mark decide the
            // comparison time.
            var receivedAt = LicencePolicy.EffectiveNow(clock.UtcNow, settings.LicenceClockHighWaterUtc, null);
            // Allows up to ClockSkew of lead time: ValidFromUtc 10:05 against 10:00 with two
            // minutes of skew is rejected.
            if (received.ValidFromUtc > receivedAt + options.ClockSkew)
            {
                // Signed for a period that has not begun here: this PC's clock is behind the Relay's.
                throw new GrantRejectedException(
                    "licence.not_yet_valid",
                    "The new licence starts later than this PC's clock; the current one is kept. Check the date and time.");
            }
            // The held grant is re-checked against the possibly extended key list.
            var kept = StoredGrant(settings, out var unverifiable);
            // Adopt only when it is at least as new as what we hold.
            if (kept is null || unverifiable || received.IssuedAtUtc >= kept.IssuedAtUtc)
            {
                settings.EntitlementGrantKeyId = signed.KeyId;
                settings.EntitlementGrantPayload = signed.Payload;
                settings.EntitlementGrantSignature = signed.Signature;
                // The clock high-water mark follows the adopted grant's issue time.
                settings.LicenceClockHighWaterUtc = received.IssuedAtUtc;
            }
            // On success the check time and error are updated even when an older received grant
            // was not adopted.
            settings.EntitlementCheckedAtUtc = clock.UtcNow;
            settings.EntitlementError = null;
        }
        catch (GrantRejectedException ex) { settings.EntitlementError = ex.Message; }
        catch (CloudRefusedException ex) when (ex.Status == 401)
        {
            // This filtered catch must come before the general CloudRefusedException catch, or the
            // 401 message would never be used. Exceptions not caught here propagate without
            // saving.
            settings.EntitlementError = "PriveLio Cloud no longer accepts this PC (it was removed in the portal). The licence it holds still counts until it runs out.";
        }
        catch (CloudRefusedException ex) { settings.EntitlementError = ex.Message; }
        catch (CloudUnreachableException ex) { settings.EntitlementError = ex.Message; }
        // Persists the error text, cached keys and clock mark on both the success and the
        // caught-failure paths.
        await db.SaveChangesAsync(ct);
        return await StatusAsync(ct);
    }

    private GrantPayload? StoredGrant(Domain.Store.StoreSettings? settings, out bool unverifiable)
    {
        unverifiable = false;
        // A missing payload, signature or key ID counts as no grant, not as unverifiable.
        if (settings?.EntitlementGrantPayload is null || settings.EntitlementGrantSignature is null || settings.EntitlementGrantKeyId is null)
        {
            return null;
        }
        try
        {
            return GrantVerifier.Verify(
                new SignedGrant(settings.EntitlementGrantKeyId, settings.EntitlementGrantPayload, settings.EntitlementGrantSignature),
                Trusted(settings), settings.TenantId, settings.BranchId, settings.StoreHostDeviceId);
        }
        catch (GrantRejectedException)
        {
            // Any rejection marks the stored grant unverifiable instead of throwing to the caller.
            unverifiable = true;
            return null;
        }
    }

    /// <summary>
    /// Pinned keys take over completely and the cached JSON is ignored. A null or literal-null
    /// cache yields an empty list.
    /// </summary>
    internal List<EntitlementKey> Trusted(Domain.Store.StoreSettings settings)
    {
        if (options.PinnedKeys.Count > 0)
        {
            return options.PinnedKeys;
        }
        var json = settings.EntitlementKeysJson;
        return (json is null ? null : JsonSerializer.Deserialize<List<EntitlementKey>>(json, Json)) ?? new();
    }

    /// <summary>
    /// Returns the later of the two times, treating a null first value as absent.
    /// </summary>
    private static DateTime Max(DateTime? a, DateTime b) => a is { } x && x > b ? x : b;
}
