// Stands in for JazzCash's Mobile Account API (version 2.0), as JazzCashGateway / JazzCashTransport post to it
// (DoMWalletTransaction). The request's pp_SecureHash is checked with the code's own JazzCashSecureHash, and the
// wallet named by pp_MobileNumber is charged: merchant from JazzCash:MerchantId / Password / IntegritySalt, wallets
// from JazzCash:Wallets:<03xxxxxxxxx>:Cnic (last six digits) and :Balance (rupees), kept in memory.
// JazzCashGateway.ApiUrlProblem takes only https on the sandbox host, so this serves https with a self-signed
// certificate made at start for sandbox.jazzcash.com.pk, localhost and 127.0.0.1; its PEM is written to
// JazzCash:CertificateFile so the store PC can trust it.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using PriveLio.Application.Payments;

namespace PriveLio.OutsideHosts;

public static class JazzCashHost
{
    public const string Path = "/ApplicationAPI/API/2.0/Purchase/DoMWalletTransaction";

    public static void UseSelfSignedHttps(WebApplicationBuilder builder)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=sandbox.jazzcash.com.pk", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName("sandbox.jazzcash.com.pk");
        names.AddDnsName("localhost");
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        // Unlike the real sandbox host, whose certificate is issued by a public authority, this
        // one is self-signed and made anew at each start with a 30-day life. A client can connect
        // only after it trusts the PEM written to JazzCash:CertificateFile.
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        if (builder.Configuration["JazzCash:CertificateFile"] is { Length: > 0 } file)
            File.WriteAllText(file, certificate.ExportCertificatePem());
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
    }

    public static void Map(WebApplication app)
    {
        var config = app.Configuration;
        string merchant = config["JazzCash:MerchantId"] ?? string.Empty, password = config["JazzCash:Password"] ?? string.Empty,
            salt = config["JazzCash:IntegritySalt"] ?? string.Empty;
        // Wallets, their CNICs and their balances come only from configuration and are kept in
        // memory, so every charge is lost when the host restarts, unlike a real JazzCash account.
        var wallets = config.GetSection("JazzCash:Wallets").GetChildren().ToDictionary(w => w.Key,
            w => (Cnic: w["Cnic"] ?? string.Empty, Balance: decimal.TryParse(w["Balance"], CultureInfo.InvariantCulture, out var b) ? b : 0m));
        var answered = new Dictionary<string, Dictionary<string, string>>();

        app.MapPost(Path, async (HttpContext http) =>
        {
            Dictionary<string, string>? f;
            try { f = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(http.Request.Body); }
            catch (JsonException) { f = null; }
            if (f is null) return Results.BadRequest();
            string Get(string name) => f.TryGetValue(name, out var v) ? v ?? string.Empty : string.Empty;

            lock (answered)
            {
                if (answered.TryGetValue(Get("pp_TxnRefNo"), out var earlier)) return Results.Json(earlier);
                string code;
                if (Get("pp_MerchantID") != merchant || Get("pp_Password") != password) code = "101";
                else if (!JazzCashSecureHash.Verify(salt, f.ToList(), Get(JazzCashSecureHash.Field))) code = "115";
                else if (new[] { "pp_TxnRefNo", "pp_MobileNumber", "pp_CNIC", "pp_Amount", "pp_TxnDateTime", "pp_TxnExpiryDateTime" }
                             .FirstOrDefault(n => Get(n).Length == 0) is { } missing
                         || !long.TryParse(Get("pp_Amount"), NumberStyles.None, CultureInfo.InvariantCulture, out var paisa) || paisa <= 0
                         || Get("pp_TxnCurrency") != "PKR")
                    code = "110";
                else if (!DateTime.TryParseExact(Get("pp_TxnExpiryDateTime"), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expires)
                         || expires < DateTime.UtcNow.AddHours(5))   // Pakistan time
                    code = "116";
                else if (!wallets.TryGetValue(Get("pp_MobileNumber"), out var wallet)) code = "002";
                else if (wallet.Cnic != Get("pp_CNIC")) code = "110";
                else if (wallet.Balance * 100m < paisa) code = "004";
                else
                {
                    wallets[Get("pp_MobileNumber")] = wallet with { Balance = wallet.Balance - paisa / 100m };
                    code = "000";
                }

                var reply = new Dictionary<string, string>
                {
                    ["pp_ResponseCode"] = code, ["pp_ResponseMessage"] = JazzCashCodes.Find(code).Description,
                    ["pp_MerchantID"] = Get("pp_MerchantID"), ["pp_TxnRefNo"] = Get("pp_TxnRefNo"), ["pp_Amount"] = Get("pp_Amount"),
                    ["pp_TxnCurrency"] = Get("pp_TxnCurrency"), ["pp_TxnDateTime"] = Get("pp_TxnDateTime"),
                    ["pp_BillReference"] = Get("pp_BillReference"),
                    ["pp_RetrievalReferenceNo"] = code == "000" ? RandomNumberGenerator.GetInt32(100_000_000, 999_999_999).ToString(CultureInfo.InvariantCulture) : string.Empty,
                    ["pp_AuthCode"] = code == "000" ? RandomNumberGenerator.GetInt32(100_000, 999_999).ToString(CultureInfo.InvariantCulture) : string.Empty,
                };
                reply[JazzCashSecureHash.Field] = JazzCashSecureHash.Compute(salt, reply);
                if (code is not ("101" or "115")) answered[Get("pp_TxnRefNo")] = reply;
                return Results.Json(reply);
            }
        });
    }
}
