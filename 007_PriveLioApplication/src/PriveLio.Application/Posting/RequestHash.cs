using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PriveLio.Contracts;

namespace PriveLio.Application.Posting;

/// <summary>
/// Stable request fingerprint: the normalized command request, hashed. The
/// same request body posted again yields the same hash; a different one
/// under a reused command id is a conflict.
/// </summary>
public static class RequestHash
{
    public static string Of<T>(T request)
        => Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request, ApiJson.Options)));

    public static string OfText(string text)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}
