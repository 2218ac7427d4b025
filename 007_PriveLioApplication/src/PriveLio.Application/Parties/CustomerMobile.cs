using System.Security.Cryptography;
using System.Text;
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Parties;

/// <summary>What a walk-in buyer's typed mobile number becomes (KF-020).</summary>
/// <remarks>
/// <para>
/// Name, mobile and limit are the walk-in buyer contract (<see cref="WalkInBuyer"/>) that a
/// quotation already speaks; normalising through it keeps the two byte-identical, which is what
/// lets a quote made by number convert onto the customer the cashier types on the next bill.
/// </para>
/// <para>
/// The number itself is not used as the match key: the match goes through a key holding
/// <c>SHA-256("privelio.customer.mobile|" tenant | digits)</c>.
/// </para>
/// </remarks>
internal static class CustomerMobile
{
    /// <summary>
    /// The unique key a plaintext mobile becomes, or <c>null</c> when it is not a walk-in number.
    /// </summary>
    internal static string? Key(Guid tenantId, string? phone)
    {
        string? normalized = WalkInBuyer.NormalizePhone(phone);
        if (normalized is null)
        {
            return null;
        }

        string digits = normalized.Replace("-", string.Empty, StringComparison.Ordinal);
        string payload = "privelio.customer.mobile|" + tenantId.ToString("D").ToLowerInvariant() + "|" + digits;
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    /// <summary>The number shown on the masked list and on the khata block reason, or <c>null</c> when absent.</summary>
    internal static string? Masked(string? phone)
    {
        string? normalized = WalkInBuyer.NormalizePhone(phone);
        return normalized is null ? null : WalkInBuyer.MaskPhone(normalized);
    }
}
