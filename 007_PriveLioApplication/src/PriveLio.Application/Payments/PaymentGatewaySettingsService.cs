/*
 * Reads, validates and saves the store's online-payment gateway settings, and tests the gateways
 * or sends test notices on request. The settings row carries two columns: GatewaysJson holds a
 * Stored record with behaviour knobs, masked hints, API addresses, production switches and relay
 * state, while GatewaySecretsProtected holds a dictionary of Secret records keyed by provider,
 * serialized and passed through ISecretProtector. SaveAsync gathers every field problem before
 * writing, then merges the request into both columns under a GatewaysVersion check and bumps the
 * version. ConfigAsync is the one place that rebuilds a GatewayConfig from both columns, and
 * TestAsync, NotReadyAsync and SendTestNoticeAsync all use it. The audited actions are a save, a
 * test and a test notice.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Payments;

/// <summary>
/// The store's online-payment gateway connections. A section of <c>store_settings</c>: the
/// non-secret parts ride with the settings (<c>GatewaysJson</c>), the account keys and the
/// simulator's webhook secret ride protected (<c>GatewaySecretsProtected</c>), and every change is
/// an audited, optimistically locked save. Secrets leave only as masked hints; real money is
/// switched on only by the owner.
/// </summary>
public sealed class PaymentGatewaySettingsService(
    IStoreDb db,
    UnitOfWork uow,
    Audit audit,
    ISecretProtector secrets,
    IEnumerable<IPaymentGateway> adapters,
    IClock clock,
    IGatewayNoticeSender noticeSender)
{
    /// <summary>
    /// Inclusive bounds checked in SaveAsync; the text lengths are measured after Clean has trimmed
    /// the value.
    /// </summary>
    public const int DelayMin = 1, DelayMax = 60;
    public const int MerchantIdMax = 64, SecretKeyMax = 256, RelayUrlMax = 300, RelaySecretMax = 200;
    public const int PasswordMax = 64, ApiUrlMax = 300;

    /// <summary>
    /// Reads the single settings row without tracking and hands it to Of, so callers get the masked
    /// view and never the protected secrets.
    /// </summary>
    public async Task<PaymentGatewaySettingsDto> GetAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return Of(settings);
    }

    /// <summary>
    /// Works in two phases: every input problem is collected into one dictionary and thrown
    /// together, and only then does the write run; the result is re-read through GetAsync, so it
    /// carries the bumped version.
    /// </summary>
    public async Task<PaymentGatewaySettingsDto> SaveAsync(Actor actor, SavePaymentGatewaySettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var problems = new Dictionary<string, object?>();
        // Membership in SimulatorBehaviours.All is the only accepted set; the error text lists
        // them in the same order.
        if (!SimulatorBehaviours.All.Contains(r.SimulatorBehaviour))
            problems["simulatorBehaviour"] = $"Choose what the test gateway does: {string.Join(", ", SimulatorBehaviours.All)}.";
        // The range test is inclusive: 1 and 60 pass, while 0 or 61 adds a problem.
        if (r.SimulatorDelaySeconds is < DelayMin or > DelayMax)
            problems["simulatorDelaySeconds"] = $"Enter {DelayMin} to {DelayMax} seconds.";
        // A null credentials list is handled as an empty one, so a save may touch only the
        // behaviour, relay or production switch.
        var inputs = r.Credentials ?? [];
        foreach (var i in inputs)
        {
            var label = "credentials." + i.Provider;
            var isJazzCashGateway = GatewayProviders.IsJazzCash(i.Provider);
            // An unknown or unbuilt provider gets one problem under its label, and continue skips
            // its field checks.
            if (GatewayCatalog.Find(i.Provider) is null) { problems[label] = "Unknown gateway."; continue; }
            if (!HasAdapter(i.Provider))
            {
                problems[label] = $"{GatewayProviders.Name(i.Provider)} is not built: PriveLio has no adapter for it yet, so it keeps no credentials for it.";
                continue;
            }
            // The else-if chain reports at most one field problem per provider, the first it
            // meets, in the order merchant ID, key, password, API address; a whitespace-only field
            // counts as absent.
            if (Clean(i.MerchantId) is { Length: > MerchantIdMax } )
                problems[label + ".merchantId"] = $"Keep the merchant ID to {MerchantIdMax} characters.";
            else if (Clean(i.SecretKey) is { Length: > SecretKeyMax } )
                problems[label + ".secretKey"] = $"Keep the {(isJazzCashGateway ? "integrity salt" : "key")} to {SecretKeyMax} characters.";
            else if (Clean(i.Password) is not null && !isJazzCashGateway)
                problems[label + ".password"] = $"{GatewayProviders.Name(i.Provider)} takes no password.";
            else if (Clean(i.Password) is { Length: > PasswordMax })
                problems[label + ".password"] = $"Keep the password to {PasswordMax} characters.";
            else if (Clean(i.ApiUrl) is not null && !isJazzCashGateway)
                problems[label + ".apiUrl"] = $"{GatewayProviders.Name(i.Provider)} takes no API address.";
            else if (Clean(i.ApiUrl) is { } apiAddress
                && (apiAddress.Length > ApiUrlMax || JazzCashGateway.ApiUrlProblem(i.Provider, apiAddress) is not null))
                problems[label + ".apiUrl"] = JazzCashGateway.ApiUrlProblem(i.Provider, apiAddress) ?? $"Keep the address to {ApiUrlMax} characters.";
        }
        // Each provider may appear once per request; two entries for the same code add one
        // "credentials" problem, on top of any per-field ones.
        if (inputs.GroupBy(c => c.Provider).Any(g => g.Count() > 1)) problems["credentials"] = "Each gateway once.";
        var production = r.Production;
        if (production is not null)
        {
            // Only the exact code "jazzcash" has a production switch; any other code is a field
            // problem and not an error.
            if (production.Provider != "jazzcash")
                problems["production.provider"] = "Only JazzCash's real-money system has this switch.";
            else
            {
                // A non-owner asking to switch on throws at once instead of joining the problems
                // dictionary; switching off is not restricted to the owner here.
                if (production.On && actor.Role != StaffRole.Owner)
                    throw new PermissionDeniedException("owner", "Only the owner can switch on JazzCash with real money.");
                // The confirmation is trimmed and then compared ordinally, so the case must match.
                if (production.On && !string.Equals(Clean(production.Confirmation), "TAKE REAL PAYMENTS", StringComparison.Ordinal))
                    problems["production.confirmation"] = "Type TAKE REAL PAYMENTS to switch on payments with real money.";
            }
        }
        Uri? relayUrl = null;
        var relay = r.Relay;
        if (relay is not null)
        {
            if (Clean(relay.Url) is { } address)
            {
                // An address passes only if it fits RelayUrlMax, parses as absolute, uses https
                // (or http on a loopback host) and contains the simulator webhook path; for
                // example, http on a non-loopback host is rejected.
                if (address.Length > RelayUrlMax
                    || !Uri.TryCreate(address, UriKind.Absolute, out relayUrl)
                    || (relayUrl.Scheme != Uri.UriSchemeHttps && !(relayUrl.IsLoopback && relayUrl.Scheme == Uri.UriSchemeHttp))
                    || !relayUrl.AbsolutePath.Contains("/api/v1/gateway-webhooks/simulator/", StringComparison.Ordinal))
                {
                    problems["relay.url"] = "Paste the test gateway's webhook address from PriveLio Cloud (Online payments): https://…/api/v1/gateway-webhooks/simulator/….";
                    // Reset so that a Uri that parsed but failed a later test is not used when the
                    // relay is saved.
                    relayUrl = null;
                }
            }
            if (Clean(relay.Secret) is { Length: > RelaySecretMax } rs)
                problems["relay.secret"] = $"Keep the secret to {RelaySecretMax} characters.";
        }
        // Nothing has been read for writing yet, so a rejected request leaves the row and its
        // version as they were.
        if (problems.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", problems);

        await uow.WriteAsync(async () =>
        {
            var settings = await db.StoreSettings.SingleAsync(ct);
            // Optimistic lock: the caller must send the version it last read, and the conflict
            // carries both numbers so the client can report them.
            if (settings.GatewaysVersion != r.ExpectedVersion)
                throw new ConflictException("concurrency.version_mismatch", "These settings were changed by someone else. Reload and try again.",
                    new Dictionary<string, object?> { ["expected"] = r.ExpectedVersion, ["current"] = settings.GatewaysVersion });

            // The before image is taken from the unmodified JSON and holds hints only, never a
            // key.
            var before = AuditShape(settings.GatewaysJson);
            var stored = Read(settings.GatewaysJson);
            // Copies of the stored maps are edited and then written back whole, so providers
            // absent from the request keep their entries.
            var hints = new Dictionary<string, Hint>(stored.Hints ?? []);
            var apiUrls = new Dictionary<string, string>(stored.ApiUrls ?? []);
            var productionSwitches = new Dictionary<string, ProductionSwitch>(stored.Production ?? []);
            var secretBag = ReadSecrets(settings.GatewaySecretsProtected);
            var changed = new List<string>();
            foreach (var i in inputs)
            {
                // The API address is an ordinary setting (JazzCash's sandbox vs its live site): it is
                // stored with the settings and leaves in the settings DTO, never masked.
                var apiAddress = Clean(i.ApiUrl);
                // The address is saved before the unchanged-credentials check below, so sending
                // only an API address still updates it, in its Uri.AbsoluteUri form.
                if (apiAddress is not null) apiUrls[i.Provider] = new Uri(apiAddress).AbsoluteUri;
                // A provider with no saved entry starts from an all-null Secret.
                var current = (secretBag.GetValueOrDefault(i.Provider)) ?? new Secret(null, null);
                // Clear empties the merchant ID, key and password; otherwise a blank field keeps
                // the saved value, so sending only a new key leaves the merchant ID as it was. The
                // webhook secret is never touched here.
                var next = i.Clear
                    ? current with { MerchantId = null, SecretKey = null, Password = null }
                    : current with
                    {
                        MerchantId = Clean(i.MerchantId) ?? current.MerchantId,
                        SecretKey = Clean(i.SecretKey) ?? current.SecretKey,
                        Password = Clean(i.Password) ?? current.Password,
                    };
                // Record equality compares every field, so a resend of the same values leaves this
                // provider out of the changed list and its hint untouched.
                if (next == current) continue;
                changed.Add(i.Provider);
                // With nothing left the hint is dropped; otherwise it holds a masked merchant ID
                // and two has-value flags, never the key or password.
                if (next is { MerchantId: null, SecretKey: null, Password: null }) hints.Remove(i.Provider);
                else hints[i.Provider] = new Hint(next.MerchantId is null ? null : SimulatorGateway.Mask(next.MerchantId), next.SecretKey is not null, next.Password is not null);
                // Keep removes the bag entry only when all four secret fields are null, which
                // preserves a simulator entry that still holds a webhook secret.
                Keep(secretBag, i.Provider, next);
            }
            ProductionSwitch? productionChange = null;
            if (production is not null)
            {
                // A provider never switched counts as off.
                var was = productionSwitches.GetValueOrDefault(production.Provider)?.On ?? false;
                // A switch is recorded only when the state flips, so repeating the current state
                // keeps the original name and time.
                if (was != production.On)
                {
                    productionChange = new ProductionSwitch(production.On, actor.StaffName, clock.UtcNow);
                    productionSwitches[production.Provider] = productionChange;
                }
            }
            var relayOn = stored.RelayOn;
            var relayUrlSaved = stored.RelayUrl;
            var relayHint = stored.RelayHint;
            var relayChange = false;
            if (relay is not null)
            {
                // The relay secret shares the "simulator" bag entry with the simulator's
                // credentials; `with` changes only WebhookSecret.
                var current = secretBag.GetValueOrDefault("simulator") ?? new Secret(null, null);
                // ClearSecret wins over a pasted secret; with neither, the saved secret stays.
                var relaySecret = relay.ClearSecret ? null
                    : Clean(relay.Secret) ?? current.WebhookSecret;
                // Only the secret's change is noted, for the audit entry; an address change is not
                // part of this flag.
                relayChange = relaySecret != current.WebhookSecret;
                Keep(secretBag, "simulator", current with { WebhookSecret = relaySecret });
                // Switching the relay on needs a complete pair (paste both, or keep both and just
                // switch): an address or a secret alone is rejected rather than half-saved.
                relayUrlSaved = relayUrl?.ToString() ?? (Clean(relay.Url) is null ? null : relayUrlSaved);
                // Only a masked form of the secret goes into GatewaysJson; the secret itself stays
                // in the protected bag.
                relayHint = relaySecret is null ? null : SimulatorGateway.Mask(relaySecret);
                // This throws before anything is assigned to the settings row, reporting the
                // address when it is missing and otherwise the secret.
                if (relay.On && (relayUrlSaved is null || relaySecret is null))
                    throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                        new Dictionary<string, object?> { [relayUrlSaved is null ? "relay.url" : "relay.secret"] =
                            relayUrlSaved is null ? "Paste the webhook address PriveLio Cloud shows for the test gateway."
                                : "Paste the webhook secret PriveLio Cloud showed when it was made (Online payments, Webhook relay)." });
                relayOn = relay.On;
            }
            // Empty API-address and production maps are written as null, and Read turns null back
            // into empty, so both forms mean the same.
            settings.GatewaysJson = JsonSerializer.Serialize(
                new Stored(r.SimulatorBehaviour, r.SimulatorDelaySeconds, hints, relayOn, relayUrlSaved, relayHint,
                    ApiUrls: apiUrls.Count == 0 ? null : apiUrls, Production: productionSwitches.Count == 0 ? null : productionSwitches),
                ApiJson.Options);
            // The whole bag is serialized and protected as one value; an empty bag clears the
            // column instead of storing a protected empty object.
            settings.GatewaySecretsProtected = secretBag.Count == 0 ? null : secrets.Protect(JsonSerializer.Serialize(secretBag, ApiJson.Options));
            // Each successful save moves the version by one, so a second client holding the old
            // number gets the conflict above.
            settings.GatewaysVersion++;
            // The after image is rebuilt from the freshly written JSON by the same AuditShape, so
            // before and after compare field by field without secrets.
            audit.Record(actor, actor.TenantId, "settings.payment_gateways", "store_settings", settings.TenantId,
                before, new { After = AuditShape(settings.GatewaysJson), Changed = changed, RelayChanged = relayChange });
            // A real-money flip gets its own audit entry, with Real holding the old state before
            // and the new state after.
            if (productionChange is not null)
                audit.Record(actor, actor.TenantId, "settings.payment_gateway_production", "store_settings", settings.TenantId,
                    new { production!.Provider, Real = !productionChange.On }, new { production.Provider, Real = productionChange.On },
                    productionChange.On ? "Real money switched on" : "Real money switched off");
            return true;
        }, ct);
        return await GetAsync(actor, ct);
    }

    /// <summary>
    /// "Test" on a connection card: the adapter checks its setup and then tries the connection.
    /// Gateways with no adapter in this build cannot be reached at all, and say so before any
    /// credentials are loaded.
    /// </summary>
    public async Task<GatewayTestResultDto> TestAsync(Actor actor, TestGatewayRequest r, CancellationToken ct)
    {
        // Validation order matters: an unknown code is a field error, and a known but unbuilt one
        // is a not-connected error, both raised before any credentials are read.
        actor.Require("store.configure");
        if (GatewayCatalog.Find(r.Provider) is null)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["provider"] = "Unknown gateway." });

        var adapter = Adapter(r.Provider);
        if (adapter is null)
            throw new DomainException("gateway.not_connected", GatewayProviders.Name(r.Provider) + ": " + NotBuiltText(r.Provider) + ". There is nothing to test yet.",
                new Dictionary<string, object?> { ["provider"] = r.Provider });

        // Secrets are loaded only once an adapter exists.
        var config = await ConfigAsync(r.Provider, ct);
        // The adapter's own setup check runs first, so a missing credential is reported without
        // any network call.
        var problem = adapter.Problem(config.Setup);
        GatewayTestResultDto result;
        if (problem is not null)
            result = new GatewayTestResultDto(r.Provider, false, problem, clock.UtcNow);
        else
        {
            try
            {
                var forProvider = r.Provider;
                // Only GatewayUnreachableException becomes a failed result; any other exception
                // from the adapter propagates and no test audit is written.
                var ready = await adapter.TestAsync(config, ct);
                result = new GatewayTestResultDto(forProvider, true, ready, clock.UtcNow);
            }
            catch (GatewayUnreachableException unreachable)
            {
                result = new GatewayTestResultDto(r.Provider, false, unreachable.Message, clock.UtcNow);
            }
        }
        // The audit keeps the provider and the outcome, not the adapter's message, in its own
        // write unit after the attempt.
        await uow.WriteAsync(() =>
        {
            audit.Record(actor, actor.TenantId, "settings.payment_gateway_test", "store_settings", actor.TenantId,
                null, new { result.Provider, result.Ok });
            return Task.FromResult(true);
        }, ct);
        return result;
    }

    /// <summary>
    /// The effective config of one gateway: behaviour knobs from the store, credentials and relay
    /// from the protected bag. The masked hints stay hints — they are not ciphertext and would be
    /// wrong credentials if an adapter ever tried to use one.
    /// </summary>
    internal async Task<GatewayConfig> ConfigAsync(string provider, CancellationToken ct)
    {
        // Only the two gateway columns are projected from the single settings row, untracked, so
        // this read never competes with a save.
        var row = await db.StoreSettings.AsNoTracking().Select(x => new { x.GatewaysJson, x.GatewaySecretsProtected }).SingleAsync(ct);
        var stored = Read(row.GatewaysJson);
        var secret = ReadSecrets(row.GatewaySecretsProtected).GetValueOrDefault(provider);
        // Missing secrets give null credentials, and a provider with no production entry gets
        // false for its real-money flag.
        return new GatewayConfig(provider, stored.Behaviour, stored.DelaySeconds, secret?.MerchantId, secret?.SecretKey, Relay(provider, stored, secret), secret?.Password,
            stored.ApiUrls?.GetValueOrDefault(provider), stored.Production?.GetValueOrDefault(provider)?.On ?? false);
    }

    /// <summary>
    /// Why <paramref name="provider"/> cannot take money right now, or null when it can: not
    /// built, or the problem its adapter finds in the saved setup.
    /// </summary>
    public async Task<string?> NotReadyAsync(string provider, CancellationToken ct)
    {
        // An unbuilt provider is reported without reading the settings; otherwise the adapter
        // judges the saved setup.
        var adapter = Adapter(provider);
        if (adapter is null) return NotBuiltText(provider);
        return adapter.Problem((await ConfigAsync(provider, ct)).Setup);
    }

    /// <summary>"Not connected" because this build has nothing that implements the gateway.</summary>
    public static string NotBuiltText(string provider) => GatewayCatalog.Find(provider)?.NotBuilt ?? "Not connected: needs a merchant account and sandbox credentials";

    /// <summary>
    /// The simulator's relay when it is switched on with a saved address and webhook secret;
    /// null otherwise, and always null for any other gateway.
    /// </summary>
    private GatewayRelay? Relay(string provider, Stored stored, Secret? secret)
        => provider == "simulator" && stored is { RelayOn: true, RelayUrl: { } address }
           && secret?.WebhookSecret is { } sek
           && Uri.TryCreate(address, UriKind.Absolute, out var uri)
            ? new GatewayRelay(uri, sek, noticeSender)
            : null;

    /// <summary>
    /// A test notice for one payment intent of the test gateway, sent through its relay to
    /// PriveLio Cloud — only when the relay is saved and switched on. It never moves money.
    /// </summary>
    public async Task<GatewayNoticeSentDto> SendTestNoticeAsync(Actor actor, SimulateGatewayNoticeRequest r, CancellationToken ct)
    {
        // Type checks run before the database read, and the tenant filter below means another
        // tenant's intent is reported as not found.
        actor.Require("store.configure");
        if (!GatewayNoticeTypes.All.Contains(r.Type))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["type"] = "Choose payment.refunded, payment.paid or payment.failed." });
        var intent = await db.PaymentIntents.AsNoTracking()
            .SingleOrDefaultAsync(i => i.Id == r.PaymentIntentId && i.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException(nameof(PaymentIntent), r.PaymentIntentId);
        // Only intents made through the simulator qualify, whatever relay is saved.
        if (intent.Provider != "simulator")
            throw new DomainException("gateway.not_connected", "Only the test gateway can send a test notice.");
        // ConfigAsync yields a relay only when it is on with an address and secret, so a null here
        // means the relay is not usable.
        var relay = (await ConfigAsync("simulator", ct)).Relay
            ?? throw new DomainException("gateway.relay_off", "The test gateway does not send notices through PriveLio Cloud: switch the relay on with the webhook address and secret (Settings, Payments, Online gateway).");

        // A failure notice carries no amount; otherwise a missing amount means the whole intent
        // amount.
        decimal? amount = r.Type == "payment.failed" ? null : r.Amount ?? intent.Amount;
        // The amount must be positive, already rounded by Money.Round and no more than the intent;
        // for example, 600 on a 500 intent is rejected.
        if (amount is { } a && (a <= 0 || Money.Round(a) != a || a > intent.Amount))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["amount"] = $"Enter an amount above 0, at most Rs {Money.Format(intent.Amount)}." });

        // Each test refund gets its own sequence number, counted from the refund notices this
        // intent has already received.
        var sent = r.Type == "payment.refunded"
            ? await db.GatewayNotices.AsNoTracking().CountAsync(n => n.PaymentIntentId == intent.Id && n.Type == "payment.refunded", ct)
            : 0;
        GatewayNoticeDelivery delivery;
        try
        {
            // With two refund notices already stored for this intent, the next test refund is sent
            // with sequence 3; an intent without a provider reference uses
            // SimulatorGateway.Reference of its id.
            delivery = await SimulatorGateway.SendNoticeAsync(relay, intent.Id, r.Type, amount, intent.ProviderReference ?? SimulatorGateway.Reference(intent.Id), 1 + sent, clock.UtcNow, ct);
        }
        catch (Exception ex) when (ex is CloudUnreachableException or HttpRequestException or TimeoutException
                                   || ex is TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Network failures and timeouts become a status-0 delivery; a cancellation requested
            // through ct is not caught and propagates.
            delivery = new GatewayNoticeDelivery(0, "unreachable", "PriveLio Cloud could not be reached.");
        }
        // The audit is written whether or not the notice was accepted, with the delivery's status
        // and code.
        await uow.WriteAsync(() =>
        {
            audit.Record(actor, actor.TenantId, "payment_intent.test_notice", "payment_intent", intent.Id,
                null, new { r.Type, Amount = amount, delivery.Status, delivery.Code });
            return Task.FromResult(true);
        }, ct);
        // The DTO reports the delivery result; a refusal spells out the status, code and message
        // returned.
        return new GatewayNoticeSentDto(delivery.Ok, delivery.Status,
            delivery.Ok ? "The test gateway's notice reached PriveLio Cloud. The store PC fetches it at its next sync (no real money)."
                : $"PriveLio Cloud did not take the notice ({delivery.Status} {delivery.Code}): {delivery.Message}");
    }

    /// <summary>
    /// Shared by the credentials and relay paths so that an entry whose fields are all null never
    /// stays in the bag.
    /// </summary>
    private static void Keep(Dictionary<string, Secret> saved, string provider, Secret next)
    {
        if (next is { MerchantId: null, SecretKey: null, WebhookSecret: null, Password: null }) saved.Remove(provider);
        else saved[provider] = next;
    }

    /// <summary>
    /// Defaults double as the fallback for a missing or unreadable column: "approve" with a
    /// 4-second delay, relay off, no hints.
    /// </summary>
    private sealed record Stored(string Behaviour = "approve", int DelaySeconds = 4, Dictionary<string, Hint>? Hints = null,
        bool RelayOn = false, string? RelayUrl = null, string? RelayHint = null, Dictionary<string, string>? ApiUrls = null,
        Dictionary<string, ProductionSwitch>? Production = null);
    /// <summary>
    /// The public trace of a saved credential: a masked merchant ID and has-value flags, safe to
    /// show and audit.
    /// </summary>
    private sealed record Hint(string? MerchantIdHint, bool HasSecretKey, bool HasPassword = false);
    /// <summary>
    /// Who switched real money on or off, and when, as set from the actor and clock in SaveAsync.
    /// </summary>
    private sealed record ProductionSwitch(bool On, string By, DateTime? AtUtc);
    /// <summary>
    /// The plain-text shape inside the protected column; WebhookSecret is used only under the
    /// "simulator" key.
    /// </summary>
    private sealed record Secret(string? MerchantId, string? SecretKey, string? WebhookSecret = null, string? Password = null);

    /// <summary>The gateway adapter for <paramref name="provider"/>, or null when this build has none.</summary>
    internal IPaymentGateway? Adapter(string provider) => adapters.FirstOrDefault(a => a.Code == provider);

    /// <summary>Whether this build has an adapter for <paramref name="provider"/>.</summary>
    public bool HasAdapter(string provider) => Adapter(provider) is not null;

    /// <summary>
    /// Lists every catalog gateway, built or not, so the page can show unbuilt ones with their
    /// not-built text.
    /// </summary>
    public PaymentGatewaySettingsDto Of(StoreSettings s)
    {
        var stored = Read(s.GatewaysJson);
        var providers = GatewayCatalog.All.Select(e =>
        {
            var adapter = Adapter(e.Code);
            var hint = stored.Hints?.GetValueOrDefault(e.Code);
            var apiUrl = stored.ApiUrls?.GetValueOrDefault(e.Code);
            var live = stored.Production?.GetValueOrDefault(e.Code)?.On;
            // Readiness is judged from the hints rather than the secrets, so this view never
            // unprotects anything.
            var implemented = adapter is not null && adapter.Problem(new GatewaySetup(hint?.MerchantIdHint is not null, hint?.HasPassword ?? false, hint?.HasSecretKey ?? false, apiUrl, live ?? false)) is null;
            var isJazzCash = e.Code == "jazzcash";
            // Status text: unbuilt, then ready (wording by gateway), then JazzCash production
            // waiting for the owner, otherwise missing sandbox or production settings.
            var state = adapter is null ? NotBuiltText(e.Code)
                : implemented
                    ? (e.Code == "simulator" ? "Connected (test only, no real money)"
                        : e.Code == "jazzcash_sandbox" ? "Ready: sandbox, no real money"
                        : "Connected: real money")
                    : isJazzCash && live != true ? "Off: real money needs the owner's go-ahead"
                    : "Not connected: needs its " + (isJazzCash ? "production" : "sandbox") + " settings";
            return new GatewayProviderDto(
                Code: e.Code, Name: GatewayProviders.Name(e.Code),
                Connected: implemented, IsTest: GatewayProviders.IsTest(e.Code),
                Status: state, Tenders: e.Tenders, Needs: e.Needs,
                MerchantIdHint: hint?.MerchantIdHint, HasSecretKey: hint?.HasSecretKey ?? false, Built: adapter is not null, HasPassword: hint?.HasPassword ?? false, ApiUrl: apiUrl,
                ProductionOn: live ?? false, ProductionOnBy: live == true ? stored.Production!.GetValueOrDefault(e.Code)!.By : null,
                ProductionOnAtUtc: live == true ? stored.Production!.GetValueOrDefault(e.Code)!.AtUtc : null);
        }).ToList();
        // With no simulator adapter the intent lifetime falls back to 120 seconds.
        var simAdapter = Adapter("simulator");
        return new PaymentGatewaySettingsDto(
            Providers: providers, SimulatorBehaviour: stored.Behaviour, SimulatorDelaySeconds: stored.DelaySeconds,
            IntentLifetimeSeconds: (int)(simAdapter?.Lifetime.TotalSeconds ?? 120d),
            Version: s.GatewaysVersion,
            RelayOn: stored.RelayOn, RelayUrl: stored.RelayUrl, HasRelaySecret: stored.RelayHint is not null, RelaySecretHint: stored.RelayHint);
    }

    /// <summary>What the audit trail records about gateway settings: masked hints only, never a key, never a salt.</summary>
    private static object AuditShape(string? json)
    {
        // Unset maps become empty ones, so audit entries keep the same shape whatever was saved.
        var stored = Read(json);
        return new { stored.Behaviour, stored.DelaySeconds, Hints = stored.Hints ?? [], RelayOn = stored.RelayOn, RelayUrl = stored.RelayUrl, RelayHint = stored.RelayHint, ApiUrls = stored.ApiUrls ?? [], Production = stored.Production ?? [] };
    }

    /// <summary>
    /// Blank or malformed JSON yields the defaults instead of failing the page.
    /// </summary>
    private static Stored Read(string? json)
    {
        try { return string.IsNullOrWhiteSpace(json) ? new Stored() : JsonSerializer.Deserialize<Stored>(json, ApiJson.Options) ?? new Stored(); }
        catch (JsonException) { return new Stored(); }
    }

    /// <summary>
    /// The protected text is unprotected first and then parsed; an empty column gives an empty bag.
    /// </summary>
    private Dictionary<string, Secret> ReadSecrets(string? protectedJson)
    {
        if (string.IsNullOrWhiteSpace(protectedJson)) return [];
        try { return JsonSerializer.Deserialize<Dictionary<string, Secret>>(secrets.Unprotect(protectedJson), ApiJson.Options) ?? []; }
        catch (Exception ex) when (ex is not OperationCanceledException) { return []; } // unreadable protected data: fall back to no secrets
    }

    /// <summary>
    /// Trims, and turns null, empty or whitespace-only input into null, which the save reads as
    /// "keep the saved value".
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
