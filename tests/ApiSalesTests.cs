/*
 * Drives sales, payments, refunds, voids, cash sessions, Z closings and reports through the HTTP
 * routes of a test host that all tests in the class share. ShopAsync writes a fresh till and
 * product straight into the database with Dapper, and the tests then act only through the API.
 * SessionAsync reuses the caller's open session or opens one. Sale builds a request body with a
 * new idempotency key, and SoldAsync posts it. Reports, sale lists and closings cover the whole
 * demo site, so tests compare before/after differences or use superset checks rather than absolute
 * values.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Xunit;
using static Melvavel.LocalApi.Tests.ApiHelpers;

namespace Melvavel.LocalApi.Tests;

/// <summary>Sales, payments, after-sale, cash sessions, Z closings and reports through their routes, on the demo site.</summary>
public sealed class ApiSalesTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>A till and a product at <paramref name="price"/> with 100 in stock, on the demo site.</summary>
    async Task<(Guid Product, Guid Register)> ShopAsync(decimal price)
    {
        // New ids on every call keep each test's till and product apart from rows other tests left
        // in the same database.
        var (product, register) = (Guid.NewGuid(), Guid.NewGuid());
        await using var db = await api.Db.DataSource.OpenConnectionAsync();
        // The till name embeds its id so each insert gets a distinct name. The establishment price
        // fixes the unit price that sale totals are checked against, and the +100 receipt is the
        // stock baseline the refund test expects to get back to.
        await db.ExecuteAsync("""
            insert into cash_registers(id, tenant_id, establishment_id, name) values (@register, @tenant, @site, 'Caisse ' || @register);
            insert into products(id, tenant_id, name) values (@product, @tenant, 'Attiéké poisson');
            insert into establishment_prices(establishment_id, product_id, price) values (@site, @product, @price);
            insert into stock_movements(id, establishment_id, product_id, quantity_delta, movement_type, source_type)
            values (gen_random_uuid(), @site, @product, 100, 'receipt', 'inventory');
            """, new { register, product, price, tenant = DatabaseFixture.DemoTenant, site = ApiFixture.DemoSite });
        return (product, register);
    }

    /// <summary>The caller's open cash session, opened on <paramref name="register"/> with a 5 000 float if it has none.</summary>
    static async Task<Guid> SessionAsync(HttpClient c, Guid register)
    {
        // The current-session route takes no register, so a session the caller already has open is
        // returned even when it sits on a different till from register.
        var current = await c.GetAsync("/api/v1/cash-sessions/current");
        if (current.IsSuccessStatusCode) return (await Body(current)).GetProperty("id").GetGuid();
        // Body with a status argument also checks the response code, so a refused opening fails
        // here rather than later.
        var opened = await Body(await c.PostAsJsonAsync("/api/v1/cash-sessions/open", new { cashRegisterId = register, openingFloat = 5000 }), HttpStatusCode.Created);
        return opened.GetProperty("id").GetGuid();
    }

    /// <summary>
    /// Every call draws a new idempotency key, so two calls make two sales; only posting the same
    /// object twice replays. With no payments the sale is left on account, and session may be null
    /// for a sale outside any cash session.
    /// </summary>
    static object Sale(Guid product, decimal quantity, Guid? session, params object[] payments) =>
        new { idempotencyKey = Guid.NewGuid().ToString(), items = new[] { new { productId = product, quantity } }, cashSessionId = session, payments };

    /// <summary>
    /// Returns only the new sale's id and requires 201 Created.
    /// </summary>
    static async Task<Guid> SoldAsync(HttpClient c, object sale) =>
        (await Body(await c.PostAsJsonAsync("/api/v1/sales", sale), HttpStatusCode.Created)).GetProperty("saleId").GetGuid();

    /// <summary>
    /// Reads a JSON number property as decimal for the money assertions.
    /// </summary>
    static decimal Dec(JsonElement e, string name) => e.GetProperty(name).GetDecimal();

    [Fact]
    public async Task Counter_sale_replays_takes_payments_lists_and_reports()
    {
        var (product, register) = await ShopAsync(1000);
        var owner = await api.AsAsync("owner");
        var session = await SessionAsync(owner, register);
        // The summary counts every sale on the site, so this snapshot is subtracted later to
        // isolate this test's sales.
        var before = (await Body(await owner.GetAsync("/api/v1/reports/summary"), HttpStatusCode.OK)).GetProperty("kpis");

        // Two units at 1000 give a total of 2000; 5000 tendered leaves 5000 − 2000 = 3000 change,
        // as asserted next.
        var cash = Sale(product, 2, session, new { method = "cash", amount = 2000, amountTendered = 5000 });
        var sold = await Body(await owner.PostAsJsonAsync("/api/v1/sales", cash), HttpStatusCode.Created);
        Assert.Equal((2000m, "paid", 3000m), (Dec(sold, "total"), sold.GetProperty("paymentStatus").GetString(), Dec(sold, "changeGiven")));
        // Posting the same object reuses its idempotency key, so the server answers 200 with the
        // first sale's id and replayed set, instead of recording a second sale.
        var replay = await Body(await owner.PostAsJsonAsync("/api/v1/sales", cash), HttpStatusCode.OK);
        Assert.Equal((sold.GetProperty("saleId").GetGuid(), true), (replay.GetProperty("saleId").GetGuid(), replay.GetProperty("replayed").GetBoolean()));

        // A sale on account, then paid by card (confirmed) and mobile money (failed).
        var credit = await SoldAsync(owner, Sale(product, 1, null));
        // Each payment gets its own key and is tied to the captured credit sale; the helper
        // requires 201 and returns the payment id.
        async Task<Guid> PayAsync(string method, decimal amount) => (await Body(await owner.PostAsJsonAsync("/api/v1/payments",
            new { saleId = credit, method, amount, idempotencyKey = Guid.NewGuid().ToString() }), HttpStatusCode.Created)).GetProperty("paymentId").GetGuid();
        // 600 by card plus 400 by mobile money would cover the 1 × 1000 total.
        var card = await PayAsync("card", 600);
        var mobile = await PayAsync("mobile_money", 400);
        // Only the confirmed card counts toward amountPaid, so 600 of 1000 leaves the sale partial
        // while the mobile payment is still pending.
        var confirmed = await Body(await owner.PostAsJsonAsync($"/api/v1/payments/{card}/confirm", new { providerReference = "TPE-42" }), HttpStatusCode.OK);
        Assert.Equal((600m, "partial"), (Dec(confirmed, "amountPaid"), confirmed.GetProperty("paymentStatus").GetString()));
        // Failing a payment without a reason is refused with 400; the second call supplies one and
        // succeeds.
        await Body(await owner.PostAsJsonAsync($"/api/v1/payments/{mobile}/fail", new { }), HttpStatusCode.BadRequest);
        await Body(await owner.PostAsJsonAsync($"/api/v1/payments/{mobile}/fail", new { reason = "Refusé par l'opérateur" }), HttpStatusCode.OK);

        var detail = await Body(await owner.GetAsync($"/api/v1/sales/{credit}"), HttpStatusCode.OK);
        // Order sorts the strings so the check does not depend on the order the API lists payments
        // in; the failed payment has no provider reference, so its last part is empty.
        Assert.Equal(["card:confirmed:TPE-42", "mobile_money:failed:"], detail.GetProperty("payments").EnumerateArray()
            .Select(p => $"{p.GetProperty("method")}:{p.GetProperty("status")}:{p.GetProperty("providerReference")}").Order());
        // An unknown sale id answers 404 rather than an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await owner.GetAsync($"/api/v1/sales/{Guid.NewGuid()}")).StatusCode);

        // Collects the ids from a list route into a set for superset checks.
        static async Task<HashSet<Guid>> Ids(HttpClient c, string url) =>
            (await Body(await c.GetAsync(url), HttpStatusCode.OK)).EnumerateArray().Select(s => s.GetProperty("id").GetGuid()).ToHashSet();
        var saleId = sold.GetProperty("saleId").GetGuid();
        // The owner's own list and the manager's site-wide list hold both sales. The cashier's own
        // list does not hold the owner's sale.
        Assert.Superset(new HashSet<Guid> { saleId, credit }, await Ids(owner, "/api/v1/sales/mine"));
        Assert.Superset(new HashSet<Guid> { saleId, credit }, await Ids(await api.AsAsync("manager"), "/api/v1/sales"));
        Assert.DoesNotContain(saleId, await Ids(await api.AsAsync("cashier"), "/api/v1/sales/mine"));

        var after = (await Body(await owner.GetAsync("/api/v1/reports/summary"), HttpStatusCode.OK)).GetProperty("kpis");
        // The replay is not a new sale, so the count grows by 2 (cash and credit sales) and gross
        // by 2000 + 1000 = 3000.
        Assert.Equal((2, 3000m), (after.GetProperty("salesCount").GetInt32() - before.GetProperty("salesCount").GetInt32(), Dec(after, "gross") - Dec(before, "gross")));
        var csv = await owner.GetAsync("/api/v1/reports/sales.csv");
        Assert.Equal("text/csv", csv.Content.Headers.ContentType?.MediaType);
        // The CSV is checked for the cash sale's document number followed by the ';' field
        // separator.
        Assert.Contains($"{sold.GetProperty("documentNumber")};", await csv.Content.ReadAsStringAsync());
        // A month of 13 cannot be parsed as a date and is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await owner.GetAsync("/api/v1/reports/summary?from=2026-13-01")).StatusCode);
    }

    [Fact]
    public async Task Refund_returns_goods_and_void_refunds_the_rest()
    {
        var (product, register) = await ShopAsync(1000);
        var owner = await api.AsAsync("owner");
        var session = await SessionAsync(owner, register);
        // Three units at 1000 paid in full in cash: 3000.
        var sale = await SoldAsync(owner, Sale(product, 3, session, new { method = "cash", amount = 3000 }));
        // The sale's first item id is needed to name the line being returned.
        var line = (await Body(await owner.GetAsync($"/api/v1/sales/{sale}"))).GetProperty("items")[0].GetProperty("id").GetGuid();

        // Returns one of the three units and hands back 1000 in cash from the session.
        var refund = new { amount = 1000, method = "cash", reason = "Plat froid", idempotencyKey = Guid.NewGuid().ToString(), cashSessionId = session,
            items = new[] { new { saleItemId = line, quantity = 1 } } };
        var refunded = await Body(await owner.PostAsJsonAsync($"/api/v1/sales/{sale}/refunds", refund), HttpStatusCode.Created);
        // After one unit, the sale is partially_refunded with 1000 refunded and a refundedQuantity
        // of 1 on the line.
        Assert.Equal(("partially_refunded", 1000m, 1m), (refunded.GetProperty("status").GetString(), Dec(refunded, "refundedTotal"),
            Dec(refunded.GetProperty("items")[0], "refundedQuantity")));
        // The same refund object keeps its idempotency key, so the server answers 200 and records
        // no second refund.
        await Body(await owner.PostAsJsonAsync($"/api/v1/sales/{sale}/refunds", refund), HttpStatusCode.OK);

        // The void refunds what is left, 3000 − 1000 = 2000, so refundedTotal reaches 3000 across
        // two refund records: the partial one and the void's.
        var voided = await Body(await owner.PostAsJsonAsync($"/api/v1/sales/{sale}/void", new { reason = "Erreur de saisie", cashSessionId = session }), HttpStatusCode.OK);
        Assert.Equal(("voided", 3000m, 2), (voided.GetProperty("status").GetString(), Dec(voided, "refundedTotal"), voided.GetProperty("refunds").GetArrayLength()));
        // A sale already voided cannot be voided again, giving 409.
        await Body(await owner.PostAsJsonAsync($"/api/v1/sales/{sale}/void", new { reason = "Encore" }), HttpStatusCode.Conflict);
        await using var db = await api.Db.DataSource.OpenConnectionAsync();
        // Starting from the 100 received, the units sold (−3) come back through the refund (+1)
        // and the void (+2), so the product's movements sum to 100 again.
        Assert.Equal(100m, await db.ExecuteScalarAsync<decimal>("select sum(quantity_delta) from stock_movements where product_id = @product", new { product }));
    }

    [Fact]
    public async Task Cash_session_opens_moves_cash_and_closes_on_a_justified_count()
    {
        var (product, register) = await ShopAsync(1000);
        var manager = await api.AsAsync("manager");
        var cashier = await api.AsAsync("cashier");
        // Finds the given till in the register list through Find.
        static async Task<JsonElement> Till(HttpClient c, Guid id) =>
            Find(await Body(await c.GetAsync("/api/v1/cash-registers"), HttpStatusCode.OK), id);
        // A till with no open session reports openSessionId as JSON null.
        Assert.Equal(JsonValueKind.Null, (await Till(manager, register)).GetProperty("openSessionId").ValueKind);

        var session = await Body(await manager.PostAsJsonAsync("/api/v1/cash-sessions/open", new { cashRegisterId = register, openingFloat = 5000 }), HttpStatusCode.Created);
        var id = session.GetProperty("id").GetGuid();
        // A till holds one open session at a time, so the cashier's second opening conflicts.
        await Body(await cashier.PostAsJsonAsync("/api/v1/cash-sessions/open", new { cashRegisterId = register, openingFloat = 0 }), HttpStatusCode.Conflict);
        // The till list shows the open session and the name of the user who opened it to any
        // caller.
        Assert.Equal((id, "Gérant démo"), ((await Till(cashier, register)).GetProperty("openSessionId").GetGuid(), (await Till(cashier, register)).GetProperty("openedByName").GetString()));
        Assert.Equal(id, (await Body(await manager.GetAsync("/api/v1/cash-sessions/current"), HttpStatusCode.OK)).GetProperty("id").GetGuid());

        // Two cash sales, one of them partly refunded: both still count as the session's sales.
        await SoldAsync(manager, Sale(product, 1, id, new { method = "cash", amount = 1000 }));
        // The two sales bring in 1000 + 2000 = 3000 in cash.
        var second = await SoldAsync(manager, Sale(product, 2, id, new { method = "cash", amount = 2000 }));
        // A refund with no items returns money only; it is drawn from this session's cash.
        await Body(await manager.PostAsJsonAsync($"/api/v1/sales/{second}/refunds",
            new { amount = 500, method = "cash", reason = "Geste commercial", idempotencyKey = Guid.NewGuid().ToString(), cashSessionId = id }), HttpStatusCode.Created);
        await Body(await manager.PostAsJsonAsync($"/api/v1/cash-sessions/{id}/movements", new { type = "cash_in", amount = 1000, reason = "Monnaie" }), HttpStatusCode.Created);
        var moved = await Body(await manager.PostAsJsonAsync($"/api/v1/cash-sessions/{id}/movements", new { type = "cash_out", amount = 200, reason = "Gaz" }), HttpStatusCode.Created);
        // Expected cash is 5000 float + 3000 sales + 1000 cash_in − 200 cash_out − 500 refund =
        // 8300.
        Assert.Equal(5000m + 3000m + 1000m - 200m - 500m, Dec(moved, "expectedCash"));
        var summary = await Body(await manager.GetAsync($"/api/v1/cash-sessions/{id}"), HttpStatusCode.OK);
        // salesTotal stays 3000 although 500 was refunded; the refund is reported apart as
        // cashRefunds.
        Assert.Equal((2, 3000m, 500m), (summary.GetProperty("salesCount").GetInt32(), Dec(summary, "salesTotal"), Dec(summary, "cashRefunds")));
        // The cashier can see the till's open session but not its detail, which answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await cashier.GetAsync($"/api/v1/cash-sessions/{id}")).StatusCode);

        // 8000 counted against 8300 expected leaves a gap, and closing without a note is refused
        // with 400.
        await Body(await manager.PostAsJsonAsync($"/api/v1/cash-sessions/{id}/close", new { countedCash = 8000 }), HttpStatusCode.BadRequest);
        var closed = await Body(await manager.PostAsJsonAsync($"/api/v1/cash-sessions/{id}/close", new { countedCash = 8000, note = "Billet déchiré" }), HttpStatusCode.OK);
        // The difference is counted minus expected: 8000 − 8300 = −300.
        Assert.Equal(("closed", -300m), (closed.GetProperty("status").GetString(), Dec(closed, "difference")));
        // Once the session is closed the manager has no current session, so the route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await manager.GetAsync("/api/v1/cash-sessions/current")).StatusCode);
    }

    [Fact]
    public async Task Z_closing_counts_each_void_once_and_chains_its_hashes()
    {
        var (product, register) = await ShopAsync(1000);
        var owner = await api.AsAsync("owner");
        var session = await SessionAsync(owner, register);
        // Closings cover the whole site, so the preview's net is taken first and compared by
        // difference.
        var before = await Body(await owner.GetAsync("/api/v1/closings/preview"), HttpStatusCode.OK);

        // Returns the raw response so each caller checks the status; every refund gets a fresh key
        // and draws from the session.
        Task<HttpResponseMessage> Refund(Guid sale, decimal amount) => owner.PostAsJsonAsync($"/api/v1/sales/{sale}/refunds",
            new { amount, method = "cash", reason = "Geste commercial", idempotencyKey = Guid.NewGuid().ToString(), cashSessionId = session });
        // Kept and refunded in part until after the first closing, then voided in the next one.
        var kept = await SoldAsync(owner, Sale(product, 1, session, new { method = "cash", amount = 1000 }));
        // The kept sale now nets 1000 − 400 = 600.
        await Body(await Refund(kept, 400), HttpStatusCode.Created);
        // Made, refunded in part and voided within the same period: it leaves no trace in the net.
        var cancelled = await SoldAsync(owner, Sale(product, 2, session, new { method = "cash", amount = 2000 }));
        // This sale nets 2000 − 500 before its void takes off the remaining 1500.
        await Body(await Refund(cancelled, 500), HttpStatusCode.Created);
        await Body(await owner.PostAsJsonAsync($"/api/v1/sales/{cancelled}/void", new { reason = "Doublon", cashSessionId = session }), HttpStatusCode.OK);
        var preview = await Body(await owner.GetAsync("/api/v1/closings/preview"), HttpStatusCode.OK);
        // Net rises by 600 from the kept sale alone: (1000 − 400) + (2000 − 500 − 1500) = 600.
        Assert.Equal(Dec(before, "net") + 600m, Dec(preview, "net"));

        // A closing posted with no body answers 409 here, so the next call sets force to get past
        // that.
        await Body(await owner.PostAsync("/api/v1/closings", null), HttpStatusCode.Conflict);
        var z1 = await Body(await owner.PostAsJsonAsync("/api/v1/closings", new { force = true }), HttpStatusCode.Created);
        // The forced closing records exactly the net and gross the preview showed.
        Assert.Equal((Dec(preview, "net"), Dec(preview, "gross")), (Dec(z1, "net"), Dec(z1, "gross")));

        // Voiding a sale an earlier closing counted takes off once what its refund left.
        await Body(await owner.PostAsJsonAsync($"/api/v1/sales/{kept}/void", new { reason = "Retour client", cashSessionId = session }), HttpStatusCode.OK);
        // The second closing takes off the kept sale's remaining 600 once. It counts 1 void and 0
        // refunds, because the earlier 400 refund belongs to the first closing.
        var z2 = await Body(await owner.PostAsJsonAsync("/api/v1/closings", new { force = true }), HttpStatusCode.Created);
        Assert.Equal((z1.GetProperty("number").GetInt32() + 1, -600m, 1, 0), (z2.GetProperty("number").GetInt32(), Dec(z2, "net"),
            z2.GetProperty("voidedCount").GetInt32(), z2.GetProperty("refundsCount").GetInt32()));
        // The running total across closings falls by the same 600.
        Assert.Equal(Dec(z1, "cumulativeTotal") - 600m, Dec(z2, "cumulativeTotal"));

        // With limit 2 the list returns the newest closing first: z2, then z1.
        var list = (await Body(await owner.GetAsync("/api/v1/closings?limit=2"), HttpStatusCode.OK)).EnumerateArray().ToList();
        Assert.Equal([z2.GetProperty("id").GetGuid(), z1.GetProperty("id").GetGuid()], list.Select(z => z.GetProperty("id").GetGuid()));
        // Checks the chained hashes over the stored closings.
        var chain = await Body(await owner.GetAsync("/api/v1/closings/verify"), HttpStatusCode.OK);
        Assert.True(chain.GetProperty("valid").GetBoolean());
        // Reprinting the first closing keeps its stored hash, and its text is marked DUPLICATA.
        var reprint = await Body(await owner.GetAsync($"/api/v1/closings/{z1.GetProperty("id")}"), HttpStatusCode.OK);
        Assert.Equal(z1.GetProperty("hash").GetString(), reprint.GetProperty("hash").GetString());
        Assert.Contains("DUPLICATA", reprint.GetProperty("text").GetString());
    }
}
