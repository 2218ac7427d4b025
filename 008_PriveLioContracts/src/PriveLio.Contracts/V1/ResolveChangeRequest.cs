namespace PriveLio.Contracts.V1;

/// <summary>Resolve a staged change.</summary>
public sealed record ResolveChangeRequest(string Use);
