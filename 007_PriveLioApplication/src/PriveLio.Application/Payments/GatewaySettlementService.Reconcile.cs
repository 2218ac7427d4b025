using PriveLio.Application.Catalog;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Payments;

/// <summary>
/// Cross-checks the gateways' own settlement reports against what the POS recorded for the
/// same day — so a clearing that took the money but never took the order, or a fee
/// nobody expected, is something the back office sees rather than something it learns
/// from a bank statement weeks later.
///
/// A day's intents are compared against their provider's settlement batches:
/// <para>
/// * Card totals — the guaranteed card payment plus what was captured afterwards, less
///   what was refunded — against the sales/actual amount, fee and net. A difference is
///   the red flag.
/// </para>
/// <para>
/// * Wallet amounts — what a wallet says it paid against what we paid for. Any
///   difference is the red flag, and the days' difference is the exposure (wallets
///   never hold a refund back to be paid later).
/// </para>
/// <para>
/// Empty means nobody imported that provider's settlement yet — unverified, not the
/// same as verified <c>£0</c>.
/// </para>
/// </summary>
public sealed partial class GatewaySettlementService(
    ISettlementClock clock,
    IApplicationDbContext db)
{
    public async Task<(IReadOnlyList<GatewayProviderTotalsDto> Providers, int WithDifferences)> Reconcile(
        Guid tenantId,
        CancellationToken ct)
    {
        var today = clock.BusinessDate(clock.UtcNow);

        // What we recorded. Only the places that settle company money: the guaranteed
        // card charge and a wallet's verified collection — not an in-flight intract,
        // not a checkout.
        var intents = await db.PaymentIntents
            .AsNoTracking()
            .Where(i => i.TenantId == tenantId
                        && i.SaleId != null
                        && (i.Status == PaymentIntentStatus.NetsSucceeded
                            || i.Status == PaymentIntentStatus.ConfirmedSale)
                        && (i.SettlementId == null
                            || i.RefundedAmount > i.SettledRefundAmount))
            .Select(i => new
            {
                i.Provider,
                i.Amount,
                i.RefundedAmount,
                i.SettledRefundAmount,
                i.SettlementId,
                i.PaidAtUtc,
            })
            .ToListAsync(ct);

        var settlements = await db.GatewaySettlements
            .AsNoTracking()
            .Where(s => s.TenantId == tenantId && s.Status == "posted")
            .Select(s => new
            {
                s.Provider,
                s.Net,
                s.Fee,
                s.FeeTax,
                s.Difference,
                // Any line flagged by hand means the team already started explaining this
                // batch; an untouched green cell must not hide that.
                Manual = s.Lines.Any(l => l.Match != "auto"),
            })
            .ToListAsync(ct);

        var rows = intents
            .Select(i => i.Provider)
            .Concat(settlements.Select(s => s.Provider))
            .Distinct()
            .OrderBy(p =>
            {
                // The known providers in their declared order, anything unfamiliar
                // after them — and alphabetically rather than by insertion order, so
                // two unknown names can never trade places between two calls.
                var index = GatewayProviders.All.ToList().IndexOf(p);
                return index < 0 ? int.MaxValue : index;
            })
            .ThenBy(p => p, StringComparer.Ordinal)
            .Select(provider =>
            {
                var orders = intents.Where(i => i.Provider == provider).ToList();
                var batches = settlements.Where(s => s.Provider == provider).ToList();

                // A card day's sales: the hard card payment, plus what was collected
                // for it afterwards (OTC, MPGS capture). Refunds come off the gross.
                // Days already settled on an imported batch are left out: that batch
                // tells the story, and adding it again would count the day twice.
                //
                // A wallet refund is either reversed in the wallet's own app or never
                // happens at all, so a wallet's default is what the POS recorded.
                var gross = orders
                    .Where(i => i.SettlementId == null)
                    .Sum(i => i.Amount);
                var refunds = orders.Sum(i => i.RefundedAmount - i.SettledRefundAmount);
                var sales = gross - refunds;

                return new GatewayProviderTotalsDto(
                    Provider: provider,
                    // Even a provider the team now imports for payouts is still what was
                    // charged — SafetyPay counts as a wallet, Fiuu takes whichever apply.
                    Kind: GatewayProviders.IsCard(provider) ? "card" : "wallet",
                    Sales: decimal.Round(sales, 2),
                    Batches: batches.Count,
                    Net: decimal.Round(batches.Sum(s => s.Net), 2),
                    Fee: decimal.Round(batches.Sum(s => s.Fee), 2),
                    FeeTax: decimal.Round(batches.Sum(s => s.FeeTax), 2),
                    Difference: decimal.Round(batches.Sum(s => s.Difference), 2),
                    FirstSaleUtc: orders.Select(i => i.PaidAtUtc).Where(t => t != null).Min(),
                    LastSaleUtc: orders.Select(i => i.PaidAtUtc).Where(t => t != null).Max(),
                    Manual: batches.Any(s => s.Manual));
            })
            .ToList();

        return (rows, rows.Sum(p => p.WithDifferences));
    }
}
