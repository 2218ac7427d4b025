using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PriveLio.Infrastructure.Backups;

/// <summary>
/// An encrypted backup (.mpbak): "MPBAK1\n", the length of the header, the header as JSON, then the database in
/// chunks sealed with AES-GCM under a key derived from the backup password (PBKDF2-SHA256). Each chunk's nonce is the
/// header's prefix and the chunk number; the header is bound to every chunk.
/// </summary>
public static class BackupFile
{
    private static readonly byte[] Magic = Encoding.ASCII.GetBytes("MPBAK1\n");
    private const int TagSize = 16;
    private const int DefaultChunk = 1024 * 1024;

    public static byte[] NewSalt() => RandomNumberGenerator.GetBytes(16);

    public static byte[] DeriveKey(string password, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);

    public static async Task<string> HashFileAsync(string path, CancellationToken ct)
    {
        await using var file = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct));
    }

    public static async Task WriteAsync(string plainPath, string path, byte[] key, BackupHeader header, CancellationToken ct)
    {
        header = header with
        {
            PlainLength = new FileInfo(plainPath).Length,
            PlainSha256 = await HashFileAsync(plainPath, ct),
            Kdf = "PBKDF2-SHA256",
            NoncePrefix = Convert.ToBase64String(RandomNumberGenerator.GetBytes(4)),
            ChunkSize = DefaultChunk,
        };
        byte[] headerBytes = JsonSerializer.SerializeToUtf8Bytes(header);
        byte[] prefix = Convert.FromBase64String(header.NoncePrefix);

        await using var input = File.OpenRead(plainPath);
        await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        await output.WriteAsync(Magic, ct);
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, headerBytes.Length);
        await output.WriteAsync(length, ct);
        await output.WriteAsync(headerBytes, ct);

        using var aes = new AesGcm(key, TagSize);
        var plain = new byte[header.ChunkSize];
        var sealedChunk = new byte[header.ChunkSize];
        var tag = new byte[TagSize];
        for (long index = 0, left = header.PlainLength; index == 0 || left > 0; index++)
        {
            int size = (int)Math.Min(left, header.ChunkSize);
            await input.ReadExactlyAsync(plain.AsMemory(0, size), ct);
            aes.Encrypt(Nonce(prefix, index), plain.AsSpan(0, size), sealedChunk.AsSpan(0, size), tag, headerBytes);
            await output.WriteAsync(sealedChunk.AsMemory(0, size), ct);
            await output.WriteAsync(tag, ct);
            left -= size;
        }
        CryptographicOperations.ZeroMemory(plain);
    }

    public static async Task<BackupHeader> ReadHeaderAsync(string path, CancellationToken ct)
    {
        await using var input = File.OpenRead(path);
        return (await ReadHeaderAsync(input, ct)).Header;
    }

    /// <summary>Unwraps a backup with its password into a plain database file.</summary>
    public static async Task<BackupHeader> DecryptAsync(string path, string password, string outputPath, CancellationToken ct)
    {
        BackupHeader header = await ReadHeaderAsync(path, ct);
        byte[] key;
        try { key = DeriveKey(password, Convert.FromBase64String(header.Salt), header.Iterations); }
        catch (FormatException) { throw Damaged(); }
        try { return await DecryptWithKeyAsync(path, key, outputPath, ct); }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    /// <summary>Unwraps a backup with the key itself (this PC's stored key) into a plain database file.</summary>
    public static async Task<BackupHeader> DecryptWithKeyAsync(string path, byte[] key, string outputPath, CancellationToken ct)
    {
        await using var input = File.OpenRead(path);
        var (header, headerBytes) = await ReadHeaderAsync(input, ct);
        byte[] prefix;
        try { prefix = Convert.FromBase64String(header.NoncePrefix); }
        catch (FormatException) { throw Damaged(); }
        if (prefix.Length != 4 || header.ChunkSize <= 0 || header.PlainLength < 0) throw Damaged();

        using var aes = new AesGcm(key, TagSize);
        var sealedChunk = new byte[header.ChunkSize];
        var plain = new byte[header.ChunkSize];
        var tag = new byte[TagSize];
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using (var output = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                for (long index = 0, left = header.PlainLength; index == 0 || left > 0; index++)
                {
                    int size = (int)Math.Min(left, header.ChunkSize);
                    try
                    {
                        await input.ReadExactlyAsync(sealedChunk.AsMemory(0, size), ct);
                        await input.ReadExactlyAsync(tag, ct);
                    }
                    catch (EndOfStreamException) { throw Damaged(); }
                    try { aes.Decrypt(Nonce(prefix, index), sealedChunk.AsSpan(0, size), tag, plain.AsSpan(0, size), headerBytes); }
                    catch (AuthenticationTagMismatchException)
                    {
                        throw index == 0
                            ? new BackupPasswordException("The backup password is wrong, or this backup was not made with it.")
                            : Damaged();
                    }
                    hash.AppendData(plain, 0, size);
                    await output.WriteAsync(plain.AsMemory(0, size), ct);
                    left -= size;
                }
            }
            if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), header.PlainSha256, StringComparison.OrdinalIgnoreCase))
                throw Damaged();
            return header;
        }
        catch
        {
            File.Delete(outputPath);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    private static async Task<(BackupHeader Header, byte[] Bytes)> ReadHeaderAsync(Stream input, CancellationToken ct)
    {
        var start = new byte[Magic.Length + 4];
        try
        {
            await input.ReadExactlyAsync(start, ct);
            int length = BinaryPrimitives.ReadInt32LittleEndian(start.AsSpan(Magic.Length));
            if (!start.AsSpan(0, Magic.Length).SequenceEqual(Magic) || length is <= 0 or > 64 * 1024) throw Damaged();
            var bytes = new byte[length];
            await input.ReadExactlyAsync(bytes, ct);
            return (JsonSerializer.Deserialize<BackupHeader>(bytes) ?? throw Damaged(), bytes);
        }
        catch (Exception e) when (e is EndOfStreamException or JsonException) { throw Damaged(); }
    }

    private static byte[] Nonce(byte[] prefix, long index)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        BinaryPrimitives.WriteInt64BigEndian(nonce.AsSpan(4), index);
        return nonce;
    }

    private static BackupPasswordException Damaged() =>
        new("This backup file is damaged or is not a PriveLio backup.");
}
