using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Desktop.ViewModels;

namespace PriveLio.Desktop.Dev;

internal static partial class Snapshot
{
    public static async Task SeedAsync(StoreApi api, ShellViewModel shell)
    {
        // A gateway provider must be enrolled before a PaymentIntent can be created. This is
        // SIMULATOR enrolment for the approve-mode capture below — never a real bank onboarding.
        await GatewaySetUpAsync(api, "approve", 1);

        // Non-inventory service line. Reuse it across re-seeds.
        var existing = (await api.ProductsAsync("Gift wrapping (demo)", page: 1, pageSize: 5)).Items
            .FirstOrDefault(p => p.Title == "Gift wrapping (demo)");
        var service = existing is not null
            ? await api.ProductAsync(existing.Id)
            : await api.CreateProductAsync(new ProductUpsertRequest(
                ProductKindDto.NonStock, "Gift wrapping (demo)", null, null, null, null, null, "Services", null, false, null, "active", null,
                Units: [new UnitInput(null, "PCS", "Piece", 1m, true, true, true, 250m, null, [])]));

        // Several sales on the merchant-gateway path. Creating a PaymentIntent returns immediately;
        // the APPROVE-mode simulator then captures it in the background, so we poll until the
        // gateway reports Captured (or the deadline passes) before posting the sale.
        SaleDto? last = null;
        foreach (var qty in new[] { 5, 3, 2 })
        {
            var sk = Guid.NewGuid();
            var upiIntent = await api.CreatePaymentIntentAsync(new CreatePaymentIntentRequest(
                Guid.NewGuid(), sk, shell.Session.Counter.Id, TenderDto.JazzCash, qty * 250m));
            var upiDeadline = DateTime.UtcNow.AddSeconds(30);
            while (upiIntent.Status != PaymentIntentStatusDto.Paid && DateTime.UtcNow < upiDeadline)
            {
                await System.Threading.Tasks.Task.Delay(700);                 // simulator captures ~immediately
                upiIntent = await api.PaymentIntentAsync(upiIntent.Id);
            }

            last = await api.PostSaleAsync(new PostSaleRequest(
                sk, shell.Session.Counter.Id, null, null,
                [new SaleLineInput(service.Id, service.Units[0].Id, qty)],
                [new PaymentInput(TenderDto.JazzCash, qty * 250m, null!, PaymentIntentId: upiIntent.Id)], 0m, null));
        }

        // Return one unit from the last sale, refunded on the same tender.
        await api.PostReturnAsync(new PostReturnRequest(
            Guid.NewGuid(), last!.Id, shell.Session.Counter.Id,
            [new ReturnLineInput(last.Lines[0].Id, null, 1m, StockStateDto.Sellable)],
            TenderDto.JazzCash, "Customer did not want the wrapping", null, null, "SIMRF-0000000001"));
    }
}
