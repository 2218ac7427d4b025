using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.Services;

/// <summary>
/// The desktop's client for the store server. Ordinary requests are short; restores, imports and updates are the exceptions.
/// </summary>
public sealed class StoreApi : PriveLio.Desktop.ViewModels.IRestoreApi, ITillGateway, PriveLio.Desktop.ViewModels.IRestoreFinishApi
{
    /// <summary>The port a store address is given when it is typed without one.</summary>
    public const int DefaultLanPort = 47522;
    private static readonly TimeSpan ScaleTimeout = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);
    private readonly TerminalSettings _settings;
    private HttpClient _http;
    private int _cartLines;
    private int _cartChanges;
    private volatile bool _sawNext;

    // Notifications.
    /// <summary>What needs the owner's attention. One round trip; polled.</summary>
    public Task<NotificationListDto> NotificationsAsync() => GetAsync<NotificationListDto>("api/v1/notifications");

    /// <summary>Mark seen. Reading something is not doing it.</summary>
    public Task<NotificationListDto> MarkNotificationsReadAsync(IReadOnlyList<string> ids)
        => PostAsync<NotificationListDto>("api/v1/notifications/read", new MarkNotificationsReadRequest(ids));

    // Subscription.
    /// <summary>Is the store's account active.</summary>
    public Task<AccountDto> AccountAsync() => GetAsync<AccountDto>("api/v1/account");

    /// <summary>Check the account now. 45s, longer than an ordinary request.</summary>
    public Task<AccountDto> CheckAccountAsync() => PostAsync<AccountDto>(
        "api/v1/account/check", new { }, TimeSpan.FromSeconds(45));

    // PIN sign-in.
    public Task<PinStatusDto> MyPinAsync() => GetAsync<PinStatusDto>("api/v1/me/pin");
    public Task<PinStatusDto> SetMyPinAsync(SetPinRequest r) => SendJsonAsync<PinStatusDto>(HttpMethod.Put, "api/v1/me/pin", r);
    public async Task<PinStatusDto> ClearMyPinAsync()
    {
        var resp = await SendAsync(t => _http.DeleteAsync("api/v1/me/pin", t));
        return (await resp.Content.ReadFromJsonAsync<PinStatusDto>(ApiJson.Options))!;
    }

    public Task<PinSignInOptionsDto> PinSignInOptionsAsync() => GetAsync<PinSignInOptionsDto>("api/v1/auth/pin");

    public Task<LoginResponse> PinLoginAsync(PinLoginRequest r) => PostAsync<LoginResponse>("api/v1/auth/pin", r);

    /// <summary>Turn PIN sign-in on or off for one terminal.</summary>
    public async Task SetPinSignInAsync(Guid deviceId, bool enabled)
        => await SendAsync(t => _http.PutAsJsonAsync(
            $"api/v1/terminals/{deviceId}/pin-sign-in", new SetPinSignInRequest(enabled), ApiJson.Options, t));

    // Supervisor approvals.
    /// <summary>Who can be asked to approve an action.</summary>
    public Task<List<ApproverDto>> ApproversAsync(string action, string? permission) =>
        GetAsync<List<ApproverDto>>(
            $"api/v1/approvals/approvers?action={Q(action)}"
            + (permission is null ? "" : $"&permission={Q(permission)}"));
    public Task<ApprovalDto> ApproveAsync(CreateApprovalRequest r)
        => PostAsync<ApprovalDto>("api/v1/approvals", r);

    // Return without the bill.
    /// <summary>What to put on the refund line for this product and unit.</summary>
    public Task<ReturnPriceDto> ReturnPriceAsync(Guid productId, Guid unitId)
        => GetAsync<ReturnPriceDto>($"api/v1/returns/without-bill/price?productId={productId}&unitId={unitId}");

    public Task<ReturnDto> PostReturnWithoutBillAsync(PostReturnWithoutBillRequest r)
        => PostAsync<ReturnDto>("api/v1/returns/without-bill", r);

    // Accounts on one date.
    public Task<ChartOfAccountsDto> AccountsAsync(DateOnly? asOf = null) => GetAsync<ChartOfAccountsDto>(Url("api/v1/accounting/accounts", ("asOf", asOf)));
    public Task<AccountLedgerDto> AccountLedgerAsync(string code, DateOnly? from, DateOnly? to, int page, int pageSize = 100) =>
        GetAsync<AccountLedgerDto>(Url($"api/v1/accounting/accounts/{Uri.EscapeDataString(code)}/ledger", ("from", from), ("to", to), ("page", page), ("pageSize", pageSize)));
    public Task<BalanceSheetDto> BalanceSheetAsync(DateOnly? asOf) => GetAsync<BalanceSheetDto>(Url("api/v1/accounting/balance-sheet", ("asOf", asOf)));
    public Task<TrialBalanceDto> TrialBalanceOnAsync(DateOnly? asOf) => GetAsync<TrialBalanceDto>(Url("api/v1/accounting/trial-balance", ("asOf", asOf)));
    public Task<Paged<JournalEntryDto>> JournalPageAsync(DateOnly? from, DateOnly? to, int page, int pageSize = 50)
        => GetAsync<Paged<JournalEntryDto>>(Url("api/v1/accounting/journal", ("from", from), ("to", to), ("page", page), ("pageSize", pageSize)));

    // Contract prices.
    /// <summary>Empty save clears.</summary>
    public Task<ContractPriceListDto> ContractPricesAsync(Guid customerId)
        => GetAsync<ContractPriceListDto>($"api/v1/customers/{customerId}/contract-prices");
    public Task<ContractPriceListDto> SaveContractPricesAsync(Guid customerId, SaveContractPricesRequest r)
        => SendJsonAsync<ContractPriceListDto>(HttpMethod.Put, $"api/v1/customers/{customerId}/contract-prices", r);

    // Roles.
    /// <summary>For the role picker.</summary>
    public Task<List<RoleDto>> RolesAsync() => GetAsync<List<RoleDto>>("api/v1/roles");

    // Your own password.
    public Task<PasswordChangedDto> ChangeMyPasswordAsync(ChangeMyPasswordRequest r) => PostAsync<PasswordChangedDto>("api/v1/me/password", r);

    // Sign-in settings.
    public Task<SecuritySettingsDto> SecuritySettingsAsync() => GetAsync<SecuritySettingsDto>("api/v1/settings/security");
    public Task<SecuritySettingsDto> SaveSecuritySettingsAsync(SaveSecuritySettingsRequest r)
        => SendJsonAsync<SecuritySettingsDto>(HttpMethod.Put, "api/v1/settings/security", r);

    // Query.
    private static string Url(string path, params (string Key, object? Value)[] query)
    {
        var given = query.Where(q => q.Value is not null && (q.Value is not string s || s.Length > 0))
            .Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value is DateOnly d ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : q.Value is bool b ? b ? "true" : "false" : q.Value is IFormattable f ? f.ToString(null, System.Globalization.CultureInfo.InvariantCulture) : q.Value.ToString() ?? ""))
            .ToList();
        return given.Count == 0 ? path : path + "?" + string.Join('&', given);
    }

    // Supplier and customer accounts.
    /// <summary>The payables list.</summary>
    public Task<SupplierListDto> SupplierAccountsAsync(string? q, string? balance, int page, int pageSize = 50)
        => GetAsync<SupplierListDto>(Url("api/v1/suppliers/accounts", ("q", q), ("balance", balance), ("page", page), ("pageSize", pageSize)));

    /// <summary>The receivables list.</summary>
    public Task<CustomerListDto> CustomerAccountsAsync(string? q, string? balance, int page, int pageSize = 50)
        => GetAsync<CustomerListDto>(Url("api/v1/customers/accounts", ("q", q), ("balance", balance), ("page", page), ("pageSize", pageSize)));

    /// <summary>Editing a supplier.</summary>
    public Task<SupplierDto> UpdateSupplierAsync(Guid id, SupplierUpsertRequest r)
        => SendJsonAsync<SupplierDto>(HttpMethod.Put, $"api/v1/suppliers/{id}", r);

    // Statements.
    /// <summary>
    /// A supplier or a customer — one route. The line detail is opt-in.
    /// </summary>
    public Task<StatementDto> StatementAsync(PartyTypeDto type, Guid id, DateOnly? from, DateOnly? to, bool items = false)
        => GetAsync<StatementDto>(Url(
            $"api/v1/{(type == PartyTypeDto.Customer ? "customers" : "suppliers")}/{id}/statement",
            ("from", from), ("to", to), ("items", items ? "true" : null)));

    /// <summary>The purchases list, filtered and paged.</summary>
    public Task<PurchaseListDto> PurchaseListAsync(DateOnly? from, DateOnly? to, Guid? supplierId,
        string? q, bool unpaid, int page, int pageSize = 50, string? status = null)
        => GetAsync<PurchaseListDto>(Url("api/v1/purchases",
            ("from", from), ("to", to), ("supplierId", supplierId), ("q", q),
            ("unpaid", unpaid ? "true" : null), ("page", page), ("pageSize", pageSize),
            ("status", status)));

    public Task<PurchaseDto> PurchaseAsync(Guid id) => GetAsync<PurchaseDto>($"api/v1/purchases/{id}");
    public Task<PartyPaymentDto> PaymentAsync(Guid id) => GetAsync<PartyPaymentDto>($"api/v1/payments/{id}");
    public Task<ReturnDto> ReturnDocumentAsync(Guid id) => GetAsync<ReturnDto>($"api/v1/returns/{id}");

    public Task<List<SupplierReturnDto>> SupplierReturnsAsync(string? status, Guid? supplierId)
        => GetAsync<List<SupplierReturnDto>>(Url("api/v1/supplier-returns", ("status", status), ("supplierId", supplierId)));

    // Shifts and the stock book.
    public Task<Paged<ShiftDto>> ShiftsAsync(DateOnly? from, DateOnly? to, Guid? counterId, string? status, int page, int pageSize = 50)
        => GetAsync<Paged<ShiftDto>>(Url("api/v1/shifts", ("from", from), ("to", to), ("counterId", counterId), ("status", status), ("page", page), ("pageSize", pageSize)));
    public Task<ShiftDto> ShiftAsync(Guid id) => GetAsync<ShiftDto>($"api/v1/shifts/{id}");
    public Task<ShiftReportDto> ShiftReportAsync(Guid id) => GetAsync<ShiftReportDto>($"api/v1/shifts/{id}/report");

    /// <summary>The movements behind the cash drawer. The filters stay server-side.</summary>
    public Task<List<CashMovementDto>> CashMovementsAsync(
        DateOnly? from, DateOnly? to, string? kind, string? category = null, string? status = null)
        => GetAsync<List<CashMovementDto>>(Url("api/v1/cash-movements",
            ("from", from), ("to", to), ("kind", kind), ("category", category), ("status", status)));
    /// <summary>The stock book. Paged because a busy month is more lines than anyone wants in one reply.</summary>
    public Task<Paged<StockMovementRowDto>> StockMovementsAsync(
        DateOnly? from, DateOnly? to, string? type, Guid? productId, Guid? locationId, Guid? staffId,
        int page, int pageSize = 100)
        => GetAsync<Paged<StockMovementRowDto>>(Url("api/v1/stock/movements",
            ("from", from), ("to", to), ("type", type), ("productId", productId), ("locationId", locationId),
            ("staffId", staffId), ("page", page), ("pageSize", pageSize)));

    /// <summary>The lost/found/damaged/expired/issued history this window.</summary>
    public Task<List<StockAdjustmentDto>> AdjustmentsAsync(DateOnly? from, DateOnly? to, string? kind, int take = 200, string? status = null)
        => GetAsync<List<StockAdjustmentDto>>(Url("api/v1/stock/adjustments",
            ("take", take), ("from", from), ("to", to), ("kind", kind), ("status", status)));

    public Task<StockAdjustmentDto> AdjustmentAsync(Guid id) => GetAsync<StockAdjustmentDto>($"api/v1/stock/adjustments/{id}");

    // Reports.
    public Task<SalesByTitleDto> SalesByTitleAsync(DateOnly from, DateOnly to, int take = 100)
        => GetAsync<SalesByTitleDto>(Url("api/v1/reports/sales-by-title", ("from", from), ("to", to), ("take", take)));
    public Task<SalesByTenderDto> SalesByTenderAsync(DateOnly from, DateOnly to)
        => GetAsync<SalesByTenderDto>(Url("api/v1/reports/sales-by-tender", ("from", from), ("to", to)));
    /// <summary>The day-by-day sales chart.</summary>
    public Task<SalesByDayDto> SalesByDayAsync(DateOnly from, DateOnly to)
        => GetAsync<SalesByDayDto>(Url("api/v1/reports/sales-by-day", ("from", from), ("to", to)));

    /// <summary>The same chart, bought from instead of sold.</summary>
    public Task<PurchasesBySupplierDto> PurchasesBySupplierAsync(DateOnly from, DateOnly to)
        => GetAsync<PurchasesBySupplierDto>(Url("api/v1/reports/purchases-by-supplier", ("from", from), ("to", to)));

    // Device scales.
    public Task<List<BillingScaleModelDto>> BillingScaleModelsAsync()
        => GetAsync<List<BillingScaleModelDto>>("api/v1/billing-scales/models");

    public Task<List<BillingScaleDto>> BillingScalesAsync()
        => GetAsync<List<BillingScaleDto>>("api/v1/billing-scales");

    public Task<BillingScaleDto> AddBillingScaleAsync(SaveBillingScaleRequest r)
        => PostAsync<BillingScaleDto>("api/v1/billing-scales", r);

    public Task<BillingScaleDto> SaveBillingScaleAsync(Guid id, SaveBillingScaleRequest r)
        => SendJsonAsync<BillingScaleDto>(HttpMethod.Put, $"api/v1/billing-scales/{id}", r);

    /// <summary>Connect, disconnect, or clear today's records — the server decides which.</summary>
    public Task<BillingScaleActionDto> BillingScaleActionAsync(Guid id, string action)
        => PostAsync<BillingScaleActionDto>(
            $"api/v1/billing-scales/{id}/{action}", new { }, ScaleTimeout);

    /// <summary>
    /// Both the record and its handshake state. Two calls here would let a scale fault between
    /// them and show a weight with a stale "connected".
    /// </summary>
    public Task<BillingScaleReadOneDto> ReadOneScaleRecordAsync(Guid id)
        => PostAsync<BillingScaleReadOneDto>(
            $"api/v1/billing-scales/{id}/read-one", new { }, ScaleTimeout);

    public Task<List<BillingScaleItemDto>> BillingScaleItemsAsync(Guid id, string q)
        => GetAsync<List<BillingScaleItemDto>>($"api/v1/billing-scales/{id}/items?q={Q(q)}");

    public Task<BillingScaleKeysDto> BillingScaleKeysAsync(Guid id)
        => GetAsync<BillingScaleKeysDto>($"api/v1/billing-scales/{id}/keys");

    public Task<BillingScaleKeysDto> SaveBillingScaleKeysAsync(Guid id, SaveBillingScaleKeysRequest r)
        => SendJsonAsync<BillingScaleKeysDto>(HttpMethod.Put, $"api/v1/billing-scales/{id}/keys", r);

    public Task<BillingScaleKeysDto> FillBillingScaleKeysAsync(Guid id, FillBillingScaleKeysRequest r)
        => PostAsync<BillingScaleKeysDto>($"api/v1/billing-scales/{id}/keys/fill", r);

    /// <summary>A simulated sale on the scale.</summary>
    public Task<BillingScaleActionDto> SimulatorSaleAsync(Guid id, SimulatorSaleRequest r)
        => PostAsync<BillingScaleActionDto>($"api/v1/billing-scales/{id}/simulator/sale", r);

    public Task<Paged<BillingScaleRecordDto>> BillingScaleRecordsAsync(
        Guid? scaleId, string filter, int page = 1, int pageSize = 100)
        => GetAsync<Paged<BillingScaleRecordDto>>(
            $"api/v1/billing-scales/records?scaleId={scaleId}&filter={Q(filter)}&page={page}&pageSize={pageSize}");

    public Task<List<BillingScaleRecordDto>> MapScaleRecordAsync(Guid recordId, MapBillingScaleRecordRequest r)
        => PostAsync<List<BillingScaleRecordDto>>(
            $"api/v1/billing-scales/records/{recordId}/map", r, ScaleTimeout);

    public Task<BillingScaleRecordDto> RetryScaleRecordAsync(Guid recordId)
        => PostAsync<BillingScaleRecordDto>(
            $"api/v1/billing-scales/records/{recordId}/retry", new { });

    public Task<BillingScaleRecordDto> DismissScaleRecordAsync(
        Guid recordId, DismissBillingScaleRecordRequest r)
        => PostAsync<BillingScaleRecordDto>(
            $"api/v1/billing-scales/records/{recordId}/dismiss", r);

    public Task<BillingScaleSetAsideDto> DismissAllScaleRecordsAsync(
        Guid scaleId, DismissBillingScaleRecordRequest r)
        => PostAsync<BillingScaleSetAsideDto>(
            $"api/v1/billing-scales/{scaleId}/records/dismiss-all", r);

    public Task<BillingScalePortsDto> BillingScalePortsAsync()
        => GetAsync<BillingScalePortsDto>("api/v1/billing-scales/com-ports");

    public Task<BillingScaleSearchDto> FindBillingScalesAsync(string? host)
        => GetAsync<BillingScaleSearchDto>("api/v1/billing-scales/find?host=" + Q(host));

    public StoreApi(TerminalSettings settings)
    {
        _settings = settings;
        _http = Create();
    }

    /// <summary>The address this client is aimed at.</summary>
    public Uri? BaseAddress => _http.BaseAddress;

    /// <summary>The presented fingerprint that broke the link on the last request. Lets the UI name it.</summary>
    public string? PinMismatch { get; private set; }

    /// <summary>Build a fresh connection. Required after the store is paired from setup.</summary>
    public void Reconnect()
    {
        var old = _http;
        _http = Create();
        old.Dispose();
        PinMismatch = null;
    }

    /// <summary>Tell the store what this laptop is holding. Sent with every request, so it is never stale.</summary>
    public void SetCart(int lines)
    {
        if (lines == _cartLines && lines == 0) return;
        _cartLines = lines;
        _cartChanges++;
        _http.DefaultRequestHeaders.Remove("X-PriveLio-Cart");
        _http.DefaultRequestHeaders.Add("X-PriveLio-Cart", $"{_cartLines}:{_cartChanges}");
    }

    private HttpClient Create()
    {
        // Snapshot once, so the callback below reads one set of settings.
        var settings = _settings;
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        };

        if (settings.PinnedFingerprint is not null)
        {
            handler.SslOptions.RemoteCertificateValidationCallback =
                (_, cert, _, _) =>
                {
                    if (cert is null) return false;
                    // The raw wire bytes, the same bytes the server hashed at pairing.
                    var got = TerminalPairingProof.Fingerprint(cert.GetRawCertData());
                    if (settings.Trusts(got))
                    {
                        _sawNext |= settings.IsNextPin(got);
                        PinMismatch = null;
                        return true;
                    }
                    PinMismatch = got;
                    return false;
                };
        }

        var http = new HttpClient(handler)
        {
            BaseAddress = new Uri(settings.StoreUrl.TrimEnd('/') + "/"),
            // Per request, so a long restore is not hostage to this.
            Timeout = Timeout.InfiniteTimeSpan
        };
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("PriveLio-Desktop", Installation.AppVersion));
        http.DefaultRequestHeaders.Add("X-PriveLio-Version", Installation.AppVersion);
        http.DefaultRequestHeaders.Add("X-PriveLio-Cart", $"{_cartLines}:{_cartChanges}");
        if (settings.DeviceToken() is { } device)
            http.DefaultRequestHeaders.Add("X-PriveLio-Device", device);
        return http;
    }

    /// <summary>
    /// Pair this laptop as a till. Trust comes from the pairing code and this attempt's own nonce,
    /// so no CA and no spoofable name can satisfy it.
    /// </summary>
    /// <remarks>
    /// The callback captures the first fingerprint this connection sees and accepts only that same one
    /// for the rest of the attempt — otherwise a server could present one key here and a different key
    /// at the proof step, and both would pass.
    /// </remarks>
    public static async Task<EnrollTerminalResponse> JoinAsync(
        TerminalSettings settings, string address, string code, CancellationToken ct)
    {
        var target = (address ?? "").Trim();

        // A typed address without a scheme is taken as https.
        if (!target.Contains("://", StringComparison.Ordinal))
            target = "https://" + target;
        if (!Uri.TryCreate(target, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.Host.Length == 0)
            throw new ApiException(0, new("validation.failed",
                "Type the store PC's address, for example 192.168.1.10.",
                new Dictionary<string, object?> { ["address"] = "Type the store PC's address, for example 192.168.1.10." }, string.Empty));

        // An address typed without a port gets the store's own port.
        uri = new UriBuilder(Uri.UriSchemeHttps, uri.Host, uri.IsDefaultPort ? DefaultLanPort : uri.Port).Uri;

        string? seen = null;
        var handler = new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(5) };
        handler.SslOptions.RemoteCertificateValidationCallback =
            (_, cert, _, _) =>
            {
                if (cert is null) return false;
                var got = TerminalPairingProof.Fingerprint(cert.GetRawCertData());
                seen ??= got;
                return got == seen;
            };

        using var http = new HttpClient(handler)
        {
            BaseAddress = uri,
            Timeout = TimeSpan.FromSeconds(15)
        };

        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        HttpResponseMessage response;
        try
        {
            (await http.GetAsync("api/v1/health", ct)).EnsureSuccessStatusCode();

            response = await http.PostAsJsonAsync(
                "api/v1/terminals/enroll",
                new EnrollTerminalRequest(
                    Environment.MachineName, nonce,
                    TerminalPairingProof.Client(code, seen, nonce)),
                ApiJson.Options, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            throw new StoreUnreachableException(
                $"No store server answered at {uri.Host}:{uri.Port}. Check the address, and that tills on other PCs are allowed on the store PC.", ex);
        }

        using (response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadFromJsonAsync<ErrorEnvelope>(ApiJson.Options, ct);
                throw new ApiException((int)response.StatusCode,
                    error?.Error ?? new ApiError("http." + (int)response.StatusCode,
                        "The store server refused the request.", new Dictionary<string, object?>(), string.Empty));
            }

            var result = (await response.Content.ReadFromJsonAsync<EnrollTerminalResponse>(ApiJson.Options, ct))!;

            // The server must prove it knows the pairing code too, not only that it holds its own key.
            if (!TerminalPairingProof.Matches(
                    TerminalPairingProof.Server(code, seen, nonce, result.DeviceId), result.ServerProof))
                throw new ApiException(0, new ApiError("terminals.server_unproven",
                    "The PC at this address could not prove it is your store server. Nothing was saved. Check the address with the owner.",
                    new Dictionary<string, object?>(), string.Empty));

            settings.PairWith(uri, seen, result.DeviceId, result.DeviceToken);
            return result;
        }
    }

    /// <summary>The bearer token of the signed-in session; null signs out.</summary>
    public string? Token
    {
        set => _http.DefaultRequestHeaders.Authorization =
            value is null ? null : new AuthenticationHeaderValue("Bearer", value);
    }

    // Requests.
    private async Task<HttpResponseMessage> SendAsync(Func<CancellationToken, Task<HttpResponseMessage>> send, TimeSpan? timeout = null)
    {
        using var cts = new CancellationTokenSource(timeout ?? DefaultTimeout);
        HttpResponseMessage response;
        try
        {
            response = await send(cts.Token);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
        {
            // The handler captures this, so there is no need to recognize the certificate
            // exception itself.
            if (PinMismatch is { } got) throw new CertificateChangedException(got, ex);
            throw new StoreUnreachableException("The store server did not answer.", ex);
        }

        // Finish the rotation only after a request the server has accepted.
        if (_sawNext) { _sawNext = false; _settings.PromoteNextPin(); }

        if (response.IsSuccessStatusCode) return response;
        ErrorEnvelope? envelope = null;
        try { envelope = await response.Content.ReadFromJsonAsync<ErrorEnvelope>(ApiJson.Options); } catch { /* not ours */ }
        throw new ApiException((int)response.StatusCode,
            envelope?.Error ?? new ApiError("http." + (int)response.StatusCode,
                $"The store server answered {(int)response.StatusCode} {response.ReasonPhrase}.", new Dictionary<string, object?>(), string.Empty));
    }

    private async Task<T> GetAsync<T>(string url)
        => (await (await SendAsync(t => _http.GetAsync(url, t))).Content.ReadFromJsonAsync<T>(ApiJson.Options))!;

    /// <summary>204 is a valid answer here — "no shift is open yet", which is a state, not a failure.</summary>
    private async Task<T?> GetOptionalAsync<T>(string url) where T : class
    {
        var response = await SendAsync(t => _http.GetAsync(url, t));
        return response.StatusCode == System.Net.HttpStatusCode.NoContent ? null
            : await response.Content.ReadFromJsonAsync<T>(ApiJson.Options);
    }

    private async Task<T> SendJsonAsync<T>(HttpMethod method, string url, object body, TimeSpan? timeout = null)
    {
        var response = await SendAsync(t => _http.SendAsync(new HttpRequestMessage(method, url)
        {
            Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options)
        }, t), timeout);
        return (await response.Content.ReadFromJsonAsync<T>(ApiJson.Options))!;
    }

    private Task<T> PostAsync<T>(string url, object body, TimeSpan? timeout = null)
        => SendJsonAsync<T>(HttpMethod.Post, url, body, timeout);
    private async Task<byte[]> BytesAsync(string url)
        => await (await SendAsync(t => _http.GetAsync(url, t))).Content.ReadAsByteArrayAsync();

    private async Task<byte[]> PostForBytesAsync(string url, object body)
        => await (await SendAsync(t => _http.PostAsync(url,
            JsonContent.Create(body, body.GetType(), options: ApiJson.Options), t))).Content.ReadAsByteArrayAsync();

    private static string Q(string? s) => Uri.EscapeDataString(s ?? "");

    // Terminal.
    /// <summary>Reachability plus version.</summary>
    public Task<HealthDto> HealthAsync() => GetAsync<HealthDto>("api/v1/health");

    /// <summary>True only if the store answers AND agrees it is one — an answer that is not the health shape is some other host.</summary>
    public async Task<bool> AnswersAsync(TimeSpan timeout)
    {
        try
        {
            var response = await SendAsync(t => _http.GetAsync("api/v1/health", t), timeout);
            var health = await response.Content.ReadFromJsonAsync<HealthDto>(ApiJson.Options);
            return health?.Status == "ok";
        }
        catch (Exception ex) when (ex is StoreUnreachableException or ApiException or System.Text.Json.JsonException or NotSupportedException) { return false; }
    }

    /// <summary>Whether a store answers at the given address.</summary>
    /// <remarks>
    /// The address is passed in rather than read from settings, so this works when the settings cannot be used.
    /// </remarks>
    public static async Task<bool> AnswersAtAsync(Uri baseAddress, TimeSpan timeout)
    {
        // Not SendAsync: this client's pinned key is not used here.
        try
        {
            using var handler = new SocketsHttpHandler { ConnectTimeout = timeout };
            using var http = new HttpClient(handler) { BaseAddress = baseAddress, Timeout = timeout };
            var health = await http.GetFromJsonAsync<HealthDto>("api/v1/health", ApiJson.Options);
            return health?.Status == "ok";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or NotSupportedException) { return false; }
    }

    // Setup.
    public Task<SetupStatusDto> SetupStatusAsync() => GetAsync<SetupStatusDto>("api/v1/setup");
    public async Task SetupAsync(SetupRequest r) => await SendAsync(t => _http.PostAsJsonAsync("api/v1/setup", r, ApiJson.Options, t));

    /// <summary>
    /// Join this machine to an existing business.
    /// </summary>
    /// <remarks>
    /// 60s rather than the default 15s.
    /// </remarks>
    public Task<JoinBusinessResponse> JoinBusinessAsync(JoinBusinessRequest r)
        => PostAsync<JoinBusinessResponse>("api/v1/setup/join", r, TimeSpan.FromSeconds(60));

    // Session & sale.
    public Task<LoginResponse> LoginAsync(LoginRequest r) => PostAsync<LoginResponse>("api/v1/auth/login", r);

    public async Task LogoutAsync() => await SendAsync(t => _http.PostAsync("api/v1/auth/logout", null, t));
    public Task<StoreInfoDto> StoreAsync() => GetAsync<StoreInfoDto>("api/v1/store");

    private static (string Key, object? Value)[] FilterQuery(ProductFilter f) =>
    [
        ("kind", f.Kind), ("brandId", f.BrandId), ("category", f.Category),
        ("loose", f.Loose is null ? null : f.Loose.Value ? "true" : "false"), ("status", f.Status),
        ("stock", f.Stock), ("locationId", f.LocationId),
        ("review", f.NeedsReview is true ? "true" : null)
    ];

    /// <summary>The catalog by search text only.</summary>
    public Task<Paged<ProductSummaryDto>> ProductsAsync(string? q, int page = 1, int pageSize = 50)
        => GetAsync<Paged<ProductSummaryDto>>($"api/v1/products?q={Q(q)}&page={page}&pageSize={pageSize}");

    /// <summary>The managed catalog — products the business stocks and sells.</summary>
    public Task<Paged<ProductSummaryDto>> ProductsAsync(string? q, ProductFilter filter, int page, int pageSize = 50)
        => GetAsync<Paged<ProductSummaryDto>>(Url("api/v1/products", [("q", q), .. FilterQuery(filter), ("page", page), ("pageSize", pageSize)]));

    /// <summary>The stock list, with the same filters as the catalog.</summary>
    public Task<Paged<StockBalanceDto>> StockAsync(string? q, ProductFilter filter, int page, int pageSize = 100)
        => GetAsync<Paged<StockBalanceDto>>(Url("api/v1/stock", [("q", q), .. FilterQuery(filter), ("page", page), ("pageSize", pageSize)]));

    /// <summary>The data behind the filter controls.</summary>
    public Task<ProductFilterChoicesDto> ProductFilterChoicesAsync() => GetAsync<ProductFilterChoicesDto>("api/v1/products/filters");
    public Task<ProductStockDto> ProductStockAsync(Guid productId) => GetAsync<ProductStockDto>($"api/v1/stock/{productId}");
    public Task<ProductHistoryDto> ProductHistoryAsync(Guid productId, string? kind, DateOnly? from, DateOnly? to, int page, int pageSize = 25)
        => GetAsync<ProductHistoryDto>(Url($"api/v1/products/{productId}/history", ("kind", kind), ("from", from), ("to", to), ("page", page), ("pageSize", pageSize)));
    public Task<List<ProductPriceListDto>> ProductPriceListsAsync(Guid productId)
        => GetAsync<List<ProductPriceListDto>>($"api/v1/products/{productId}/price-lists");
    public Task<ProductDetailDto> ProductAsync(Guid id) => GetAsync<ProductDetailDto>($"api/v1/products/{id}");
    public Task<ProductDetailDto> CreateProductAsync(ProductUpsertRequest r) => PostAsync<ProductDetailDto>("api/v1/products", r);
    public Task<ProductDetailDto> UpdateProductAsync(Guid id, ProductUpsertRequest r) => SendJsonAsync<ProductDetailDto>(HttpMethod.Put, $"api/v1/products/{id}", r);
    public Task<ProductDetailDto> RemoveBarcodeAsync(Guid id, RemoveBarcodeRequest r) => PostAsync<ProductDetailDto>($"api/v1/products/{id}/barcodes/remove", r);

    public Task<ScanResultDto> ScanAsync(string code) => GetAsync<ScanResultDto>("api/v1/scan/" + Q(code));
    public Task<List<CustomerDto>> CustomersAsync(string? q = null) => GetAsync<List<CustomerDto>>("api/v1/customers?q=" + Q(q));
    public Task<CustomerDto> SaveCustomerAsync(Guid? id, CustomerUpsertRequest r)
        => id is null ? PostAsync<CustomerDto>("api/v1/customers", r) : SendJsonAsync<CustomerDto>(HttpMethod.Put, $"api/v1/customers/{id}", r);
    public Task<List<SupplierDto>> SuppliersAsync(string? q = null) => GetAsync<List<SupplierDto>>("api/v1/suppliers?q=" + Q(q));
    public Task<SupplierDto> SaveSupplierAsync(SupplierUpsertRequest r) => PostAsync<SupplierDto>("api/v1/suppliers", r);
    public Task<SupplierDto> SupplierAsync(Guid id) => GetAsync<SupplierDto>($"api/v1/suppliers/{id}");

    // Store settings — receipt and tax-profile settings behind the desktop settings screen.
    /// <summary>The plan this store runs.</summary>
    public Task<LicenceDto> LicenceAsync() => GetAsync<LicenceDto>("api/v1/licence");

    /// <summary>GET /api/v1/fiscal/profile</summary>
    public Task<TaxProfileDto> TaxProfileAsync() => GetAsync<TaxProfileDto>("api/v1/fiscal/profile");
    /// <summary>PUT /api/v1/fiscal/profile</summary>
    public Task<TaxProfileDto> SaveTaxProfileAsync(SaveTaxProfileRequest r) => SendJsonAsync<TaxProfileDto>(HttpMethod.Put, "api/v1/fiscal/profile", r);
    /// <summary>GET /api/v1/fiscal/documents</summary>
    public Task<List<FiscalDocumentDto>> FiscalDocumentsAsync() => GetAsync<List<FiscalDocumentDto>>("api/v1/fiscal/documents");
    /// <summary>POST /api/v1/fiscal/documents/{id}/reconcile</summary>
    public Task<FiscalDocumentDto> ReconcileFiscalAsync(Guid id) => PostAsync<FiscalDocumentDto>($"api/v1/fiscal/documents/{id}/reconcile", new { });
    /// <summary>POST /api/v1/fiscal/documents/{id}/retry</summary>
    public Task<FiscalDocumentDto> RetryFiscalAsync(Guid id) => PostAsync<FiscalDocumentDto>($"api/v1/fiscal/documents/{id}/retry", new { });

    /// <summary>POST /api/v1/fiscal/documents/{id}/send — one document, now</summary>
    public Task<FiscalDocumentDto> SendFiscalNowAsync(Guid id) => PostAsync<FiscalDocumentDto>($"api/v1/fiscal/documents/{id}/send", new { }, TimeSpan.FromSeconds(30));

    /// <summary>POST /api/v1/fiscal/documents/{id}/resolve</summary>
    public Task<FiscalDocumentDto> ResolveFiscalAsync(Guid id, ResolveFiscalRequest r) => PostAsync<FiscalDocumentDto>($"api/v1/fiscal/documents/{id}/resolve", r);

    public Task<FbrPosSettingsDto> FbrPosAsync() => GetAsync<FbrPosSettingsDto>("api/v1/fiscal/fbr-pos");
    public Task<FbrPosSettingsDto> SaveFbrPosAsync(SaveFbrPosSettingsRequest r) => SendJsonAsync<FbrPosSettingsDto>(HttpMethod.Put, "api/v1/fiscal/fbr-pos", r);
    public Task<ReceiptSettingsDto> ReceiptSettingsAsync() => GetAsync<ReceiptSettingsDto>("api/v1/settings/receipt");
    public Task<ReceiptSettingsDto> SaveReceiptSettingsAsync(SaveReceiptSettingsRequest r) => SendJsonAsync<ReceiptSettingsDto>(HttpMethod.Put, "api/v1/settings/receipt", r);
    public Task<BusinessProfileDto> BusinessProfileAsync() => GetAsync<BusinessProfileDto>("api/v1/settings/business");
    public Task<BusinessProfileDto> SaveBusinessProfileAsync(SaveBusinessProfileRequest r) => SendJsonAsync<BusinessProfileDto>(HttpMethod.Put, "api/v1/settings/business", r);
    /// <summary>GET /api/v1/diagnostics</summary>
    public Task<DiagnosticsDto> DiagnosticsAsync() => GetAsync<DiagnosticsDto>("api/v1/diagnostics");

    /// <summary>Whether this client holds a signed-in session.</summary>
    public bool SignedIn => _http.DefaultRequestHeaders.Authorization is not null;

    // Crash reports.
    /// <summary>POST /api/v1/crash-reports</summary>
    public async Task SubmitCrashReportsAsync(SubmitCrashReportsRequest r)
        => await PostAsync<SubmitCrashReportsResponse>("api/v1/crash-reports", r);

    /// <summary>GET /api/v1/crash-reports — the store's local queue and setting.</summary>
    public Task<CrashReportsDto> CrashReportsAsync() => GetAsync<CrashReportsDto>("api/v1/crash-reports");

    /// <summary>PUT /api/v1/settings/crash-reports</summary>
    public Task<CrashReportsDto> SaveCrashReportSettingsAsync(SaveCrashReportSettingsRequest r)
        => SendJsonAsync<CrashReportsDto>(HttpMethod.Put, "api/v1/settings/crash-reports", r);

    // Backups
    /// <summary>Where the last backup went.</summary>
    public Task<BackupStatusDto> BackupsAsync() => GetAsync<BackupStatusDto>("api/v1/backups");

    /// <summary>Back up now. Up to five minutes.</summary>
    public Task<BackupFileDto> BackUpNowAsync() => PostAsync<BackupFileDto>("api/v1/backups", new { }, TimeSpan.FromMinutes(5));

    public Task<BackupStatusDto> SetBackupPasswordAsync(string? password)
        => SendJsonAsync<BackupStatusDto>(HttpMethod.Put, "api/v1/backups/password", new SetBackupPasswordRequest(password));

    // Orders and budget.
    /// <summary>The order book, by status and optionally by supplier.</summary>
    public Task<List<PurchaseOrderDto>> PurchaseOrdersAsync(string status, Guid? supplierId)
        => GetAsync<List<PurchaseOrderDto>>($"api/v1/purchase-orders?status={Q(status)}{(supplierId is { } id ? $"&supplierId={id}" : "")}");

    public Task<PurchaseOrderDto> PurchaseOrderAsync(Guid id) => GetAsync<PurchaseOrderDto>($"api/v1/purchase-orders/{id}");
    public Task<PurchaseOrderDto> CreatePurchaseOrderAsync(CreatePurchaseOrderRequest r) => PostAsync<PurchaseOrderDto>("api/v1/purchase-orders", r);
    public Task<PurchaseOrderDto> ClosePurchaseOrderAsync(Guid id, ClosePurchaseOrderRequest r) => PostAsync<PurchaseOrderDto>($"api/v1/purchase-orders/{id}/close", r);

    public Task<ProfitLossDto> ProfitLossAsync(DateOnly from, DateOnly to)
        => GetAsync<ProfitLossDto>($"api/v1/reports/profit-loss?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}");
    public Task<StockValuationDto> StockValuationAsync() => GetAsync<StockValuationDto>("api/v1/reports/stock-valuation");
    public Task<AgingDto> AgingAsync(bool suppliers) => GetAsync<AgingDto>("api/v1/reports/aging?party=" + (suppliers ? "supplier" : "customer"));
    public Task<BrandPerformanceDto> BrandPerformanceAsync(DateOnly from, DateOnly to)
        => GetAsync<BrandPerformanceDto>($"api/v1/reports/brands?from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}");

    // Stock counts and locations.
    /// <summary>Every count.</summary>
    public Task<List<StockCountDto>> StockCountsAsync() => GetAsync<List<StockCountDto>>("api/v1/stock-counts");

    public Task<List<LocationDto>> LocationsAsync() => GetAsync<List<LocationDto>>("api/v1/locations");

    public Task<LocationDto> AddLocationAsync(AddLocationRequest r) => PostAsync<LocationDto>("api/v1/locations", r);

    /// <summary>The book of moves between places — which goods, from where, to where, and how many.</summary>
    public Task<List<TransferDto>> TransfersAsync() => GetAsync<List<TransferDto>>("api/v1/transfers");

    public Task<TransferDto> TransferAsync(Guid id) => GetAsync<TransferDto>($"api/v1/transfers/{id}");

    /// <summary>Move stock between places.</summary>
    public Task<TransferDto> PostTransferAsync(PostTransferRequest r) => PostAsync<TransferDto>("api/v1/transfers", r);

    /// <summary>Shelf labels as a PDF.</summary>
    public Task<byte[]> LabelsPdfAsync(LabelRequest r) => PostForBytesAsync("api/v1/labels.pdf", r);

    // Brands and branch transfers.
    public Task<List<BrandDto>> BrandsAsync() => GetAsync<List<BrandDto>>("api/v1/brands");

    public Task<List<PeerBranchInfoDto>> PeerBranchesAsync() => GetAsync<List<PeerBranchInfoDto>>("api/v1/branch-transfers/branches");
    public Task<BranchTransferDto> DispatchBranchTransferAsync(DispatchBranchTransferRequest r) => PostAsync<BranchTransferDto>("api/v1/branch-transfers", r);
    public Task<List<BranchTransferDto>> SentBranchTransfersAsync() => GetAsync<List<BranchTransferDto>>("api/v1/branch-transfers");
    public Task<BranchTransferDto> SentBranchTransferAsync(Guid id) => GetAsync<BranchTransferDto>($"api/v1/branch-transfers/{id}");
    public Task<List<IncomingTransferDto>> IncomingTransfersAsync(bool all) => GetAsync<List<IncomingTransferDto>>("api/v1/branch-transfers/incoming?all=" + (all ? "true" : "false"));
    public Task<IncomingTransferDto> IncomingTransferAsync(Guid id) => GetAsync<IncomingTransferDto>($"api/v1/branch-transfers/incoming/{id}");
    public Task<IncomingTransferDto> ReceiveBranchTransferAsync(Guid id, ReceiveBranchTransferRequest r) => PostAsync<IncomingTransferDto>($"api/v1/branch-transfers/incoming/{id}/receive", r);

    // Cloud changes waiting on a person.
    /// <param name="status"><c>null</c> asks for the newest twelve, unfiltered.</param>
    public Task<List<InboundChangeDto>> CloudChangesAsync(string? status = null)
        => GetAsync<List<InboundChangeDto>>(status is null
            ? "api/v1/cloud/changes?take=12"
            : "api/v1/cloud/changes?status=" + status + "&take=100");

    public Task<InboundChangeDto> ResolveCloudChangeAsync(Guid id, string use)
        => PostAsync<InboundChangeDto>($"api/v1/cloud/changes/{id}/resolve", new ResolveChangeRequest(use));

    // Categories and price lists.
    public Task<List<string>> CategoriesAsync() => GetAsync<List<string>>("api/v1/categories");

    public Task<List<PriceListSummaryDto>> PriceListsAsync() => GetAsync<List<PriceListSummaryDto>>("api/v1/price-lists");
    public Task<PriceListDto> PriceListAsync(Guid id) => GetAsync<PriceListDto>($"api/v1/price-lists/{id}");
    public Task<PriceListDto> CreatePriceListAsync(SavePriceListRequest r) => PostAsync<PriceListDto>("api/v1/price-lists", r);
    public Task<PriceListDto> UpdatePriceListAsync(Guid id, SavePriceListRequest r) => SendJsonAsync<PriceListDto>(HttpMethod.Put, $"api/v1/price-lists/{id}", r);

    // Quantity tiers and promotions.
    /// <summary>All tiers, or one product's.</summary>
    public Task<List<QuantityBreakDto>> QuantityBreaksAsync(Guid? productId = null)
        => GetAsync<List<QuantityBreakDto>>(productId is { } id
            ? $"api/v1/quantity-breaks?productId={id}"
            : "api/v1/quantity-breaks");

    /// <remarks>
    /// The whole list, saved at once — an empty list clears the product.
    /// </remarks>
    public Task<List<QuantityBreakDto>> SaveQuantityBreaksAsync(Guid productId, SaveQuantityBreaksRequest r)
        => SendJsonAsync<List<QuantityBreakDto>>(HttpMethod.Put, $"api/v1/products/{productId}/quantity-breaks", r);

    public Task<List<PromotionDto>> PromotionsAsync(bool all)
        => GetAsync<List<PromotionDto>>("api/v1/promotions?all=" + (all ? "true" : "false"));
    public Task<PromotionDto> CreatePromotionAsync(SavePromotionRequest r) => PostAsync<PromotionDto>("api/v1/promotions", r);
    public Task<PromotionDto> UpdatePromotionAsync(Guid id, SavePromotionRequest r) => SendJsonAsync<PromotionDto>(HttpMethod.Put, $"api/v1/promotions/{id}", r);
    /// <summary>End a promotion, with a reason.</summary>
    public Task<PromotionDto> EndPromotionAsync(Guid id, EndPromotionRequest r) => PostAsync<PromotionDto>($"api/v1/promotions/{id}/end", r);

    /// <summary>One count, every line, finished or not.</summary>
    public Task<StockCountDto> StockCountAsync(Guid id) => GetAsync<StockCountDto>($"api/v1/stock-counts/{id}");

    /// <summary>
    /// Put a count on someone's desk.
    /// </summary>
    public Task<StockCountDto> CreateStockCountAsync(CreateStockCountRequest r)
        => PostAsync<StockCountDto>("api/v1/stock-counts", r);

    public Task<StockCountDto> RecordStockCountAsync(Guid id, RecordStockCountRequest r)
        => SendJsonAsync<StockCountDto>(HttpMethod.Put, $"api/v1/stock-counts/{id}/lines", r);

    public Task<StockCountDto> PostStockCountAsync(Guid id, PostStockCountRequest r)
        => PostAsync<StockCountDto>($"api/v1/stock-counts/{id}/post", r);

    public Task<StockCountDto> CancelStockCountAsync(Guid id)
        => PostAsync<StockCountDto>($"api/v1/stock-counts/{id}/cancel", new { });

    // Money out and money between boxes.
    public Task<List<ExpenseCategoryDto>> ExpenseCategoriesAsync()
        => GetAsync<List<ExpenseCategoryDto>>("api/v1/expenses/categories");

    public Task<CashMovementDto> PostExpenseAsync(PostExpenseRequest r)
        => PostAsync<CashMovementDto>("api/v1/expenses", r);

    public Task<CashMovementDto> PostCashTransferAsync(PostCashTransferRequest r)
        => PostAsync<CashMovementDto>("api/v1/cash-transfers", r);

    // Period lock.
    /// <summary>What stops a closed period's numbers from being changed.</summary>
    public Task<PeriodLockDto> PeriodLockAsync() => GetAsync<PeriodLockDto>("api/v1/accounting/period-lock");
    public Task<PeriodLockDto> SetPeriodLockAsync(PeriodLockRequest r)
        => PostAsync<PeriodLockDto>("api/v1/accounting/period-lock", r);

    // Updates — the plan's own state, and putting a newer release on this store.
    public Task<LicenceDto> RefreshLicenceAsync() => PostAsync<LicenceDto>("api/v1/licence/refresh", new { });

    /// <summary>GET /api/v1/system/updates</summary>
    public Task<UpdateStatusDto> UpdateStatusAsync()
        => GetAsync<UpdateStatusDto>("api/v1/system/updates");

    /// <summary>Look for an update now.</summary>
    // 75s, not the 15s every other call gets: this request waits on another machine.
    public Task<UpdateStatusDto> CheckForUpdatesAsync() => PostAsync<UpdateStatusDto>("api/v1/system/updates/check", new { }, TimeSpan.FromSeconds(75));

    /// <summary>Fetch and verify the offered release.</summary>
    public Task<UpdateStatusDto> DownloadUpdateAsync() => PostAsync<UpdateStatusDto>("api/v1/system/updates/download", new { }, TimeSpan.FromSeconds(75));

    /// <summary>Hand the installer over.</summary>
    // Wider still: starting the installer can wait on Windows asking for permission.
    public Task<UpdateStatusDto> InstallUpdateAsync() => PostAsync<UpdateStatusDto>("api/v1/system/updates/install", new { }, TimeSpan.FromMinutes(3));

    public Task<UpdateStatusDto> SaveUpdateSettingsAsync(SaveUpdateSettingsRequest r)
        => SendJsonAsync<UpdateStatusDto>(HttpMethod.Put, "api/v1/system/updates/settings", r);

    /// <summary>Is there an installer for this till to take.</summary>
    public Task<TillUpdateDto> TillUpdateAsync() => GetAsync<TillUpdateDto>("api/v1/terminals/update");

    /// <summary>Stream the till installer down to <paramref name="path"/>.</summary>
    public async Task DownloadTillInstallerAsync(string path, IProgress<long>? progress, CancellationToken ct)
    {
        // 30 minutes: an installer can be large and the LAN shared.
        using var response = await SendAsync(t => _http.GetAsync(
            "api/v1/terminals/update/installer", HttpCompletionOption.ResponseHeadersRead, t),
            TimeSpan.FromMinutes(30));
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true);
        var buffer = new byte[64 * 1024];
        long total = 0;
        int n;
        while ((n = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, n), ct);
            total += n;
            progress?.Report(total);
        }
    }

    // Certificates.
    /// <summary>The certificate for this store's own address.</summary>
    public Task<LanCertificatesDto> CertificatesAsync()
        => GetAsync<LanCertificatesDto>("api/v1/terminals/certificate");

    public Task<LanCertificatesDto> ConfirmCertificateAsync(string fingerprint)
        => PostAsync<LanCertificatesDto>("api/v1/terminals/certificate/ack",
            new AcknowledgeCertificateRequest(fingerprint));

    /// <summary>Change the certificate.</summary>
    public Task<TerminalsDto> RotateCertificateAsync()
        => PostAsync<TerminalsDto>("api/v1/terminals/certificate/rotate", new { });

    // Restore.
    /// <summary>Upload a backup file for restoring. The whole file goes up in one request.</summary>
    public async Task<RestoreUploadDto> UploadBackupAsync(string path, CancellationToken ct)
    {
        // Streamed, not buffered: a large copy must not have to fit in memory.
        await using var file = System.IO.File.OpenRead(path);
        using var content = new StreamContent(file, 64 * 1024);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await SendAsync(
            async t =>
            {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(t, ct);
                return await _http.PostAsync("api/v1/backups/restore/upload?name=" + Q(Path.GetFileName(path)), content, linked.Token);
            },
            TimeSpan.FromMinutes(20));
        return (await response.Content.ReadFromJsonAsync<RestoreUploadDto>(ApiJson.Options, ct))!;
    }

    /// <summary>Check what a restore would do, before doing it.</summary>
    public Task<RestorePreviewDto> PreviewRestoreAsync(RestorePreviewRequest r)
        => PostAsync<RestorePreviewDto>("api/v1/backups/restore/preview", r, TimeSpan.FromMinutes(10));

    public Task<RestoreStatusDto> RestoreAsync(RestoreRequest r)
        => PostAsync<RestoreStatusDto>("api/v1/backups/restore", r, TimeSpan.FromMinutes(20));

    /// <summary>
    /// The state of the restore in progress.
    /// </summary>
    public Task<RestoreStatusDto> RestoreStatusAsync()
        => GetAsync<RestoreStatusDto>("api/v1/backups/restore");

    // Supplier returns.
    public Task<List<SupplierReturnDto>> SupplierReturnsAsync(string status = "open")
        => GetAsync<List<SupplierReturnDto>>($"api/v1/supplier-returns?status={Q(status)}");
    public Task<SupplierReturnDto> SupplierReturnAsync(Guid id)
        => GetAsync<SupplierReturnDto>($"api/v1/supplier-returns/{id}");

    /// <summary>The rate the original bill was at and how much of it is left to return.</summary>
    public Task<ReturnCandidateDto> ReturnCandidateAsync(Guid supplierId, Guid productId, Guid unitId)
        => GetAsync<ReturnCandidateDto>($"api/v1/supplier-returns/candidate?supplierId={supplierId}&productId={productId}&unitId={unitId}");

    public Task<SupplierReturnDto> PostSupplierReturnAsync(PostSupplierReturnRequest r)
        => PostAsync<SupplierReturnDto>("api/v1/supplier-returns", r);

    public Task<SupplierReturnDto> CreditSupplierReturnAsync(Guid id, PostSupplierCreditRequest r)
        => PostAsync<SupplierReturnDto>($"api/v1/supplier-returns/{id}/credit-notes", r);

    // Purchases and sales.
    public Task<PurchaseListDto> PurchasesAsync(int take = 30) => GetAsync<PurchaseListDto>($"api/v1/purchases?pageSize={take}");
    public Task<PurchaseDto> PostPurchaseAsync(PostPurchaseRequest r) => PostAsync<PurchaseDto>("api/v1/purchases", r);

    /// <summary>The store's answer for the amount being keyed.</summary>
    public Task<QuoteResponse> QuoteAsync(QuoteRequest r) => PostAsync<QuoteResponse>("api/v1/sales/quote", r);
    public Task<SaleDto> PostSaleAsync(PostSaleRequest r) => PostAsync<SaleDto>("api/v1/sales", r);

    public Task<SaleListDto> SalesAsync(
        DateOnly? from, DateOnly? to, string? q = null, string? status = null,
        Guid? staffId = null, Guid? counterId = null, Guid? customerId = null,
        int page = 1, int pageSize = 50, string? tier = null)
        => GetAsync<SaleListDto>($"api/v1/sales?page={page}&pageSize={pageSize}"
            + Query(("from", Day(from)), ("to", Day(to)), ("q", q), ("status", status),
                ("staffId", staffId?.ToString()), ("counterId", counterId?.ToString()),
                ("customerId", customerId?.ToString()), ("tier", tier)));

    public Task<SaleDto> SaleAsync(Guid id) => GetAsync<SaleDto>($"api/v1/sales/{id}");
    /// <summary>Voids a sale.</summary>
    public Task<SaleDto> VoidSaleAsync(Guid id, VoidSaleRequest r) => PostAsync<SaleDto>($"api/v1/sales/{id}/void", r);
    /// <summary>Find a sale by its bill number.</summary>
    public Task<SaleDto> SaleByNumberAsync(string number)
        => GetAsync<SaleDto>("api/v1/sales/by-number/" + Q(number.Trim()));

    /// <summary>
    /// The return book — one row per return, paged like sales.
    /// </summary>
    public Task<ReturnListDto> ReturnsAsync(DateOnly? from, DateOnly? to, string? q = null,
        int page = 1, int pageSize = 50, Guid? saleId = null)
        => GetAsync<ReturnListDto>($"api/v1/returns?page={page}&pageSize={pageSize}"
            + Query(("from", Day(from)), ("to", Day(to)), ("q", q),
                ("saleId", saleId?.ToString())));
    public Task<ReturnDto> ReturnAsync(Guid id) => GetAsync<ReturnDto>($"api/v1/returns/{id}");

    /// <summary>A date as the query string carries it; null stays null.</summary>
    private static string? Day(DateOnly? d) => d?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Query parts appended with "&amp;"; blank values are omitted.</summary>
    private static string Query(params (string Key, string? Value)[] parts)
        => string.Concat(parts.Where(p => !string.IsNullOrWhiteSpace(p.Value)).Select(p => "&" + p.Key + "=" + Q(p.Value!.Trim())));

    /// <summary>The start page — one round trip.</summary>
    public Task<DashboardDto> DashboardAsync() => GetAsync<DashboardDto>("api/v1/dashboard");

    /// <summary>The counts shown on the navigation items.</summary>
    public Task<NavBadgesDto> BadgesAsync() => GetAsync<NavBadgesDto>("api/v1/dashboard/badges");

    /// <summary>The record of who did what.</summary>
    public Task<AuditLogDto> AuditAsync(string? action, DateOnly? from, DateOnly? to, Guid? staffId, string? entityType, int page = 1, int pageSize = 50)
        => GetAsync<AuditLogDto>($"api/v1/audit?page={page}&pageSize={pageSize}"
            + Query(("action", action), ("from", Day(from)), ("to", Day(to)),
                ("staffId", staffId?.ToString()), ("entityType", entityType)));

    public Task<List<AuditActionDto>> AuditActionsAsync() => GetAsync<List<AuditActionDto>>("api/v1/audit/actions");

    /// <summary>A sale's invoice as a PDF.</summary>
    public Task<byte[]> SaleInvoicePdfAsync(Guid id, int copy = 1)
        => BytesAsync($"api/v1/sales/{id}/invoice.pdf?copy={copy}");
    public Task<ReturnDto> PostReturnAsync(PostReturnRequest r) => PostAsync<ReturnDto>("api/v1/returns", r);

    // Customer orders.
    public Task<OrderDto> CreateOrderAsync(CreateOrderRequest r) => PostAsync<OrderDto>("api/v1/orders", r);

    /// <summary>GET /api/v1/orders?status=</summary>
    public Task<List<OrderDto>> OrdersAsync(string status = "open")
        => GetAsync<List<OrderDto>>("api/v1/orders?status=" + Q(status));
    public Task<OrderDto> OrderAsync(Guid id) => GetAsync<OrderDto>($"api/v1/orders/{id}");
    public Task<OrderDto> ReserveOrderAsync(Guid id, ReserveOrderRequest r) => PostAsync<OrderDto>($"api/v1/orders/{id}/reserve", r);
    /// <remarks>Returns the new sale.</remarks>
    public Task<SaleDto> DeliverOrderAsync(Guid id, DeliverOrderRequest r) => PostAsync<SaleDto>($"api/v1/orders/{id}/deliveries", r);
    public Task<OrderDto> CancelOrderAsync(Guid id, CancelOrderRequest r) => PostAsync<OrderDto>($"api/v1/orders/{id}/cancel", r);

    public Task<DailySalesDto> DailySalesAsync(DateOnly date)
        => GetAsync<DailySalesDto>($"api/v1/reports/daily-sales?date={date:yyyy-MM-dd}");

    /// <summary>The daily sales report as a PDF.</summary>
    public Task<byte[]> DailySalesPdfAsync(DateOnly date)
        => BytesAsync($"api/v1/reports/daily-sales.pdf?date={date:yyyy-MM-dd}");

    // Shifts and the drawer.
    public Task<ShiftDto> OpenShiftAsync(OpenShiftRequest r) => PostAsync<ShiftDto>("api/v1/shifts", r);

    /// <summary>GET /api/v1/shifts/current — 200 with the shift, 204 when there is none yet.</summary>
    public Task<ShiftDto?> CurrentShiftAsync(Guid counterId)
        => GetOptionalAsync<ShiftDto>($"api/v1/shifts/current?counterId={counterId}");

    public Task<ShiftDto> CloseShiftAsync(Guid id, CloseShiftRequest r) => PostAsync<ShiftDto>($"api/v1/shifts/{id}/close", r);

    // Stock, books and staff.
    public Task<Paged<StockBalanceDto>> StockAsync(string? q) => GetAsync<Paged<StockBalanceDto>>("api/v1/stock?q=" + Q(q) + "&pageSize=200");
    public Task<List<MovementDto>> MovementsAsync(Guid productId) => GetAsync<List<MovementDto>>($"api/v1/stock/{productId}/movements?take=200");
    public Task<TrialBalanceDto> TrialBalanceAsync() => GetAsync<TrialBalanceDto>("api/v1/accounting/trial-balance");
    public Task<Paged<JournalEntryDto>> JournalAsync(DateOnly date)
        => GetAsync<Paged<JournalEntryDto>>($"api/v1/accounting/journal?from={date:yyyy-MM-dd}&to={date:yyyy-MM-dd}&pageSize=200");
    public Task<AdvancesReportDto> AdvancesAsync(DateOnly asOf) => GetAsync<AdvancesReportDto>($"api/v1/reports/advances?asOf={asOf:yyyy-MM-dd}");

    public Task<List<StaffSummaryDto>> StaffAsync() => GetAsync<List<StaffSummaryDto>>("api/v1/staff");
    public Task<StaffSummaryDto> CreateStaffAsync(CreateStaffRequest r) => PostAsync<StaffSummaryDto>("api/v1/staff", r);
    public Task<StaffSummaryDto> UpdateStaffAsync(Guid id, UpdateStaffRequest r) => SendJsonAsync<StaffSummaryDto>(HttpMethod.Put, $"api/v1/staff/{id}", r);
    public async Task ResetPasswordAsync(Guid id, ResetPasswordRequest r)
        => await SendAsync(t => _http.PostAsJsonAsync($"api/v1/staff/{id}/password", r, ApiJson.Options, t));

    public Task<List<CounterDetailDto>> CountersAsync() => GetAsync<List<CounterDetailDto>>("api/v1/counters");
    public Task<CounterDetailDto> AddCounterAsync(AddCounterRequest r) => PostAsync<CounterDetailDto>("api/v1/counters", r);
    public Task<CounterDetailDto> UpdateCounterAsync(Guid id, UpdateCounterRequest r) => SendJsonAsync<CounterDetailDto>(HttpMethod.Put, $"api/v1/counters/{id}", r);

    public Task<StockAdjustmentDto> PostAdjustmentAsync(PostStockAdjustmentRequest r) => PostAsync<StockAdjustmentDto>("api/v1/stock/adjustments", r);

    /// <summary>The lost/found/damaged/expired/issued history.</summary>
    public Task<List<StockAdjustmentDto>> AdjustmentsAsync(int take = 30) => GetAsync<List<StockAdjustmentDto>>($"api/v1/stock/adjustments?take={take}");

    // Supplier and customer payments.
    public Task<PartyPaymentDto> PostPaymentAsync(PostPartyPaymentRequest r) => PostAsync<PartyPaymentDto>("api/v1/payments", r);

    /// <summary>What was owed when this program was installed, typed once with its date.</summary>
    public Task<OpeningBalanceDto> PostOpeningBalanceAsync(PostOpeningBalanceRequest r) => PostAsync<OpeningBalanceDto>("api/v1/opening-balances", r);

    public Task<StatementDto> StatementAsync(PartyTypeDto type, Guid id) => GetAsync<StatementDto>($"api/v1/{(type == PartyTypeDto.Customer ? "customers" : "suppliers")}/{id}/statement");

    // Send to printer.
    public Task<PrintJobDto> CreatePrintJobAsync(CreatePrintJobRequest r) => PostAsync<PrintJobDto>("api/v1/print-jobs", r);

    public Task<PrintJobDto> UpdatePrintJobAsync(Guid id, UpdatePrintJobRequest r) => SendJsonAsync<PrintJobDto>(HttpMethod.Patch, $"api/v1/print-jobs/{id}", r);

    // Cloud sync
    public Task<CloudStatusDto> PairCloudAsync(PairStoreRequest r) => PostAsync<CloudStatusDto>("api/v1/cloud/pair", r);

    /// <summary>GET /api/v1/terminals</summary>
    public Task<TerminalsDto> TerminalsAsync() => GetAsync<TerminalsDto>("api/v1/terminals");

    /// <summary>One-time pairing code.</summary>
    public Task<TerminalPairingCodeDto> TerminalCodeAsync() => PostAsync<TerminalPairingCodeDto>("api/v1/terminals/pairing-codes", new { });
    public async Task RevokeTerminalAsync(Guid id) => await SendAsync(t => _http.PostAsync($"api/v1/terminals/{id}/revoke", null, t));

    // Imports.
    /// <summary>Read a workbook's sheet and header row on the server — the client never parses it.</summary>
    public Task<InspectImportResponse> InspectImportAsync(InspectImportRequest r) => PostAsync<InspectImportResponse>("api/v1/imports/inspect", r, ImportTimeout);
    public Task<ImportPreviewDto> PreviewImportAsync(PreviewImportRequest r) => PostAsync<ImportPreviewDto>("api/v1/imports/preview", r, ImportTimeout);
    public Task<ImportBatchDto> StartImportAsync(StartImportRequest r) => PostAsync<ImportBatchDto>("api/v1/imports", r, ImportTimeout);
    public Task<List<ImportBatchDto>> ImportsAsync(int take = 30) => GetAsync<List<ImportBatchDto>>($"api/v1/imports?take={take}");
    public Task<ImportBatchDto> ImportAsync(Guid id) => GetAsync<ImportBatchDto>($"api/v1/imports/{id}");

    private static readonly TimeSpan ImportTimeout = TimeSpan.FromMinutes(3);
    public Task<SyncResultDto> SyncCloudAsync() => PostAsync<SyncResultDto>("api/v1/cloud/sync", new { });

    /// <summary>Pending, failed and synced cloud events.</summary>
    public Task<List<OutboxEventDto>> CloudEventsAsync(string status, int take = 100)
        => GetAsync<List<OutboxEventDto>>($"api/v1/cloud/events?status={Q(status)}&take={take}");

    // Unfinished purchases and sales.
    /// <summary>
    /// One screen for both kinds — the caller passes <paramref name="kind"/>.
    /// </summary>
    public Task<List<DraftSummaryDto>> DraftsAsync(string kind, Guid? supplierId = null)
        => GetAsync<List<DraftSummaryDto>>(Url("api/v1/drafts", ("kind", kind), ("supplierId", supplierId)));

    public Task<DraftDto> DraftAsync(Guid id) => GetAsync<DraftDto>($"api/v1/drafts/{id}");

    public Task<DraftDto> SaveDraftAsync(Guid id, SaveDraftRequest r)
        => SendJsonAsync<DraftDto>(HttpMethod.Put, $"api/v1/drafts/{id}", r);

    /// <summary>
    /// Delete a draft; <paramref name="version"/> is passed along when given.
    /// </summary>
    public async Task DeleteDraftAsync(Guid id, int? version)
        => await SendAsync(t => _http.DeleteAsync(Url($"api/v1/drafts/{id}", ("version", version)), t));

    // Voids.
    public Task<PurchaseDto> VoidPurchaseAsync(Guid id, VoidDocumentRequest r)
        => PostAsync<PurchaseDto>($"api/v1/purchases/{id}/void", r);

    public Task<StockAdjustmentDto> VoidAdjustmentAsync(Guid id, VoidDocumentRequest r)
        => PostAsync<StockAdjustmentDto>($"api/v1/stock/adjustments/{id}/void", r);

    public Task<CashMovementDto> VoidExpenseAsync(Guid id, VoidDocumentRequest r)
        => PostAsync<CashMovementDto>($"api/v1/expenses/{id}/void", r);

    public Task<SupplierStatementDto> SupplierStatementAsync(Guid id, DateOnly? from, DateOnly? to, bool items = false)
        => GetAsync<SupplierStatementDto>(Url($"api/v1/suppliers/{id}/account-statement",
            ("from", from), ("to", to), ("items", items ? "true" : null)));

    // Payment gateways.
    public Task<GatewayReconciliationDto> GatewayReconciliationAsync()
        => GetAsync<GatewayReconciliationDto>("api/v1/gateway-reconciliation");

    public Task<GatewaySettlementListDto> GatewaySettlementsAsync(bool withDifferences = false, int page = 1, int pageSize = 100)
        => GetAsync<GatewaySettlementListDto>($"api/v1/gateway-settlements?differences={(withDifferences ? "true" : "false")}&page={page}&pageSize={pageSize}");

    public Task<GatewaySettlementDto> GatewaySettlementAsync(Guid id)
        => GetAsync<GatewaySettlementDto>($"api/v1/gateway-settlements/{id}");

    /// <summary>Read an uploaded settlement file for checking before posting.</summary>
    public Task<GatewaySettlementCsvDto> ParseGatewaySettlementAsync(ParseGatewaySettlementCsvRequest r)
        => PostAsync<GatewaySettlementCsvDto>("api/v1/gateway-settlements/parse", r);

    public Task<GatewaySettlementPreviewDto> PreviewGatewaySettlementAsync(GatewaySettlementRequest r)
        => PostAsync<GatewaySettlementPreviewDto>("api/v1/gateway-settlements/preview", r);

    public Task<GatewaySettlementDto> PostGatewaySettlementAsync(GatewaySettlementRequest r)
        => PostAsync<GatewaySettlementDto>("api/v1/gateway-settlements", r);

    /// <summary>A wrong posting is reversed, not deleted.</summary>
    public Task<GatewaySettlementDto> ReverseGatewaySettlementAsync(Guid id, ReverseGatewaySettlementRequest r)
        => PostAsync<GatewaySettlementDto>($"api/v1/gateway-settlements/{id}/reverse", r);

    public Task<GatewaySettlementFileDto> SimulatorSettlementReportAsync()
        => GetAsync<GatewaySettlementFileDto>("api/v1/gateway-settlements/simulator-report");

    /// <summary>Sends a test gateway notice.</summary>
    public Task<GatewayNoticeSentDto> SendTestGatewayNoticeAsync(SimulateGatewayNoticeRequest r)
        => PostAsync<GatewayNoticeSentDto>("api/v1/settings/payment-gateways/notices", r);

    // Held sales bills.
    public Task<HeldBillSettingsDto> HeldBillSettingsAsync()
        => GetAsync<HeldBillSettingsDto>("api/v1/settings/held-bills");

    public Task<HeldBillSettingsDto> SaveHeldBillSettingsAsync(SaveHeldBillSettingsRequest r)
        => SendJsonAsync<HeldBillSettingsDto>(HttpMethod.Put, "api/v1/settings/held-bills", r);

    public Task<HeldBillListDto> HeldBillsAsync(Guid counterId)
        => GetAsync<HeldBillListDto>($"api/v1/held-bills?counterId={counterId}");

    public Task<HeldBillDto> HoldBillAsync(HoldBillRequest r)
        => PostAsync<HeldBillDto>("api/v1/held-bills", r);

    public Task<HeldBillDto> ClaimHeldBillAsync(Guid id, Guid counterId)
        => PostAsync<HeldBillDto>($"api/v1/held-bills/{id}/claim", new ClaimHeldBillRequest(counterId));

    public Task<HeldBillDto> ReleaseHeldBillAsync(Guid id, Guid counterId)
        => PostAsync<HeldBillDto>($"api/v1/held-bills/{id}/release", new ClaimHeldBillRequest(counterId));

    public Task<HeldBillDto> DiscardHeldBillAsync(Guid id, DiscardHeldBillRequest r)
        => PostAsync<HeldBillDto>($"api/v1/held-bills/{id}/discard", r);

    public Task<HeldBillDto> MoveHeldBillAsync(Guid id, Guid toCounterId)
        => PostAsync<HeldBillDto>($"api/v1/held-bills/{id}/move", new MoveHeldBillRequest(toCounterId));

    public Task<DiscardedHeldBillsDto> DiscardedHeldBillsAsync(DateOnly from, DateOnly to)
        => GetAsync<DiscardedHeldBillsDto>(Url("api/v1/reports/held-bills-discarded", ("from", from), ("to", to)));

    // Khata and statements.
    public Task<KhataSettingsDto> KhataSettingsAsync()
        => GetAsync<KhataSettingsDto>("api/v1/settings/khata");

    public Task<KhataSettingsDto> SaveKhataSettingsAsync(SaveKhataSettingsRequest r)
        => SendJsonAsync<KhataSettingsDto>(HttpMethod.Put, "api/v1/settings/khata", r);

    public Task<StatementSettingsDto> StatementSettingsAsync()
        => GetAsync<StatementSettingsDto>("api/v1/settings/statements");

    public Task<StatementSettingsDto> SaveStatementSettingsAsync(SaveStatementSettingsRequest r)
        => SendJsonAsync<StatementSettingsDto>(HttpMethod.Put, "api/v1/settings/statements", r);

    public Task<ExpenseCategoryListDto> ExpenseCategorySettingsAsync()
        => GetAsync<ExpenseCategoryListDto>("api/v1/settings/expense-categories");

    public Task<ExpenseCategoryDto> AddExpenseCategoryAsync(AddExpenseCategoryRequest r)
        => PostAsync<ExpenseCategoryDto>("api/v1/settings/expense-categories", r);

    public Task<ExpenseCategoryDto> UpdateExpenseCategoryAsync(string code, UpdateExpenseCategoryRequest r)
        => SendJsonAsync<ExpenseCategoryDto>(HttpMethod.Put, $"api/v1/settings/expense-categories/{Q(code)}", r);

    // Money accounts and their opening balances.
    public Task<MoneyOpeningDto> PostMoneyOpeningAsync(Guid moneyAccountId, PostMoneyOpeningRequest r)
        => PostAsync<MoneyOpeningDto>($"api/v1/settings/money-accounts/{moneyAccountId}/opening-balance", r);

    /// <summary>GET /api/v1/money-accounts</summary>
    public Task<List<MoneyAccountDto>> MoneyAccountsAsync()
        => GetAsync<List<MoneyAccountDto>>("api/v1/money-accounts");

    /// <summary>GET /api/v1/settings/money-accounts</summary>
    public Task<MoneyAccountListDto> MoneyAccountSettingsAsync()
        => GetAsync<MoneyAccountListDto>("api/v1/settings/money-accounts");

    /// <summary>POST /api/v1/settings/money-accounts</summary>
    public Task<MoneyAccountDto> AddMoneyAccountAsync(AddMoneyAccountRequest r)
        => PostAsync<MoneyAccountDto>("api/v1/settings/money-accounts", r);

    /// <summary>PUT /api/v1/settings/money-accounts/{id}</summary>
    public Task<MoneyAccountDto> UpdateMoneyAccountAsync(Guid id, UpdateMoneyAccountRequest r)
        => SendJsonAsync<MoneyAccountDto>(HttpMethod.Put, $"api/v1/settings/money-accounts/{id}", r);

    // Roles and supervisor approvals.
    /// <summary>PUT /api/v1/roles/{role}/discount-limit</summary>
    public Task<RoleDiscountLimitDto> SaveRoleDiscountLimitAsync(string role, SaveRoleDiscountLimitRequest r)
        => SendJsonAsync<RoleDiscountLimitDto>(HttpMethod.Put, $"api/v1/roles/{Q(role)}/discount-limit", r);

    /// <summary>PUT /api/v1/roles/{role}/wholesale</summary>
    public Task<RoleWholesaleDto> SaveRoleWholesaleAsync(string role, SaveRoleWholesaleRequest r)
        => SendJsonAsync<RoleWholesaleDto>(HttpMethod.Put, $"api/v1/roles/{Q(role)}/wholesale", r);

    public Task<List<ApproverDto>> ApproversAsync(string action, string? permission, decimal? discountPercent)
        => discountPercent is > 0
            ? GetAsync<List<ApproverDto>>("api/v1/approvals/approvers?action=" + Q(action)
                + (permission is null ? "" : "&permission=" + Q(permission))
                + "&discountPercent=" + discountPercent.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))
            : ApproversAsync(action, permission);

    public Task<PaymentGatewaySettingsDto> PaymentGatewaySettingsAsync()
        => GetAsync<PaymentGatewaySettingsDto>("api/v1/settings/payment-gateways");

    public Task<PaymentGatewaySettingsDto> SavePaymentGatewaySettingsAsync(SavePaymentGatewaySettingsRequest r)
        => SendJsonAsync<PaymentGatewaySettingsDto>(HttpMethod.Put, "api/v1/settings/payment-gateways", r);

    public Task<GatewayTestResultDto> TestPaymentGatewayAsync(TestGatewayRequest r)
        => PostAsync<GatewayTestResultDto>("api/v1/settings/payment-gateways/test", r);

    public Task<PaymentIntentDto> CreatePaymentIntentAsync(CreatePaymentIntentRequest r) => PostAsync<PaymentIntentDto>("api/v1/payment-intents", r);
    public Task<PaymentIntentDto> PaymentIntentAsync(Guid id) => GetAsync<PaymentIntentDto>($"api/v1/payment-intents/{id}");

    public Task<PaymentIntentDto> CancelPaymentIntentAsync(Guid id) => PostAsync<PaymentIntentDto>($"api/v1/payment-intents/{id}/cancel", new { });

    /// <summary>Payment intents, optionally only those needing attention.</summary>
    public Task<PaymentIntentListDto> PaymentIntentsAsync(bool attentionOnly, int page = 1, int pageSize = 100)
        => GetAsync<PaymentIntentListDto>($"api/v1/payment-intents?attention={(attentionOnly ? "true" : "false")}&page={page}&pageSize={pageSize}");

    public Task<PaymentIntentDto> MarkPaymentIntentRefundedAsync(Guid id, MarkPaymentIntentRefundedRequest r)
        => PostAsync<PaymentIntentDto>($"api/v1/payment-intents/{id}/refunded", r);

    public Task<PaymentIntentDto> AssignPaymentIntentAsync(Guid id, AssignPaymentIntentRequest r)
        => PostAsync<PaymentIntentDto>($"api/v1/payment-intents/{id}/assign", r);

    // Receipt logo.
    public Task<ReceiptLogoDto> ReceiptLogoAsync() => GetAsync<ReceiptLogoDto>("api/v1/receipt-logo");

    // Labels and printer settings.
    /// <summary>The saved label settings.</summary>
    public Task<LabelSettingsDto> LabelSettingsAsync() => GetAsync<LabelSettingsDto>("api/v1/settings/labels");

    public Task<LabelSettingsDto> SaveLabelSettingsAsync(SaveLabelSettingsRequest r)
        => SendJsonAsync<LabelSettingsDto>(HttpMethod.Put, "api/v1/settings/labels", r);

    /// <summary>A label job the store runs on its own.</summary>
    public Task<LabelJobDto> LabelJobAsync(LabelRequest r) => PostAsync<LabelJobDto>("api/v1/labels", r);

    /// <summary>The same layout drawn rather than printed.</summary>
    public Task<LabelJobDto> LabelPreviewAsync(LabelPreviewRequest r) => PostAsync<LabelJobDto>("api/v1/labels/preview", r);

    // Preset questions.
    public Task<StorePresetDto> PresetAsync() => GetAsync<StorePresetDto>("api/v1/settings/preset");

    public Task<StorePresetDto> SavePresetAsync(SaveStorePresetRequest r)
        => SendJsonAsync<StorePresetDto>(HttpMethod.Put, "api/v1/settings/preset", r);

    // Catalog summary.
    public Task<List<string>> CategoriesAsync(bool suggestions)
        => GetAsync<List<string>>(Url("api/v1/categories", ("suggestions", suggestions ? "true" : null)));

    // Missed sales and stock reports.
    /// <summary>One row per lost sale.</summary>
    public Task<MissedSaleDto> RecordMissedSaleAsync(RecordMissedSaleRequest r)
        => PostAsync<MissedSaleDto>("api/v1/missed-sales", r);

    public Task<MissedSalesDto> MissedSalesAsync(DateOnly from, DateOnly to)
        => GetAsync<MissedSalesDto>(Url("api/v1/reports/missed-sales", ("from", from), ("to", to)));

    /// <summary>Batches expiring within <paramref name="days"/>.</summary>
    public Task<NearExpiryDto> NearExpiryAsync(int days)
        => GetAsync<NearExpiryDto>(Url("api/v1/reports/near-expiry", ("days", days)));

    /// <summary>Changed prices whose label is still the old one.</summary>
    public Task<LabelRefreshDto> LabelRefreshAsync() => GetAsync<LabelRefreshDto>("api/v1/reports/label-refresh");

    public Task<CustomerGroupListDto> CustomerGroupsAsync() => GetAsync<CustomerGroupListDto>("api/v1/customer-groups");
    public Task<CustomerGroupDto> AddCustomerGroupAsync(SaveCustomerGroupRequest r) => PostAsync<CustomerGroupDto>("api/v1/settings/customer-groups", r);
    public Task<CustomerGroupDto> UpdateCustomerGroupAsync(Guid id, SaveCustomerGroupRequest r) => SendJsonAsync<CustomerGroupDto>(HttpMethod.Put, $"api/v1/settings/customer-groups/{id}", r);

    // Late-charge settings.
    public Task<LateChargeSettingsDto> LateChargeSettingsAsync() => GetAsync<LateChargeSettingsDto>("api/v1/settings/late-charges");
    public Task<LateChargeSettingsDto> SaveLateChargeSettingsAsync(SaveLateChargeSettingsRequest r) => SendJsonAsync<LateChargeSettingsDto>(HttpMethod.Put, "api/v1/settings/late-charges", r);
    /// <summary>What would be charged right now, and to whom.</summary>
    public Task<LateChargePreviewDto> LateChargePreviewAsync(Guid? customerId = null)
        => GetAsync<LateChargePreviewDto>($"api/v1/khata/late-charges/preview{(customerId is { } id ? $"?customerId={id}" : string.Empty)}");
    public Task<LateChargesPostedDto> PostLateChargesAsync(PostLateChargesRequest r) => PostAsync<LateChargesPostedDto>("api/v1/khata/late-charges", r);
    public Task<LateChargeListDto> LateChargesAsync(Guid? customerId, DateOnly? from = null, DateOnly? to = null)
    {
        var parts = new System.Collections.Generic.List<string>();
        if (customerId is { } cid) parts.Add($"customerId={cid}");
        if (from is { } f) parts.Add($"from={f:yyyy-MM-dd}");
        if (to is { } t) parts.Add($"to={t:yyyy-MM-dd}");
        return GetAsync<LateChargeListDto>("api/v1/khata/late-charges" + (parts.Count > 0 ? "?" + string.Join('&', parts) : string.Empty));
    }

    /// <summary>One reversing entry; the original still stands.</summary>
    public Task<LateChargeDto> VoidLateChargeAsync(Guid id, VoidDocumentRequest r) => PostAsync<LateChargeDto>($"api/v1/khata/late-charges/{id}/void", r);

    // SMS settings.
    public Task<SmsReminderSettingsDto> SmsReminderSettingsAsync() => GetAsync<SmsReminderSettingsDto>("api/v1/settings/sms-reminders");
    public Task<SmsReminderSettingsDto> SaveSmsReminderSettingsAsync(SaveSmsReminderSettingsRequest r) => SendJsonAsync<SmsReminderSettingsDto>(HttpMethod.Put, "api/v1/settings/sms-reminders", r);
    /// <summary>Ask the SMS provider for the balance.</summary>
    public Task<SmsCheckResultDto> SmsBalanceAsync() => PostAsync<SmsCheckResultDto>("api/v1/settings/sms-reminders/balance", new { });
    public Task<SmsCheckResultDto> SendTestSmsAsync(SendTestSmsRequest r) => PostAsync<SmsCheckResultDto>("api/v1/settings/sms-reminders/test", r);

    // Sending reminders.
    public Task<SmsReminderPreviewDto> SmsReminderPreviewAsync(int overdueDays, Guid? customerId = null)
        => GetAsync<SmsReminderPreviewDto>($"api/v1/khata/reminders/preview?overdueDays={overdueDays}{(customerId is { } id ? $"&customerId={id}" : string.Empty)}");
    public Task<SmsRemindersQueuedDto> SendSmsRemindersAsync(SendSmsRemindersRequest r) => PostAsync<SmsRemindersQueuedDto>("api/v1/khata/reminders", r);
    public Task<SmsReminderLogDto> SmsReminderLogAsync(Guid? customerId, int page = 1, int pageSize = 50)
        => GetAsync<SmsReminderLogDto>($"api/v1/khata/reminders?page={page}&pageSize={pageSize}{(customerId is { } id ? $"&customerId={id}" : string.Empty)}");

    // Finishing a restore.
    public Task<RestoreFinishDto> RestoreFinishAsync() => GetAsync<RestoreFinishDto>("api/v1/restore/finish");
    public Task<RestoreFinishDto> FinishRestoreAsync(FinishRestoreRequest r) => PostAsync<RestoreFinishDto>("api/v1/restore/finish", r);
    public Task<RestoreFinishDto> RecoverFromCloudAsync(RecoverFromCloudRequest r) => PostAsync<RestoreFinishDto>("api/v1/restore/recover", r, TimeSpan.FromMinutes(3));
    public Task<RestoreFinishDto> RecoveryItemHandledAsync(Guid id) => PostAsync<RestoreFinishDto>($"api/v1/restore/recover/items/{id}/handled", new { });

    // Owner cash.
    public Task<CashMovementDto> PostOwnerCashAsync(PostOwnerCashRequest r) => PostAsync<CashMovementDto>("api/v1/owner-cash", r);
    public Task<CashMovementDto> VoidOwnerCashAsync(Guid id, VoidDocumentRequest r) => PostAsync<CashMovementDto>($"api/v1/owner-cash/{id}/void", r);
    public Task<RoleOwnerCashDto> SaveRoleOwnerCashAsync(string role, SaveRoleOwnerCashRequest r)
        => SendJsonAsync<RoleOwnerCashDto>(HttpMethod.Put, $"api/v1/roles/{Q(role)}/owner-cash", r);

    // Corrections.
    public Task<OpeningCorrectableDto> OpeningCorrectableAsync(Guid adjustmentId)
        => GetAsync<OpeningCorrectableDto>($"api/v1/stock/adjustments/{adjustmentId}/correctable");
    public Task<SupplierReturnDto> VoidSupplierReturnAsync(Guid id, VoidDocumentRequest r)
        => PostAsync<SupplierReturnDto>($"api/v1/supplier-returns/{id}/void", r);
    public Task<PurchaseDto> ChangePurchaseSupplierAsync(Guid id, ChangePurchaseSupplierRequest r)
        => PostAsync<PurchaseDto>($"api/v1/purchases/{id}/change-supplier", r);
    public Task<ReturnCandidateDto> ReturnCandidateAsync(Guid supplierId, Guid productId, Guid unitId, Guid? receiptId)
        => GetAsync<ReturnCandidateDto>($"api/v1/supplier-returns/candidate?supplierId={supplierId}&productId={productId}&unitId={unitId}"
            + (receiptId is { } id ? $"&receiptId={id}" : string.Empty));

    // More store settings.
    public Task<BarcodeRulesDto> BarcodeRulesAsync() => GetAsync<BarcodeRulesDto>("api/v1/settings/barcodes");
    public Task<BarcodeRulesDto> SaveBarcodeRulesAsync(SaveBarcodeRulesRequest r) => SendJsonAsync<BarcodeRulesDto>(HttpMethod.Put, "api/v1/settings/barcodes", r);
    public Task<ItemDefaultsDto> ItemDefaultsAsync() => GetAsync<ItemDefaultsDto>("api/v1/settings/item-defaults");
    public Task<ItemDefaultsDto> SaveItemDefaultsAsync(SaveItemDefaultsRequest r) => SendJsonAsync<ItemDefaultsDto>(HttpMethod.Put, "api/v1/settings/item-defaults", r);
    public Task<ExpirySettingsDto> ExpirySettingsAsync() => GetAsync<ExpirySettingsDto>("api/v1/settings/expiry");
    public Task<ExpirySettingsDto> SaveExpirySettingsAsync(SaveExpirySettingsRequest r) => SendJsonAsync<ExpirySettingsDto>(HttpMethod.Put, "api/v1/settings/expiry", r);
    public Task<BuyingSettingsDto> BuyingSettingsAsync() => GetAsync<BuyingSettingsDto>("api/v1/settings/buying");
    public Task<BuyingSettingsDto> SaveBuyingSettingsAsync(SaveBuyingSettingsRequest r) => SendJsonAsync<BuyingSettingsDto>(HttpMethod.Put, "api/v1/settings/buying", r);
    public Task<PurchaseNumberSettingsDto> PurchaseNumberSettingsAsync() => GetAsync<PurchaseNumberSettingsDto>("api/v1/settings/purchase-numbers");
    public Task<PurchaseNumberSettingsDto> SavePurchaseNumberSettingsAsync(SavePurchaseNumberSettingsRequest r) => SendJsonAsync<PurchaseNumberSettingsDto>(HttpMethod.Put, "api/v1/settings/purchase-numbers", r);
    public Task<PurchaseNumberSettingsDto> PreviewPurchaseNumbersAsync(SavePurchaseNumberSettingsRequest r) => PostAsync<PurchaseNumberSettingsDto>("api/v1/settings/purchase-numbers/preview", r);
    public Task<TransferSettingsDto> TransferSettingsAsync() => GetAsync<TransferSettingsDto>("api/v1/settings/transfers");
    public Task<TransferSettingsDto> SaveTransferSettingsAsync(SaveTransferSettingsRequest r) => SendJsonAsync<TransferSettingsDto>(HttpMethod.Put, "api/v1/settings/transfers", r);
    public Task<BusinessDaySettingsDto> BusinessDaySettingsAsync() => GetAsync<BusinessDaySettingsDto>("api/v1/settings/business-day");
    public Task<BusinessDaySettingsDto> SaveBusinessDaySettingsAsync(SaveBusinessDaySettingsRequest r) => SendJsonAsync<BusinessDaySettingsDto>(HttpMethod.Put, "api/v1/settings/business-day", r);
    public Task<DocumentSettingsDto> DocumentSettingsAsync() => GetAsync<DocumentSettingsDto>("api/v1/settings/documents");
    public Task<DocumentSettingsDto> SaveDocumentSettingsAsync(SaveDocumentSettingsRequest r) => SendJsonAsync<DocumentSettingsDto>(HttpMethod.Put, "api/v1/settings/documents", r);
    public Task<OpeningHoursDto> OpeningHoursAsync() => GetAsync<OpeningHoursDto>("api/v1/settings/opening-hours");
    public Task<OpeningHoursDto> SaveOpeningHoursAsync(SaveOpeningHoursRequest r) => SendJsonAsync<OpeningHoursDto>(HttpMethod.Put, "api/v1/settings/opening-hours", r);
    public Task<SignInPolicyDto> SignInPolicyAsync() => GetAsync<SignInPolicyDto>("api/v1/settings/sign-in");
    public Task<SignInPolicyDto> SaveSignInPolicyAsync(SaveSignInPolicyRequest r) => SendJsonAsync<SignInPolicyDto>(HttpMethod.Put, "api/v1/settings/sign-in", r);
    public Task<LoginResponse> ChangeExpiredPasswordAsync(ChangeExpiredPasswordRequest r) => PostAsync<LoginResponse>("api/v1/auth/password/expired", r);
    public Task<PcAccessSettingsDto> PcAccessAsync() => GetAsync<PcAccessSettingsDto>("api/v1/settings/pc-access");
    public Task<PcAccessSettingsDto> SavePcAccessAsync(SavePcAccessRequest r) => SendJsonAsync<PcAccessSettingsDto>(HttpMethod.Put, "api/v1/settings/pc-access", r);
    public Task<BackupSettingsDto> BackupSettingsAsync() => GetAsync<BackupSettingsDto>("api/v1/settings/backups");
    public Task<BackupSettingsDto> SaveBackupSettingsAsync(SaveBackupSettingsRequest r) => SendJsonAsync<BackupSettingsDto>(HttpMethod.Put, "api/v1/settings/backups", r);
    public Task<SyncSettingsDto> SyncSettingsAsync() => GetAsync<SyncSettingsDto>("api/v1/settings/sync");
    public Task<SyncSettingsDto> SaveSyncSettingsAsync(SaveSyncSettingsRequest r) => SendJsonAsync<SyncSettingsDto>(HttpMethod.Put, "api/v1/settings/sync", r);
    public Task<UnpairResultDto> UnpairCloudAsync(UnpairCloudRequest r) => PostAsync<UnpairResultDto>("api/v1/cloud/unpair", r);
    public Task<RetryDeadLettersDto> RetryDeadLettersAsync(RetryDeadLettersRequest r) => PostAsync<RetryDeadLettersDto>("api/v1/cloud/events/retry", r);
    public Task<DisplaySettingsDto> DisplaySettingsAsync() => GetAsync<DisplaySettingsDto>("api/v1/settings/display");
    public Task<DisplaySettingsDto> SaveDisplaySettingsAsync(SaveDisplaySettingsRequest r) => SendJsonAsync<DisplaySettingsDto>(HttpMethod.Put, "api/v1/settings/display", r);
    public Task<SettingsHistoryDto> SettingsHistoryAsync(string? section, int page = 1, int pageSize = 30)
        => GetAsync<SettingsHistoryDto>($"api/v1/settings/history?page={page}&pageSize={pageSize}"
            + (string.IsNullOrEmpty(section) ? string.Empty : "&section=" + Uri.EscapeDataString(section)));
    public Task<SettingsInheritanceDto> SettingsInheritanceAsync() => GetAsync<SettingsInheritanceDto>("api/v1/settings/inheritance");
    public Task<SettingsInheritanceDto> KeepSectionOwnAsync(string section)
        => PostAsync<SettingsInheritanceDto>("api/v1/settings/inheritance/" + Uri.EscapeDataString(section) + "/own", new { });

    // Quick add.
    public Task<ProductDetailDto> QuickAddItemAsync(QuickAddItemRequest r) => PostAsync<ProductDetailDto>("api/v1/catalog/quick-add", r);
    public Task<ProductDetailDto> QuickAddBarcodeAsync(QuickAddBarcodeRequest r) => PostAsync<ProductDetailDto>("api/v1/catalog/quick-add/barcode", r);
    public Task<ProductDetailDto> MarkProductReviewedAsync(Guid productId) => PostAsync<ProductDetailDto>($"api/v1/products/{productId}/reviewed", new { });

    // Charges added to a purchase later.
    public Task<LaterChargePreviewDto> PreviewLaterChargeAsync(Guid purchaseId, PostLaterChargeRequest r)
        => PostAsync<LaterChargePreviewDto>($"api/v1/purchases/{purchaseId}/later-charges/preview", r);
    public Task<LaterChargeDto> PostLaterChargeAsync(Guid purchaseId, PostLaterChargeRequest r)
        => PostAsync<LaterChargeDto>($"api/v1/purchases/{purchaseId}/later-charges", r);
    public Task<LaterChargeDto> VoidLaterChargeAsync(Guid chargeId, VoidDocumentRequest r)
        => PostAsync<LaterChargeDto>($"api/v1/purchase-later-charges/{chargeId}/void", r);

    public Task<QuickAddSettingsDto> QuickAddSettingsAsync() => GetAsync<QuickAddSettingsDto>("api/v1/settings/quick-add");
    public Task<TaxPricesSettingsDto> TaxPricesAsync() => GetAsync<TaxPricesSettingsDto>("api/v1/settings/tax-prices");
    public Task<TaxPricesSettingsDto> SaveTaxPricesAsync(SaveTaxPricesRequest r)
        => SendJsonAsync<TaxPricesSettingsDto>(HttpMethod.Put, "api/v1/settings/tax-prices", r);
    public Task<QuickAddSettingsDto> SaveQuickAddSettingsAsync(SaveQuickAddSettingsRequest r) => SendJsonAsync<QuickAddSettingsDto>(HttpMethod.Put, "api/v1/settings/quick-add", r);

    // Per-person PC rules.
    public Task<PersonPcRulesDto> PersonPcRulesAsync(Guid staffId)
        => GetAsync<PersonPcRulesDto>($"api/v1/staff/{staffId}/pc-rules");
    public Task<PersonPcRulesDto> SavePersonPcRulesAsync(Guid staffId, SavePersonPcRulesRequest r)
        => SendJsonAsync<PersonPcRulesDto>(HttpMethod.Put, $"api/v1/staff/{staffId}/pc-rules", r);

    // Cloud resend and cloud backups.
    public Task<CloudStatusDto> StartResendAsync() => PostAsync<CloudStatusDto>("api/v1/cloud/resend", new { });
    public Task<CloudStatusDto> StopResendAsync() => PostAsync<CloudStatusDto>("api/v1/cloud/resend/stop", new { });
    public Task<CloudBackupListDto> CloudBackupsAsync() => GetAsync<CloudBackupListDto>("api/v1/backups/cloud");
    public Task<BackupFileDto> DownloadCloudBackupAsync(Guid id) => PostAsync<BackupFileDto>($"api/v1/backups/cloud/{id}/download", new { });
    public Task<CloudCopyStatusDto> RetryCloudCopyAsync() => PostAsync<CloudCopyStatusDto>("api/v1/backups/cloud/retry", new { });

    // Scale labels.
    public Task<ScaleLabelSettingsDto> ScaleLabelSettingsAsync()
        => GetAsync<ScaleLabelSettingsDto>("api/v1/settings/scale-labels");
    public Task<ScaleLabelSettingsDto> SaveScaleLabelSettingsAsync(SaveScaleLabelSettingsRequest r)
        => SendJsonAsync<ScaleLabelSettingsDto>(HttpMethod.Put, "api/v1/settings/scale-labels", r);

    // Payment and sales settings.
    public Task<PaymentSettingsDto> PaymentSettingsAsync() => GetAsync<PaymentSettingsDto>("api/v1/settings/payments");
    public Task<PaymentSettingsDto> SavePaymentSettingsAsync(SavePaymentSettingsRequest r) => SendJsonAsync<PaymentSettingsDto>(HttpMethod.Put, "api/v1/settings/payments", r);
    public Task<SalesSettingsDto> SalesSettingsAsync() => GetAsync<SalesSettingsDto>("api/v1/settings/sales");

    // Walk-in, price-mode, and bill-number settings.
    public Task<SalesSettingsDto> SaveSalesSettingsAsync(SaveSalesSettingsRequest r) => SendJsonAsync<SalesSettingsDto>(HttpMethod.Put, "api/v1/settings/sales", r);
    public Task<WalkInSettingsDto> WalkInSettingsAsync() => GetAsync<WalkInSettingsDto>("api/v1/settings/walk-in");
    public Task<WalkInSettingsDto> SaveWalkInSettingsAsync(SaveWalkInSettingsRequest r) => SendJsonAsync<WalkInSettingsDto>(HttpMethod.Put, "api/v1/settings/walk-in", r);
    public Task<PriceModeSettingsDto> PriceModeSettingsAsync() => GetAsync<PriceModeSettingsDto>("api/v1/settings/price-mode");
    public Task<PriceModeSettingsDto> SavePriceModeSettingsAsync(SavePriceModeSettingsRequest r) => SendJsonAsync<PriceModeSettingsDto>(HttpMethod.Put, "api/v1/settings/price-mode", r);
    public Task<BillNumberSettingsDto> BillNumberSettingsAsync() => GetAsync<BillNumberSettingsDto>("api/v1/settings/bill-numbers");
    public Task<BillNumberSettingsDto> SaveBillNumberSettingsAsync(SaveBillNumberSettingsRequest r) => SendJsonAsync<BillNumberSettingsDto>(HttpMethod.Put, "api/v1/settings/bill-numbers", r);
    public Task<BillNumberSettingsDto> PreviewBillNumbersAsync(SaveBillNumberSettingsRequest r) => SendJsonAsync<BillNumberSettingsDto>(HttpMethod.Post, "api/v1/settings/bill-numbers/preview", r);

    // Cash drawer.
    public Task<CashSettingsDto> CashSettingsAsync() => GetAsync<CashSettingsDto>("api/v1/settings/cash");
    public Task<CashSettingsDto> SaveCashSettingsAsync(SaveCashSettingsRequest r) => SendJsonAsync<CashSettingsDto>(HttpMethod.Put, "api/v1/settings/cash", r);

    // Owner notifications.
    public Task<AlertSettingsDto> AlertSettingsAsync() => GetAsync<AlertSettingsDto>("api/v1/settings/alerts");
    public Task<AlertSettingsDto> SaveAlertSettingsAsync(SaveAlertSettingsRequest r) => SendJsonAsync<AlertSettingsDto>(HttpMethod.Put, "api/v1/settings/alerts", r);

    // Stock and sales reports.
    public Task<LowStockDto> LowStockAsync() => GetAsync<LowStockDto>("api/v1/reports/low-stock");
    public Task<SlowMovingDto> SlowMovingAsync(int days) => GetAsync<SlowMovingDto>(Url("api/v1/reports/slow-moving", ("days", days)));
    public Task<StockInOutDto> StockInOutAsync(DateOnly from, DateOnly to)
        => GetAsync<StockInOutDto>(Url("api/v1/reports/stock-in-out", ("from", from), ("to", to)));
    public Task<PurchasesByTitleDto> PurchasesByTitleAsync(DateOnly from, DateOnly to)
        => GetAsync<PurchasesByTitleDto>(Url("api/v1/reports/purchases-by-title", ("from", from), ("to", to)));
    public Task<SalesByCashierDto> SalesByCashierAsync(DateOnly from, DateOnly to, string? by)
        => GetAsync<SalesByCashierDto>(Url("api/v1/reports/sales-by-cashier", ("from", from), ("to", to), ("by", by)));
    public Task<PriceChangesDto> PriceChangesAsync(DateOnly from, DateOnly to, int take = 1000)
        => GetAsync<PriceChangesDto>(Url("api/v1/reports/discounts", ("from", from), ("to", to), ("take", take)));
}
