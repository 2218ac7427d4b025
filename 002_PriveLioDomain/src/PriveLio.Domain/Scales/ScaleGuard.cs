namespace PriveLio.Domain.Scales;

/// <summary>One read from a scale. <c>WeightKg</c> may be null when the device sent no weight.</summary>
public sealed record ScaleReading(string? DeviceId, DateTimeOffset CapturedAt, decimal? WeightKg, bool? Stable, bool IsNet, decimal? TareKg, bool Overload, string? Error, string Raw);

/// <summary>Per-device checks applied before a scale weight is taken as an order line.</summary>
public sealed record ScaleGuardOptions(TimeSpan MaxAge, decimal CapacityKg, decimal ResolutionKg, decimal CounterTareKg = 0m, bool SoftwareStability = false, int StableSamples = 3)
{
    public static readonly ScaleGuardOptions Default = new(TimeSpan.FromSeconds(2), 30m, 0.005m);
}

/// <summary>The outcome of <see cref="ScaleGuard.Check"/>. On success <c>NetKg</c> is the net weight to buy; on failure <c>Code</c>/<c>Message</c>.</summary>
public sealed record ScaleCheck(bool Ok, decimal NetKg, string? Code, string? Message)
{
    public static ScaleCheck Fail(string code, string message) => new(false, 0m, code, message);
}

/// <summary>
/// The protocol-free weight-capture checks.
/// <list type="number">
/// <item>no weight / overload / negative never become a line;</item>
/// <item>a "net" weight subtracts no container, a "gross" one subtracts the counter tare;</item>
/// <item>a reading is stable, fresh, and non-zero before it counts.</item>
/// </list>
/// </summary>
public static class ScaleGuard
{
    public static ScaleCheck Check(ScaleReading? reading, DateTimeOffset now, ScaleGuardOptions o, bool softwareStable = false)
    {
        if (reading is null) return ScaleCheck.Fail("scale.no_reading", "No reading from the scale. Check its cable and that it is switched on, or type the weight.");
        if (!string.IsNullOrWhiteSpace(reading.Error)) return ScaleCheck.Fail("scale.error", $"The scale reports: {reading.Error}.");
        if (reading.Overload || reading.WeightKg > o.CapacityKg) return ScaleCheck.Fail("scale.overload", "The scale is overloaded. Take some of the goods off.");
        if (reading.WeightKg is not { } kg) return ScaleCheck.Fail("scale.no_weight", "The scale sent no weight. Weigh again.");
        if (kg < 0) return ScaleCheck.Fail("scale.negative", "The scale shows a negative weight. Empty it, zero it on the scale, and weigh again.");

        bool stable = reading.Stable is { } hardware ? hardware : o.SoftwareStability && softwareStable;

        if (reading.Stable is null && !o.SoftwareStability) return ScaleCheck.Fail("scale.no_stable_flag", "This scale does not say when the weight is steady. Type the weight, or turn on the steady-reading check in its settings.");
        if (!stable) return ScaleCheck.Fail("scale.unstable", "Wait until the weight stops moving.");
        if (now - reading.CapturedAt > o.MaxAge) return ScaleCheck.Fail("scale.stale", "The reading is too old. Weigh again.");

        decimal net = reading.IsNet ? kg : kg - o.CounterTareKg;
        net = o.ResolutionKg > 0 ? Math.Floor(net / o.ResolutionKg) * o.ResolutionKg : net;
        net = Math.Round(net, 3, MidpointRounding.ToZero);
        return net > 0 ? new ScaleCheck(true, net, null, null) : ScaleCheck.Fail("scale.zero", "Nothing on the scale (after the container's weight).");
    }
}

/// <summary>Software-only stability: N repeated samples within the resolution, used with <see cref="ScaleGuardOptions.SoftwareStability"/> and <c>Stable: null</c>.</summary>
public sealed class SoftwareStability(int samples, decimal resolutionKg)
{
    private readonly Queue<decimal> _last = new();
    public bool Stable { get; private set; }

    public void Observe(ScaleReading reading)
    {
        if (reading.WeightKg is not { } kg) { _last.Clear(); Stable = false; return; }
        _last.Enqueue(kg);
        while (_last.Count > samples) _last.Dequeue();
        Stable = _last.Count == samples && _last.Max() - _last.Min() <= resolutionKg;
    }
}

/// <summary>
/// No weight counted twice.
/// <list type="bullet">
/// <item>a second take of the same weight does not put the line on again, however many times the button is pressed;</item>
/// <item>once the goods are off (a zero reading), the next weight counts again, however close it is.</item>
/// </list>
/// </summary>
public sealed class ScaleCapture
{
    private readonly decimal _zeroBandKg;

    public ScaleCapture(decimal zeroBandKg = 0.005m)
    {
        _zeroBandKg = zeroBandKg;
        Armed = true; // nothing has been counted yet, so the first weight counts
    }

    /// <summary>Whether a weight would be new: armed until a weight has been counted, or the goods are taken off the scale.</summary>
    public bool Armed { get; private set; }

    /// <summary>The last weight counted, so a repeat can say so.</summary>
    public decimal? LastKg { get; private set; }

    /// <summary>Watches every reading; an error-free weight within the zero band arms again.</summary>
    public void Observe(ScaleReading reading)
    {
        if (!Armed && reading.WeightKg is { } kg && kg <= _zeroBandKg && reading.Error is null) Armed = true;
    }

    /// <summary>Back to armed.</summary>
    public void Rearm() => Armed = true;

    /// <summary>
    /// <c>ok</c> to put the weight on the bill, with it marked captured; a repeat stops it until the goods are off the scale.
    /// A weight that did not pass the guard is returned as it stands, so the caller shows the reason.
    /// </summary>
    public ScaleCheck Capture(ScaleCheck check)
    {
        if (!check.Ok) return check;
        if (!Armed) return ScaleCheck.Fail("scale.rearm", "This weight is already on the bill. Take the goods off the scale, or press Weigh again for the same weight.");
        Armed = false;
        LastKg = check.NetKg;
        return check;
    }
}
