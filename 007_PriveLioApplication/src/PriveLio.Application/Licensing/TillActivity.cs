using System.Collections.Concurrent;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Licensing;

// The answer to "can we install without walking away from anyone's cart?".
//
// A till's cart is its "<code>:<number>" tab HEADER. What counts is seeing the HEADER CHANGE between two reads from
// the same source: the first sighting is recorded as a change, a repeat of the same header is not, and a header
// starting with "0:" is recorded without a time until it changes.

public sealed class TillActivity(IClock clock)
{
    private readonly IClock _clock = clock;
    private readonly ConcurrentDictionary<string, (string Header, DateTime ChangedAt)> _carts = new(StringComparer.Ordinal);

    public void Record(string source, string? header)
    {
        // "<code>:<number>" — a heading without a number (or a code) is not a cart, whatever else it says.
        var value = header?.Trim();
        if (value is not { Length: > 2 and <= 24 }
            || value.Count(c => c == ':') != 1
            || !value.Replace(":", string.Empty, StringComparison.Ordinal).All(char.IsAsciiDigit))
        {
            return;
        }

        var now = _clock.UtcNow;
        _carts.AddOrUpdate(source, _ => (value, value.StartsWith("0:", StringComparison.Ordinal) ? DateTime.MinValue : now),
            (_, old) => old.Header == value ? old : (value, now));
    }

    // The latest REAL change anyone reported — entries recorded without a time are kept out.
    public DateTime? LastChangeUtc
        => _carts.Values.Select(v => v.ChangedAt).DefaultIfEmpty(DateTime.MinValue).Max() is var t && t != DateTime.MinValue ? t : null;
}
