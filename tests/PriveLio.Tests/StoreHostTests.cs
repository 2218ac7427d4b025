using System.Net.Http.Json;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using Xunit;

namespace PriveLio.Tests;

/// <summary>Jobs 1–3 through the running StoreHost: health, first-run setup, signing in.</summary>
public sealed class StoreHostTests(StoreHostFixture host) : IClassFixture<StoreHostFixture>
{
    [Fact]
    public async Task The_set_up_store_answers_its_owner_and_refuses_a_second_setup_and_a_wrong_password()
    {
        Assert.Equal("ok", (await host.GetAsync<System.Text.Json.JsonElement>("health")).GetProperty("status").GetString());
        Assert.True((await host.GetAsync<SetupStatusDto>("setup")).IsConfigured);
        Assert.Equal("Chaudhry Traders", (await host.GetAsync<StoreInfoDto>("store")).BusinessName);
        Assert.Equal("owner", host.Owner.Staff.Role);

        var again = await host.Api.PostAsJsonAsync("setup", new SetupRequest("Other", "Main", "MAIN", "", "", "Counter 1",
            "owner2", "Owner", StoreHostFixture.OwnerPassword), ApiJson.Options);
        Assert.False(again.IsSuccessStatusCode);

        var wrong = await host.Api.PostAsJsonAsync("auth/login", new LoginRequest("owner", "not-it", "tests"), ApiJson.Options);
        Assert.Equal(401, (await StoreHostFixture.RefusalAsync(wrong)).Status);
    }
}
