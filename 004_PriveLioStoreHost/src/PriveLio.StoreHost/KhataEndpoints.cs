/*
 * Each handler passes straight through to a party service. It resolves the actor from the request
 * with RequestActor.ActorAsync, then passes route, query or body values unchanged and returns the
 * service result as it is. Configuration writes sit under /settings, and day-to-day khata work
 * such as late-charge posting and reminders sits under /khata.
 */
using PriveLio.Application.Parties;
using PriveLio.Contracts.V1;

namespace PriveLio.StoreHost;

/// <summary>
/// Endpoints for customer groups, late-payment charges and SMS
/// reminders. Every route needs an authenticated staff session; writes are
/// permission-gated inside the services.
/// </summary>
internal static class KhataEndpoints
{
    public static void MapKhataApi(this RouteGroupBuilder api)
    {
        // --- Customer groups
        api.MapGet("/customer-groups",
            async (HttpContext ctx, CustomerGroupService s, CancellationToken ct) =>
                await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));

        // Groups are listed from /customer-groups, but created and updated under
        // /settings/customer-groups.
        api.MapPost("/settings/customer-groups",
            async (HttpContext ctx, CustomerGroupService s, SaveCustomerGroupRequest r, CancellationToken ct) =>
                await s.AddAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // Update binds the group id from the route and reuses the SaveCustomerGroupRequest body
        // that add takes.
        api.MapPut("/settings/customer-groups/{id:guid}",
            async (HttpContext ctx, CustomerGroupService s, Guid id, SaveCustomerGroupRequest r, CancellationToken ct) =>
                await s.UpdateAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // --- Late-payment charges
        api.MapGet("/settings/late-charges",
            async (HttpContext ctx, LatePaymentChargeService s, CancellationToken ct) =>
                await s.SettingsAsync(await RequestActor.ActorAsync(ctx), ct));

        // Saving late-charge settings is a PUT on the same path the settings are read from.
        api.MapPut("/settings/late-charges",
            async (HttpContext ctx, LatePaymentChargeService s, SaveLateChargeSettingsRequest r, CancellationToken ct) =>
                await s.SaveSettingsAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // customerId is optional; PreviewAsync receives null when it is absent, and the service
        // decides what null covers.
        api.MapGet("/khata/late-charges/preview",
            async (HttpContext ctx, LatePaymentChargeService s, Guid? customerId, CancellationToken ct) =>
                await s.PreviewAsync(await RequestActor.ActorAsync(ctx), customerId, ct));

        // Posting is given only the PostLateChargesRequest body, with none of the preview's query
        // values.
        api.MapPost("/khata/late-charges",
            async (HttpContext ctx, LatePaymentChargeService s, PostLateChargesRequest r, CancellationToken ct) =>
                await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // customerId, from and to are all optional query values, each passed as null when absent.
        api.MapGet("/khata/late-charges",
            async (HttpContext ctx, LatePaymentChargeService s, Guid? customerId, DateOnly? from, DateOnly? to, CancellationToken ct) =>
                await s.ListAsync(await RequestActor.ActorAsync(ctx), customerId, from, to, ct));

        // Late charges are voided with the same VoidDocumentRequest body used by the other void
        // routes.
        api.MapPost("/khata/late-charges/{id:guid}/void",
            async (HttpContext ctx, LatePaymentChargeService s, Guid id, VoidDocumentRequest r, CancellationToken ct) =>
                await s.VoidAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // --- SMS reminder settings
        api.MapGet("/settings/sms-reminders",
            async (HttpContext ctx, SmsReminderSettingsService s, CancellationToken ct) =>
                await s.GetAsync(await RequestActor.ActorAsync(ctx), ct));

        // The PUT stores reminder settings; the GET above reads them from the same path.
        api.MapPut("/settings/sms-reminders",
            async (HttpContext ctx, SmsReminderSettingsService s, SaveSmsReminderSettingsRequest r, CancellationToken ct) =>
                await s.SaveAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // A POST with no body; the actor alone is passed to BalanceAsync.
        api.MapPost("/settings/sms-reminders/balance",
            async (HttpContext ctx, SmsReminderSettingsService s, CancellationToken ct) =>
                await s.BalanceAsync(await RequestActor.ActorAsync(ctx), ct));

        // A test send takes its own SendTestSmsRequest body, separate from the saved settings.
        api.MapPost("/settings/sms-reminders/test",
            async (HttpContext ctx, SmsReminderSettingsService s, SendTestSmsRequest r, CancellationToken ct) =>
                await s.TestAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // --- Sending reminders
        api.MapGet("/khata/reminders/preview",
            async (HttpContext ctx, SmsReminderService s, int overdueDays, Guid? customerId, CancellationToken ct) =>
                await s.PreviewAsync(await RequestActor.ActorAsync(ctx), overdueDays, ct, customerId));

        // Queuing reminders only hands the request to QueueAsync, and the handler itself sends
        // nothing. SmsReminderWorker later calls ProcessDueAsync on the same service.
        api.MapPost("/khata/reminders",
            async (HttpContext ctx, SmsReminderService s, SendSmsRemindersRequest r, CancellationToken ct) =>
                await s.QueueAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // page defaults to 1 and pageSize to 50 when absent. No range is checked here, so zero or
        // negative values reach LogAsync as given.
        api.MapGet("/khata/reminders",
            async (HttpContext ctx, SmsReminderService s, Guid? customerId, int? page, int? pageSize, CancellationToken ct) =>
                await s.LogAsync(await RequestActor.ActorAsync(ctx), customerId, page ?? 1, pageSize ?? 50, ct));
    }
}
