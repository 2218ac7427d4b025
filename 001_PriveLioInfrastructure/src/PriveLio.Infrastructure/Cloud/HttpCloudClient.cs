using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using PriveLio.Application.Licensing;
using PriveLio.Application.Payments;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Contracts.Releases;
using PriveLio.Contracts.V1;

namespace PriveLio.Infrastructure.Cloud;

/// <summary>
/// The one HTTP client for the PriveLio Cloud API. Every network failure — a refused
/// connection, a name that does not resolve, a timeout — is the same thing to the
/// sync worker and to setup: the Cloud is not reachable right now. A refusal by the
/// server is its own thing, because it is not something the worker asked to retry,
/// and because the shop deserves the message the Cloud wants it to see instead of a
/// vague "could not".
///
/// The wire is the shared <see cref="ApiJson.Options"/>, so the batch a till sends
/// and the answer it gets back read the same on both sides. The base address is a
/// runtime setting, not this file.
/// </summary>
public sealed class HttpCloudClient : ICloudClient, IEntitlementClient, IUpdateClient, IGatewayNoticeSender
{
    public const string PairPath = "api/v1/devices/pair";
    public const string PushPath = "api/v1/sync/push";
    public const string KeysPath = "api/v1/entitlements/keys";
    public const string GrantPath = "api/v1/entitlements/current";
    public const string PullPath = "api/v1/sync/pull";
    public const string PairingInfoPath = "api/v1/devices/pairing-info";
    public const string ResultsPath = "api/v1/sync/pull/results";
    public const string UpdateCheckPath = "api/v1/updates/check";
    public const string UpdateReportPath = "api/v1/updates/report";
    public const string AnnouncementsPath = "api/v1/announcements";
    public const string CrashReportsPath = "api/v1/crash-reports";
    public const string UnpairPath = "api/v1/devices/unpair";
    public const string GatewayEventsPath = "api/v1/gateway-events";
    public const string GatewayEventResultsPath = "api/v1/gateway-events/results";
    public const string ResendPath = "api/v1/sync/resend";
    public const string BackupsPath = "api/v1/backups";
    public const string HistoryPath = "api/v1/sync/events";
    public const string NumbersPath = "api/v1/sync/numbers";

    /// <summary>
    /// How long a download may go without a single byte arriving before it counts as
    /// an outage. A file is not seconds of traffic, so the stall budget has to be the
    /// idle gap — not the whole transfer — or every large installer would be cut off.
    /// </summary>
    public static readonly TimeSpan DownloadStall = TimeSpan.FromSeconds(60);

    private HttpClient _http;

    public HttpCloudClient(HttpClient http)
    {
        _http = http;
    }

    public Task<UpdateCheckResponse> CheckAsync(
        Uri cloud, string version, string channel, string device, CancellationToken ct)
        => CheckAsync(cloud, version, channel, device, careUntil: null, ct);

    public async Task<UpdateCheckResponse> CheckAsync(
        Uri cloud, string version, string channel, string device, DateOnly? careUntil, CancellationToken ct)
    {
        // The two names — version and channel — and the till's own serial; nothing
        // about the shop's business is on the wire.
        //
        // careUntil is only sent when a value exists — omitting the parameter, not
        // marking it zero, is how the Cloud hears "no opinion".
        string query = $"version={Uri.EscapeDataString(version)}" +
                       $"&channel={Uri.EscapeDataString(channel)}" +
                       $"&device={Uri.EscapeDataString(device)}" +
                       (careUntil is { } c
                           ? "&careUntil=" + c.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                           : string.Empty);
        using var message = new HttpRequestMessage(
            HttpMethod.Get, new Uri(cloud, $"{UpdateCheckPath}?{query}"));
        return await SendAsync<UpdateCheckResponse>(message, ct);
    }

