/*
 * Runs the store's HTTP API end to end against an in-process host. The facts that use the injected
 * `host` all share one already set-up store, so staff, products, settings and prices saved by one
 * fact stay in that store for the facts after it. Facts that need an unconfigured store, a LAN
 * listener or a controllable clock build their own `FreshStore` on a temporary database. `Raw`
 * builds and sends a request; `Send` demands a success status and can deserialize the body;
 * `Refused` passes the response to the fixture's `RefusalAsync` to read its status and error code.
 * `FreshStore.SetUpAsync` and `PairTillAsync` reuse `Send` to reach a signed-in owner and a paired
 * till.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.OutsideHosts;
using Xunit;

namespace PriveLio.Tests;

/// <summary>Jobs 1–8 through the running StoreHost, the way the desktop's StoreApi calls them.</summary>
public sealed class StoreHostTests(StoreHostFixture host) : IClassFixture<StoreHostFixture>
{
    /// <summary>
    /// Twelve-character password shared by the staff these tests create. The staff test later shows
    /// that, once its sign-in policy is saved, a ten-character password is refused while staff
    /// created with this one still sign in.
    /// </summary>
    const string Pw = "Cash1234word";

    [Fact]
    public async Task The_set_up_store_answers_its_owner_and_refuses_a_second_setup_and_a_wrong_password()
    {
        // The health endpoint has no DTO, so its JSON is read as a `JsonElement` and the `status`
        // property is pulled out by name.
        Assert.Equal("ok", (await host.GetAsync<System.Text.Json.JsonElement>("health")).GetProperty("status").GetString());
        // The shared fixture has already run setup and signed in its owner, so these reads only
        // confirm that state.
        Assert.True((await host.GetAsync<SetupStatusDto>("setup")).IsConfigured);
        Assert.Equal("Chaudhry Traders", (await host.GetAsync<StoreInfoDto>("store")).BusinessName);
        Assert.Equal("owner", host.Owner.Staff.Role);
        Assert.Equal("ok", (await host.GetAsync<DiagnosticsDto>("diagnostics")).QuickCheck);

        // A second setup on a configured store must fail. Only a non-success status is checked
        // here; the join test below pins the 409 `setup.already_done` code for the join route.
        var again = await host.Api.PostAsJsonAsync("setup", new SetupRequest("Other", "Main", "MAIN", "", "", "Counter 1",
            "owner2", "Owner", StoreHostFixture.OwnerPassword), ApiJson.Options);
        Assert.False(again.IsSuccessStatusCode);

        var wrong = await host.Api.PostAsJsonAsync("auth/login", new LoginRequest("owner", "not-it", "tests"), ApiJson.Options);
        Assert.Equal(401, (await StoreHostFixture.RefusalAsync(wrong)).Status);
    }

    [Fact]
    public async Task A_new_branch_joins_the_business_its_first_branch_paired_and_a_cloud_out_of_reach_is_refused()
    {
        // Port 0 lets the OS pick a free port. The command-line setting gives the cloud one
        // business under the key `JOIN-7`, which both stores use below. `Build` returns a nullable
        // host, hence the `!`.
        await using var cloud = OutsideHost.Build("cloud", ["--urls", "http://127.0.0.1:0", "--Cloud:Businesses:JOIN-7=Chaudhry Traders"])!;
        await cloud.StartAsync();
        // The bound address is only known after `StartAsync`, because port 0 was asked for.
        var url = cloud.Urls.First() + "/";
        await using var first = new FreshStore();
        var a = await first.SetUpAsync("MAIN");
        // The first store is paired with the cloud under the join code before the second store
        // tries to join.
        await Send(a, "POST", "cloud/pair", new PairStoreRequest(url, "JOIN-7"));
        await using var second = new FreshStore();
        var b = second.Client();
        // Only the cloud URL and branch code vary between attempts; all other join fields stay
        // fixed.
        JoinBusinessRequest Join(string cloudUrl, string branch) =>
            new(cloudUrl, "JOIN-7", "Gulshan", branch, null, null, "Counter 1", "owner", "Owner", StoreHostFixture.OwnerPassword);

        // A loopback address on port 9, where the test expects nothing to answer, gives 503
        // `cloud.unreachable`.
        Assert.Equal((503, "cloud.unreachable"), await Refused(b, "POST", "setup/join", Join("http://127.0.0.1:9/", "GUL")));
        // The branch code `MAIN` is already taken by the first store, so it is refused as a
        // validation failure.
        Assert.Equal((422, "validation.failed"), await Refused(b, "POST", "setup/join", Join(url, "MAIN")));
        Assert.Equal("GUL", (await Send<JoinBusinessResponse>(b, "POST", "setup/join", Join(url, "GUL"))).BranchCode);
        // After a successful join the second store counts as set up, so any further join is
        // refused with 409 even for an unused branch code.
        Assert.Equal((409, "setup.already_done"), await Refused(b, "POST", "setup/join", Join(url, "GUL2")));

        // The join created the owner account with the fixture's owner password, so the usual owner
        // sign-in works on the joined store.
        b = await second.SignInAsync();
        var (joined, own) = (await Send<StoreInfoDto>(b, "GET", "store"), await Send<StoreInfoDto>(a, "GET", "store"));
        // A shared `TenantId` shows the second store belongs to the first store's business. The
        // single counter is the one named in the join request.
        Assert.Equal((own.TenantId, "Chaudhry Traders", "Counter 1"), (joined.TenantId, joined.BusinessName, Assert.Single(joined.Counters).Name));
    }

    [Fact]
    public async Task A_cashier_with_a_reset_password_chooses_their_own_then_changes_it_and_signs_out()
    {
        var ali = await host.PostAsync<StaffSummaryDto>("staff", new CreateStaffRequest("ali.cash", "Ali", "cashier", Pw));
        Assert.True(ali.MustChangePassword);
        var login = await host.Api.PostAsJsonAsync("auth/login", new LoginRequest("ali.cash", Pw, "tests"), ApiJson.Options);
        Assert.Equal((403, "auth.password_expired"), await StoreHostFixture.RefusalAsync(login));
        // The expired-password route takes the old and new passwords and returns a full
        // `LoginResponse`, so no separate login is needed.
        var signedIn = await host.PostAsync<LoginResponse>("auth/password/expired",
            new ChangeExpiredPasswordRequest("ali.cash", Pw, "Ali2027ownpw", "tests"));
        // A separate client keeps the cashier's bearer token off `host.Api`, which stays signed in
        // as the owner for the other facts.
        var c = host.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = host.Api.BaseAddress });
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", signedIn.Token);

        // A wrong current password is refused as `validation.failed`, not as 401.
        Assert.Equal((422, "validation.failed"), await Refused(c, "POST", "me/password", new ChangeMyPasswordRequest("not-mine", "Ali2028ownpw")));
        await Send(c, "POST", "me/password", new ChangeMyPasswordRequest("Ali2027ownpw", "Ali2028ownpw"));
        Assert.True((await Send<PinStatusDto>(c, "PUT", "me/pin", new SetPinRequest("Ali2028ownpw", "4826"))).HasPin);
        Assert.False((await Send<PinStatusDto>(c, "DELETE", "me/pin")).HasPin);
        await Send(c, "POST", "auth/logout");
        // After logout the same client and token get 401 even on `me`.
        Assert.Equal(401, (await Refused(c, "GET", "me")).Status);
        Assert.Equal("cashier", (await host.SignInAsync("ali.cash", "Ali2028ownpw")).Staff.Role);
    }

    [Fact]
    public async Task Staff_roles_policies_and_an_approval_by_a_managers_pin()
    {
        // Empty username and display name are refused.
        Assert.Equal((422, "validation.failed"), await Refused(host.Api, "POST", "staff", new CreateStaffRequest("", "", "cashier", Pw)));
        var sara = await host.PostAsync<StaffSummaryDto>("staff", new CreateStaffRequest("sara.mgr", "Sara", "manager", Pw, false));
        // Reusing the username `sara.mgr` is refused even with a different display name.
        Assert.Equal((422, "validation.failed"), await Refused(host.Api, "POST", "staff", new CreateStaffRequest("sara.mgr", "Sara 2", "manager", Pw)));
        var bilal = await host.PostAsync<StaffSummaryDto>("staff", new CreateStaffRequest("bilal.cash", "Bilal", "cashier", Pw, false));
        // The update carries `bilal.Version` as the expected version; the save moves the staff
        // record past it.
        Assert.Equal("Bilal Ahmed", (await host.PutAsync<StaffSummaryDto>($"staff/{bilal.Id}",
            new UpdateStaffRequest("Bilal Ahmed", "cashier", true, bilal.Version))).DisplayName);
        // Sending the same, now stale, version again is refused with 409
        // `concurrency.version_mismatch`.
        Assert.Equal((409, "concurrency.version_mismatch"), await Refused(host.Api, "PUT", $"staff/{bilal.Id}",
            new UpdateStaffRequest("Bilal", "cashier", true, bilal.Version)));

        var limit = await host.PutAsync<RoleDiscountLimitDto>("roles/cashier/discount-limit", new SaveRoleDiscountLimitRequest(5, 0));
        // The wholesale save takes the version returned by the discount-limit save, so both
        // settings share one version on the cashier role.
        Assert.True((await host.PutAsync<RoleWholesaleDto>("roles/cashier/wholesale", new SaveRoleWholesaleRequest(true, limit.Version))).Allowed);
        Assert.True((await host.PutAsync<RoleOwnerCashDto>("roles/manager/owner-cash", new SaveRoleOwnerCashRequest(true, 0))).Allowed);
        // The manager's owner-cash setting saved above, but the cashier's is refused with
        // `role.owner_cash_fixed`.
        Assert.Equal((422, "role.owner_cash_fixed"), await Refused(host.Api, "PUT", "roles/cashier/owner-cash", new SaveRoleOwnerCashRequest(true, 2)));
        var security = await host.GetAsync<SecuritySettingsDto>("settings/security");
        // The pair (10, 5) is refused, while (30, 60) below saves; the first value comes back as
        // `IdleMinutes`.
        Assert.Equal((422, "validation.failed"), await Refused(host.Api, "PUT", "settings/security", new SaveSecuritySettingsRequest(10, 5, security.Version)));
        Assert.Equal(30, (await host.PutAsync<SecuritySettingsDto>("settings/security", new SaveSecuritySettingsRequest(30, 60, security.Version))).IdleMinutes);
        var policy = await host.GetAsync<SignInPolicyDto>("settings/sign-in");
        await host.PutAsync<SignInPolicyDto>("settings/sign-in", new SaveSignInPolicyRequest(12, true, 90, 4, true, 5, 15, policy.Version));
        // Under the sign-in policy just saved, a ten-character password is refused for new staff.
        Assert.Equal((422, "validation.failed"), await Refused(host.Api, "POST", "staff", new CreateStaffRequest("omar.cash", "Omar", "cashier", "Short1pass")));
        var pcs = await host.GetAsync<PcAccessSettingsDto>("settings/pc-access");
        // PC access is saved with an empty list, using the version just read.
        await host.PutAsync<PcAccessSettingsDto>("settings/pc-access", new SavePcAccessRequest([], pcs.Version));

        // a cashier asks the manager, who approves with her PIN
        var managerPin = host.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = host.Api.BaseAddress });
        // The manager was created with the trailing `false`, so her first sign-in succeeds and its
        // token goes on her own client.
        managerPin.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await host.SignInAsync("sara.mgr", Pw)).Token);
        await Send(managerPin, "PUT", "me/pin", new SetPinRequest(Pw, "4826"));
        var cashier = host.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = host.Api.BaseAddress });
        cashier.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", (await host.SignInAsync("bilal.cash", Pw)).Token);
        // The cashier asks which staff may approve this action; the manager must be listed.
        var approvers = await Send<List<ApproverDto>>(cashier, "GET", "approvals/approvers?action=catalog_quick_add");
        Assert.Contains(approvers, a => a.Id == sara.Id);
        // Each request names the manager as approver and carries a quick-add payload with a fresh
        // id. Only the PIN differs between calls.
        CreateApprovalRequest Ask(string pin) => new("catalog_quick_add", ["catalog.quick_add"], sara.Id, pin,
            QuickAdd: new(Guid.NewGuid(), "8961000000099", "Rooh Afza 800ml", null, 450, "piece", "Beverages"));
        Assert.Equal((422, "pin.wrong"), await Refused(cashier, "POST", "approvals", Ask("1111")));
        // With the correct PIN the approval is granted, and `ApprovedById` records the manager.
        Assert.Equal(sara.Id, (await Send<ApprovalDto>(cashier, "POST", "approvals", Ask("4826"))).ApprovedById);

        // kept to the PCs allowed him, and none is: he no longer signs in here
        var rules = await host.GetAsync<PersonPcRulesDto>($"staff/{bilal.Id}/pc-rules");
        // Turning on only-allowed PCs with an empty list leaves the cashier no PC at all.
        Assert.True((await host.PutAsync<PersonPcRulesDto>($"staff/{bilal.Id}/pc-rules", new SavePersonPcRulesRequest(true, [], rules.Version))).OnlyAllowedPcs);
        var refused = await host.Api.PostAsJsonAsync("auth/login", new LoginRequest("bilal.cash", Pw, "tests"), ApiJson.Options);
        // The password is correct, yet sign-in is refused with 403 `auth.not_on_this_pc`.
        Assert.Equal((403, "auth.not_on_this_pc"), await StoreHostFixture.RefusalAsync(refused));
    }

    [Fact]
    public async Task A_till_on_the_lan_pairs_with_a_code_signs_in_by_pin_and_is_shut_out_once_revoked()
    {
        await using var store = new FreshStore(lan: true);
        var owner = await store.SetUpAsync("MAIN");
        // The owner needs a PIN before any PIN sign-in on a till can succeed.
        await Send(owner, "PUT", "me/pin", new SetPinRequest(StoreHostFixture.OwnerPassword, "4826"));
        var (till, device) = await store.PairTillAsync(owner);
        // The fresh store has exactly one terminal, the till just paired, and it is active.
        Assert.Equal("active", Assert.Single((await Send<TerminalsDto>(owner, "GET", "terminals")).Terminals).Status);

        // PIN sign-in is enabled for this device only. Until then the till's `auth/pin` offers
        // nothing to sign in with.
        await Send(owner, "PUT", $"terminals/{device}/pin-sign-in", new SetPinSignInRequest(true));
        // Only the owner has a PIN in this fresh store, so exactly one staff entry is offered.
        var staff = Assert.Single((await Send<PinSignInOptionsDto>(till, "GET", "auth/pin")).Staff);
        // The device name `PC-2` matches the one the till enrolled with.
        Assert.Equal((422, "pin.wrong"), await Refused(till, "POST", "auth/pin", new PinLoginRequest(staff.Id, "1111", "PC-2")));
        Assert.Equal("owner", (await Send<LoginResponse>(till, "POST", "auth/pin", new PinLoginRequest(staff.Id, "4826", "PC-2"))).Staff.Role);

        var counter = await Send<CounterDetailDto>(owner, "POST", "counters", new AddCounterRequest("Counter 2"));
        // A counter with an empty name is refused.
        Assert.Equal((422, "validation.failed"), await Refused(owner, "POST", "counters", new AddCounterRequest("")));
        Assert.False((await Send<CounterDetailDto>(owner, "PUT", $"counters/{counter.Id}", new UpdateCounterRequest("Counter Two", false))).IsActive);
        // The setup's first counter stays active and the new one is now inactive; the list order
        // is part of the assertion.
        Assert.Equal([true, false], (await Send<List<CounterDetailDto>>(owner, "GET", "counters")).Select(c => c.IsActive));

        await Send(owner, "POST", $"terminals/{device}/revoke");
        // Once the device is revoked, the till's device token no longer counts. It gets 401
        // `device.required` on the same route that worked before.
        Assert.Equal((401, "device.required"), await Refused(till, "GET", "auth/pin"));
        // The revoked terminal stays listed, with status `revoked`.
        Assert.Equal("revoked", Assert.Single((await Send<TerminalsDto>(owner, "GET", "terminals")).Terminals).Status);
    }

    [Fact]
    public async Task The_lan_certificate_is_confirmed_by_a_till_and_rotated_by_the_owner()
    {
        // The shared fixture host runs without the LAN listener, so its certificate route answers
        // 422 `terminals.lan_disabled`.
        Assert.Equal((422, "terminals.lan_disabled"), await Refused(host.Api, "GET", "terminals/certificate"));
        await using var store = new FreshStore(lan: true);
        var owner = await store.SetUpAsync("MAIN");
        var (till, _) = await store.PairTillAsync(owner);
        var current = (await Send<LanCertificatesDto>(till, "GET", "terminals/certificate")).Current.Fingerprint;
        // The owner's desktop client is not a paired till, so only the till can acknowledge the
        // certificate.
        Assert.Equal((422, "terminals.not_a_till"), await Refused(owner, "POST", "terminals/certificate/ack", new AcknowledgeCertificateRequest(current)));
        await Send(till, "POST", "terminals/certificate/ack", new AcknowledgeCertificateRequest(current));

        // Rotation returns the terminals view, whose `Certificates` is nullable.
        var rotated = (await Send<TerminalsDto>(owner, "POST", "terminals/certificate/rotate", new { })).Certificates!;
        // The current certificate stays in place and a different next one is prepared. The till
        // then sees that same next fingerprint.
        Assert.Equal(current, rotated.Current.Fingerprint);
        Assert.NotEqual(current, rotated.Next!.Fingerprint);
        Assert.Equal(rotated.Next.Fingerprint, (await Send<LanCertificatesDto>(till, "GET", "terminals/certificate")).Next!.Fingerprint);
    }

    /// <summary>
    /// Builds one unit using `code` for both of its first two fields. A factor of 1 marks the base
    /// unit, and the second price is 5 below the first. For example, `Unit(null, "pc", 1, 120)`
    /// gives a base unit priced 120 and 115.
    /// </summary>
    static UnitInput Unit(Guid? id, string code, decimal factor, decimal price, params string[] barcodes) =>
        new(id, code, code, factor, factor == 1, true, true, price, price - 5, barcodes);
    /// <summary>
    /// Every product built here is `Goods` with status `active`; only title, brand, category and
    /// units vary.
    /// </summary>
    static ProductUpsertRequest Item(string title, string? brand, string category, params UnitInput[] units) =>
        new(ProductKindDto.Goods, title, null, null, null, brand, null, category, null, false, null, "active", null, units);

    [Fact]
    public async Task Products_are_added_with_units_barcodes_and_prices_found_by_each_filter_and_scan_and_edited()
    {
        var tapal = await host.PostAsync<ProductDetailDto>("products",
            Item("Tapal Danedar 95g", "Tapal", "Tea", Unit(null, "pc", 1, 120, "8961000000013"), Unit(null, "ctn", 24, 2800, "8961000000020")));
        // The `with` expression lets the base unit be sold in fractions and sets a reorder level
        // of 5. With no stock received, that level makes the product show up under `stock=low`.
        var sugar = await host.PostAsync<ProductDetailDto>("products", Item("Sugar loose", null, "Grocery", Unit(null, "kg", 1, 150)) with
            { AllowFractionalBase = true, ReorderLevel = 5 });
        Assert.Equal(("active", 2), (tapal.Status, tapal.Units.Count));
        Assert.Equal((422, "validation.failed"), await Refused(host.Api, "POST", "products", Item("", "Tapal", "Tea", Unit(null, "pc", 1, 100))));
        // This barcode differs from the valid one above only in its last digit, and the store
        // refuses it as `barcode.check_digit`.
        Assert.Equal((422, "barcode.check_digit"), await Refused(host.Api, "POST", "products", Item("Bad", null, "Tea", Unit(null, "pc", 1, 100, "8961000000014"))));
        // the shop allows a barcode on two items by default: the scan then offers both
        var twin = await host.PostAsync<ProductDetailDto>("products", Item("Tapal twin", "Tapal", "Tea", Unit(null, "pc", 1, 100, "8961000000013")));
        Assert.Equal(2, (await host.GetAsync<ScanResultDto>("scan/8961000000013")).Matches.Count);
        // The carton barcode resolves to the carton unit, `Units[1]`, not to the product as a
        // whole.
        Assert.Equal(tapal.Units[1].Id, Assert.Single((await host.GetAsync<ScanResultDto>("scan/8961000000020")).Matches).UnitId);

        // Titles are sorted so the assertions do not depend on the order the server returns.
        async Task<string[]> Find(string query) =>
            [.. (await host.GetAsync<Paged<ProductSummaryDto>>("products?" + query)).Items.Select(p => p.Title).Order()];
        Assert.Equal(["Tapal Danedar 95g"], await Find("q=danedar"));
        Assert.Equal(["Tapal Danedar 95g", "Tapal twin"], await Find($"brandId={tapal.BrandId}&category=Tea&kind=goods&status=active"));
        Assert.Equal(["Sugar loose"], await Find("loose=true&stock=low"));
        // The first place in the filter choices is used as the shop location.
        var shop = (await host.GetAsync<ProductFilterChoicesDto>("products/filters")).Places[0].Id;
        // Neither tea product has received stock, so both appear as out of stock at the shop.
        Assert.Equal(["Tapal Danedar 95g", "Tapal twin"], await Find($"q=tapal&stock=out&locationId={shop}"));
        Assert.Equal((422, "validation.failed"), await Refused(host.Api, "GET", "products?kind=bogus"));
        Assert.Contains("Grocery", await host.GetAsync<List<string>>("categories"));
        Assert.Contains(tapal.BrandId, (await host.GetAsync<List<BrandDto>>("brands")).Select(b => (Guid?)b.Id));
        // The history for a product never moved is an empty `items` array, read without a DTO.
        Assert.Empty((await host.GetAsync<JsonElement>($"products/{sugar.Id}/history")).GetProperty("items").EnumerateArray());

        // Existing unit ids keep both units, and `ExpectedVersion` is the version from creation.
        // The piece unit gains a second barcode and a new price.
        var edited = await host.PutAsync<ProductDetailDto>($"products/{tapal.Id}", Item("Tapal Danedar", "Tapal", "Tea",
            Unit(tapal.Units[0].Id, "pc", 1, 125, "8961000000013", "8961000000044"), Unit(tapal.Units[1].Id, "ctn", 24, 2900, "8961000000020")) with { ExpectedVersion = tapal.Version });
        Assert.Equal((125m, 2), (edited.Units[0].RetailPrice!.Value, edited.Units[0].Barcodes.Count));
        // Removing a barcode needs the version returned by the edit, not the creation version,
        // plus a reason.
        var removed = await host.PostAsync<ProductDetailDto>($"products/{tapal.Id}/barcodes/remove",
            new RemoveBarcodeRequest("8961000000044", tapal.Units[0].Id, edited.Version, "misprint"));
        Assert.Equal(["8961000000013"], removed.Units[0].Barcodes);

        var rules = await host.GetAsync<BarcodeRulesDto>("settings/barcodes");
        // The barcode rules switch duplicate handling to `refuse`, using the version just read.
        await host.PutAsync<BarcodeRulesDto>("settings/barcodes", new SaveBarcodeRulesRequest("IT", 6, "sku", null, "refuse", null, rules.Version));
        // Under the new rules, moving the carton barcode onto the twin product is refused as
        // `barcode.duplicate`.
        Assert.Equal((422, "barcode.duplicate"), await Refused(host.Api, "PUT", $"products/{twin.Id}", Item("Tapal twin", "Tapal", "Tea",
            Unit(twin.Units[0].Id, "pc", 1, 100, "8961000000020")) with { ExpectedVersion = twin.Version }));
    }

    [Fact]
    public async Task Quick_add_at_the_till_waits_for_review_and_takes_a_second_barcode()
    {
        // Every call gets a fresh request id but the same barcode; only the name and price vary.
        QuickAddItemRequest Milk(string name, decimal price) => new(Guid.NewGuid(), "8961000000068", name, null, price, "piece", "Dairy");
        // Quick add is off by default and refused with `quick_add.off`.
        Assert.Equal((422, "quick_add.off"), await Refused(host.Api, "POST", "catalog/quick-add", Milk("Nestle Milk", 90)));
        var mode = await host.GetAsync<QuickAddSettingsDto>("settings/quick-add");
        // Once the mode is saved as `cashiers`, the owner's quick add below goes through.
        await host.PutAsync<QuickAddSettingsDto>("settings/quick-add", new SaveQuickAddSettingsRequest("cashiers", mode.Version));
        // A price of 0 is refused.
        Assert.Equal((422, "validation.failed"), await Refused(host.Api, "POST", "catalog/quick-add", Milk("Nestle Milk", 0)));
        var milk = await host.PostAsync<ProductDetailDto>("catalog/quick-add", Milk("Nestle Milk", 90));
        async Task<IEnumerable<Guid>> ToReview() => (await host.GetAsync<Paged<ProductSummaryDto>>("products?review=true")).Items.Select(p => p.Id);
        // A quick-added product waits in the review list (`review=true`).
        Assert.Contains(milk.Id, await ToReview());

        // Adds a second barcode to the quick-added product's unit, passing the product's current
        // version.
        var more = await host.PostAsync<ProductDetailDto>("catalog/quick-add/barcode",
            new QuickAddBarcodeRequest(Guid.NewGuid(), "12345670", milk.Id, milk.Units[0].Id, null, milk.Version));
        Assert.Contains("12345670", more.Units[0].Barcodes);
        await host.PostAsync<ProductDetailDto>($"products/{milk.Id}/reviewed", new { });
        // Marking the product reviewed takes it off the review list.
        Assert.DoesNotContain(milk.Id, await ToReview());
    }

    [Fact]
    public async Task Price_lists_quantity_breaks_promotions_and_contract_prices_are_saved_and_checked()
    {
        var tea = await host.PostAsync<ProductDetailDto>("products", Item("Lipton 95g", "Lipton", "Tea", Unit(null, "pc", 1, 130), Unit(null, "ctn", 24, 3000)));
        var rice = await host.PostAsync<ProductDetailDto>("products", Item("Basmati 1kg", "Guard", "Rice", Unit(null, "pc", 1, 400)));
        var (pc, ctn) = (tea.Units[0].Id, tea.Units[1].Id);
        // "Today" is taken from the UTC date, and the price list and promotions below start on it.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);

        // The list has two item prices plus one category entry for Rice. `Items` counts only the
        // two item prices.
        var list = await host.PostAsync<PriceListDto>("price-lists", new SavePriceListRequest("Wholesale A", today, null, true, "",
            [new(tea.Id, pc, 120), new(rice.Id, rice.Units[0].Id, 380)], [new(null, "Rice", 5)], null));
        Assert.Equal(2, list.Items.Count);
        Assert.Equal((422, "validation.failed"), await Refused(host.Api, "POST", "price-lists", new SavePriceListRequest("", today, null, true, "", [], [], null)));
        // The update replaces the items: only the tea piece price, now 118, remains, and the list
        // is renamed.
        var updated = await host.PutAsync<PriceListDto>($"price-lists/{list.Id}", new SavePriceListRequest("Wholesale A1", today, null, true, "", [new(tea.Id, pc, 118)], [], list.Version));
        Assert.Equal(118m, Assert.Single(updated.Items).Price);
        Assert.Equal("Wholesale A1", (await host.GetAsync<List<PriceListSummaryDto>>("price-lists")).Single(l => l.Id == list.Id).Name);
        // The tea product reports exactly one price list, the one created above.
        Assert.Equal(list.Id, Assert.Single(await host.GetAsync<List<ProductPriceListDto>>($"products/{tea.Id}/price-lists")).PriceListId);

        // The response order is not relied on, so the minimum quantities are sorted before
        // comparing.
        var breaks = await host.PutAsync<List<QuantityBreakDto>>($"products/{tea.Id}/quantity-breaks", new SaveQuantityBreaksRequest([new(pc, 6, 125), new(pc, 12, 120)]));
        Assert.Equal([6m, 12m], breaks.Select(b => b.MinQty).Order());
        // A break with a minimum quantity of 0 is refused as `quantity_break.bad_qty`.
        Assert.Equal((422, "quantity_break.bad_qty"), await Refused(host.Api, "PUT", $"products/{tea.Id}/quantity-breaks", new SaveQuantityBreaksRequest([new(pc, 0, 125)])));
        // The refused save leaves the two earlier breaks in place.
        Assert.Equal(2, (await host.GetAsync<List<QuantityBreakDto>>($"quantity-breaks?productId={tea.Id}")).Count);

        var promo = await host.PostAsync<PromotionDto>("promotions", new SavePromotionRequest("Tea week", "brand", tea.BrandId, null, [], 10, today, today.AddDays(7), false, null));
        await host.PostAsync<PromotionDto>("promotions", new SavePromotionRequest("Picks", "products", null, null, [tea.Id, rice.Id], 5, today, today.AddDays(3), false, null));
        // A 0% discount is refused as `pricing.bad_percent`.
        Assert.Equal((422, "pricing.bad_percent"), await Refused(host.Api, "POST", "promotions", new SavePromotionRequest("Bad", "category", null, "Tea", [], 0, today, today, false, null)));
        // The update passes `promo.Version` from creation and raises the discount to 12%.
        Assert.Equal(12m, (await host.PutAsync<PromotionDto>($"promotions/{promo.Id}", new SavePromotionRequest("Tea week", "brand", tea.BrandId, null, [], 12, today, today.AddDays(7), false, promo.Version))).DiscountPercent);
        Assert.Equal("ended", (await host.PostAsync<PromotionDto>($"promotions/{promo.Id}/end", new EndPromotionRequest("stock ran out"))).Status);
        // After the promotion ends, an edit with a version two past the one first returned is
        // refused as `promotion.ended`.
        Assert.Equal((422, "promotion.ended"), await Refused(host.Api, "PUT", $"promotions/{promo.Id}", new SavePromotionRequest("Tea week", "brand", tea.BrandId, null, [], 12, today, today.AddDays(7), false, promo.Version + 2)));
        // The ended promotion no longer appears; only the products promotion is listed.
        Assert.Equal(["Picks"], (await host.GetAsync<List<PromotionDto>>("promotions")).Select(p => p.Name));

        var bilal = await host.PostAsync<CustomerDto>("customers", new CustomerUpsertRequest("Bilal Stores", "03211234567", null, "retail", PriceTierDto.Wholesale, 50000));
        // Saves contract prices for the new customer: one piece price and one carton price
        // starting today, with expected version 0.
        var prices = await host.PutAsync<ContractPriceListDto>($"customers/{bilal.Id}/contract-prices",
            new SaveContractPricesRequest([new(tea.Id, pc, 115, null, null), new(tea.Id, ctn, 2700, today, null)], 0));
        Assert.Equal(2, prices.Items.Count);
        // A contract price of 0 is refused, and the reread shows the two saved prices were kept.
        Assert.Equal((422, "contract_price.bad_price"), await Refused(host.Api, "PUT", $"customers/{bilal.Id}/contract-prices",
            new SaveContractPricesRequest([new(tea.Id, pc, 0, null, null)], prices.Version)));
        Assert.Equal(2, (await host.GetAsync<ContractPriceListDto>($"customers/{bilal.Id}/contract-prices")).Items.Count);
    }

    /// <summary>
    /// Sends any method with an optional JSON body and returns the response without checking its
    /// status. The body is serialized by its runtime type with `ApiJson.Options`, so anonymous
    /// objects and records go out by their actual shape. A null body sends no content.
    /// </summary>
    static async Task<HttpResponseMessage> Raw(HttpClient c, string method, string path, object? body)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), path);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options);
        return await c.SendAsync(request);
    }

    /// <summary>
    /// Throws through `EnsureSuccessStatusCode` on any non-success status, which fails the calling
    /// test. It is internal so `FreshStore` can reuse it.
    /// </summary>
    internal static async Task Send(HttpClient c, string method, string path, object? body = null) =>
        (await Raw(c, method, path, body)).EnsureSuccessStatusCode();

    /// <summary>
    /// Reads the success body as `T`; the `!` assumes the server always returns a body.
    /// </summary>
    internal static async Task<T> Send<T>(HttpClient c, string method, string path, object? body = null) =>
        (await (await Raw(c, method, path, body)).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>(ApiJson.Options))!;

    /// <summary>
    /// Does not itself check that the call failed; `RefusalAsync` turns the response into its
    /// status and error code.
    /// </summary>
    static async Task<(int Status, string? Code)> Refused(HttpClient c, string method, string path, object? body = null) =>
        await StoreHostFixture.RefusalAsync(await Raw(c, method, path, body));

    [Fact]
    public async Task Each_later_pin_lockout_lasts_twice_as_long()
    {
        // A shifted clock is needed so that lockouts can expire without the test waiting real
        // minutes.
        var clock = new LaterClock();
        await using var fresh = new FreshStore();
        // `WithWebHostBuilder` makes a second factory on the same settings, with `IClock`
        // replaced. Every request below goes through `store`; `fresh` only supplies the
        // configuration and cleans up the directory.
        await using var store = fresh.WithWebHostBuilder(b => b.ConfigureServices(s => s.AddSingleton<PriveLio.Domain.Common.IClock>(clock)));
        async Task<(HttpClient Client, Guid Id)> SignIn(string user, string password)
        {
            // Each sign-in gets its own client, so the owner's and the cashier's tokens never mix.
            var c = store.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://127.0.0.1/api/v1/") });
            var login = await Send<LoginResponse>(c, "POST", "auth/login", new LoginRequest(user, password, "tests"));
            c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
            return (c, login.Staff.Id);
        }
        await Send(store.CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri("http://127.0.0.1/api/v1/") }), "POST", "setup",
            new SetupRequest("Chaudhry Traders", "Main", "MAIN", "Saddar", "0300", "Counter 1", "owner", "Owner", StoreHostFixture.OwnerPassword));
        var (owner, ownerId) = await SignIn("owner", StoreHostFixture.OwnerPassword);
        // The owner's PIN is set so that approvals naming the owner are checked against it.
        await Send(owner, "PUT", "me/pin", new SetPinRequest(StoreHostFixture.OwnerPassword, "4826"));
        // Created with the trailing `false`, so the cashier can sign in at once.
        await Send(owner, "POST", "staff", new CreateStaffRequest("bilal.cash", "Bilal", "cashier", Pw, false));
        var (cashier, _) = await SignIn("bilal.cash", Pw);
        async Task<string> LockOut()
        {
            // Sends exactly `LockoutTries` approvals with the wrong PIN and returns the body of
            // the last response, which carries the lockout text.
            HttpResponseMessage r = null!;
            for (var i = 0; i < SignInPolicyDto.Default.LockoutTries; i++)
                r = await Raw(cashier, "POST", "approvals", new CreateApprovalRequest("catalog_quick_add", ["catalog.quick_add"], ownerId, "1111",
                    QuickAdd: new(Guid.NewGuid(), "8961000000099", "Rooh Afza 800ml", null, 450, "piece", "Beverages")));
            return await r.Content.ReadAsStringAsync();
        }
        // Trace with a lockout length M: the first lockout lasts M. The clock moves M+1 past it,
        // so the next lockout lasts 2M. It then moves a further 2M+1, and the third lasts 4M. If M
        // were 15, that would be 15, 30 and 60.
        var minutes = SignInPolicyDto.Default.LockoutMinutes;
        Assert.Contains($"locked for {minutes} minutes", await LockOut());
        clock.Ahead = TimeSpan.FromMinutes(minutes + 1);
        Assert.Contains($"locked for {2 * minutes} minutes", await LockOut());
        clock.Ahead += TimeSpan.FromMinutes(2 * minutes + 1);
        Assert.Contains($"locked for {4 * minutes} minutes", await LockOut());   // doubles, as the sign-in settings tell
    }

    sealed class LaterClock : PriveLio.Domain.Common.IClock
    {
        /// <summary>
        /// Added to the real UTC time; the test raises it between lockouts.
        /// </summary>
        public TimeSpan Ahead;
        public DateTime UtcNow => DateTime.UtcNow + Ahead;
        /// <summary>
        /// Date rules are delegated to `SystemClock` and work on the time they are given, so only
        /// `UtcNow` is shifted.
        /// </summary>
        public DateOnly BusinessDate(DateTime utc) => new PriveLio.Domain.Common.SystemClock().BusinessDate(utc);
        public DateOnly CalendarDate(DateTime utc) => new PriveLio.Domain.Common.SystemClock().CalendarDate(utc);
    }
}

/// <summary>
/// A StoreHost on its own new database (or on <c>databasePath</c>, so a second host starts on the first one's
/// file), not set up yet; with <c>lan</c> its LAN listener is on. A request with an <c>X-Test-Remote</c> header
/// arrives from that address, as a till on another PC does.
/// </summary>
public sealed class FreshStore(bool lan = false, string? databasePath = null) : WebApplicationFactory<Program>
{
    /// <summary>
    /// A temp directory is created only when no database path is given. A supplied path stays
    /// untouched, so a second host can start on the first host's file.
    /// </summary>
    readonly string? _dir = databasePath is null ? Directory.CreateTempSubdirectory("privelio-fresh-").FullName : null;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The database is `store.db` inside the temp directory, unless a path was given.
        builder.UseSetting("Store:DatabasePath", databasePath ?? Path.Combine(_dir!, "store.db"));
        builder.UseSetting("Logging:LogLevel:Default", "Warning");
        builder.UseSetting("Store:Lan:Enabled", lan ? "true" : "false");
        // Registered as a startup filter so the remote-address middleware is added before the
        // app's own pipeline.
        builder.ConfigureServices(s => s.AddSingleton<IStartupFilter>(new FromLan()));
    }

    sealed class FromLan : IStartupFilter
    {
        /// <summary>
        /// Adds the middleware first and then calls `next(app)`, so every middleware of the app
        /// sees the rewritten address.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((ctx, go) =>
            {
                // Requests without the header keep their real remote address. A header value that
                // is not an IP address makes `IPAddress.Parse` throw.
                if (ctx.Request.Headers.TryGetValue("X-Test-Remote", out var ip)) ctx.Connection.RemoteIpAddress = IPAddress.Parse(ip!);
                return go(ctx);
            });
            next(app);
        };
    }

    public override async ValueTask DisposeAsync()
    {
        // The host is stopped first. Pooled SQLite connections are then cleared so the database
        // file is released before the directory is deleted. An `IOException` is swallowed, which
        // can leave the directory behind.
        await base.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        if (_dir is not null) try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// `https` is used only for the till client in `PairTillAsync`; the owner's clients use `http`.
    /// </summary>
    public HttpClient Client(string scheme = "http") =>
        CreateClient(new WebApplicationFactoryClientOptions { BaseAddress = new Uri(scheme + "://127.0.0.1/api/v1/") });

    /// <summary>
    /// Posts setup with the given branch code and returns a client signed in as the owner. A store
    /// can be set up only once, so this is called once per `FreshStore`.
    /// </summary>
    public async Task<HttpClient> SetUpAsync(string branchCode)
    {
        await StoreHostTests.Send(Client(), "POST", "setup", new SetupRequest("Chaudhry Traders", "Main", branchCode, "Saddar", "0300",
            "Counter 1", "owner", "Owner", StoreHostFixture.OwnerPassword));
        return await SignInAsync();
    }

    /// <summary>
    /// Each call returns a new client with its own owner token.
    /// </summary>
    public async Task<HttpClient> SignInAsync()
    {
        var c = Client();
        var login = await StoreHostTests.Send<LoginResponse>(c, "POST", "auth/login", new LoginRequest("owner", StoreHostFixture.OwnerPassword, "tests"));
        c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
        return c;
    }

    /// <summary>A till at 192.168.1.20 pairs over HTTPS with a code the owner issues, as StoreApi.EnrollAsync does.</summary>
    public async Task<(HttpClient Till, Guid Device)> PairTillAsync(HttpClient owner)
    {
        // The owner issues a pairing code and reads the LAN certificate fingerprint that both
        // pairing proofs are bound to.
        var code = (await StoreHostTests.Send<TerminalPairingCodeDto>(owner, "POST", "terminals/pairing-codes", new { })).Code;
        var fingerprint = (await StoreHostTests.Send<TerminalsDto>(owner, "GET", "terminals")).Lan.Fingerprint!;
        var till = Client("https");
        // The header makes the till's requests arrive from a LAN address instead of loopback.
        till.DefaultRequestHeaders.Add("X-Test-Remote", "192.168.1.20");
        // Before enrolment the till is refused with 401, even on the store info route.
        Assert.Equal(401, (int)(await till.GetAsync("store")).StatusCode);
        // A made-up code with nonce `n0` is refused as `terminals.invalid_code`. The real attempt
        // below uses a different nonce, `n1`.
        var wrong = await till.PostAsJsonAsync("terminals/enroll", new EnrollTerminalRequest("PC-2", "n0", TerminalPairingProof.Client("AAAAA-BBBBB", fingerprint, "n0")), ApiJson.Options);
        Assert.Equal((422, "terminals.invalid_code"), await StoreHostFixture.RefusalAsync(wrong));
        var paired = await StoreHostTests.Send<EnrollTerminalResponse>(till, "POST", "terminals/enroll",
            new EnrollTerminalRequest("PC-2", "n1", TerminalPairingProof.Client(code, fingerprint, "n1")));
        // The server's proof is checked against one computed locally from the same code,
        // fingerprint, nonce and returned device id. This way the till also confirms the server.
        Assert.True(TerminalPairingProof.Matches(TerminalPairingProof.Server(code, fingerprint, "n1", paired.DeviceId), paired.ServerProof));
        // The device token is added to the till's default headers, so every later till request
        // carries it.
        till.DefaultRequestHeaders.Add(TerminalPairingProof.DeviceHeader, paired.DeviceToken);
        return (till, paired.DeviceId);
    }
}
