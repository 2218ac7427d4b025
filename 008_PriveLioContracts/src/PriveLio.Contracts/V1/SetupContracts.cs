using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>Request POST /api/store/setup.</summary>
/// <param name="Preset">
/// Optional preset id (e.g. "food.restaurant_weight", "fashion.color"); null when omitted.
/// </param>
public sealed record SetupRequest(
    string BusinessName, string BranchName, string BranchCode,
    string Address, string Phone, string CounterName,
    string OwnerUsername, string OwnerDisplayName, string OwnerPassword,
    string? Preset = null);

/// <summary>GET /api/store/counters satırı.</summary>
public sealed record CounterDto(Guid Id, string Code, string Name);

/// <summary>Cloud synchronisation status.</summary>
public sealed record CloudStatusDto(
    string State, DateTime? LastSyncUtc, int PendingEvents, int DeadLetters,
    string? CloudUrl = null, string? Detail = null,
    bool Paused = false, DateTime? PausedAtUtc = null, string? PausedBy = null,
    DateTime? UnpairedAtUtc = null, ResendStatusDto? Resend = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateTime? PausedUntilUtc = null);

/// <summary>GET /api/fiscal/status.</summary>
public sealed record FiscalStatusDto(string Mode, string Message, string? Environment = null,
    decimal PosFee = 0m, int Waiting = 0);
