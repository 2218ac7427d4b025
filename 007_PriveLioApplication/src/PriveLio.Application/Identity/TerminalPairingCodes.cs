using PriveLio.Domain.Common;

namespace PriveLio.Application.Identity;

/// <summary>
/// A short code the store server displays so a brand-new terminal can prove it is standing
/// in front of that server's own screen, rather than being pointed at one on the same network.
///
/// Several codes may be outstanding at once, each short-lived. 15 minutes is long enough to
/// fetch a terminal off the shelf and point it at the server, short enough that a code left
/// on a receipt stops being one.
/// </summary>
public sealed class TerminalPairingCodes(PriveLio.Domain.Common.IClock clock)
{
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(15);

    /// <summary>
    /// After this many wrong codes in a row every outstanding code is discarded, so
    /// someone cannot keep entering codes until one lands. The code is ten characters
    /// over 32, so guessing within the limit is hopeless, while an owner who mis-keys
    /// one can simply issue a new code.
    /// </summary>
    private const int MaxFailures = 10;

    /// <summary>
    /// Uppercase, no I/O/0/1 — it is read off one screen and typed into another, where
    /// those characters are exactly the ambiguous ones.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private readonly Lock _lock = new();
    // Every outstanding code is kept, not just the newest: an owner addressing more than
    // one terminal is a live case, and holding only the latest would silently invalidate
    // the others the moment a second appeared.
    private readonly List<(string Code, DateTime ExpiresAtUtc)> _pending = [];
    private int _failures;

    /// <summary>Yields a fresh, formatted code (grouped for legibility) and when it lapses.</summary>
    public (string Code, DateTime ExpiresAtUtc) Issue()
    {
        // Ten characters, shown as two groups of five.
        var raw = new char[10];
        for (var i = 0; i < raw.Length; i++) raw[i] = Alphabet[System.Security.Cryptography.RandomNumberGenerator.GetInt32(Alphabet.Length)];
        var code = new string(raw);
        var expiresAt = clock.UtcNow + Lifetime;
        lock (_lock)
        {
            _pending.RemoveAll(p => p.ExpiresAtUtc <= clock.UtcNow);
            _pending.Add((code, expiresAt));
        }
        return (code[..5] + "-" + code[5..], expiresAt);
    }

    /// <summary>
    /// Redeems the first outstanding code that <paramref name="provenBy"/> accepts and
    /// removes exactly that one — so another terminal's code, issued at the same time, is
    /// undisturbed. Returns the code that was consumed, or null if none matched (expired,
    /// already redeemed, or never issued).
    /// </summary>
    public string? Consume(Func<string, bool> provenBy)
    {
        lock (_lock)
        {
            _pending.RemoveAll(p => p.ExpiresAtUtc <= clock.UtcNow);
            var match = _pending.FirstOrDefault(p => provenBy(p.Code));
            if (match.Code is null)
            {
                if (++_failures >= MaxFailures) { _pending.Clear(); _failures = 0; }
                return null;
            }
            _pending.Remove(match);
            _failures = 0;
            return match.Code;
        }
    }
}
