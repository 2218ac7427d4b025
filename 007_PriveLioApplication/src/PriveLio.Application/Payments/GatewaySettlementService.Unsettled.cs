/*
 * Lists paid payments that no settlement has claimed yet, and builds a settlement CSV for the test
 * gateway. ListUnsettledAsync reads intents with no settlement and adds their sale numbers and age
 * in business days. SimulatorReportAsync collects the test gateway's intents that still have an
 * unsettled payment or refund up to a chosen day. It writes one payment line per unclaimed payment
 * and one refund line per unsettled refund, then returns the CSV with its totals.
 */
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;
using PriveLio.Hardware;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Payments;

/// <summary>Everything the back-office Gateway page can do.</summary>
public sealed partial class GatewaySettlementService
{
    /// <summary>Every payment that has not been paid out, oldest first, capped.</summary>
    public async Task<List<UnsettledPaymentDto>> ListUnsettledAsync(
        Guid tenantId, string? provider, DateOnly today, CancellationToken ct)
    {
        // Only paid or refunded intents with a paid time and no settlement count as unsettled.
        var paid = _db.PaymentIntents.AsNoTracking()
            .Where(i => i.TenantId == tenantId && i.PaidAtUtc != null && i.SettlementId == null
                        && (i.Status == PaymentIntentStatus.Paid || i.Status == PaymentIntentStatus.Refunded));
        if (provider is not null) paid = paid.Where(i => i.Provider == provider);
        // Oldest first, capped at 500 rows.
        var rows = await paid.OrderBy(i => i.PaidAtUtc).Take(500).ToListAsync(ct);

        var sales = await SaleNumbersAsync(rows, ct);
        // The age is today minus the business day paid, and the pending refund is refunded less
        // settled refund.
        return rows.Select(i => new UnsettledPaymentDto(
            i.Id, i.Provider, GatewayProviders.Name(i.Provider), GatewayProviders.IsTest(i.Provider), (TenderDto)i.Tender,
            i.Amount, i.RefundedAmount, i.RefundedAmount - i.SettledRefundAmount, i.ProviderReference,
            i.PaidAtUtc!.Value, today.DayNumber - _clock.BusinessDate(i.PaidAtUtc.Value).DayNumber,
            i.SaleId is { } sale ? sales.GetValueOrDefault(sale) : null, i.MoneyAccountName, i.SaleId != null)).ToList();
    }

    // ------------------------------------------------------------------ the testbench's gateway

    /// <summary>
    /// Writes one gateway-settlement file for the test gateway: a payment line with its fee and the
    /// fee's tax for every payment not yet settled, and a refund line for every refund not yet settled.
    /// </summary>
    public async Task<GatewaySettlementFileDto> SimulatorReportAsync(
        Actor actor, DateOnly? through, CancellationToken ct)
    {
        // Building the file needs the "gateway.reconcile" permission alone.
        actor.Require("gateway.reconcile");
        var tenantId = actor.TenantId;
        var now = _clock.UtcNow;
        // Without a through date, the file covers everything up to today's business date.
        var day = through ?? _clock.BusinessDate(now);

        // Intents already settled stay in when their refunds are not fully settled, so a later
        // refund still gets a line.
        var pending = await _db.PaymentIntents.AsNoTracking().Where(i => i.TenantId == tenantId
                && i.Provider == "simulator" && i.PaidAtUtc != null
                && (i.Status == PaymentIntentStatus.Paid || i.Status == PaymentIntentStatus.Refunded)
                && (i.SettlementId == null || i.RefundedAmount > i.SettledRefundAmount))
            .OrderBy(i => i.PaidAtUtc).ToListAsync(ct);
        // The cut-off by business day is applied in memory, since it goes through the clock.
        var due = pending.Where(i => _clock.BusinessDate(i.PaidAtUtc!.Value) <= day).ToList();
        if (due.Count == 0)
            throw new DomainException("gateway_settlement.nothing_to_settle",
                $"The test gateway has nothing to pay out up to {day:dd-MM-yyyy}: every payment it took is settled.");

        // The batch reference carries the day and the time of day, so two files made for one day
        // get different references unless made in the same second.
        var batch = $"SIM-STL-{day:yyyyMMdd}-{now:HHmmss}";
        var lines = new List<GatewaySettlementLineInput>();
        foreach (var intent in due)
        {
            // An intent without a provider reference gets one derived from its id.
            var reference = intent.ProviderReference ?? SimulatorGateway.Reference(intent.Id);

            if (intent.SettlementId is null)
            {
                // The fee is 0.015 of the amount and its tax 0.16 of the fee, each through
                // Money.Round: 2000 gives a fee of 30 and a tax of 4.8.
                var fee = Money.Round(intent.Amount * 0.015m);
                lines.Add(new GatewaySettlementLineInput("payment", reference, intent.Amount, fee,
                    Money.Round(fee * 0.16m),
                    TransactionDate: _clock.BusinessDate(intent.PaidAtUtc!.Value)));
            }

            // Only the part of the refund not yet settled is reported. Refund lines carry no fee.
            var newlyRefunded = intent.RefundedAmount - intent.SettledRefundAmount;
            if (newlyRefunded > 0)
            {
                lines.Add(new GatewaySettlementLineInput("refund", reference, newlyRefunded, 0m, 0m,
                    intent.RefundedAtUtc is { } at ? _clock.BusinessDate(at) : null));
            }
        }
        var csv = GatewaySettlementCsv.Write("simulator", day, batch, lines);

        var charged = lines.Where(l => l.Kind == "payment").Sum(l => l.Amount);
        var refunded = lines.Where(l => l.Kind == "refund").Sum(l => l.Amount);
        var fees = lines.Sum(l => l.Fee ?? 0m);
        var fundsTax = lines.Sum(l => l.FeeTax ?? 0m);

        // The net is charged less refunded, fees and fee tax: 2000 charged, 500 refunded, 30 fee
        // and 4.8 tax give 1465.2.
        return new GatewaySettlementFileDto($"test-gateway-settlement-{day:yyyy-MM-dd}.csv", csv, lines.Count, charged - refunded, fees, fundsTax,
            charged - refunded - fees - fundsTax);
    }
}
