/*
 * Starts the project's outside hosts in-process on loopback and drives each one through the
 * application's own client classes rather than raw HTTP. StartAsync builds a named host with extra
 * configuration switches, starts it on a free port and returns the app with its base address, and
 * every test disposes the app when it ends. The cloud test pairs two branches and passes sync
 * events between them. The invoice-numbering test posts the same invoice twice and then a bad one.
 * The payment test reaches an HTTPS host through a custom socket connection and certificate check.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using PriveLio.Application.Payments;
using PriveLio.Application.Posting;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Infrastructure.Cloud;
using PriveLio.OutsideHosts;
using Xunit;

namespace PriveLio.Tests;

/// <summary>The stand-ins in stubs/PriveLio.OutsideHosts, reached through the project's own clients.</summary>
public sealed class StubsTests
{
    /// <summary>
    /// Port 0 lets the operating system pick a free port, and the address read back after
    /// StartAsync is the one actually bound. Only the payment host listens on https; the others use
    /// plain http. The trailing slash on the returned Uri matters: new Uri(url, "api/...") then
    /// appends the relative path instead of replacing the last segment.
    /// </summary>
    static async Task<(WebApplication App, Uri Url)> StartAsync(string host, params string[] settings)
    {
        var app = OutsideHost.Build(host, ["--urls", (host == "jazzcash" ? "https" : "http") + "://127.0.0.1:0", .. settings])!;
        await app.StartAsync();
        return (app, new Uri(app.Urls.First() + "/"));
    }

    /// <summary>
    /// Builds a sync event for the given tenant, branch, sequence and type, with fresh Guids and
    /// fixed values in the other slots. The hash is computed from the same payload text, so each
    /// event carries a hash that matches its payload.
    /// </summary>
    static SyncEventDto Event(Guid tenant, Guid branch, long sequence, string type, string payload) => new(
        Guid.NewGuid(), tenant, branch, Guid.NewGuid(), sequence, type, 1, "sale", Guid.NewGuid(), 1, 1, Guid.NewGuid(),
        payload, RequestHash.OfText(payload), DateTime.UtcNow);

    [Fact]
    public async Task Cloud_hands_a_branch_transfer_to_the_branch_it_is_sent_to()
    {
        // The pairing code PAIR-1 is configured here, and both branches below pair with it.
        var (app, url) = await StartAsync("cloud", "--Cloud:Businesses:PAIR-1=Zam Zam Traders");
        await using var running = app;
        var cloud = new HttpCloudClient(new HttpClient());
        Guid tenant = Guid.NewGuid(), a = Guid.NewGuid(), b = Guid.NewGuid(), transfer = Guid.NewGuid();
        // The two pairings share the tenant but differ in branch id and branch code; the sender's
        // code LHR is what later appears in the receiver's payload.
        var sender = await cloud.PairAsync(url, new CloudPairRequest("PAIR-1", tenant, a, "LHR", "Lahore", Guid.NewGuid(), "PC1", 1), default);
        var receiver = await cloud.PairAsync(url, new CloudPairRequest("PAIR-1", tenant, b, "KHI", "Karachi", Guid.NewGuid(), "PC2", 1), default);

        // The dispatched event names the receiver's branch and leaves fromBranchCode null, so the
        // LHR asserted below can only come from the sender's pairing.
        await cloud.PushAsync(url, sender.DeviceToken, new SyncPushRequest(a, 1,
            [Event(tenant, a, 1, "branch_transfer.dispatched", $"{{\"id\":\"{transfer}\",\"toStoreBranchId\":\"{b}\",\"fromBranchCode\":null}}")]), default);
        // Assert.Single also shows that the receiver is handed just this one change, whose kind
        // reads incoming where the pushed event said dispatched.
        var incoming = Assert.Single((await cloud.PullAsync(url, receiver.DeviceToken, 0, 100, default)).Changes);
        Assert.Equal("branch_transfer.incoming", incoming.Kind);
        Assert.Contains("\"fromBranchCode\":\"LHR\"", incoming.PayloadJson);

        // The receiver pushes the receipt with only the transfer id. The sender's pull then holds
        // exactly one change, so its own dispatched event is not sent back to it.
        await cloud.PushAsync(url, receiver.DeviceToken, new SyncPushRequest(b, 1,
            [Event(tenant, b, 1, "branch_transfer.received", $"{{\"transferId\":\"{transfer}\"}}")]), default);
        Assert.Equal("branch_transfer.receipt", Assert.Single((await cloud.PullAsync(url, sender.DeviceToken, 0, 100, default)).Changes).Kind);
    }

    [Fact]
    public async Task Fbr_numbers_an_invoice_from_what_was_posted()
    {
        var (app, url) = await StartAsync("fbr");
        await using var running = app;
        // Default fiscal options feed both the transport's own CreateHandler and the transport, so
        // the request goes through the transport's usual HTTP setup.
        var options = new PriveLio.Application.Fiscal.PralOptions();
        var transport = new PriveLio.Infrastructure.Fiscal.PralHttpTransport(
            new HttpClient(PriveLio.Infrastructure.Fiscal.PralHttpTransport.CreateHandler(options)), options);
        // The path is resolved against the host's base address, which ends in a slash, so it is
        // appended rather than replacing a segment.
        var target = new Uri(url, "api/IMSFiscal/GetInvoiceNumberByModel").ToString();
        const string invoice = "{\"POSID\":812345,\"USIN\":\"S-00001\",\"DateTime\":\"2026-12-10 15:04:05\",\"InvoiceType\":1,\"Items\":[{\"ItemCode\":\"A1\"}]}";

        var first = await transport.PostAsync(target, "token", invoice, true, default);
        // The reply body is JSON, and Code and InvoiceNumber are read from it as strings.
        using var body = JsonDocument.Parse(first.Body);
        Assert.Equal("100", body.RootElement.GetProperty("Code").GetString());
        // The expected number is written out in full, so any change in how the host builds it from
        // the posted fields breaks this check.
        Assert.Equal("8123451012261504050001", body.RootElement.GetProperty("InvoiceNumber").GetString());
        // Posting the identical invoice again must give back an identical body, so a repeat gets
        // the same number back instead of a new one.
        Assert.Equal(first.Body, (await transport.PostAsync(target, "token", invoice, true, default)).Body);
        // Only InvoiceType changes, from 1 to 5, so the refusal can only come from that field.
        var refused = await transport.PostAsync(target, "token", invoice.Replace("\"InvoiceType\":1", "\"InvoiceType\":5"), true, default);
        Assert.Contains("InvoiceType is not", refused.Body);
    }

    [Fact]
    public async Task JazzCash_charges_a_wallet_for_a_request_with_a_good_secure_hash()
    {
        // GetTempFileName creates an empty file. Its path is passed as the certificate-file
        // setting and is read after the host has started, so the test relies on the host writing
        // its PEM there during start-up.
        var pem = Path.GetTempFileName();
        // The merchant id, password and salt configured here are the same values PayAsync sends
        // and hashes with. The wallet is keyed by its mobile number, with its CNIC and balance.
        var (app, url) = await StartAsync("jazzcash", "--JazzCash:MerchantId=MC1", "--JazzCash:Password=pw", "--JazzCash:IntegritySalt=SALT",
            "--JazzCash:Wallets:03001234567:Cnic=345678", "--JazzCash:Wallets:03001234567:Balance=1000", $"--JazzCash:CertificateFile={pem}");
        await using var running = app;
        // The sandbox's name, answered on loopback and trusted by the certificate the stand-in made.
        var trusted = X509Certificate2.CreateFromPem(File.ReadAllText(pem));
        // Every connection goes to loopback on the host's port, whatever host name the request
        // names. The request URI can therefore carry the sandbox host name while the bytes go to
        // the local host.
        var handler = new SocketsHttpHandler
        {
            ConnectCallback = async (_, ct) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                await socket.ConnectAsync(IPAddress.Loopback, url.Port, ct);
                // With ownsSocket set, disposing the stream also closes the socket.
                return new NetworkStream(socket, ownsSocket: true);
            },
        };
        // The server certificate is accepted only when a chain can be built to the PEM certificate
        // as the sole custom root; no revocation lookup is made.
        handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, _) =>
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(trusted);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return certificate is X509Certificate2 c && chain.Build(c);
        };
        var transport = new JazzCashTransport(new HttpClient(handler));
        // The port is the local host's, and the path comes from the host's own constant, so client
        // and host agree on the endpoint.
        var api = new Uri($"https://sandbox.jazzcash.com.pk:{url.Port}{JazzCashHost.Path}");

        // Builds the request fields in order, adds a secure hash computed over them with the given
        // salt, and posts them as one JSON object. Both timestamps are UTC plus five hours in
        // yyyyMMddHHmmss, with the expiry five minutes after the transaction time. Every call must
        // get HTTP 200; the outcome is read from pp_ResponseCode in the reply.
        async Task<Dictionary<string, string>> PayAsync(string reference, string paisa, string salt)
        {
            var fields = new List<KeyValuePair<string, string>>
            {
                new("pp_Language", "EN"), new("pp_MerchantID", "MC1"), new("pp_Password", "pw"), new("pp_TxnRefNo", reference),
                new("pp_MobileNumber", "03001234567"), new("pp_CNIC", "345678"), new("pp_Amount", paisa), new("pp_TxnCurrency", "PKR"),
                new("pp_TxnDateTime", DateTime.UtcNow.AddHours(5).ToString("yyyyMMddHHmmss")), new("pp_BillReference", reference),
                new("pp_Description", "PriveLio counter payment"),
                new("pp_TxnExpiryDateTime", DateTime.UtcNow.AddHours(5).AddMinutes(5).ToString("yyyyMMddHHmmss")),
            };
            // The hash is computed before its own field is added, so it covers only the fields
            // above.
            fields.Add(new(JazzCashSecureHash.Field, JazzCashSecureHash.Compute(salt, fields)));
            var reply = await transport.PostAsync(api, JsonSerializer.Serialize(fields.ToDictionary(f => f.Key, f => f.Value)), TimeSpan.FromSeconds(10), default);
            Assert.Equal(200, reply.Status);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(reply.Body)!;
        }

        var paid = await PayAsync("MP1", "60000", "SALT");
        Assert.Equal("000", paid["pp_ResponseCode"]);
        // The reply carries its own hash, which is checked with the same salt over all the reply's
        // fields.
        Assert.True(JazzCashSecureHash.Verify("SALT", paid.ToList(), paid[JazzCashSecureHash.Field]));
        // The second reference charges the same wallet the same amount straight after the first
        // and must not get the first call's code. The third is hashed with the wrong salt and
        // expects yet another code.
        Assert.Equal("004", (await PayAsync("MP2", "60000", "SALT"))["pp_ResponseCode"]);
        Assert.Equal("115", (await PayAsync("MP3", "100", "WRONG"))["pp_ResponseCode"]);
    }
}
