namespace PriveLio.Contracts.V1;

// Story 2-3 — counters (cash points) management contracts.

/// <summary>GET /v1/counters row. IsActive (not IsPrimary — design-system §8B).</summary>
public sealed record CounterDetailDto(Guid Id, string Code, string Name, bool IsActive, bool HasOpenShift);

public sealed record AddCounterRequest(string Name);

public sealed record UpdateCounterRequest(string Name, bool IsActive);
