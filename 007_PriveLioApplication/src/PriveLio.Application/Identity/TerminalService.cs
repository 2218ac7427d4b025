using System.Security.Cryptography;
using PriveLio.Application.Licensing;
using PriveLio.Application.Posting;
using PriveLio.Contracts.Releases;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Identity;

/// <summary>
/// Third-party PCs (tills, waiter serving boards, stock posts) joining or retiring on the shop LAN.
/// The store PC drives it from Devices and Shifts; nobody else talks to it.
///
/// A till's bearer carries no tenant: as everywhere in StoreHost, the signed token is the whole
/// answer to "who is this". Revoking a PC cuts the token and everyone signed in on it at once.
/// </summary>
public sealed class TerminalService(
    IStoreDb db, UnitOfWork uow, Audit audit, TerminalPairingCodes codes,
    ILanEndpoint lan, IClock clock, ILicenceTerms licence)
{
    // A till's session has no expiry: the POS enforces shift deadlines, the bearer lives until
    // the PC is revoked here. `LastSeenAtUtc` moves on every request, but not more than once per
    // this many minutes, so a referenced till's token is not a write per request.
    private static readonly TimeSpan SeenGranularity = TimeSpan.FromMinutes(5);

    /// <summary>
    /// A fresh pairing code to show a cashier, together with everything they need to prove to the
    /// till that the PC answering them is this one.
    /// </summary>
    public async Task<TerminalPairingCodeDto> IssueCodeAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        // A licence that does not allow extra tills stops this here, and no licence reads as
        // the grant for a shop running without plans. Checked where the code is minted, because
        // that is where the till's enrolment begins.
        var grant = await licence.CurrentGrantAsync(ct);
        if (grant is not null && !grant.Allows("lan_tills"))
            throw new DomainException("licence.feature_missing",
                "Your PriveLio plan does not include extra tills on the shop network. " +
                "Choose a plan with them under Plan & billing in PriveLio Cloud, then check the licence again under Sync & FBR.");

        var lanStatus = lan.Status;
        if (!lanStatus.Enabled || lanStatus.Fingerprint is null)
            throw new DomainException("terminals.lan_disabled",
                "This store server does not accept tills from other PCs yet. " +
                "Turn on the LAN listener (Store:Lan:Enabled) and restart the StoreHost.");

        var (code, expiresAtUtc) = codes.Issue();
        return new TerminalPairingCodeDto(code, expiresAtUtc, lanStatus);
    }

    /// <summary>
    /// Enrol with a pairing code. The code is verified first — as a proof of it, never the code
    /// itself — and then consumed, whether the enrolment goes on to succeed or not.
    /// </summary>
    public async Task<EnrollTerminalResponse> EnrollAsync(
        EnrollTerminalRequest r, string fingerprint, CancellationToken ct,
        string? address = null)
    {
        var name = (r.DeviceName ?? string.Empty).Trim();
        if (name.Length is 0 or > 64)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["deviceName"] = "Give this PC a name of up to 64 characters." });
        if (string.IsNullOrWhiteSpace(r.Nonce) || r.Nonce.Length > 128)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["deviceName"] = "Give this PC a name of up to 64 characters." });

        // This PC has already proved what the code is, so the code arrives here and not anywhere
        // it could be overheard. A code that proves nothing is spent on nothing.
        var code = codes.Consume(c => TerminalPairingProof.Matches(
                       TerminalPairingProof.Client(c, fingerprint, r.Nonce), r.Proof)) ??
                   throw new DomainException("terminals.invalid_code",
                       "This code is wrong, expired or already used. Ask the owner for a new code on the store PC.");

        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var device = new Device
        {
            Id = Ids.New(),
            TenantId = settings.TenantId,
            BranchId = settings.BranchId,
            Name = name,
            Kind = DeviceKind.Terminal,
            Status = DeviceStatus.Active,
            EnrolledAtUtc = clock.UtcNow,
            TokenHash = RequestHash.OfText(token),
            // A member PC signs in with a PIN by default: that is what this feature IS.
            PinSignIn = true,
            // What the owner compared with this till's own screen: trust established in
            // person, on the way in
            CertificateFingerprint = fingerprint.ToUpperInvariant(),
            CertificateConfirmedAtUtc = clock.UtcNow,
            // The address it was enrolled from
            LastSeenAddress = address is { Length: > 0 and <= 64 } ? address : null,
        };
        await uow.WriteAsync(() =>
        {
            db.Devices.Add(device);
            audit.Record(null, settings.TenantId, "terminal.enroll", "device",
                device.Id, after: new { device.Name });
            return Task.FromResult(true);
        }, ct);

        var tenant = await db.Tenants.AsNoTracking().SingleAsync(t => t.Id == settings.TenantId, ct);
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == settings.BranchId, ct);

        return new EnrollTerminalResponse(device.Id, token,
            TerminalPairingProof.Server(code, fingerprint, r.Nonce, device.Id), tenant.Name, branch.Code);
    }

    /// <summary>
    /// The third-party PCs enrolled at this branch, for the Devices and Shifts screen. The
    /// certificate is part of the answer because that screen is where a PIN gets switched on —
    /// the store PC's PIN staying off is an answer the confirm tells plainly.
    /// </summary>
    public async Task<TerminalsDto> ListAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");

        // Everything on the shop network — a waiter's serving board is a logon, not
        // a second PC
        var devices = await db.Devices.AsNoTracking()
            .Where(d => d.Kind == DeviceKind.Terminal && d.BranchId == actor.BranchId)
            .ToListAsync(ct);

        // The store PC itself has a row of its own; it is reported apart from the tills,
        // with whether it signs in with a PIN.
        var storePcId = await db.StoreSettings.AsNoTracking()
            .Select(s => s.StoreHostDeviceId).SingleAsync(ct);
        var storePc = await db.Devices.AsNoTracking().SingleOrDefaultAsync(d => d.Id == storePcId, ct);

        var certificates = lan.Certificates;
        return new TerminalsDto(lan.Status,
            devices.OrderBy(d => d.Status).ThenBy(d => d.Name)
                .Select(d => new TerminalDto(d.Id, d.Name,
                    d.Status == DeviceStatus.Active ? "active" : "revoked", d.EnrolledAtUtc, d.LastSeenAtUtc,
                    d.Status == DeviceStatus.Active && d.PinSignIn,
                    // What this till reported at its last contact — the owner's only view of
                    // a back office PC's build
                    d.AppVersion,
                    // A revoked PC is off the network for good: leave the answer in its
                    // audit rows and say nothing about one that can never be asked
                    d.Status == DeviceStatus.Active
                        ? CertificateState(d.CertificateFingerprint, certificates) : null))
                .ToList(),
            storePc?.Id, storePc?.PinSignIn ?? false, certificates, UpdateOptions.BuildVersion);
    }

    /// <summary>
    /// Where a till's copy of this server's certificate stands: nothing when no certificate is
    /// serving, <c>current</c> when it has the fingerprint serving now and no rotation is
    /// announced, <c>not_yet</c> when a next one is announced that it has not confirmed,
    /// <c>knows_next</c> when it already has the one due, and <c>missed</c> when neither
    /// — the alarm: that till cannot find this server when the switch happens.
    /// </summary>
    public static string? CertificateState(string? confirmed, LanCertificatesDto certificates)
    {
        var current = certificates?.Current;
        if (current is null) return null;
        var next = certificates!.Next;
        if (next is not null &&
            string.Equals(confirmed, next.Fingerprint, StringComparison.OrdinalIgnoreCase)) return "knows_next";
        return confirmed is null ||
               string.Equals(confirmed, current.Fingerprint, StringComparison.OrdinalIgnoreCase)
            ? (certificates!.Next is null ? "current" : "not_yet")
            : "missed";
    }

    /// <summary>
    /// The certificates this server would be offering right now.
    /// </summary>
    public LanCertificatesDto Certificates() =>
        lan.Certificates ?? throw new DomainException("terminals.lan_disabled",
            "This store server does not accept tills from other PCs.");

    /// <summary>
    /// A till's announcement that it has this server's next certificate until it is due — or
    /// has had it since before the announcement that named it, as a till being issued one for
    /// the first time does (<see cref="ILanEndpoint.Confirmed"/> decides which). Recorded
    /// against this till: the owner's screen answers per till, and unverified trust only ever
    /// covers the window that's about to close.
    /// </summary>
    public async Task<LanCertificatesDto> ConfirmCertificateAsync(
        Guid deviceId, string? address, AcknowledgeCertificateRequest r, CancellationToken ct)
    {
        var certificates = Certificates();
        var fingerprint = (r.Fingerprint ?? string.Empty).Trim().ToUpperInvariant();
        // The current one counts, not only the next: a till caught by the switch itself fetches
        // the certificates already past the moment and lands on the one now serving. Strict
        // pinning accepts any certificate the server is actually offering, and the owner's
        // screen answers "current" for it — so this answer has to match that one.
        if (!new[] { certificates.Current?.Fingerprint, certificates.Next?.Fingerprint }
                .OfType<string>().Contains(fingerprint, StringComparer.OrdinalIgnoreCase))
            throw new DomainException("terminals.unknown_certificate",
                "That is not a certificate this store server uses or has announced.");

        await uow.WriteAsync(async () =>
        {
            var device = await db.Devices.SingleOrDefaultAsync(
                             d => d.Id == deviceId && d.Kind == DeviceKind.Terminal &&
                                  d.Status == DeviceStatus.Active, ct)
                         ?? throw new NotFoundException("device", deviceId);
            if (device.CertificateFingerprint != fingerprint)
            {
                device.CertificateFingerprint = fingerprint;
                device.CertificateConfirmedAtUtc = clock.UtcNow;
            }
            // Deliberately not audited: a rotation confirms once per active PC, and performing
            // it is what the owner's audit row records. This is the PC attesting about itself.
            return true;
        }, ct);

        lan.Confirmed(address, fingerprint);
        return certificates;
    }

    /// <summary>
    /// Generate the next certificate ahead of the announced switch, so this server starts
    /// advertising it and the owner's screen can answer per till whether it is known. Rotating
    /// again simply replaces a next certificate that would have taken over before the screen
    /// was ever opened.
    /// </summary>
    public async Task<TerminalsDto> RotateCertificateAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("lan.certificate");
        var before = lan.Certificates?.Current?.Fingerprint;
        var after = lan.RotateNow(clock.UtcNow);
        await uow.WriteAsync(() =>
        {
            audit.Record(actor, actor.TenantId, "lan.certificate_rotate", "Branch", actor.BranchId,
                before: new { Fingerprint = before },
                after: new { Fingerprint = after.Next?.Fingerprint, SwitchAtUtc = after.SwitchAtUtc });
            return Task.FromResult(true);
        }, ct);
        return await ListAsync(actor, ct);
    }

    /// <summary>Cut this PC off and sign out everyone who signed in on it.</summary>
    public async Task RevokeAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("store.configure");
        await uow.WriteAsync(async () =>
        {
            // Restricted to tills of this tenant: the store PC's own row is never a BackOffice
            // Device, so it cannot be revoked here.
            var device = await db.Devices.SingleOrDefaultAsync(
                             d => d.Id == id && d.Kind == DeviceKind.Terminal && d.TenantId == actor.TenantId, ct)
                         ?? throw new NotFoundException("device", id);
            if (device.Status == DeviceStatus.Deactivated) return true;

            var now = clock.UtcNow;
            device.Status = DeviceStatus.Deactivated;
            device.RevokedAtUtc = now;
            device.TokenHash = null;

            var sessions = await db.StaffSessions
                .Where(s => s.DeviceId == id && s.RevokedAtUtc == null).ToListAsync(ct);
            foreach (var s in sessions) s.RevokedAtUtc = now;

            audit.Record(actor, actor.TenantId, "terminal.revoke", "device", id,
                before: new { Status = "active" }, after: new { Status = "revoked" });
            return true;
        }, ct);
    }

    /// <summary>
    /// Who a token is, or nobody. An active PC whose last contact is older than
    /// <see cref="SeenGranularity"/>, or whose reported build or address has changed, is
    /// stamped with them: that is the owner's only other view of a member PC's version, and
    /// which subnet it is now on may have changed under it. The stamp rides the read, so a
    /// referenced till stays a till the owner can see.
    /// </summary>
    public async Task<Device?> AuthenticateAsync(
        string? token, CancellationToken ct, string? address = null, string? appVersion = null)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        var hash = RequestHash.OfText(token);
        var device = await db.Devices.AsNoTracking().SingleOrDefaultAsync(
            d => d.TokenHash == hash && d.Kind == DeviceKind.Terminal && d.Status == DeviceStatus.Active, ct);

        // Only what parses as a version is recorded: a till's build string is its own story to
        // tell, and a stamp like "dev" or a path would poison the owner's list
        var version = appVersion is { Length: > 0 and <= 40 } s &&
                      PriveLio.Contracts.Releases.ReleaseVersion.TryParse(s, out var v2)
            ? v2.ToString()
            : null;
        // An empty or overlong address is recorded as nothing
        var where = address is { Length: > 0 and <= 64 } ? address : null;

        if (device is not null &&
            ((device.LastSeenAtUtc is null || clock.UtcNow - device.LastSeenAtUtc > SeenGranularity) ||
             (version is not null && version != device.AppVersion) ||
             (where is not null && where != device.LastSeenAddress)))
            await uow.WriteAsync(async () =>
            {
                var tracked = await db.Devices.SingleAsync(d => d.Id == device.Id, ct);
                tracked.LastSeenAtUtc = clock.UtcNow;
                tracked.AppVersion = version ?? tracked.AppVersion;
                tracked.LastSeenAddress = where ?? tracked.LastSeenAddress;
                return true;
            }, ct);

        return device;
    }
}
