/*
 * Holds a weighing scale's configuration and sync state as a mutable record. This covers its
 * counter and branch, connection details, label and key layout, and the item number range. It also
 * keeps timestamps and errors from the last contact, collection, key send, clock set and clearing.
 * Version starts at 1 and IsActive defaults to false. The scale is only stored here; talking to it
 * happens outside this class.
 */
namespace PriveLio.Domain.Scales;

public sealed class BillingScale
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public int AmountDecimals { get; set; }
    public Guid? AutoShiftId { get; set; }
    public string BarcodeFlag { get; set; } = string.Empty;
    public int BaudRate { get; set; }
    public Guid BranchId { get; set; }
    public bool ClearAfterSave { get; set; }
    public int CollectEveryMinutes { get; set; }
    /// <summary>
    /// ComPort, Host and Connection are nullable while Port and BaudRate are plain ints. Which ones
    /// are used depends on Protocol, outside this class.
    /// </summary>
    public string? ComPort { get; set; }
    public string? Connection { get; set; }
    public Guid CounterId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid CreatedBy { get; set; }
    public string? Host { get; set; }
    public bool IsActive { get; set; }
    public int KeyColumns { get; set; }
    public int KeyCount { get; set; }
    /// <summary>
    /// The Keys fields keep what was sent, with its hash and time, separately from who confirmed it
    /// and when. KeysVersion is an int that starts at 0.
    /// </summary>
    public DateTime? KeysConfirmedAtUtc { get; set; }
    public string? KeysConfirmedBy { get; set; }
    public string? KeysJson { get; set; }
    public DateTime? KeysSentAtUtc { get; set; }
    public string? KeysSentHash { get; set; }
    public int KeysVersion { get; set; }
    public DateTime? LastClearedAtUtc { get; set; }
    public DateTime? LastClockAtUtc { get; set; }
    public DateTime? LastCollectAtUtc { get; set; }
    public int? LastCollectRecords { get; set; }
    public DateTime? LastContactAtUtc { get; set; }
    public string? LastError { get; set; }
    public DateTime? LastErrorAtUtc { get; set; }
    public DateTime? LastItemsAtUtc { get; set; }
    public string? Model { get; set; }
    public string Name { get; set; } = string.Empty;
    public int NameChars { get; set; }
    public int NameLines { get; set; }
    /// <summary>
    /// PluMin and PluMax are stored bounds. Nothing here checks that PluMin is not above PluMax.
    /// </summary>
    public int PluMax { get; set; }
    public int PluMin { get; set; }
    public int Port { get; set; }
    public int PriceDecimals { get; set; }
    public string Protocol { get; set; } = string.Empty;
    /// <summary>
    /// RecordEpoch and RecordsMode are stored as given. Nothing here interprets them.
    /// </summary>
    public int RecordEpoch { get; set; }
    public string RecordsMode { get; set; } = string.Empty;
    public int ScaleNo { get; set; }
    public bool SetClockDaily { get; set; }
    public int ShelfLifeDays { get; set; }
    /// <summary>
    /// TakenOverAtUtc and TakenOverBy stay null until set.
    /// </summary>
    public DateTime? TakenOverAtUtc { get; set; }
    public string? TakenOverBy { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public int Version { get; set; } = 1;
    public string WeightUnit { get; set; } = string.Empty;
}
