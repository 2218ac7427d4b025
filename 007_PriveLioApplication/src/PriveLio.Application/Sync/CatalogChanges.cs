using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>
/// Cloud catalog changes read by this store build. Unexpected fields are rejected to prevent partial application.
/// </summary>
internal static class CatalogChanges
{
    private static readonly JsonSerializerOptions Strict =
        new(ApiJson.Options) { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow };

    public static T Read<T>(InboundChange record)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(record.PayloadJson, Strict)
                   ?? throw new JsonException("empty");
        }
        catch (JsonException e) when (e.Message.Contains("could not be mapped", StringComparison.Ordinal))
        {
            var field = Regex.Match(e.Message, "'([^']+)' could not be mapped").Groups[1].Value;
            throw new DomainException(
                "cloud_change.unknown_field",
                $"This version of PriveLio does not know '{field}' in this change. Update the store PC, then make the change again.");
        }
        catch (JsonException)
        {
            throw new DomainException("cloud_change.unreadable", "The change from the cloud could not be read.");
        }
    }

    /// <summary>A barcode the cloud tried to attach is one this store already gave to a different
    /// item. Attaching it would leave barcode scans ambiguous, so the change is refused,
    /// naming the barcode and the item that holds it.</summary>
    public static async Task RefuseTakenCodesAsync(
        IStoreDb db, Guid tenantId, Guid productId, IEnumerable<string> barcodes, CancellationToken ct)
    {
        var codes = barcodes.Select(c => c.Trim()).Where(c => c.Length > 0).Distinct().ToList();
        if (codes.Count == 0) return;

        var taken = await db.ProductBarcodes.AsNoTracking()
            .Where(b => b.TenantId == tenantId && b.ProductId != productId && codes.Contains(b.Code))
            .Select(b => new { b.Code, b.ProductId })
            .FirstOrDefaultAsync(ct);
        if (taken is null) return;

        var holder = await db.Products.AsNoTracking().Where(p => p.Id == taken.ProductId)
            .Select(p => new { p.Sku, p.Title, p.Variant }).SingleAsync(ct);
        throw new DomainException(
            "cloud_change.barcode_taken",
            $"Barcode {taken.Code} is already on {holder.Sku} ({Display(holder.Title, holder.Variant)}) in this store. Nothing was applied.");
    }

    /// <summary>An item's shown name: its title, plus the variant in brackets when there is one.</summary>
    public static string Display(string title, string? variant) =>
        string.IsNullOrWhiteSpace(variant) ? title : $"{title} ({variant})";

    public static string Money(decimal value) => "Rs " + value.ToString("#,##0.00", CultureInfo.InvariantCulture);
    public static string Qty(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    public static string Percent(decimal value) => value.ToString("0.####", CultureInfo.InvariantCulture) + "%";

    public static string Day(DateOnly? day) => day?.ToString("d MMM yyyy", CultureInfo.InvariantCulture) ?? "?";

    public static ProductKindDto Kind(string? kind) => kind switch
    {
        "goods" or null => ProductKindDto.Goods,
        "non_stock" => ProductKindDto.NonStock,
        // A kind this store build knows nothing about is refused rather than guessed.
        _ => throw new DomainException(
            "cloud_change.unreadable",
            $"The change names an item kind this store does not know ('{kind}')."),
    };
}

/// <summary>
/// Pricing changes from the cloud for an existing catalog item.
/// </summary>
internal sealed record ProductPricingPayload(
    Guid ProductId,
    string Subject,
    BreaksPayload? Breaks,
    IReadOnlyList<ListPricePayload>? PriceLists,
    IReadOnlyList<PromotionPayload>? Promotions);

internal sealed record PromotionPayload(
    string Op,                 // "set" | "remove"
    Guid? PromotionId,
    int? BaseVersion,
    string? Name,
    decimal? Percent,
    DateOnly? StartsOn,
    DateOnly? EndsOn,
    string? Reason);
