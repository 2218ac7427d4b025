/*
 * Immutable record holding one backup file's name, size, creation time and encryption flag.
 */
namespace PriveLio.Contracts.V1;

public sealed record BackupFileDto(string Name, DateTime CreatedAtUtc, long Bytes,
                            bool Encrypted, string? Label, int AuthorityEpoch);
