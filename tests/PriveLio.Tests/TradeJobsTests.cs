/*
 * Runs trade scenarios against one running store host, which xUnit's class fixture shares across
 * every test here, so each test sees whatever earlier tests left behind. Each test seeds its own
 * products and opening stock through StockedAsync. Where cash moves, it reuses counter C1 and
 * opens a shift only if none is open. Requests go through Post, Get and Refused, which serialize
 * with the API's JSON options, and Refused returns a failing call's refusal code for the test to
 * assert on. Checks therefore look for the test's own ids inside lists instead of expecting exact
 * lists.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Text.Json;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using Xunit;

namespace PriveLio.Tests;

/// <summary>Jobs 9–18 through the running StoreHost, in the desktop's request shapes. The store is never
/// activated: posting a sale or a purchase stops at the licence; stock comes in by an opening adjustment.</summary>
public sealed class TradeJobsTests(StoreHostFixture host) : IClassFixture<StoreHostFixture>
{
    /// <summary>
    /// A product and the id of the single unit it was created with.
    /// </summary>
    private sealed record Item(Guid Id, Guid Unit);

    /// <summary>
    /// Creates two new goods products on every call, so no two tests share product ids, then posts
    /// one opening adjustment: 40 of the first at 200 and 25 of the second at 130. Those costs
    /// drive the values checked later, for example 40 × 200 = 8000 in Job16. Returns both items and
    /// the adjustment's id.
    /// </summary>
    private async Task<(Item Tea, Item Sugar, Guid Opening)> StockedAsync()
    {
        async Task<Item> Add(string title, decimal price)
        {
            // The unit given is the only one, so p.Units[0] is that unit. Its two prices are price
            // and price minus 5, and the totals below use the first: 250 for tea and 160 for
            // sugar.
            var p = await host.PostAsync<ProductDetailDto>("products", new ProductUpsertRequest(ProductKindDto.Goods, title,
                null, null, null, "Acme", null, "Grocery", null, false, null, "active", null,
                [new UnitInput(null, "PC", "Piece", 1, true, true, true, price, price - 5, [])]));
            return new Item(p.Id, p.Units[0].Id);
        }
        var (tea, sugar) = (await Add("Tea 200g", 250), await Add("Sugar 1kg", 160));
        var opening = await Post("stock/adjustments", new PostStockAdjustmentRequest(Guid.NewGuid(), AdjustmentKindDto.Opening,
            [new(tea.Id, tea.Unit, 40, 200), new(sugar.Id, sugar.Unit, 25, 130)], "opening stock"));
        return (tea, sugar, Id(opening));
    }

    /// <summary>Counter 1, with a shift open on it (cash through the till needs one).</summary>
    private async Task<Guid> CounterAsync()
    {
        // Finds counter C1 by its code. On the shared host a shift may already be open from an
        // earlier test, so a new shift, with 5000 as its amount argument, is opened only when none
        // is.
        var c = (await host.GetAsync<JsonElement>("counters")).EnumerateArray().First(c => c.GetProperty("code").GetString() == "C1");
        if (!c.GetProperty("hasOpenShift").GetBoolean()) await Post("shifts", new OpenShiftRequest(Id(c), 5000));
        return Id(c);
    }

    private async Task<JsonElement> Post(string path, object body)
    {
        // Serializes the body as its runtime type with the API's options. A non-success status
        // fails the test with the path and response text; otherwise the parsed reply is returned.
        var r = await host.Api.PostAsync(path, JsonContent.Create(body, body.GetType(), options: ApiJson.Options));
        Assert.True(r.IsSuccessStatusCode, $"{path}: {await r.Content.ReadAsStringAsync()}");
        return await r.Content.ReadFromJsonAsync<JsonElement>(ApiJson.Options);
    }
    private Task<JsonElement> Get(string path) => host.GetAsync<JsonElement>(path);
    private static Guid Id(JsonElement e) => e.GetProperty("id").GetGuid();
    /// <summary>
    /// Amounts come back as JSON strings and are parsed with the invariant culture; a numeric JSON
    /// value would make GetString throw.
    /// </summary>
    private static decimal D(JsonElement e, string p) => decimal.Parse(e.GetProperty(p).GetString()!, CultureInfo.InvariantCulture);
    private static string? S(JsonElement e, string p) => e.GetProperty(p).GetString();

    /// <summary>
    /// Sends a GET when no body is given and a POST otherwise, hands the response to the fixture's
    /// RefusalAsync, and returns only its Code.
    /// </summary>
    private async Task<string?> Refused(string path, object? body = null) =>
        (await StoreHostFixture.RefusalAsync(body is null ? await host.Api.GetAsync(path)
            : await host.Api.PostAsync(path, JsonContent.Create(body, body.GetType(), options: ApiJson.Options)))).Code;

    [Fact]
    public async Task Job9_a_sale_is_quoted_and_stops_at_the_licence_and_a_missed_sale_is_recorded()
    {
        var (tea, sugar, _) = await StockedAsync();
        var counter = await CounterAsync();
        SaleLineInput[] lines = [new(tea.Id, tea.Unit, 2), new(sugar.Id, sugar.Unit, 3)];
        // Quote: 2 tea × 250 + 3 sugar × 160 = 500 + 480 = 980.
        var quote = await Post("sales/quote", new QuoteRequest(null, null, lines));
        Assert.Equal(980m, D(quote, "total"));
        // A line with zero quantity is refused by validation.
        Assert.Equal("validation.failed", await Refused("sales/quote", new QuoteRequest(null, null, [new(tea.Id, tea.Unit, 0)])));
        // The sale is refused at the licence even with 1000 tendered against 980. Because no sale
        // can post on this host, the sales total of 0 holds whatever order the tests run in.
        Assert.Equal("licence.restricted", await Refused("sales", new PostSaleRequest(Guid.NewGuid(), counter, null, null, lines,
            [new(TenderDto.Cash, 980, "")], 1000, null)));
        Assert.Equal(0, (await Get("sales")).GetProperty("total").GetInt32());
        var none = Guid.NewGuid();
        // With no sale posted, lookup by number, the invoice PDF and void all answer not_found.
        Assert.Equal("not_found", await Refused("sales/by-number/MAIN-C1-000001"));
        Assert.Equal("not_found", await Refused($"sales/{none}/invoice.pdf"));
        Assert.Equal("not_found", await Refused($"sales/{none}/void", new VoidSaleRequest(Guid.NewGuid(), "wrong bill", counter)));

        // A missed sale can name free text or a product. The reasons out_of_stock and price are
        // accepted while not stocked is refused, so the reason is checked rather than taken as
        // free text.
        await Post("missed-sales", new RecordMissedSaleRequest(null, "Olive oil 1L", 2, "out_of_stock", counter));
        await Post("missed-sales", new RecordMissedSaleRequest(tea.Id, null, 1, "price", counter));
        Assert.Equal("validation.failed", await Refused("missed-sales", new RecordMissedSaleRequest(null, "Ghee", 1, "not stocked", counter)));
        // The free-text row counts outOfStock as 1 although its quantity was 2, and the product
        // row is shown under the product's title.
        var rows = (await Get("reports/missed-sales")).GetProperty("rows").EnumerateArray().ToList();
        Assert.Contains(rows, r => S(r, "text") == "Olive oil 1L" && r.GetProperty("outOfStock").GetInt32() == 1);
        Assert.Contains(rows, r => S(r, "text") == "Tea 200g");
    }

    [Fact]
    public async Task Job10_a_return_without_bill_refunds_and_restocks_and_one_with_a_bill_needs_the_sale()
    {
        var (tea, sugar, _) = await StockedAsync();
        var counter = await CounterAsync();
        // A return without a bill is priced at the unit's sale price, 250 for tea.
        Assert.Equal(250m, D(await Get($"returns/without-bill/price?productId={tea.Id}&unitId={tea.Unit}"), "unitPrice"));
        var ret = await Post("returns/without-bill", new PostReturnWithoutBillRequest(Guid.NewGuid(), counter, null,
            [new(tea.Id, tea.Unit, 1, null, null, StockStateDto.Sellable), new(sugar.Id, sugar.Unit, 2, null, null, StockStateDto.Damaged)],
            TenderDto.Cash, "customer brought back"));
        // Refund: 1 tea × 250 + 2 sugar × 160 = 250 + 320 = 570.
        Assert.Equal(570m, D(ret, "total"));
        Assert.Equal(2, (await Get($"returns/{Id(ret)}")).GetProperty("lines").GetArrayLength());
        Assert.Contains((await Get("returns")).GetProperty("items").EnumerateArray(), r => Id(r) == Id(ret));
        var stock = await Get($"stock/{sugar.Id}");
        // The damaged sugar is booked as damaged, not sellable: sellable stays at the opening 25
        // and damaged is 2.
        Assert.Equal((25m, 2m), (D(stock, "sellable"), D(stock, "damaged")));

        // A return against a bill with no lines is refused as empty; with lines, random sale and
        // line ids give not_found.
        Assert.Equal("return.empty", await Refused("returns", new PostReturnRequest(Guid.NewGuid(), Guid.NewGuid(), counter, [], TenderDto.Cash, "bill")));
        Assert.Equal("not_found", await Refused("returns", new PostReturnRequest(Guid.NewGuid(), Guid.NewGuid(), counter,
            [new(Guid.NewGuid(), null, 1, StockStateDto.Sellable)], TenderDto.Cash, "bill")));
    }

    [Fact]
    public async Task Job11_a_held_bill_is_claimed_released_moved_when_allowed_and_discarded_with_a_reason()
    {
        var (tea, sugar, _) = await StockedAsync();
        var counter = await CounterAsync();
        var id = Guid.NewGuid();
        // The bill is held under an id the test makes itself, so later calls can address it
        // without reading the reply.
        await Post("held-bills", new HoldBillRequest(id, counter, null, null,
            [new(tea.Id, tea.Unit, 1), new(sugar.Id, sugar.Unit, 2)], "back in 5", "Bilal", "03451234567"));
        Assert.Contains((await Get($"held-bills?counterId={counter}")).GetProperty("items").EnumerateArray(), h => Id(h) == id);
        Assert.Equal(2, (await Get($"held-bills/{id}")).GetProperty("lines").GetArrayLength());
        // Claim and then release from the same counter both succeed.
        await Post($"held-bills/{id}/claim", new ClaimHeldBillRequest(counter));
        await Post($"held-bills/{id}/release", new ClaimHeldBillRequest(counter));

        // The new counter is expected to get code C2, which holds only while no other test adds a
        // counter to the shared host.
        var c2 = Id(await Post("counters", new AddCounterRequest("Counter 2")));
        // Under the settings the host starts with, a held bill cannot move to another counter.
        Assert.Equal("held_bill.move_not_allowed", await Refused($"held-bills/{id}/move", new MoveHeldBillRequest(c2)));
        var settings = await Get("settings/held-bills");
        // Rewrites the settings with any_counter, keeps note and policy as read, and sends the
        // version just read. The change stays for the rest of the shared host's life.
        await host.PutAsync<JsonElement>("settings/held-bills", new SaveHeldBillSettingsRequest("any_counter", null,
            S(settings, "note")!, S(settings, "policy")!, null, settings.GetProperty("version").GetInt32()));
        Assert.Equal("C2", S(await Post($"held-bills/{id}/move", new MoveHeldBillRequest(c2)), "counterCode"));

        // An empty discard reason is refused; a real reason sets the status to discarded and lists
        // the bill in the discarded report.
        Assert.Equal("validation.failed", await Refused($"held-bills/{id}/discard", new DiscardHeldBillRequest(c2, "")));
        Assert.Equal("discarded", S(await Post($"held-bills/{id}/discard", new DiscardHeldBillRequest(c2, "customer left")), "status"));
        Assert.Contains((await Get("reports/held-bills-discarded")).GetProperty("items").EnumerateArray(), h => Id(h) == id);
    }

    [Fact]
    public async Task Job12_a_customer_order_is_reserved_its_delivery_stops_at_the_licence_and_part_is_cancelled()
    {
        var (tea, sugar, _) = await StockedAsync();
        var counter = await CounterAsync();
        var customer = Id(await Post("customers", new CustomerUpsertRequest("Nadia Bibi", "03007654321", null, "individual", PriceTierDto.Retail, null)));
        var order = await Post("orders", new CreateOrderRequest(Guid.NewGuid(), customer,
            [new(tea.Id, tea.Unit, 3), new(sugar.Id, sugar.Unit, 1)], null, "wedding"));
        // Ordered value: 3 tea × 250 + 1 sugar × 160 = 750 + 160 = 910.
        Assert.Equal(910m, D(order, "orderedValue"));
        var id = Id(order);
        var lines = order.GetProperty("lines").EnumerateArray().Select(Id).ToList();
        Assert.Contains((await Get($"orders?customerId={customer}")).EnumerateArray(), o => Id(o) == id);
        await Post($"orders/{id}/reserve", new ReserveOrderRequest(null));

        // Delivery stops at the licence, so nothing is delivered and both lines stay fully open.
        Assert.Equal("licence.restricted", await Refused($"orders/{id}/deliveries", new DeliverOrderRequest(Guid.NewGuid(), counter,
            [new(lines[0], 1)], [new(TenderDto.Cash, 250, "")], 250)));
        // The sugar line has only 1 open, so cancelling 5 is refused. Cancelling that 1 leaves
        // only the tea pending: 3 × 250 = 750.
        Assert.Equal("order.exceeds_open", await Refused($"orders/{id}/cancel", new CancelOrderRequest([new(lines[1], 5)], "too many")));
        await Post($"orders/{id}/cancel", new CancelOrderRequest([new(lines[1], 1)], "customer changed mind"));
        Assert.Equal(750m, D(await Get($"orders/{id}"), "pendingValue"));
    }

    [Fact]
    public async Task Job13_a_purchase_stops_at_the_licence_and_a_purchase_order_is_raised_listed_and_closed()
    {
        var (tea, sugar, _) = await StockedAsync();
        var supplier = Id(await Post("suppliers", new SupplierUpsertRequest("Lipton Distributors", "02134567890", "SITE", null)));
        // The purchase is refused at the licence, so the purchase list total stays 0.
        Assert.Equal("licence.restricted", await Refused("purchases", new PostPurchaseRequest(Guid.NewGuid(), supplier, "INV-1", null,
            [new(tea.Id, tea.Unit, 10, 0, 190, 0), new(sugar.Id, sugar.Unit, 5, 0, 125, 0)], 0, null, null, null)));
        Assert.Equal(0, (await Get("purchases")).GetProperty("total").GetInt32());

        var po = await Post("purchase-orders", new CreatePurchaseOrderRequest(Guid.NewGuid(), supplier,
            [new(tea.Id, tea.Unit, 24, 190), new(sugar.Id, sugar.Unit, 10, 125)], null, "weekly"));
        // Outstanding value: 24 × 190 + 10 × 125 = 4560 + 1250 = 5810, and the order is open.
        Assert.Equal(("open", 5810m), (S(po, "status"), D(po, "outstandingValue")));
        Assert.Contains((await Get($"purchase-orders?supplierId={supplier}")).EnumerateArray(), o => Id(o) == Id(po));
        Assert.Equal(2, (await Get($"purchase-orders/{Id(po)}")).GetProperty("lines").GetArrayLength());
        // Closing records the reason, and a closed order drops out of the supplier's order list.
        Assert.Equal("supplier out", S(await Post($"purchase-orders/{Id(po)}/close", new ClosePurchaseOrderRequest("supplier out")), "closeReason"));
        Assert.DoesNotContain((await Get($"purchase-orders?supplierId={supplier}")).EnumerateArray(), o => Id(o) == Id(po));

        // A random purchase id gives not_found for the later-charge preview, the supplier change
        // and the void.
        var none = Guid.NewGuid();
        Assert.Equal("not_found", await Refused($"purchases/{none}/later-charges/preview", new PostLaterChargeRequest(Guid.NewGuid(), [new("delivery", 300, false)])));
        Assert.Equal("not_found", await Refused($"purchases/{none}/change-supplier", new ChangePurchaseSupplierRequest(Guid.NewGuid(), supplier, "wrong supplier")));
        Assert.Equal("not_found", await Refused($"purchases/{none}/void", new VoidDocumentRequest(Guid.NewGuid(), "entered twice")));
    }

    [Fact]
    public async Task Job14_a_supplier_return_takes_stock_out_is_credited_and_only_an_uncredited_one_is_voided()
    {
        var (tea, sugar, _) = await StockedAsync();
        // The supplier has a 30-day return window, and an opening balance of 20000 is owed to it.
        var supplier = Id(await Post("suppliers", new SupplierUpsertRequest("Tapal Agency", null, null, null, ReturnWindowDays: 30)));
        await Post("opening-balances", new PostOpeningBalanceRequest(Guid.NewGuid(), PartyTypeDto.Supplier, supplier, 20000, null, "old bill"));
        // All 40 opening tea units are offered as sellable for return.
        Assert.Equal(40m, D(await Get($"supplier-returns/candidate?supplierId={supplier}&productId={tea.Id}&unitId={tea.Unit}"), "sellable"));
        SupplierReturnLineInput[] lines = [new(tea.Id, tea.Unit, 2, StockStateDto.Sellable, 200), new(sugar.Id, sugar.Unit, 1, StockStateDto.Sellable, 130)];
        Assert.Equal("validation.failed", await Refused("supplier-returns", new PostSupplierReturnRequest(Guid.NewGuid(), supplier,
            [new(tea.Id, tea.Unit, 0, StockStateDto.Sellable, 200)], "expiring", "RET-0", "")));
        // never received from them here: the price they credit is asked, and their window cannot be shown to hold
        Assert.Equal("supplier_return.price_required", await Refused("supplier-returns", new PostSupplierReturnRequest(Guid.NewGuid(), supplier,
            [new(tea.Id, tea.Unit, 1, StockStateDto.Sellable, null)], "expiring", "RET-0", "")));
        // The priced lines with an empty last argument are refused as out of window. The same
        // lines with agreed by phone in that place are posted and flagged outsideWindow.
        Assert.Equal("supplier_return.window_passed", await Refused("supplier-returns", new PostSupplierReturnRequest(Guid.NewGuid(), supplier, lines, "expiring", "RET-1", "")));

        var ret = await Post("supplier-returns", new PostSupplierReturnRequest(Guid.NewGuid(), supplier, lines, "expiring", "RET-1", "agreed by phone"));
        // Claim total at the prices on the lines: 2 × 200 + 1 × 130 = 400 + 130 = 530. Tea on hand
        // falls from 40 to 38.
        Assert.Equal((530m, "open", true), (D(ret, "claimTotal"), S(ret, "status"), ret.GetProperty("outsideWindow").GetBoolean()));
        Assert.Equal(38m, D(await Get($"stock/{tea.Id}"), "onHand"));
        Assert.Contains((await Get($"supplier-returns?supplierId={supplier}")).EnumerateArray(), r => Id(r) == Id(ret));

        var credited = await Post($"supplier-returns/{Id(ret)}/credit-notes", new PostSupplierCreditRequest(Guid.NewGuid(), 300, "CN-77", false, "part"));
        // A credit of 300 leaves 530 − 300 = 230 open, and a zero credit is refused.
        Assert.Equal(230m, D(credited, "openClaim"));
        Assert.Equal("supplier_credit.nothing", await Refused($"supplier-returns/{Id(ret)}/credit-notes", new PostSupplierCreditRequest(Guid.NewGuid(), 0, "CN-78", false, "")));
        // Closing balance 20000 − 300 = 19700: the credit note lowers what is owed, while the
        // claim by itself does not.
        Assert.Equal(19700m, D(await Get($"suppliers/{supplier}/statement"), "closingBalance"));
        // A return that already has a credit note cannot be voided.
        Assert.Equal("supplier_return.void_credited", await Refused($"supplier-returns/{Id(ret)}/void", new VoidDocumentRequest(Guid.NewGuid(), "twice")));

        var second = await Post("supplier-returns", new PostSupplierReturnRequest(Guid.NewGuid(), supplier,
            [new(sugar.Id, sugar.Unit, 1, StockStateDto.Sellable, 130)], "leaking", "RET-2", "agreed by phone"));
        // Sugar on hand: opening 25, less 1 for the first return and 1 for this one, gives 23;
        // voiding this one puts 1 back, giving 24.
        Assert.Equal("voided", S(await Post($"supplier-returns/{Id(second)}/void", new VoidDocumentRequest(Guid.NewGuid(), "posted twice")), "status"));
        Assert.Equal(24m, D(await Get($"stock/{sugar.Id}"), "onHand"));
    }

    [Fact]
    public async Task Job15_customers_and_suppliers_take_opening_balances_payments_and_give_statements()
    {
        // The counter is needed only for the cash payment below.
        var counter = await CounterAsync();
        var customer = await Post("customers", new CustomerUpsertRequest("Ali Raza", "03001112223", "Gulshan", "individual", PriceTierDto.Retail, 50000));
        // A blank name is refused by validation.
        Assert.Equal("validation.failed", await Refused("customers", new CustomerUpsertRequest(" ", "0300", null, "individual", PriceTierDto.Retail, null)));
        var cid = Id(customer);
        // The update sends the version read at creation and gets back version 2.
        var renamed = await host.PutAsync<JsonElement>($"customers/{cid}", new CustomerUpsertRequest("Ali Raza Khan", "03001112223", "Gulshan",
            "individual", PriceTierDto.Retail, 60000, customer.GetProperty("version").GetInt32()));
        Assert.Equal(("Ali Raza Khan", 2), (S(renamed, "name"), renamed.GetProperty("version").GetInt32()));
        var sid = Id(await Post("suppliers", new SupplierUpsertRequest("Sugar Mills", null, null, null)));
        // The supplier update passes version 1 directly, the version a newly created supplier is
        // expected to have.
        Assert.Equal("weekly", S(await host.PutAsync<JsonElement>($"suppliers/{sid}", new SupplierUpsertRequest("Sugar Mills Ltd", null, null, "weekly", 1)), "notes"));

        // Customer balance: opening 1500 less the 500 payment = 1000, which the account list and
        // the statement both show. The supplier's 8000 stays payable.
        await Post("opening-balances", new PostOpeningBalanceRequest(Guid.NewGuid(), PartyTypeDto.Customer, cid, 1500, null, "old khata"));
        await Post("opening-balances", new PostOpeningBalanceRequest(Guid.NewGuid(), PartyTypeDto.Supplier, sid, 8000, null, "old bill"));
        var paid = await Post("payments", new PostPartyPaymentRequest(Guid.NewGuid(), PartyTypeDto.Customer, cid, 500, TenderDto.Cash, null, counter, "part"));
        Assert.Equal(1000m, D(paid, "balanceAfter"));
        Assert.Equal(500m, D(await Get($"payments/{Id(paid)}"), "amount"));
        // A zero payment is refused as not positive.
        Assert.Equal("payment.not_positive", await Refused("payments", new PostPartyPaymentRequest(Guid.NewGuid(), PartyTypeDto.Customer, cid, 0, TenderDto.Cash, null, counter, null)));

        Assert.Contains((await Get("customers/accounts?q=Ali")).GetProperty("items").EnumerateArray(), c => Id(c) == cid && D(c, "balance") == 1000m);
        Assert.Contains((await Get("suppliers/accounts")).GetProperty("items").EnumerateArray(), s => Id(s) == sid && D(s, "balance") == 8000m);
        Assert.Equal(1000m, D(await Get($"customers/{cid}/statement"), "closingBalance"));
        Assert.Equal(8000m, D(await Get($"suppliers/{sid}/account-statement"), "payableNow"));
        // detail=true is refused, while detail=bills with items=true returns a file that starts
        // with the %PDF signature.
        Assert.Equal("validation.failed", await Refused($"suppliers/{sid}/account-statement.pdf?detail=true"));
        var pdf = await host.Api.GetByteArrayAsync($"suppliers/{sid}/account-statement.pdf?detail=bills&items=true");
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        // The CSV carries the supplier's updated name.
        Assert.Contains("Sugar Mills Ltd", await host.Api.GetStringAsync($"suppliers/{sid}/account-statement.csv"));
    }

    [Fact]
    public async Task Job16_stock_levels_and_movements_show_the_opening_stock()
    {
        var (tea, _, _) = await StockedAsync();
        // The listed quantity of 40 is the opening quantity, and the value 40 × 200 = 8000 uses
        // the opening cost.
        Assert.Contains((await Get("stock?q=Tea")).GetProperty("items").EnumerateArray(), s => s.GetProperty("productId").GetGuid() == tea.Id && D(s, "qtyBase") == 40m);
        var one = await Get($"stock/{tea.Id}");
        Assert.Equal((40m, 8000m), (D(one, "onHand"), D(one, "value")));
        var moves = (await Get($"stock/{tea.Id}/movements")).EnumerateArray().ToList();
        // The only movement for the product is the opening one.
        Assert.Equal("opening_balance", S(Assert.Single(moves), "type"));
        // the stock book filtered by a type as its rows name it (the desktop's filter sends these)
        Assert.Contains((await Get($"stock/movements?type=opening_balance&productId={tea.Id}")).GetProperty("items").EnumerateArray(), m => S(m, "sourceType") == "stock_adjustment");
        // Filtering by a type with no movements for the product gives a total of 0.
        Assert.Equal(0, (await Get($"stock/movements?type=purchase_receipt&productId={tea.Id}")).GetProperty("total").GetInt32());
    }

    [Fact]
    public async Task Job17_a_count_posts_its_variance_and_an_adjustment_is_voided_once()
    {
        var (tea, sugar, opening) = await StockedAsync();
        // The opening adjustment is correctable and returns both of its lines.
        Assert.Equal(2, (await Get($"stock/adjustments/{opening}/correctable")).GetProperty("lines").GetArrayLength());
        Assert.Equal("validation.failed", await Refused("stock/adjustments", new PostStockAdjustmentRequest(Guid.NewGuid(), AdjustmentKindDto.Increase,
            [new(tea.Id, tea.Unit, 0, 200)], "zero")));
        // This increase of 4 tea and 1 sugar is not an opening adjustment, so asking for its
        // correctable lines is refused. It can be voided once, and a second void is refused.
        var adj = await Post("stock/adjustments", new PostStockAdjustmentRequest(Guid.NewGuid(), AdjustmentKindDto.Increase,
            [new(tea.Id, tea.Unit, 4, 200), new(sugar.Id, sugar.Unit, 1, 130)], "found in back"));
        Assert.Equal("adjustment.not_opening", await Refused($"stock/adjustments/{Id(adj)}/correctable"));
        Assert.Equal("voided", S(await Post($"stock/adjustments/{Id(adj)}/void", new VoidDocumentRequest(Guid.NewGuid(), "counted twice")), "status"));
        Assert.Equal("adjustment.already_voided", await Refused($"stock/adjustments/{Id(adj)}/void", new VoidDocumentRequest(Guid.NewGuid(), "again")));

        // The count covers both products, and a negative counted quantity is refused.
        var count = await Post("stock-counts", new CreateStockCountRequest("December count", "", [tea.Id, sugar.Id]));
        var id = Id(count);
        Assert.Equal("quantity.negative", (await StoreHostFixture.RefusalAsync(await host.Api.PutAsJsonAsync($"stock-counts/{id}/lines",
            new RecordStockCountRequest([new(sugar.Id, -1)], 1), ApiJson.Options))).Code);
        // Tea on hand is back to 40 after the void, so counting 36 gives a loss of 4 × 200 = 800.
        // Sugar is counted at its 25, so it has no variance.
        var put = await host.Api.PutAsJsonAsync($"stock-counts/{id}/lines", new RecordStockCountRequest([new(tea.Id, 36), new(sugar.Id, 25)], 1), ApiJson.Options);
        Assert.True(put.IsSuccessStatusCode, await put.Content.ReadAsStringAsync());
        var posted = await Post($"stock-counts/{id}/post", new PostStockCountRequest(Guid.NewGuid(), "year end"));
        Assert.Equal(("posted", 800m), (S(posted, "status"), D(posted, "lossValue")));
        // Posting the count sets tea on hand to the counted 36.
        Assert.Equal(36m, D(await Get($"stock/{tea.Id}"), "onHand"));
        Assert.Contains((await Get("stock-counts")).EnumerateArray(), c => Id(c) == id);

        var other = Id(await Post("stock-counts", new CreateStockCountRequest("Shelf 2", "", [sugar.Id])));
        // A count can be cancelled with an empty body.
        Assert.Equal("cancelled", S(await Post($"stock-counts/{other}/cancel", new { }), "status"));
    }

    [Fact]
    public async Task Job18_stock_moves_between_places_and_a_branch_transfer_needs_a_known_branch()
    {
        var (tea, sugar, _) = await StockedAsync();
        // An empty location name is refused. The new godown gets a random four-character suffix,
        // so its name differs on each run.
        Assert.Equal("validation.failed", await Refused("locations", new AddLocationRequest("")));
        var godown = Id(await Post("locations", new AddLocationRequest("Godown " + Guid.NewGuid().ToString("N")[..4])));
        // The shop is the default location.
        var shop = Id((await Get("locations")).EnumerateArray().First(l => l.GetProperty("isDefault").GetBoolean()));
        // A transfer with the same place at both ends is refused.
        Assert.Equal("transfer.same_place", await Refused("transfers", new PostTransferRequest(Guid.NewGuid(), shop, shop, [new(tea.Id, tea.Unit, 1)], null)));
        var tr = await Post("transfers", new PostTransferRequest(Guid.NewGuid(), shop, godown, [new(tea.Id, tea.Unit, 5), new(sugar.Id, sugar.Unit, 3)], "to godown"));
        // Value at opening cost: 5 × 200 + 3 × 130 = 1000 + 390 = 1390. The godown then holds 5
        // tea.
        Assert.Equal(1390m, D(tr, "valueTotal"));
        Assert.Contains((await Get("transfers")).EnumerateArray(), t => Id(t) == Id(tr));
        Assert.Equal(2, (await Get($"transfers/{Id(tr)}")).GetProperty("lines").GetArrayLength());
        var there = (await Get($"stock?locationId={godown}")).GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(5m, D(there.Single(s => s.GetProperty("productId").GetGuid() == tea.Id), "qtyBase"));

        // No branches are listed, and dispatching to a random branch id is refused as unknown. So
        // no outgoing or incoming transfers exist, and receiving an unknown one gives not_found.
        Assert.Empty((await Get("branch-transfers/branches")).EnumerateArray());
        Assert.Equal("branch_transfer.unknown_branch", await Refused("branch-transfers", new DispatchBranchTransferRequest(Guid.NewGuid(),
            Guid.NewGuid(), null, [new(tea.Id, tea.Unit, 2)], "to Gulberg")));
        Assert.Empty((await Get("branch-transfers")).EnumerateArray());
        Assert.Empty((await Get("branch-transfers/incoming")).EnumerateArray());
        Assert.Equal("not_found", await Refused($"branch-transfers/incoming/{Guid.NewGuid()}/receive", new ReceiveBranchTransferRequest(Guid.NewGuid(), [], null)));
    }

    [Fact]
    public async Task A_return_without_bill_shows_in_profit_and_loss_as_a_return_that_gives_back_its_cost()
    {
        var (tea, _, _) = await StockedAsync();
        var counter = await CounterAsync();
        // The period uses the host's own report date, so the check does not depend on the test
        // machine's clock.
        var today = S(await Get("reports/daily-sales"), "date");
        // Reading the report before and after and comparing the differences keeps earlier tests'
        // figures on the shared host out of the check.
        var before = await Get($"reports/profit-loss?from={today}&to={today}");
        await Post("returns/without-bill", new PostReturnWithoutBillRequest(Guid.NewGuid(), counter, null,
            [new(tea.Id, tea.Unit, 1, null, null, StockStateDto.Sellable)], TenderDto.Cash, "customer brought back"));
        var after = await Get($"reports/profit-loss?from={today}&to={today}");
        decimal Moved(string p) => D(after, p) - D(before, p);
        // One tea returned: sales returns rise by 250, net sales fall by 250, and cost of sales
        // falls by its opening cost of 200.
        Assert.Equal((250m, -250m, -200m), (Moved("salesReturns"), Moved("netSales"), Moved("costOfSales")));
    }

    [Fact]
    public async Task Purchases_by_supplier_leave_out_what_was_owed_before_the_period()
    {
        var (tea, _, _) = await StockedAsync();
        var today = DateOnly.Parse(S(await Get("reports/daily-sales"), "date")!);
        var supplier = Id(await Post("suppliers", new SupplierUpsertRequest("Lipton Agency", null, null, null, ReturnWindowDays: 30)));
        // The 20000 opening balance is dated 40 days back, before the one-day period.
        await Post("opening-balances", new PostOpeningBalanceRequest(Guid.NewGuid(), PartyTypeDto.Supplier, supplier, 20000, today.AddDays(-40), "old bill"));
        // A return claim of 1 × 200 is posted today.
        await Post("supplier-returns", new PostSupplierReturnRequest(Guid.NewGuid(), supplier,
            [new(tea.Id, tea.Unit, 1, StockStateDto.Sellable, 200)], "expiring", "RET-9", "agreed by phone"));
        var row = (await Get($"reports/purchases-by-supplier?from={today:yyyy-MM-dd}&to={today:yyyy-MM-dd}")).GetProperty("rows").EnumerateArray()
            .Single(r => r.GetProperty("supplierId").GetGuid() == supplier);
        // The row shows the 200 claim but owedNow 0, so the 20000 owed before the period is left
        // out.
        Assert.Equal((200m, 0m), (D(row, "returnClaims"), D(row, "owedNow")));
    }

    [Fact]
    public async Task An_order_line_named_twice_in_one_delivery_cannot_take_more_than_is_open()
    {
        var (tea, _, _) = await StockedAsync();
        var counter = await CounterAsync();
        var customer = Id(await Post("customers", new CustomerUpsertRequest("Imran Butt", "03001112233", null, "individual", PriceTierDto.Retail, null)));
        var order = await Post("orders", new CreateOrderRequest(Guid.NewGuid(), customer, [new(tea.Id, tea.Unit, 3)], null, "party"));
        var line = order.GetProperty("lines").EnumerateArray().Select(Id).Single();
        // The tea line has 3 open. Each request line asks for 2, which fits on its own, but
        // together they ask for 4. The refusal is order.exceeds_open, not the licence code.
        Assert.Equal("order.exceeds_open", await Refused($"orders/{Id(order)}/deliveries", new DeliverOrderRequest(Guid.NewGuid(), counter,
            [new(line, 2), new(line, 2)], [new(TenderDto.Cash, 1000, "")], 1000)));
    }
}
