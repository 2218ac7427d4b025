/*
 * Drives the store's HTTP API end to end through one StoreHostFixture shared by every test in the
 * class, so all tests write to the same SQLite database and can see each other's rows. Send
 * serialises a body with ApiJson.Options and sends it through the fixture's owner-signed client
 * unless another client is passed. Ok asserts a success status and parses the reply, while No
 * hands the reply to StoreHostFixture.RefusalAsync for its status and error code. Each test posts
 * documents or settings, then reads back ledgers, reports, versions or refusals and checks
 * hand-worked totals. Where a test changes store-wide state such as the period lock, it restores
 * that state before returning.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using Xunit;

namespace PriveLio.Tests;

/// <summary>Jobs 19–23 and the Round 10c/13b routes through the running StoreHost, as the desktop's StoreApi calls them.</summary>
public sealed class MoneyAndSettingsJobsTests(StoreHostFixture host) : IClassFixture<StoreHostFixture>
{
    /// <summary>
    /// Serialises the body by its runtime type, so anonymous objects and JsonObject instances keep
    /// all their own properties. A null body sends no content, and the request goes through the
    /// fixture's owner client unless another client is given.
    /// </summary>
    async Task<HttpResponseMessage> Send(string method, string path, object? body, HttpClient? client = null)
    {
        var req = new HttpRequestMessage(new HttpMethod(method), path);
        if (body is not null) req.Content = JsonContent.Create(body, body.GetType(), options: ApiJson.Options);
        return await (client ?? host.Api).SendAsync(req);
    }

    /// <summary>
    /// Reads the body before asserting, so a failure message carries the method, path, status code
    /// and server text. An empty reply yields a default JsonElement whose ValueKind is Undefined,
    /// so callers must not read properties from it.
    /// </summary>
    async Task<JsonElement> Ok(string method, string path, object? body = null, HttpClient? client = null)
    {
        var r = await Send(method, path, body, client);
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{method} {path}: {(int)r.StatusCode} {text}");
        return text.Length > 0 ? JsonDocument.Parse(text).RootElement : default;
    }

    /// <summary>
    /// Does not itself assert failure; callers compare the returned status or error code, which is
    /// null when the reply is not a JSON object with an error.
    /// </summary>
    async Task<(int Status, string? Code)> No(string method, string path, object body, HttpClient? client = null) =>
        await StoreHostFixture.RefusalAsync(await Send(method, path, body, client));

    static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();
    /// <summary>
    /// Money and quantity fields arrive as JSON strings, so they are read with GetString and
    /// parsed; a field sent as a JSON number would throw here.
    /// </summary>
    static decimal Dec(JsonElement e, string name) => decimal.Parse(e.GetProperty(name).GetString()!);

    /// <summary>
    /// Takes the id of whichever counter the list returns first, and throws if the list is empty.
    /// </summary>
    async Task<Guid> CounterAsync() => (await Ok("GET", "counters"))[0].GetProperty("id").GetGuid();

    /// <summary>
    /// Creates a goods product with one unit priced at the given price and at five less, carrying
    /// one barcode and an optional reorder level. It returns the product reply with the id of its
    /// first unit, which stock adjustments need.
    /// </summary>
    async Task<(JsonElement Product, Guid Unit)> ProductAsync(string title, string barcode, decimal price, decimal? reorder = null)
    {
        var p = await Ok("POST", "products", new ProductUpsertRequest(ProductKindDto.Goods, title, null, null, null, "Tapal", null, "Grocery",
            null, false, null, "active", null, [new UnitInput(null, "PC", "Piece", 1, true, true, true, price, price - 5, [barcode])], ReorderLevel: reorder));
        return (p, p.GetProperty("units")[0].GetProperty("id").GetGuid());
    }

    [Fact]
    public async Task Job19_money_accounts_expenses_transfers_owner_cash_and_the_books_balance()
    {
        var counter = await CounterAsync();
        // Set two days before today by the UTC clock, so postings dated on it can later fall
        // inside a period lock that must end in the past.
        var yesterday = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-2);
        // A shift is opened only when the current-shift lookup answers 204 No Content. A shift
        // that another test left open on this counter is therefore reused instead of being refused
        // as shift.already_open.
        if ((await Send("GET", $"shifts/current?counterId={counter}", null)).StatusCode == System.Net.HttpStatusCode.NoContent)
            await Ok("POST", "shifts", new OpenShiftRequest(counter, 5000));

        // A blank account name is refused with 422 before any account is created.
        Assert.Equal(422, (await No("POST", "settings/money-accounts", new AddMoneyAccountRequest(MoneyAccountKindDto.Bank, "", "1"))).Status);
        // This bank account opens with 50000 dated on the lock date, and its code is used later to
        // read its ledger.
        var meezan = await Ok("POST", "settings/money-accounts", new AddMoneyAccountRequest(MoneyAccountKindDto.Bank, "Meezan Current", "0101-2345678",
            true, new MoneyOpeningInput(50000, yesterday)));
        var wallet = await Ok("POST", "settings/money-accounts", new AddMoneyAccountRequest(MoneyAccountKindDto.EasyPaisa, "Shop EasyPaisa", "03001112222"));
        // The update carries the version from the add reply for the concurrency check. Its reply
        // replaces the wallet element, so later ids and versions come from the saved row.
        wallet = await Ok("PUT", $"settings/money-accounts/{Id(wallet)}", new UpdateMoneyAccountRequest("Shop wallet", "03001112222", true, wallet.GetProperty("version").GetInt32()));
        Assert.Equal("Shop wallet", wallet.GetProperty("name").GetString());
        await Ok("POST", $"settings/money-accounts/{Id(wallet)}/opening-balance", new PostMoneyOpeningRequest(Guid.NewGuid(), 2000, yesterday, null));
        // Once an opening balance is posted, a second one on the same account is refused with
        // money_account.has_postings.
        Assert.Equal("money_account.has_postings", (await No("POST", $"settings/money-accounts/{Id(wallet)}/opening-balance",
            new PostMoneyOpeningRequest(Guid.NewGuid(), 2500, yesterday, null))).Code);
        Assert.Contains((await Ok("GET", "money-accounts")).EnumerateArray(), a => Id(a) == Id(meezan));

        var tea = await Ok("POST", "settings/expense-categories", new AddExpenseCategoryRequest("Tea and snacks"));
        // Adding the same category name a second time is refused with 422.
        Assert.Equal(422, (await No("POST", "settings/expense-categories", new AddExpenseCategoryRequest("Tea and snacks"))).Status);
        // Categories are addressed by the code the server assigned, not by their name, both in the
        // update and in expense posts.
        var code = tea.GetProperty("code").GetString()!;
        await Ok("PUT", $"settings/expense-categories/{code}", new UpdateExpenseCategoryRequest("Tea and water", true, tea.GetProperty("version").GetInt32()));
        Assert.Contains((await Ok("GET", "expenses/categories")).EnumerateArray(), c => c.GetProperty("name").GetString() == "Tea and water");

        // The 350 expense goes through the counter's drawer, and the 25000 rent is a bank transfer
        // out of the 50000 account. A zero amount is refused with payment.not_positive.
        var cashTea = await Ok("POST", "expenses", new PostExpenseRequest(Guid.NewGuid(), code, 350, TenderDto.Cash, counter, "Tea boy", null, null));
        await Ok("POST", "expenses", new PostExpenseRequest(Guid.NewGuid(), "rent", 25000, TenderDto.BankTransfer, null, "Landlord", "CHQ-11", null, MoneyAccountId: Id(meezan)));
        Assert.Equal("payment.not_positive", (await No("POST", "expenses", new PostExpenseRequest(Guid.NewGuid(), "rent", 0, TenderDto.Cash, counter, null, null, null))).Code);
        // Voiding the cash expense returns it with status voided. Because it was paid in cash
        // through the counter, it never touched the bank account's balance.
        Assert.Equal("voided", (await Ok("POST", $"expenses/{Id(cashTea)}/void", new VoidDocumentRequest(Guid.NewGuid(), "entered twice", counter))).GetProperty("status").GetString());

        // 1000 moves from the counter's drawer into the bank account, then 700 moves from the bank
        // account to the wallet. A transfer whose source and target are the same account is
        // refused with 422.
        await Ok("POST", "cash-transfers", new PostCashTransferRequest(Guid.NewGuid(), "deposit", 1000, counter, "slip 4", null, Id(meezan), null));
        await Ok("POST", "cash-transfers", new PostCashTransferRequest(Guid.NewGuid(), "transfer", 700, null, null, null, Id(meezan), Id(wallet)));
        Assert.Equal(422, (await No("POST", "cash-transfers", new PostCashTransferRequest(Guid.NewGuid(), "transfer", 7, null, null, null, Id(wallet), Id(wallet)))).Status);
        // The 800 drawing is taken from the counter and later voided, while the 10000 capital goes
        // into the bank account.
        var drawing = await Ok("POST", "owner-cash", new PostOwnerCashRequest(Guid.NewGuid(), "drawing", 800, counter, null, null, "home"));
        await Ok("POST", "owner-cash", new PostOwnerCashRequest(Guid.NewGuid(), "capital", 10000, null, Id(meezan), null, null));
        await Ok("POST", $"owner-cash/{Id(drawing)}/void", new VoidDocumentRequest(Guid.NewGuid(), "wrong amount", counter));
        // Only these two owner-cash documents are posted in this class, so the count of two
        // includes the voided drawing.
        Assert.Equal(2, (await Ok("GET", "cash-movements?kind=owner")).GetArrayLength());

        // Meezan: 50000 opening − 25000 rent + 1000 deposit − 700 moved + 10000 capital.
        var ledger = await Ok("GET", $"accounting/accounts/{meezan.GetProperty("code").GetString()}/ledger");
        // Expenses, drawings and voids paid through the counter stay out of this ledger, so only
        // the five bank-side postings sum to the closing balance.
        Assert.Equal(35300m, Dec(ledger, "closingBalance"));
        // Both the trial balance and the balance sheet must report isBalanced after every posting
        // and void above.
        Assert.True((await Ok("GET", "accounting/trial-balance")).GetProperty("isBalanced").GetBoolean());
        Assert.True((await Ok("GET", "accounting/balance-sheet")).GetProperty("isBalanced").GetBoolean());
        // The renamed expense category shows in the chart of accounts under its new name.
        Assert.Contains((await Ok("GET", "accounting/accounts")).GetProperty("accounts").EnumerateArray(), a => a.GetProperty("name").GetString() == "Tea and water");
        // The assertion reads total, the count across all pages, not the five rows of this page.
        Assert.True((await Ok("GET", "accounting/journal?pageSize=5")).GetProperty("total").GetInt32() >= 8);

        // Locking through the lock date echoes that date back in yyyy-MM-dd form as closedThrough.
        Assert.Equal(yesterday.ToString("yyyy-MM-dd"), (await Ok("POST", "accounting/period-lock", new PeriodLockRequest(yesterday, "books closed"))).GetProperty("closedThrough").GetString());
        // The lock date plus nine days is seven days after today, so that lock is refused with
        // period.not_past.
        Assert.Equal("period.not_past", (await No("POST", "accounting/period-lock", new PeriodLockRequest(yesterday.AddDays(9), "ahead"))).Code);
        // A fresh account has no postings, so its opening balance dated one day before the lock
        // date can only be refused as period.locked.
        var late = await Ok("POST", "settings/money-accounts", new AddMoneyAccountRequest(MoneyAccountKindDto.JazzCash, "JazzCash Ali", "03009998888"));
        Assert.Equal("period.locked", (await No("POST", $"settings/money-accounts/{Id(late)}/opening-balance", new PostMoneyOpeningRequest(Guid.NewGuid(), 10, yesterday.AddDays(-1), null))).Code);
        Assert.Equal(yesterday.ToString("yyyy-MM-dd"), (await Ok("GET", "accounting/period-lock")).GetProperty("closedThrough").GetString());
        // A null date reopens the books, so later tests on the shared database, such as those
        // posting 75-day-old opening balances, can still post.
        await Ok("POST", "accounting/period-lock", new PeriodLockRequest(null, "reopened"));
    }

    [Fact]
    public async Task Job20_a_shift_opens_once_per_counter_reports_and_closes_with_its_variance()
    {
        // A new counter starts with no shift, so the open below cannot collide with a shift left
        // by another test.
        var counter = Id(await Ok("POST", "counters", new AddCounterRequest("Counter 2")));
        // An opening float with three decimal places, 10.005, is refused with 422.
        Assert.Equal(422, (await No("POST", "shifts", new OpenShiftRequest(counter, 10.005m))).Status);
        var shift = await Ok("POST", "shifts", new OpenShiftRequest(counter, 3000));
        // A second open on the same counter while the first is still open is refused with
        // shift.already_open.
        Assert.Equal("shift.already_open", (await No("POST", "shifts", new OpenShiftRequest(counter, 3000))).Code);
        Assert.Equal(Id(shift), Id(await Ok("GET", $"shifts/current?counterId={counter}")));
        Assert.Equal("open", (await Ok("GET", $"shifts/{Id(shift)}")).GetProperty("status").GetString());
        Assert.Equal("Counter 2", (await Ok("GET", $"shifts/{Id(shift)}/report")).GetProperty("counterName").GetString());

        // The denominations count 2×1000 + 1×500 + 9×50 = 2950. With an opening float of 3000 and
        // no sales, the variance is 2950 − 3000 = −50.
        var closed = await Ok("POST", $"shifts/{Id(shift)}/close", new CloseShiftRequest(2950, new Dictionary<string, int> { ["1000"] = 2, ["500"] = 1, ["50"] = 9 }, "short"));
        Assert.Equal(("closed", -50m), (closed.GetProperty("status").GetString(), Dec(closed, "variance")));
        // Closing an already closed shift is refused with shift.already_closed, and afterwards the
        // counter has no current shift, so the lookup answers 204.
        Assert.Equal("shift.already_closed", (await No("POST", $"shifts/{Id(shift)}/close", new CloseShiftRequest(2950, null, null))).Code);
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await Send("GET", $"shifts/current?counterId={counter}", null)).StatusCode);
        // The closed shift is found by filtering the shift list on this counter and the closed
        // status.
        Assert.Contains((await Ok("GET", $"shifts?counterId={counter}&status=closed")).GetProperty("items").EnumerateArray(), s => Id(s) == Id(shift));
    }

    [Fact]
    public async Task Job21_the_reports_read_opening_stock_expenses_and_opening_balances()
    {
        // Today is taken from the date in the server's daily-sales report, so every date window
        // below matches the server's own day.
        var today = DateOnly.Parse((await Ok("GET", "reports/daily-sales")).GetProperty("date").GetString()!);
        var (tea, teaUnit) = await ProductAsync("Tea 200g", "8961000000013", 250);
        var (sugar, sugarUnit) = await ProductAsync("Sugar 1kg", "8961000000020", 160, 50);
        // Opening stock is 40 of tea at 200 and 25 of sugar at 130.
        await Ok("POST", "stock/adjustments", new PostStockAdjustmentRequest(Guid.NewGuid(), AdjustmentKindDto.Opening,
            [new(Id(tea), teaUnit, 40, 200), new(Id(sugar), sugarUnit, 25, 130)], "opening stock"));
        var customer = await Ok("POST", "customers", new CustomerUpsertRequest("Ahmed Raza", "03211234567", null, "regular", PriceTierDto.Retail, 100000));
        // The opening balance is dated 75 days back, which places it in the 61-to-90-day aging
        // bucket.
        await Ok("POST", "opening-balances", new PostOpeningBalanceRequest(Guid.NewGuid(), PartyTypeDto.Customer, Id(customer), 12000, today.AddDays(-75), null));
        // Takes the first money account of kind bank in the list and pays a 4200 utilities expense
        // from it.
        var bank = (await Ok("GET", "money-accounts")).EnumerateArray().First(a => a.GetProperty("kind").GetString() == "bank");
        await Ok("POST", "expenses", new PostExpenseRequest(Guid.NewGuid(), "utilities", 4200, TenderDto.BankTransfer, null, "K-Electric", null, null, MoneyAccountId: Id(bank)));

        // The report window runs from 100 days before today through today, so it takes in both the
        // 75-day-old balance and today's postings.
        var q = $"from={today.AddDays(-100):yyyy-MM-dd}&to={today:yyyy-MM-dd}";
        Assert.Contains((await Ok("GET", $"reports/profit-loss?{q}")).GetProperty("expenses").EnumerateArray(), e => Dec(e, "amount") == 4200m);
        // 40×200 + 25×130 = 8000 + 3250 = 11250.
        Assert.Equal(11250m, Dec(await Ok("GET", "reports/stock-valuation"), "totalValue"));
        Assert.Equal(12000m, Dec(await Ok("GET", "reports/aging"), "days61To90"));
        var low = await Ok("GET", "reports/low-stock");
        // Sugar has 25 on hand against a reorder level of 50, so it is the single row below level;
        // tea was given no reorder level.
        Assert.Equal((1, Id(sugar)), (low.GetProperty("belowLevel").GetInt32(), low.GetProperty("rows")[0].GetProperty("productId").GetGuid()));
        // Neither new product has been sold, so both count as never sold.
        Assert.Equal(2, (await Ok("GET", "reports/slow-moving")).GetProperty("neverSold").GetInt32());
        // Decreasing sugar by 5 as damaged is recorded as out, not as sold.
        await Ok("POST", "stock/adjustments", new PostStockAdjustmentRequest(Guid.NewGuid(), AdjustmentKindDto.Decrease, [new(Id(sugar), sugarUnit, 5, null)], "damaged"));
        var inOut = (await Ok("GET", $"reports/stock-in-out?{q}")).GetProperty("rows").EnumerateArray().Single(r => r.GetProperty("productId").GetGuid() == Id(sugar));
        // Within the window sugar opens at 0, takes 25 in from opening stock and 5 out, sells
        // none, and closes at 0 + 25 − 5 − 0 = 20.
        Assert.Equal((0m, 25m, 5m, 0m, 20m), (Dec(inOut, "opening"), Dec(inOut, "in"), Dec(inOut, "out"), Dec(inOut, "sold"), Dec(inOut, "closing")));
        // A window that ends yesterday holds none of today's movements, so it has no rows.
        Assert.Empty((await Ok("GET", $"reports/stock-in-out?from={today.AddDays(-9):yyyy-MM-dd}&to={today.AddDays(-1):yyyy-MM-dd}")).GetProperty("rows").EnumerateArray());
        // These reports are checked only for a success status over the window.
        foreach (var path in new[] { "brands", "sales-by-title", "sales-by-tender", "sales-by-day", "purchases-by-supplier", "missed-sales",
                     "purchases-by-title", "sales-by-cashier", "discounts" })
            await Ok("GET", $"reports/{path}?{q}");
        // These reports are called without a date range.
        foreach (var path in new[] { "advances", "near-expiry", "daily-sales" })
            await Ok("GET", $"reports/{path}");
        // The PDF route must answer with bytes that begin with the %PDF file signature.
        var pdf = await host.Api.GetByteArrayAsync("reports/daily-sales.pdf");
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        // Profit and loss without from and to is refused with 400 and request.invalid.
        Assert.Equal((400, "request.invalid"), await StoreHostFixture.RefusalAsync(await host.Api.GetAsync("reports/profit-loss")));
    }

    [Fact]
    public async Task Job22_dashboard_badges_audit_notifications_and_account()
    {
        // The opening of 7500 is given no date, and the dashboard still shows it as the account's
        // balance.
        var bank = await Ok("POST", "settings/money-accounts", new AddMoneyAccountRequest(MoneyAccountKindDto.Bank, "HBL Main", "1234-5678",
            true, new MoneyOpeningInput(7500, null)));
        var dashboard = await Ok("GET", "dashboard");
        Assert.Contains(dashboard.GetProperty("money").GetProperty("accounts").EnumerateArray(), a => a.GetProperty("name").GetString() == "HBL Main" && Dec(a, "balance") == 7500m);
        var steps = dashboard.GetProperty("checklist").EnumerateArray().Select(c => c.GetProperty("key").GetString()).ToList();
        // The setup checklist keys must come back in exactly this order.
        Assert.Equal(["items", "opening_stock", "khata", "staff", "printer"], steps);
        // The badges route is checked only for a success status.
        await Ok("GET", "dashboard/badges");

        var audit = await Ok("GET", "audit?action=money_account.add");
        Assert.Contains(audit.GetProperty("items").EnumerateArray(), a => a.GetProperty("entityId").GetGuid() == Id(bank));
        Assert.Contains((await Ok("GET", "audit/actions")).EnumerateArray(), a => a.GetProperty("action").GetString() == "store.setup");

        // The first notification listed must be unread. Marking its id read returns the list with
        // that one no longer unread.
        var first = (await Ok("GET", "notifications")).GetProperty("items")[0];
        Assert.True(first.GetProperty("unread").GetBoolean());
        var read = await Ok("POST", "notifications/read", new MarkNotificationsReadRequest([first.GetProperty("id").GetString()!]));
        Assert.False(read.GetProperty("items").EnumerateArray().Single(n => n.GetProperty("id").GetString() == first.GetProperty("id").GetString()).GetProperty("unread").GetBoolean());
        // Without activation the licence state is not_activated, and the account check call still
        // succeeds.
        Assert.Equal("not_activated", (await Ok("GET", "account")).GetProperty("licence").GetProperty("state").GetString());
        await Ok("POST", "account/check", new { });
    }

    [Fact]
    public async Task Job23_every_settings_section_reads_and_saves_and_a_bad_value_is_refused()
    {
        // Every section is read and written back unchanged, and each save must raise the version
        // by exactly one.
        string[] sections = ["business", "receipt", "labels", "preset", "payments", "sales", "walk-in", "price-mode", "bill-numbers", "cash", "khata",
            "statements", "alerts", "barcodes", "item-defaults", "expiry", "quick-add", "tax-prices", "buying", "purchase-numbers", "transfers",
            "business-day", "documents", "opening-hours", "scale-labels", "display"];
        foreach (var section in sections)
        {
            // What the page read, saved back under the version it read.
            var read = JsonNode.Parse(await host.Api.GetStringAsync("settings/" + section))!.AsObject();
            var version = read["version"]!.GetValue<int>();
            read["expectedVersion"] = version;
            // For example, a section read at version 3 is saved with expectedVersion 3 and must
            // answer with version 4.
            Assert.Equal(version + 1, (await Ok("PUT", "settings/" + section, read)).GetProperty("version").GetInt32());
        }
        // Quick-add and tax-prices saves are both logged under the products section. Duplicates
        // are removed and the actions sorted before the comparison, so repeated saves from other
        // tests do not change the result.
        Assert.Equal(["settings.quick_add", "settings.tax_prices"], (await Ok("GET", "settings/history?section=products")).GetProperty("items").EnumerateArray()
            .Select(h => h.GetProperty("action").GetString()).Where(a => a is "settings.quick_add" or "settings.tax_prices").Distinct().Order());
        // A save under a version that no longer matches is refused with 409. The 150 percent
        // discount below is sent under the current version, so its 422 comes from the value alone.
        Assert.Equal(409, (await No("PUT", "settings/sales", new { maxDiscountPercent = 5, expectedVersion = 1 })).Status);
        var sales = (await Ok("GET", "settings/sales")).GetProperty("version").GetInt32();
        Assert.Equal(422, (await No("PUT", "settings/sales", new { maxDiscountPercent = 150, expectedVersion = sales })).Status);
        await Ok("PUT", "settings/sales", new { maxDiscountPercent = 15, expectedVersion = sales });
        Assert.Contains((await Ok("GET", "settings/history?section=sales")).GetProperty("items").EnumerateArray(),
            h => h.GetProperty("changes").EnumerateArray().Any(c => c.GetProperty("new").GetString() == "15"));

        // With branch code MAIN and four digits, the first bill for counter C1 previews as
        // MAIN/C1/0001.
        var bills = await Ok("POST", "settings/bill-numbers/preview", new { billPattern = "{branch}/{counter}/{seq}", returnPattern = "{branch}-{counter}-R{seq}", digits = 4, scope = "counter", restart = "never", expectedVersion = 0 });
        Assert.Equal("MAIN/C1/0001", bills.GetProperty("next")[0].GetProperty("bill").GetString());
        // A bill pattern of {branch} alone, with no counter or sequence token, is refused with
        // 422.
        Assert.Equal(422, (await No("POST", "settings/bill-numbers/preview", new { billPattern = "{branch}", returnPattern = "{branch}-{counter}-R{seq}", digits = 4, scope = "counter", restart = "never", expectedVersion = 0 })).Status);
        // With five digits, the first purchase number previews as MAIN/P00001.
        var buys = await Ok("POST", "settings/purchase-numbers/preview", new { purchasePattern = "{branch}/P{seq}", returnPattern = "{branch}-PR{seq}", paymentPattern = "{branch}-PV{seq}", digits = 5, restart = "never", expectedVersion = 0 });
        Assert.Equal("MAIN/P00001", buys.GetProperty("next").GetProperty("purchase").GetString());

        // A 40×20 image with three bytes per pixel needs 2400 bytes, each set to 90.
        var pixels = new byte[40 * 20 * 3];
        Array.Fill(pixels, (byte)90);
        var receipt = JsonNode.Parse(await host.Api.GetStringAsync("settings/receipt"))!.AsObject();
        receipt["expectedVersion"] = receipt["version"]!.GetValue<int>();
        // This base64 value is refused with 422, while the image encoded below is accepted.
        receipt["logoPng"] = "bm90IGEgcG5n";
        Assert.Equal(422, (await No("PUT", "settings/receipt", receipt)).Status);
        receipt["logoPng"] = Convert.ToBase64String(Png.Encode(new RgbImage(40, 20, pixels)));
        receipt["showLogo"] = true;
        await Ok("PUT", "settings/receipt", receipt);
        // The stored logo reports the 40-pixel width it was encoded with.
        Assert.Equal(40, (await Ok("GET", "receipt-logo")).GetProperty("widthPx").GetInt32());

        // The store is not paired, so asking to keep the sales section as its own is refused with
        // settings_link.not_shared.
        Assert.False((await Ok("GET", "settings/inheritance")).GetProperty("paired").GetBoolean());
        Assert.Equal("settings_link.not_shared", (await No("POST", "settings/inheritance/sales/own", new { })).Code);
    }

    [Fact]
    public async Task Customer_groups_late_charges_and_sms_reminders_through_SendPK()
    {
        // Two groups are saved, and a name of only a space is refused with 422; the update passes
        // the version from the save reply.
        var group = await Ok("POST", "settings/customer-groups", new SaveCustomerGroupRequest("Shopkeepers", 50000, 30, true));
        await Ok("POST", "settings/customer-groups", new SaveCustomerGroupRequest("Hotels", 90000, 15, true));
        Assert.Equal(422, (await No("POST", "settings/customer-groups", new SaveCustomerGroupRequest(" ", null, null, true))).Status);
        await Ok("PUT", $"settings/customer-groups/{Id(group)}", new SaveCustomerGroupRequest("Shopkeepers", 60000, 30, true, group.GetProperty("version").GetInt32()));
        // Only this test creates customer groups, so exactly two are listed.
        Assert.Equal(2, (await Ok("GET", "customer-groups")).GetProperty("groups").GetArrayLength());
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var ali = await Ok("POST", "customers", new CustomerUpsertRequest("Ali Hassan", "03211234567", null, "regular", PriceTierDto.Retail, 100000, GroupId: Id(group)));
        var sana = await Ok("POST", "customers", new CustomerUpsertRequest("Sana Kiryana", "03331234567", null, "regular", PriceTierDto.Retail, 100000));
        // Both opening balances are more than 30 days overdue, one dated 75 days back and the
        // other 40.
        await Ok("POST", "opening-balances", new PostOpeningBalanceRequest(Guid.NewGuid(), PartyTypeDto.Customer, Id(ali), 12000, today.AddDays(-75), null));
        await Ok("POST", "opening-balances", new PostOpeningBalanceRequest(Guid.NewGuid(), PartyTypeDto.Customer, Id(sana), 4000, today.AddDays(-40), null));

        // Late charges fall on khata sales only, which the licence gates here: the rules save, nothing is due.
        var rules = await Ok("GET", "settings/late-charges");
        await Ok("PUT", "settings/late-charges", new SaveLateChargeSettingsRequest(true, 30, "percent", 2, 30, 500, rules.GetProperty("version").GetInt32()));
        // The second save sends the version after the first save, so its 422 comes from the
        // negative percentage, not from a stale version.
        Assert.Equal(422, (await No("PUT", "settings/late-charges", new SaveLateChargeSettingsRequest(true, 30, "percent", -2, 30, null, rules.GetProperty("version").GetInt32() + 1))).Status);
        Assert.Equal(0, (await Ok("GET", "khata/late-charges/preview")).GetProperty("bills").GetInt32());
        // Posting late charges with an empty list is refused with 422, and voiding an unknown
        // late-charge id answers 404.
        Assert.Equal(422, (await No("POST", "khata/late-charges", new PostLateChargesRequest(Guid.NewGuid(), []))).Status);
        Assert.Empty((await Ok("GET", $"khata/late-charges?customerId={Id(ali)}")).GetProperty("items").EnumerateArray());
        Assert.Equal(404, (await No("POST", $"khata/late-charges/{Guid.NewGuid()}/void", new VoidDocumentRequest(Guid.NewGuid(), "waived"))).Status);

        // Starts a stub SMS gateway on port 0, so the system picks a free port, with account KEY-1
        // holding a balance of 5 and template 77.
        var sendPk = PriveLio.OutsideHosts.OutsideHost.Build("sendpk", ["--urls", "http://127.0.0.1:0", "--SendPk:Accounts:KEY-1=5",
            "--SendPk:Templates:77=Dear {name}, Rs {amount} is due at {shop}."])!;
        await sendPk.StartAsync();
        // The stub is disposed when the test ends, after the store host built on it has been
        // disposed.
        await using var stub = sendPk;
        // Derives a second host from the fixture with the gateway's base address pointed at the
        // stub. It still runs the fixture's own settings, so it opens the same database file.
        await using var store = host.WithWebHostBuilder(b => b.UseSetting("SendPk:BaseAddress", sendPk.Urls.First() + "/"));
        // Clients of the derived host carry no token, so the owner's bearer token is added by
        // hand.
        var api = store.CreateClient(new() { BaseAddress = new Uri("http://127.0.0.1/api/v1/") });
        api.DefaultRequestHeaders.Authorization = new("Bearer", host.Owner.Token);
        var sms = await Ok("GET", "settings/sms-reminders", client: api);
        // Reminders report not ready until the key, template and field names are saved.
        Assert.False(sms.GetProperty("ready").GetBoolean());
        Assert.True((await Ok("PUT", "settings/sms-reminders", new SaveSmsReminderSettingsRequest("KEY-1", false, "CHAUDHRY", "77", "name", "amount", "shop", null, 3,
            sms.GetProperty("version").GetInt32()), api)).GetProperty("ready").GetBoolean());
        // The balance message reports the stub's configured balance of 5.
        Assert.Equal("SendPK balance: 5", (await Ok("POST", "settings/sms-reminders/balance", new { }, api)).GetProperty("message").GetString());
        Assert.True((await Ok("POST", "settings/sms-reminders/test", new SendTestSmsRequest("0300-1234567"), api)).GetProperty("ok").GetBoolean());
        // A test number of only two digits is refused with 422.
        Assert.Equal(422, (await No("POST", "settings/sms-reminders/test", new SendTestSmsRequest("12"), api)).Status);
        var preview = await Ok("GET", "khata/reminders/preview?overdueDays=30", client: api);
        // Both customers, 75 and 40 days overdue, must be sendable in the 30-day preview.
        Assert.Equal(2, preview.GetProperty("customers").EnumerateArray().Count(c => c.GetProperty("canSend").GetBoolean() && c.GetProperty("customerId").GetGuid() is var id && (id == Id(ali) || id == Id(sana))));
        var queued = await Ok("POST", "khata/reminders", new SendSmsRemindersRequest(Guid.NewGuid(), [Id(ali), Id(sana)]), api);
        Assert.Equal(2, queued.GetProperty("queued").GetArrayLength());
        JsonElement log = default;
        // Polls every 200 ms, up to 50 times (about ten seconds), until every logged reminder is
        // sent; the Undefined check forces the first fetch.
        for (var i = 0; i < 50 && (log.ValueKind == JsonValueKind.Undefined || log.GetProperty("items").EnumerateArray().Any(x => x.GetProperty("status").GetString() != "sent")); i++)
        {
            await Task.Delay(200);
            log = await Ok("GET", "khata/reminders", client: api);
        }
        Assert.All(log.GetProperty("items").EnumerateArray(), x => Assert.Equal("sent", x.GetProperty("status").GetString()));
    }

    [Fact]
    public async Task Opening_stock_is_correctable_and_the_corrections_refuse_what_is_not_there()
    {
        var (rice, unit) = await ProductAsync("Basmati 5kg", "8961000000037", 1800);
        // Opening stock is 12 at a cost of 1500 with no movement since, so the correctable line
        // shows all 12 remaining and 12 on hand.
        var opening = await Ok("POST", "stock/adjustments", new PostStockAdjustmentRequest(Guid.NewGuid(), AdjustmentKindDto.Opening, [new(Id(rice), unit, 12, 1500)], "opening stock"));
        var line = (await Ok("GET", $"stock/adjustments/{Id(opening)}/correctable")).GetProperty("lines")[0];
        Assert.Equal((12m, 12m), (Dec(line, "remaining"), Dec(line, "onHand")));
        // Voiding an unknown supplier return and changing the supplier of an unknown purchase both
        // answer 404.
        Assert.Equal(404, (await No("POST", $"supplier-returns/{Guid.NewGuid()}/void", new VoidDocumentRequest(Guid.NewGuid(), "wrong supplier"))).Status);
        Assert.Equal(404, (await No("POST", $"purchases/{Guid.NewGuid()}/change-supplier", new ChangePurchaseSupplierRequest(Guid.NewGuid(), Guid.NewGuid(), "wrong supplier"))).Status);
    }

    [Fact]
    public async Task Settings_history_of_one_section_still_lists_the_other_sections_with_changes()
    {
        // Expiry and alerts are saved unchanged under their read version, so both sections get
        // history entries.
        foreach (var section in new[] { "expiry", "alerts" })
        {
            var read = JsonNode.Parse(await host.Api.GetStringAsync("settings/" + section))!.AsObject();
            read["expectedVersion"] = read["version"]!.GetValue<int>();
            await Ok("PUT", "settings/" + section, read);
        }
        // History is requested for the products section, yet its sections list must still include
        // alerts.
        var history = await Ok("GET", "settings/history?section=products");
        Assert.Contains("alerts", history.GetProperty("sections").EnumerateArray().Select(s => s.GetProperty("key").GetString()));
    }

    [Fact]
    public async Task A_logo_whose_palette_is_short_is_refused_as_unreadable()
    {
        // Builds a PNG chunk: a four-byte big-endian length with only the lowest byte set, so a
        // body must stay under 256 bytes, then the type, the body and four zero bytes in the
        // checksum position.
        static byte[] Chunk(string kind, byte[] body) =>
            [.. new byte[] { 0, 0, 0, (byte)body.Length }, .. System.Text.Encoding.ASCII.GetBytes(kind), .. body, 0, 0, 0, 0];
        using var idat = new MemoryStream();
        // The compressed data is written with leaveOpen, so the stream can still be read with
        // ToArray after the zlib writer is disposed and flushed.
        using (var z = new System.IO.Compression.ZLibStream(idat, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            z.Write([0, 5]);   // one pixel, colour 5 of a palette of one
        // The PNG signature, then a 1×1 header at bit depth 8 with colour type 3 (palette), a
        // palette of a single three-byte entry, the image data and the end chunk.
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, .. Chunk("IHDR", [0, 0, 0, 1, 0, 0, 0, 1, 8, 3, 0, 0, 0]),
            .. Chunk("PLTE", [200, 0, 0]), .. Chunk("IDAT", idat.ToArray()), .. Chunk("IEND", [])];
        var receipt = JsonNode.Parse(await host.Api.GetStringAsync("settings/receipt"))!.AsObject();
        receipt["expectedVersion"] = receipt["version"]!.GetValue<int>();
        receipt["logoPng"] = Convert.ToBase64String(png);
        // Index 5 points past the one palette entry, so the logo is refused with 422 and
        // validation.failed.
        Assert.Equal((422, "validation.failed"), await No("PUT", "settings/receipt", receipt));
    }

    [Fact]
    public async Task Cash_posted_through_no_drawer_keeps_its_tile_on_the_accounts_page()
    {
        // A new counter's shift opens with 1000 and closes with 1100 counted, which is 100 over.
        var counter = Id(await Ok("POST", "counters", new AddCounterRequest("Counter 7")));
        var shift = await Ok("POST", "shifts", new OpenShiftRequest(counter, 1000));
        await Ok("POST", $"shifts/{Id(shift)}/close", new CloseShiftRequest(1100, null, "over"));
        var drawers = (await Ok("GET", "accounting/accounts")).GetProperty("drawers").EnumerateArray().ToList();
        // The last drawer entry on the accounts page must carry the code "-".
        Assert.Equal("-", drawers[^1].GetProperty("code").GetString());
    }
}
