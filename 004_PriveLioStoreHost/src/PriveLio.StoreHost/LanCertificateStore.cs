/*
 * Keeps a self-signed LAN server certificate for StoreHost and rotates it through three slots:
 * current, a pending next and a retired previous. Each slot is persisted as a protected Pfx file,
 * and a JSON plan file holds the switch time and the previous cut-off. Open rebuilds this state
 * from disk; Tick is called periodically to create next, switch to it and later drop previous;
 * RotateNow forces a switch within the hour. Select serves previous only to addresses in the
 * left-behind set, which SetLeftBehind replaces and Confirmed shrinks. One lock guards all mutable
 * state, and every slot or schedule change is followed by Save.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;

namespace PriveLio.StoreHost;

/// <summary>
/// StoreHost の LAN 用自己署名証明書を管理する。
///
/// 証明書は <c>TerminalPairingProof.Fingerprint</c>（cert DER の SHA-256 hex）で識別する。
///
/// 動き:
/// - 通常は current だけを持つ。
/// - 期限まで <see cref="RenewBefore"/> を切ったら next を作り、<see cref="AnnounceFor"/> 後
///   （ただし current 期限の 7 日前まで）に next へ切り替える。
/// - 切り替え後 <see cref="Grace"/> の間は旧 current を previous として残し、置き去りと
///   分かっている端末だけに出す。
/// - 各証明書は Pfx にして <see cref="ISecretProtector"/> で暗号化して保存する。
/// </summary>
internal sealed class LanCertificateStore
{
    /// <summary>
    /// New certificates are valid for 1095 days from creation, with the start backdated one day in
    /// Create.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(1095);
    /// <summary>
    /// Example: a current certificate expiring in 59 days is already inside this 60-day window, so
    /// the next Tick creates next.
    /// </summary>
    public static readonly TimeSpan RenewBefore = TimeSpan.FromDays(60);
    public static readonly TimeSpan AnnounceFor = TimeSpan.FromDays(30);
    /// <summary>
    /// Delay RotateNow gives before the forced switch, instead of the normal AnnounceFor lead time.
    /// </summary>
    public static readonly TimeSpan RotateNowWithin = TimeSpan.FromHours(1);
    public static readonly TimeSpan Grace = TimeSpan.FromDays(30);

    private const string CurrentFile = "lan-certificate.dat";
    private const string NextFile = "lan-certificate-next.dat";
    private const string PreviousFile = "lan-certificate-previous.dat";
    private const string PlanFile = "lan-certificates.json";
    /// <summary>
    /// Web defaults give camelCase property names in the plan file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly string _dir;
    private readonly ISecretProtector _protector;
    /// <summary>
    /// Guards every slot, schedule field and the left-behind set, so Select never sees a
    /// half-finished rotation.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>previous を出す（置き去りと分かっている）端末のアドレス集合。</summary>
    private HashSet<string> _leftBehind = new(StringComparer.Ordinal);
    private Held _current;
    private Held? _next;
    private Held? _previous;
    private DateTime? _switchAt;       // これ以降 next で接続する
    private DateTime? _previousUntil;  // これを過ぎたら previous を畳む

    private LanCertificateStore(string dir, ISecretProtector protector, Held current) =>
        (_dir, _protector, _current) = (dir, protector, current);

    public string CurrentFingerprint { get { lock (_lock) return _current.Fingerprint; } }
    public string? NextFingerprint { get { lock (_lock) return _next?.Fingerprint; } }

    public static LanCertificateStore Open(string dir, ISecretProtector protector, DateTime nowUtc)
    {
        Directory.CreateDirectory(dir);
        var current = Load(Path.Combine(dir, CurrentFile), protector);
        var fresh = current is null;
        current ??= Create(nowUtc);
        var store = new LanCertificateStore(dir, protector, current);

        var plan = File.Exists(Path.Combine(dir, PlanFile))
            ? JsonSerializer.Deserialize<Plan>(File.ReadAllText(Path.Combine(dir, PlanFile)), Json)
            : null;
        plan ??= new Plan(null, null);
        store._next = Load(Path.Combine(dir, NextFile), protector);
        store._previous = Load(Path.Combine(dir, PreviousFile), protector);
        // A stored next is dropped if it is missing, equals current, or has no switch time in the
        // plan, because a next without a schedule would never be switched to.
        if (store._next is null || store._next.Fingerprint == current.Fingerprint || plan.SwitchAtUtc is null)
            store._next = null;
        store._switchAt = store._next is null ? null : plan.SwitchAtUtc;
        // A previous with no stored cut-off gets a fresh Grace period starting now.
        store._previousUntil = store._previous is null ? null : plan.PreviousUntilUtc ?? nowUtc + Grace;

        // Saves when current was just generated or a next file was discarded, so the files on disk
        // match memory; Save deletes the discarded next file.
        if (fresh || (store._next is null && File.Exists(Path.Combine(dir, NextFile))))
            store.Save();
        return store;
    }

    /// <summary>接続元から試す証明書を選ぶ。previous は置き去りと分かっている端末だけに出す。</summary>
    public X509Certificate2 Select(IPAddress? remote, DateTime nowUtc, out string fingerprint)
    {
        lock (_lock)
        {
            Held serve = _current;
            // Previous is chosen only while its cut-off is still ahead and the normalized remote
            // address is in the left-behind set; a null or unnormalizable address always gets
            // current.
            if (_previous is not null && _previousUntil is { } until && nowUtc < until &&
                LanEndpoint.Normalize(remote) is { } address && _leftBehind.Contains(address))
                serve = _previous;
            fingerprint = serve.Fingerprint;
            return serve.Certificate;
        }
    }

    public LanCertificatesDto Describe()
    {
        lock (_lock) return new LanCertificatesDto(_current.Dto, _next?.Dto, _switchAt, _previous?.Dto, _previousUntil);
    }

    /// <summary>期限監視から定期的に呼ぶ。変化した内容を返す。</summary>
    public LanCertificateChange Tick(DateTime nowUtc, bool everyTillHasNext)
    {
        lock (_lock)
        {
            // Flags can combine: one call may report Announced together with PreviousDropped.
            var moved = LanCertificateChange.None;
            // 期限が RenewBefore を切ったら next を作り、AnnounceFor 後
            // （ただし current 期限の 7 日前まで）に切り替える。
            if (_next is null && _current.Certificate.NotAfter.ToUniversalTime() - nowUtc < RenewBefore)
            {
                _next = Create(nowUtc);
                var switchAt = _current.Certificate.NotAfter.ToUniversalTime() - TimeSpan.FromDays(7);
                // Example: if current expires in 59 days, expiry minus 7 days is now+52d, which is
                // later than now+30d, so the switch is at now+30d. If it expires in 20 days, the
                // switch is at now+13d; if it expires in 5 days, the switch is now.
                _switchAt = switchAt < nowUtc + AnnounceFor ? (switchAt > nowUtc ? switchAt : nowUtc) : nowUtc + AnnounceFor;
                moved |= LanCertificateChange.Announced;
                Save();
            }
            else if (_next is not null && ((_switchAt is { } at && nowUtc >= at) || everyTillHasNext))
            {
                // 旧 previous を破棄し、旧 current を previous として Grace の間残す。
                _previous?.Certificate.Dispose();
                _previous = _current;
                // Because the cut-off lands Grace ahead, the drop check below cannot also fire on
                // this same call.
                _previousUntil = nowUtc + Grace;
                _current = _next;
                _next = null;
                _switchAt = null;
                moved |= LanCertificateChange.Switched;
                Save();
            }
            // Once the grace period ends, previous is no longer served, and the left-behind set is
            // emptied because it has no use without previous.
            if (_previous is not null && _previousUntil is { } until && nowUtc >= until)
            {
                _previous = null;
                _previousUntil = null;
                _leftBehind.Clear();
                moved |= LanCertificateChange.PreviousDropped;
                Save();
            }
            return moved;
        }
    }

    /// <summary>新しい next をすぐ作り、<see cref="RotateNowWithin"/> 後に切り替える。</summary>
    public LanCertificatesDto RotateNow(DateTime nowUtc)
    {
        lock (_lock)
        {
            // Replaces any pending next and its schedule.
            _next = Create(nowUtc);
            _switchAt = nowUtc + RotateNowWithin;
            Save();
        }
        // Describe takes the lock itself, so it is called after the lock has been released.
        return Describe();
    }

    /// <summary>previous を出す端末のアドレスを設定する。</summary>
    public void SetLeftBehind(IEnumerable<string> addresses)
    {
        // Replaces the whole set; addresses are compared ordinally, so callers must pass them in
        // the same form that Normalize produces.
        lock (_lock) _leftBehind = new HashSet<string>(addresses, StringComparer.Ordinal);
    }

    /// <summary>端末が current の fingerprint を確認したら、置き去り集合から外す。</summary>
    public void Confirmed(string? address, string fingerprint)
    {
        if (address is null) return;
        lock (_lock)
        {
            // Fingerprints are compared case-insensitively, so upper- and lower-case hex both
            // match.
            if (string.Equals(fingerprint, _current.Fingerprint, StringComparison.OrdinalIgnoreCase))
                _leftBehind.Remove(address);
        }
    }

    private static Held Create(DateTime nowUtc)
    {
        using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var name = new X500DistinguishedName($"CN=PriveLio StoreHost {Environment.MachineName}");
        var request = new CertificateRequest(name, ec, HashAlgorithmName.SHA256);
        // Critical basic constraints mark the certificate as not a CA.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
        // The OID is TLS server authentication.
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName(Environment.MachineName);
        san.AddIpAddress(IPAddress.Loopback);
        var issuedAt = nowUtc;
        request.CertificateExtensions.Add(san.Build(false));
        // NotBefore is backdated one day so that peers whose clocks run slightly behind still
        // accept the certificate.
        using var created = request.CreateSelfSigned(
            new DateTimeOffset(issuedAt.AddDays(-1)), new DateTimeOffset(issuedAt + Lifetime));
        // 作成した証明書は Pfx に書き出して読み直し、その bytes を保存用に持つ。
        var bytes = created.Export(X509ContentType.Pfx);
        // The reloaded certificate is what gets served, and the same Pfx bytes are what Save
        // writes out.
        var cert = X509CertificateLoader.LoadPkcs12(bytes, null, X509KeyStorageFlags.DefaultKeySet);
        return new Held(cert, TerminalPairingProof.Fingerprint(cert.RawData), bytes);
    }

    private static Held? Load(string path, ISecretProtector protector)
    {
        if (!File.Exists(path)) return null;
        // The file holds protector-wrapped Base64 of the Pfx, the inverse of Write; the
        // fingerprint is recomputed from the DER rather than stored.
        var bytes = Convert.FromBase64String(protector.Unprotect(File.ReadAllText(path)));
        var cert = X509CertificateLoader.LoadPkcs12(bytes, null, X509KeyStorageFlags.DefaultKeySet);
        return new Held(cert, TerminalPairingProof.Fingerprint(cert.RawData), bytes);
    }

    private void Save()
    {
        // Each slot file is written through a temporary file and a move; the plan is written last.
        Write(PreviousFile, _previous);
        Write(CurrentFile, _current);
        Write(NextFile, _next);
        var planPath = Path.Combine(_dir, PlanFile);
        File.WriteAllText(planPath + ".tmp", JsonSerializer.Serialize(new Plan(_switchAt, _previousUntil), Json));
        File.Move(planPath + ".tmp", planPath, overwrite: true);
    }

    private void Write(string name, Held? held)
    {
        var path = Path.Combine(_dir, name);
        if (held is null)
        {
            // An empty slot deletes its file, so Open later reads that slot as null.
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, _protector.Protect(Convert.ToBase64String(held.Pfx)));
        File.Move(tmp, path, overwrite: true);
    }

    private sealed record Held(X509Certificate2 Certificate, string Fingerprint, byte[] Pfx)
    {
        /// <summary>
        /// Validity times are converted to UTC for the DTO.
        /// </summary>
        public LanCertificateDto Dto => new(Fingerprint, Certificate.NotBefore.ToUniversalTime(), Certificate.NotAfter.ToUniversalTime());
    }

    /// <summary>
    /// Persisted as the plan file; Open reads it back and treats a missing file as both values
    /// null.
    /// </summary>
    private sealed record Plan(DateTime? SwitchAtUtc, DateTime? PreviousUntilUtc);
}

/// <summary>What one <see cref="LanCertificateStore.Tick"/> changed.</summary>
[Flags]
public enum LanCertificateChange
{
    None = 0,
    Announced = 1,
    Switched = 2,
    PreviousDropped = 4,
}