    public async Task ReportAsync(Uri cloud, UpdateReportRequest report, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(cloud, UpdateReportPath))
        {
            Content = JsonContent.Create(report, options: ApiJson.Options),
        };
        await SendAsync<JsonElement>(message, ct);
    }

    public async Task DownloadAsync(Uri url, string path, IProgress<long> progress, CancellationToken ct)
    {
        // GetAsync's ResponseContentRead would buffer the whole body before anything
        // can be written, holding the installer in RAM.
        //
        // So: ResponseHeadersRead, the body piped to disk a buffer at a time, and
        // one disposable CancellationTokenSource that is re-armed on every chunk —
        // with the *idle* gap (DownloadStall), not the whole transfer, as the
        // clock. A slow connection that is still moving is a download; a
        // connection that has gone quiet is an outage. Linking it to ct keeps
        // cancellation flowing through the same token.
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(DownloadStall);
        HttpResponseMessage answer;
        try
        {
            answer = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, stall.Token);
        }
        catch (HttpRequestException e)
        {
            throw new CloudUnreachableException(
                "PriveLio Cloud could not be reached. Check the internet connection.", e);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new CloudUnreachableException("PriveLio Cloud did not answer in time.", e);
        }

        using (answer)
        {
            // A failed download is the same "unreachable" the rest of the Cloud
            // traffic reports.
            if (!answer.IsSuccessStatusCode)
                throw new CloudUnreachableException(
                    $"The update could not be downloaded (HTTP {(int)answer.StatusCode}). The link may have expired: check for updates again.", null);

            try
            {
                await using Stream source = await answer.Content.ReadAsStreamAsync(stall.Token);
                await using var target = new FileStream(
                    path, FileMode.Create, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, stall.Token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), stall.Token);
                    total += read;
                    progress.Report(total);
                    stall.CancelAfter(DownloadStall); // a byte moved — re-arm the idle gap
                }
                await target.FlushAsync(stall.Token);
            }
            catch (HttpRequestException e)
            {
                throw new CloudUnreachableException("The connection dropped during the download.", e);
            }
            catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
            {
                throw new CloudUnreachableException("The download stalled (nothing arrived for a minute).", e);
            }
        }
    }

    public async Task<EntitlementKeysResponse> KeysAsync(Uri cloud, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(cloud, KeysPath));
        return await SendAsync<EntitlementKeysResponse>(message, ct);
    }

    public async Task<SignedGrant> CurrentGrantAsync(Uri cloud, string deviceToken, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(cloud, GrantPath));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<SignedGrant>(message, ct);
    }

    public async Task<CloudPairResponse> PairAsync(Uri cloud, CloudPairRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(cloud, PairPath))
        {
            Content = JsonContent.Create(request, options: ApiJson.Options),
        };
        return await SendAsync<CloudPairResponse>(message, ct);
    }

    public async Task<SyncPushResponse> PushAsync(
        Uri cloud, string deviceToken, SyncPushRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(cloud, PushPath))
        {
            Content = JsonContent.Create(request, options: ApiJson.Options),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<SyncPushResponse>(message, ct);
    }

    public async Task<CloudPairingInfo> PairingInfoAsync(Uri cloud, string pairingCode, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(cloud, PairingInfoPath))
        {
            Content = JsonContent.Create(new { pairingCode }, options: ApiJson.Options),
        };
        return await SendAsync<CloudPairingInfo>(message, ct);
    }

    public async Task<SyncPullResponse> PullAsync(
        Uri cloud, string deviceToken, long after, int limit, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(
            HttpMethod.Get, new Uri(cloud, $"{PullPath}?after={after}&limit={limit}"));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<SyncPullResponse>(message, ct);
    }

    public async Task<CloudAnnouncementsResponse> AnnouncementsAsync(
        Uri cloud, string deviceToken, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(
            HttpMethod.Get, new Uri(cloud, AnnouncementsPath));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<CloudAnnouncementsResponse>(message, ct);
    }

    public async Task<CloudCrashReportsResponse> CrashReportsAsync(
        Uri cloud, string deviceToken, CloudCrashReportsRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(
            HttpMethod.Post, new Uri(cloud, CrashReportsPath))
        {
            Content = JsonContent.Create(request, options: ApiJson.Options),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<CloudCrashReportsResponse>(message, ct);
    }

    public async Task UnpairAsync(Uri cloud, string deviceToken, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(
            HttpMethod.Post, new Uri(cloud, UnpairPath))
        {
            Content = JsonContent.Create(new { }, options: ApiJson.Options),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        await SendAsync<JsonElement>(message, ct);
    }

    public async Task<SyncResultsResponse> ReportAsync(
        Uri cloud, string deviceToken, SyncResultsRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(cloud, ResultsPath))
        {
            Content = JsonContent.Create(request, options: ApiJson.Options),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<SyncResultsResponse>(message, ct);
    }

    public async Task<CloudHistoryResponse> HistoryAsync(
        Uri cloud, string deviceToken, long after, int limit, int epoch, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(
            HttpMethod.Get, new Uri(cloud, $"{HistoryPath}?after={after}&limit={limit}&epoch={epoch}"));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<CloudHistoryResponse>(message, ct);
    }

    public async Task<CloudNumbersResponse> NumbersAsync(Uri cloud, string deviceToken, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(
            HttpMethod.Get, new Uri(cloud, NumbersPath));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<CloudNumbersResponse>(message, ct);
    }

    public async Task<GatewayEventsResponse> GatewayEventsAsync(
        Uri cloud, string deviceToken, long after, int limit, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(
            HttpMethod.Get, new Uri(cloud, $"{GatewayEventsPath}?after={after}&limit={limit}"));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<GatewayEventsResponse>(message, ct);
    }

    public async Task<GatewayEventResultsResponse> GatewayEventResultsAsync(
        Uri cloud, string deviceToken, GatewayEventResultsRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(cloud, GatewayEventResultsPath))
        {
            Content = JsonContent.Create(request, options: ApiJson.Options),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<GatewayEventResultsResponse>(message, ct);
    }

    public async Task<CloudResendResponse> ResendAsync(
        Uri cloud, string deviceToken, CloudResendRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(cloud, ResendPath))
        {
            Content = JsonContent.Create(request, options: ApiJson.Options),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<CloudResendResponse>(message, ct);
    }

    public async Task<CloudResendStatusResponse> ResendStatusAsync(
        Uri cloud, string deviceToken, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(cloud, ResendPath));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<CloudResendStatusResponse>(message, ct);
    }

    public async Task<CloudBackupSessionDto> CreateBackupUploadAsync(
        Uri cloud, string deviceToken, CloudBackupCreateRequest request, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(cloud, BackupsPath))
        {
            Content = JsonContent.Create(request, options: ApiJson.Options),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<CloudBackupSessionDto>(message, ct);
    }

    public async Task<CloudBackupSessionDto> BackupUploadAsync(
        Uri cloud, string deviceToken, Guid id, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(cloud, $"{BackupsPath}/{id}"));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<CloudBackupSessionDto>(message, ct);
    }

    public async Task<CloudBackupSessionDto> UploadBackupChunkAsync(
        Uri cloud, string deviceToken, Guid id, long offset, ReadOnlyMemory<byte> chunk, string sha256, CancellationToken ct)
    {
        using var content = new ReadOnlyMemoryContent(chunk);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var message = new HttpRequestMessage(HttpMethod.Put, new Uri(cloud, $"{BackupsPath}/{id}/chunk?offset={offset}"))
        {
            Content = content,
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        message.Headers.TryAddWithoutValidation("X-Chunk-Sha256", sha256);
        return await SendAsync<CloudBackupSessionDto>(message, ct);
    }

    public async Task<CloudBackupCopyInfo> CompleteBackupUploadAsync(
        Uri cloud, string deviceToken, Guid id, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, new Uri(cloud, $"{BackupsPath}/{id}/complete"))
        {
            Content = JsonContent.Create(new { }, options: ApiJson.Options),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<CloudBackupCopyInfo>(message, ct);
    }

    public async Task<CloudBackupListResponse> ListBackupCopiesAsync(
        Uri cloud, string deviceToken, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Get, new Uri(cloud, BackupsPath));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        return await SendAsync<CloudBackupListResponse>(message, ct);
    }

    public async Task DownloadBackupCopyAsync(
        Uri cloud, string deviceToken, Guid id, Stream target, CancellationToken ct)
    {
        using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
        stall.CancelAfter(DownloadStall);
        using var message = new HttpRequestMessage(
            HttpMethod.Get, new Uri(cloud, $"{BackupsPath}/{id}/download"));
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        HttpResponseMessage answer;
        try
        {
            answer = await _http.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, stall.Token);
        }
        catch (HttpRequestException e)
        {
            throw new CloudUnreachableException(
                "PriveLio Cloud could not be reached. Check the internet connection.", e);
        }
        catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new CloudUnreachableException("PriveLio Cloud did not answer in time.", e);
        }

        using (answer)
        {
            if (!answer.IsSuccessStatusCode)
            {
                ErrorEnvelope? envelope = null;
                try { envelope = await answer.Content.ReadFromJsonAsync<ErrorEnvelope>(ApiJson.Options, stall.Token); }
                catch (JsonException) { }
                if ((int)answer.StatusCode < 500 && envelope?.Error is { Code: { } } refusal)
                    throw new CloudRefusedException((int)answer.StatusCode, refusal.Code, refusal.Message);
                throw new CloudUnreachableException($"The copy could not be downloaded (HTTP {(int)answer.StatusCode}).", null);
            }

            try
            {
                await using Stream source = await answer.Content.ReadAsStreamAsync(stall.Token);
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, stall.Token)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), stall.Token);
                    stall.CancelAfter(DownloadStall);
                }
                await target.FlushAsync(stall.Token);
            }
            catch (HttpRequestException e)
            {
                throw new CloudUnreachableException("The connection dropped during the download.", e);
            }
            catch (OperationCanceledException e) when (!ct.IsCancellationRequested)
            {
                throw new CloudUnreachableException("The download stalled (nothing arrived for a minute).", e);
            }
        }
    }

    public async Task<GatewayNoticeDelivery> SendAsync(
        Uri url, string body, IReadOnlyDictionary<string, string> headers, CancellationToken ct)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json"),
        };
        foreach (var (name, value) in headers)
            message.Headers.TryAddWithoutValidation(name, value);
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        HttpResponseMessage answer;
        try
        {
            answer = await _http.SendAsync(message, ct);
        }
        catch (HttpRequestException e)
        {
            throw new CloudUnreachableException("PriveLio Cloud could not be reached.", e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            throw new CloudUnreachableException("PriveLio Cloud did not answer in time.", e);
        }

        using (answer)
        {
            ErrorEnvelope? envelope = null;
            if (!answer.IsSuccessStatusCode)
            {
                try { envelope = await answer.Content.ReadFromJsonAsync<ErrorEnvelope>(ApiJson.Options, ct); }
                catch (JsonException) { }
            }

            // Acceptance and refusal are deliberately not translated into
            // CloudUnreachableException/CloudRefusedException here — that mapping
            // is for the sync worker, where any failure means "retry later".
            // Gateway forwarding has to distinguish "counted, done" from
            // "refused, keep it" (4xx) from "network/5xx, try later", so the
            // generic failure types would only swallow the exact signal this
            // method exists to expose. Only a genuine TRANSPORT failure (no HTTP
            // response at all) still uses CloudUnreachableException.
            return new GatewayNoticeDelivery(
                (int)answer.StatusCode, envelope?.Error?.Code, envelope?.Error?.Message);
        }
    }

    // Every reply except a success is turned into a typed failure, so the client
    // never hands a worker an HttpResponseMessage to remember to dispose and so a
    // refusal cannot be mistaken for a success. The worker tells the two apart: a
    // refusal carries a reason that will not change; an outage should stop the run
    // and let the backoff wait instead of hammering a Cloud nobody can reach.
    private async Task<T> SendAsync<T>(HttpRequestMessage message, CancellationToken ct)
    {
        message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        HttpResponseMessage answer;
        try
        {
            answer = await _http.SendAsync(message, ct);
        }
        catch (HttpRequestException e)
        {
            throw new CloudUnreachableException(
                "PriveLio Cloud could not be reached. Check the internet connection.", e);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            // A timeout. Cancellation from ct is *not* translated: the worker stopped
            // the runs on purpose and must not read that as a cable being pulled.
            throw new CloudUnreachableException("PriveLio Cloud did not answer in time.", e);
        }

        using (answer)
        {
            int status = (int)answer.StatusCode;
            if (answer.IsSuccessStatusCode)
            {
                // A success that will not read is the Cloud and this till speaking two
                // versions of the contract — worth saying out loud.
                try
                {
                    return await answer.Content.ReadFromJsonAsync<T>(ApiJson.Options, ct)
                        ?? throw new CloudUnreachableException("PriveLio Cloud sent an empty answer.", null);
                }
                catch (JsonException e)
                {
                    throw new CloudUnreachableException(
                        "PriveLio Cloud sent an answer this version cannot read (at " + (e.Path ?? "$") + ").", e);
                }
            }

            ErrorEnvelope? envelope = null;
            try { envelope = await answer.Content.ReadFromJsonAsync<ErrorEnvelope>(ApiJson.Options, ct); }
            catch (JsonException) { /* still an outage for the answer, not a crash here */ }

            // 5xx is the Cloud being unwell, not refusing — treat it as the cord
            // being pulled. Anything below is a refusal with a reason that means
            // something to the shop.
            if (status < 500 && envelope?.Error is { Code: { } } refusal)
                throw new CloudRefusedException(status, refusal.Code, refusal.Message);

            throw new CloudUnreachableException($"PriveLio Cloud is not available right now (HTTP {status}).", null);
        }
    }
}
