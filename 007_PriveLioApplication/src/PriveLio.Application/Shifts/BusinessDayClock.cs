/*
 * Wraps whichever IClock is registered so that business dates honour the cutoff. The instant is
 * moved back by the cutoff minutes before the inner clock turns it into a date, while CalendarDate
 * passes it through unchanged. The registration swaps out the last IClock descriptor for a
 * singleton factory that builds the inner clock from that descriptor and wraps it. A marker
 * records which descriptor was wrapped, so a second call finds the marker and changes nothing.
 */
using Microsoft.Extensions.DependencyInjection;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Settings;

public sealed class BusinessDayClock(IClock inner, BusinessDay day) : IClock
{
    public IClock Inner => inner;
    public DateTime UtcNow => inner.UtcNow;

    public DateOnly BusinessDate(DateTime utc) =>
        inner.BusinessDate(utc.AddMinutes(-day.CutoffMinutes));

    public DateOnly CalendarDate(DateTime utc) => inner.BusinessDate(utc);
}

public static class BusinessDayClockRegistration
{
    public static IServiceCollection AddBusinessDayClock(this IServiceCollection services)
    {
        // The last descriptor for a service type is the one DI resolves, so that is the one
        // replaced.
        var current = services.LastOrDefault(d => d.ServiceType == typeof(IClock));
        if (current is null || services.Any(d =>
                d.ImplementationInstance is Wrapped marker && ReferenceEquals(marker.Descriptor, current)))
        {
            return services;
        }

        services.Remove(current);
        var wrapped = ServiceDescriptor.Singleton<IClock>(sp =>
        {
            // The inner clock comes from the old descriptor's instance, then its factory, and
            // otherwise is built from its implementation type.
            var inner = current.ImplementationInstance as IClock
                ?? (current.ImplementationFactory is { } factory
                    ? (IClock)factory(sp)
                    : (IClock)ActivatorUtilities.CreateInstance(sp, current.ImplementationType!));
            return new BusinessDayClock(inner, sp.GetRequiredService<BusinessDay>());
        });
        services.Add(wrapped);
        // The marker points at the new descriptor; on a repeat call that descriptor is current, so
        // the early return fires.
        services.AddSingleton(new Wrapped(wrapped));
        return services;
    }

    private sealed record Wrapped(ServiceDescriptor Descriptor);
}
