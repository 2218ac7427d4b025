using System.Globalization;
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Parties;

/// <summary>Wakes the SMS worker when reminders are queued.</summary>
public sealed class SmsSignal
{
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly Lock _lock = new();

    public void Queued()
    {
        using var _ = _lock.EnterScope();
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) => _wake.WaitAsync(timeout, ct);
}

/// <summary>SMS settings held by the host (none are read yet; the shop's own live in StoreSettings).</summary>
public sealed class SmsOptions;

/// <summary>A Pakistani mobile number as SendPK takes it (923001234567), and amounts as a reminder prints them.</summary>
public static class PakistaniMobile
{
    public static string? ForSms(string? phone)
        => WalkInBuyer.NormalizePhone(phone) is { } local ? "92" + local[1..].Replace("-", string.Empty, StringComparison.Ordinal) : null;

    public static string? Problem(string? phone)
        => string.IsNullOrWhiteSpace(phone) ? "has no mobile number"
            : ForSms(phone) is null ? "has no Pakistani mobile number (03xx-xxxxxxx)" : null;

    public static string Amount(decimal amount) => amount.ToString("#,0.##", CultureInfo.InvariantCulture);
}
