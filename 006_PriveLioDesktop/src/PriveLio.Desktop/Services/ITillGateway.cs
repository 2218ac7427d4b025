using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.Services;

/// <summary>
/// Talks to the payment gateway's payment-intent surface.
/// </summary>
public interface ITillGateway
{
    Task<PaymentIntentDto> CreatePaymentIntentAsync(CreatePaymentIntentRequest r);
    Task<PaymentIntentDto?> PaymentIntentAsync(Guid id);
    Task<PaymentIntentDto?> CancelPaymentIntentAsync(Guid id);
}
