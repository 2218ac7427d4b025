/*
 * Starts the store's web host in memory through WebApplicationFactory and points it at a store.db
 * in a new temporary folder. It then runs first-time setup and signs in as the owner, so Api
 * carries the owner's bearer token. Test classes share one instance, so every test in a class
 * works on the same database. Disposal shuts the host down, clears the SQLite connection pools so
 * the file is released, and then deletes the folder.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using Xunit;

namespace PriveLio.Tests;

/// <summary>
/// The StoreHost as Program starts it, on a fresh SQLite file in a temporary folder: set up as a shop
/// and signed in as its owner. <see cref="Api"/> calls /api/v1 with the owner's token.
/// </summary>
public sealed class StoreHostFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string OwnerPassword = "Secret#2026";
    private readonly string _dir = Directory.CreateTempSubdirectory("privelio-host-").FullName;
    public HttpClient Api { get; private set; } = null!;
    public LoginResponse Owner { get; private set; } = null!;

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder)
    {
        builder.UseEnvironment("Production");   // as the real start runs it
        builder.UseSetting("Store:DatabasePath", Path.Combine(_dir, "store.db"));
        builder.UseSetting("Logging:LogLevel:Default", "Warning");
    }

    public async Task InitializeAsync()
    {
        // Setup must succeed before sign-in, and the owner token is set on Api only afterwards, so
        // the setup and login calls go out without one.
        Api = CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://127.0.0.1/api/v1/") });
        (await Api.PostAsJsonAsync("setup", new SetupRequest("Chaudhry Traders", "Main", "MAIN", "Saddar, Karachi",
            "03001234567", "Counter 1", "owner", "Owner", OwnerPassword), ApiJson.Options)).EnsureSuccessStatusCode();
        Owner = await SignInAsync("owner", OwnerPassword);
        Api.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Owner.Token);
    }

    public async Task<LoginResponse> SignInAsync(string username, string password)
    {
        var r = await Api.PostAsJsonAsync("auth/login", new LoginRequest(username, password, "tests"), ApiJson.Options);
        r.EnsureSuccessStatusCode();
        return (await r.Content.ReadFromJsonAsync<LoginResponse>(ApiJson.Options))!;
    }

    /// <summary>
    /// GetAsync, PostAsync and PutAsync throw on any non-success status and otherwise deserialise
    /// the reply with ApiJson.Options.
    /// </summary>
    public async Task<T> GetAsync<T>(string path) =>
        (await (await Api.GetAsync(path)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>(ApiJson.Options))!;

    public async Task<T> PostAsync<T>(string path, object body) =>
        (await (await Api.PostAsJsonAsync(path, body, ApiJson.Options)).EnsureSuccessStatusCode()
            .Content.ReadFromJsonAsync<T>(ApiJson.Options))!;

    public async Task<T> PutAsync<T>(string path, object body) =>
        (await (await Api.PutAsJsonAsync(path, body, ApiJson.Options)).EnsureSuccessStatusCode()
            .Content.ReadFromJsonAsync<T>(ApiJson.Options))!;

    /// <summary>A request the server refuses: its status and the error code it answers with.</summary>
    public static async Task<(int Status, string? Code)> RefusalAsync(HttpResponseMessage r)
    {
        var body = await r.Content.ReadAsStringAsync();
        // Only a body starting with '{' is parsed, and the code is read from error.code; an empty
        // 404 reply, for instance, gives (404, null).
        var code = body.Length > 0 && body[0] == '{'
            && System.Text.Json.JsonDocument.Parse(body).RootElement.TryGetProperty("error", out var e)
            ? e.GetProperty("code").GetString() : null;
        return ((int)r.StatusCode, code);
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await base.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        // An IOException while deleting the folder is swallowed, so disposal does not fail.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }
}
