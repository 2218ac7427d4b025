/*
 * Caches the business-day cutoff in minutes, clamped to 0..720. The value is read on first use
 * from the first store settings row, through a fresh DI scope. Set replaces the cached value, and
 * Forget clears it so that the next read goes to the database again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Settings;

public sealed class BusinessDay(IServiceScopeFactory scopes)
{
    private readonly Lock _gate = new();
    private int? _cutoffMinutes;

    public int CutoffMinutes
    {
        get
        {
            using var _ = _gate.EnterScope();
            // An empty or failed read leaves the cache null, so the next access tries again;
            // meanwhile callers get 0.
            return (_cutoffMinutes ??= Read()) ?? 0;
        }
    }

    public void Set(int minutes)
    {
        using var _ = _gate.EnterScope();
        _cutoffMinutes = Math.Clamp(minutes, 0, 720);
    }

    public void Forget()
    {
        using var _ = _gate.EnterScope();
        _cutoffMinutes = null;
    }

    /// <summary>
    /// Only InvalidOperationException and DbException are swallowed, giving null; any other
    /// exception reaches the caller of CutoffMinutes.
    /// </summary>
    private int? Read()
    {
        try
        {
            using var scope = scopes.CreateScope();
            var db = scope.ServiceProvider.GetRequiredService<IStoreDb>();
            var cutoff = db.StoreSettings.AsNoTracking()
                .Select(s => (int?)s.BusinessDayCutoffMinutes)
                .FirstOrDefault();
            return cutoff is { } value ? Math.Clamp(value, 0, 720) : null;
        }
        catch (Exception e) when (e is InvalidOperationException or System.Data.Common.DbException)
        {
            return null;
        }
    }
}
