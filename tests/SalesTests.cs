/*
 * Each test builds a separate site through SiteAsync, so document numbers, stock and cash totals
 * start from the same known values every time. SiteAsync takes the tenant, site and users from the
 * AuthTests helpers and inserts a till, a priced product and opening stock by raw SQL. Tests then
 * drive the services through SaleContext or CurrentUser values. Results are checked both in
 * returned records and by direct SQL through ScalarAsync. Sale builds a one-line request with a
 * fresh idempotency key, and OpenAsync opens a session whose 5000 float underlies every
 * expected-cash sum.
 */
using Dapper;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Cash;
using Melvavel.LocalApi.Reports;
using Melvavel.LocalApi.Sales;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Melvavel.LocalApi.Tests;

/// <summary>Sales, payments, after-sale, cash sessions, Z closings and reports, each on its own site.</summary>
[Collection("db")]
public sealed class SalesTests(DatabaseFixture fx)
{
    /// <summary>
    /// Each property builds a fresh service on each access, all over the fixture's shared data
    /// source.
    /// </summary>
    SaleService Sales => new(fx.DataSource, NullLogger<SaleService>.Instance);
    AfterSaleService After => new(fx.DataSource);
    CashSessionService Cash => new(fx.DataSource);

    sealed record Site(CurrentUser Cashier, CurrentUser Manager, Guid Register, Guid Product);

    /// <summary>A site with a cashier, a manager (PIN 1357), a till and a product at 1 000 with 10 in stock.</summary>
    async Task<Site> SiteAsync()
    {
        var (tenant, site) = await AuthTests.SiteAsync(fx);
        var cashier = await AuthTests.UserAsync(fx, tenant, site, "cashier");
        var manager = await AuthTests.UserAsync(fx, tenant, site, "manager", pin: "1357");
        var (register, product) = (Guid.NewGuid(), Guid.NewGuid());
        await using var db = await fx.DataSource.OpenConnectionAsync();
        // Price 1000 at this site only, and a single +10 receipt movement, so stock sums start at
        // 10.
        await db.ExecuteAsync("""
            insert into cash_registers(id, tenant_id, establishment_id, name) values (@register, @tenant, @site, 'Caisse 1');
            insert into products(id, tenant_id, name) values (@product, @tenant, 'Poulet braisé');
            insert into establishment_prices(establishment_id, product_id, price) values (@site, @product, 1000);
            insert into stock_movements(id, establishment_id, product_id, quantity_delta, movement_type, source_type)
            values (gen_random_uuid(), @site, @product, 10, 'receipt', 'inventory');
            """, new { register, product, tenant, site });
        return new Site(cashier, manager, register, product);
    }

    /// <summary>
    /// Narrows a user to the tenant, site and user ids that SaleService takes.
    /// </summary>
    static SaleContext Ctx(CurrentUser u) => new(u.TenantId, u.EstablishmentId, u.UserId);

    /// <summary>
    /// A new GUID key on every call means two calls never replay; only reusing the same request
    /// object replays.
    /// </summary>
    static CreateSaleRequest Sale(Site s, Guid? session, decimal quantity, params PaymentInput[] payments) =>
        new(null, null, Guid.NewGuid().ToString(), [new SaleLine(s.Product, quantity)], session, [.. payments]);

    async Task<Guid> OpenAsync(Site s) => (await Cash.OpenAsync(s.Cashier, new OpenSessionRequest(s.Register, 5000))).Value!.Id;

    /// <summary>
    /// Also used to run inserts and updates whose scalar result is discarded.
    /// </summary>
    async Task<T> ScalarAsync<T>(string sql, object args)
    {
        await using var db = await fx.DataSource.OpenConnectionAsync();
        return (await db.ExecuteScalarAsync<T>(sql, args))!;
    }

    [Fact]
    public async Task CashSale_GivesChangeOnlyWhenTendered_AndReplaysItsKey()
    {
        var s = await SiteAsync();
        var session = await OpenAsync(s);

        // 2 × 1000 paid with exactly 2000: no change is given, and this first sale of the site is
        // V-000001.
        var exact = Sale(s, session, 2, new PaymentInput("cash", 2000));
        var created = Assert.IsType<SaleCreated>(await Sales.CreateAsync(Ctx(s.Cashier), exact));
        Assert.Equal(("paid", (decimal?)null, "V-000001"), (created.PaymentStatus, created.ChangeGiven, created.DocumentNumber));
        var replay = Assert.IsType<SaleReplayed>(await Sales.CreateAsync(Ctx(s.Cashier), exact));
        Assert.Equal(created.SaleId, replay.SaleId);

        // 5000 tendered against 1000 due gives 4000 change, so the till gains only 1000: 5000
        // float + 2000 + 1000.
        var tendered = Assert.IsType<SaleCreated>(await Sales.CreateAsync(Ctx(s.Cashier), Sale(s, session, 1, new PaymentInput("cash", 1000, 5000))));
        Assert.Equal(4000m, tendered.ChangeGiven);
        Assert.Equal(5000m + 2000m + 1000m, (await Cash.CurrentAsync(s.Cashier))!.ExpectedCash);
        // A cash payment with no session is rejected.
        Assert.IsType<SaleRejected>(await Sales.CreateAsync(Ctx(s.Cashier), Sale(s, null, 1, new PaymentInput("cash", 1000))));

        // With the sequence at 1000000, the number grows to seven digits instead of being cut to
        // six.
        await ScalarAsync<int>("update document_sequences set next_value = 1000000 where establishment_id = @EstablishmentId", s.Cashier);
        Assert.Equal("V-1000000", Assert.IsType<SaleCreated>(await Sales.CreateAsync(Ctx(s.Cashier), Sale(s, null, 1))).DocumentNumber);
    }

    [Fact]
    public async Task Discount_NeedsAManagersPin()
    {
        var s = await SiteAsync();
        var manager = await ScalarAsync<string>("select username from users where id = @UserId", s.Manager);
        // The approver is named by username, taken from the users row, and checked against the PIN
        // given.
        CreateSaleRequest Discounted(string? pin) => Sale(s, null, 1) with { Discount = new DiscountInput("amount", 100, "Client fidèle", manager, pin) };

        // No PIN and a wrong PIN are both rejected; with 1357 the total is 1000 − 100 = 900 and
        // the manager is stored as approver.
        Assert.IsType<SaleRejected>(await Sales.CreateAsync(Ctx(s.Cashier), Discounted(null)));
        Assert.IsType<SaleRejected>(await Sales.CreateAsync(Ctx(s.Cashier), Discounted("0000")));
        var sale = Assert.IsType<SaleCreated>(await Sales.CreateAsync(Ctx(s.Cashier), Discounted("1357")));
        Assert.Equal(900m, sale.Total);
        Assert.Equal(s.Manager.UserId, await ScalarAsync<Guid>("select discount_approved_by from sales where id = @SaleId", sale));

        // A 100 percent discount leaves 0 due, which counts as paid both in the result and in the
        // sales row.
        var free = Assert.IsType<SaleCreated>(await Sales.CreateAsync(Ctx(s.Cashier), Sale(s, null, 1) with { Discount = new DiscountInput("percent", 100, "Offert", manager, "1357") }));
        Assert.Equal((0m, "paid", "paid"), (free.Total, free.PaymentStatus, await ScalarAsync<string>("select payment_status from sales where id = @SaleId", free)));
    }

    [Fact]
    public async Task MobileMoney_StaysPendingUntilConfirmed()
    {
        var s = await SiteAsync();
        var sale = Assert.IsType<SaleCreated>(await Sales.CreateAsync(Ctx(s.Cashier), Sale(s, null, 1)));
        var payments = new PaymentService(fx.DataSource);
        var request = new RecordPaymentRequest(sale.SaleId, "mobile_money", 1000, "mm-1", ProviderReference: "OM-42");

        var pending = await payments.RecordAsync(Ctx(s.Cashier), request);
        // Mobile money is recorded as pending and leaves the sale unpaid; posting the same request
        // again is flagged as a replay.
        Assert.Equal((201, "pending", "unpaid"), (pending.StatusCode, pending.Value!.Status, pending.Value.SalePaymentStatus));
        Assert.True((await payments.RecordAsync(Ctx(s.Cashier), request)).Value!.Replay);

        // A fail decision with an empty request gives 400; the confirm then marks the sale paid at
        // 1000, and a second confirm gives 409.
        Assert.Equal(400, (await After.FailPaymentAsync(s.Manager, pending.Value.PaymentId, new PaymentDecisionRequest())).StatusCode);
        var confirmed = await After.ConfirmPaymentAsync(s.Manager, pending.Value.PaymentId, new PaymentDecisionRequest());
        Assert.Equal(("paid", 1000m), (confirmed.Value!.PaymentStatus, confirmed.Value.AmountPaid));
        Assert.Equal(409, (await After.ConfirmPaymentAsync(s.Manager, pending.Value.PaymentId, new PaymentDecisionRequest())).StatusCode);
    }

    [Fact]
    public async Task Refund_ReturnsStock_OnlyWithinWhatWasSold()
    {
        var s = await SiteAsync();
        var session = await OpenAsync(s);
        var sale = Assert.IsType<SaleCreated>(await Sales.CreateAsync(Ctx(s.Cashier), Sale(s, session, 3, new PaymentInput("cash", 2000))));
        var item = await ScalarAsync<Guid>("select id from sale_items where sale_id = @SaleId", sale);
        // The key is "r-" plus the quantity, so two Refund(1) calls share a key and the second
        // replays with 200.
        RefundRequest Refund(decimal quantity) => new(1000, "cash", "Plat froid", "r-" + quantity, session, [new RefundItemInput(item, quantity)]);

        // Refunding 4 of the 3 sold gives 400.
        Assert.Equal(400, (await After.RefundAsync(s.Cashier, sale.SaleId, Refund(4))).StatusCode);
        var refunded = await After.RefundAsync(s.Cashier, sale.SaleId, Refund(1));
        Assert.Equal((201, "partially_refunded", 1m), (refunded.StatusCode, refunded.Value!.Status, refunded.Value.Items[0].RefundedQuantity));
        Assert.Equal(200, (await After.RefundAsync(s.Cashier, sale.SaleId, Refund(1))).StatusCode);
        var rest = await new PaymentService(fx.DataSource).RecordAsync(Ctx(s.Cashier), new RecordPaymentRequest(sale.SaleId, "cash", 1000, "rest", session));
        // 3000 due, 2000 paid and 1000 refunded; the remaining 1000 payment brings the sale to
        // paid.
        Assert.Equal((201, "paid"), (rest.StatusCode, rest.Value?.SalePaymentStatus));
        // Stock: 10 − 3 sold + 1 refunded = 8.
        Assert.Equal(8m, await ScalarAsync<decimal>("select sum(quantity_delta) from stock_movements where product_id = @Product", s));
        // Till: 5000 float + 2000 − 1000 refunded + 1000 paid = 7000.
        Assert.Equal(5000m + 2000m - 1000m + 1000m, (await Cash.CurrentAsync(s.Cashier))!.ExpectedCash);
    }

    [Fact]
    public async Task Void_RefundsByMethod_RestocksAndReversesLoyalty()
    {
        var s = await SiteAsync();
        var session = await OpenAsync(s);
        var customer = Guid.NewGuid();
        // With earnPer 1000, a 3000 sale earns 3 points.
        await ScalarAsync<int>("""
            insert into establishment_settings(establishment_id, settings) values (@site, '{"loyalty":{"enabled":true,"earnPer":1000}}');
            insert into customers(id, tenant_id, name) values (@customer, @tenant, 'Awa');
            """, new { site = s.Cashier.EstablishmentId, tenant = s.Cashier.TenantId, customer });
        var sale = Assert.IsType<SaleCreated>(await Sales.CreateAsync(Ctx(s.Cashier),
            Sale(s, session, 3, new PaymentInput("cash", 3000)) with { CustomerId = customer }));
        Assert.Equal(3, sale.LoyaltyEarned);

        // Voiding a cash sale without a session gives 400; with one, the whole 3000 goes back in a
        // single refund.
        Assert.Equal(400, (await After.VoidAsync(s.Cashier, sale.SaleId, new VoidSaleRequest("Erreur de saisie"))).StatusCode);
        var voided = await After.VoidAsync(s.Cashier, sale.SaleId, new VoidSaleRequest("Erreur de saisie", session));
        Assert.Equal(("voided", 3000m), (voided.Value!.Status, voided.Value.Refunds.Single().Amount));
        // Loyalty movements net to 0 and stock returns to 10; a second void gives 409.
        Assert.Equal(0, await ScalarAsync<int>("select coalesce(sum(points), 0)::int from loyalty_movements where customer_id = @customer", new { customer }));
        Assert.Equal(10m, await ScalarAsync<decimal>("select sum(quantity_delta) from stock_movements where product_id = @Product", s));
        Assert.Equal(409, (await After.VoidAsync(s.Cashier, sale.SaleId, new VoidSaleRequest("Encore", session))).StatusCode);
    }

    [Fact]
    public async Task CashSession_OnePerTillAndUser_ClosesOnItsExpectedCash()
    {
        var s = await SiteAsync();
        var session = await OpenAsync(s);
        // The till is taken, so the manager gets 409, and the cashier gets 409 for a second
        // session.
        Assert.Equal(409, (await Cash.OpenAsync(s.Manager, new OpenSessionRequest(s.Register, 0))).StatusCode);
        Assert.Equal(409, (await Cash.OpenAsync(s.Cashier, new OpenSessionRequest(s.Register, 0))).StatusCode);

        // Taking out 6000 when 5000 is expected gives 400; the boolean argument decides between
        // 403 and the accepted move to 6000.
        Assert.Equal(400, (await Cash.AddMovementAsync(s.Cashier, false, session, new CashMovementRequest("cash_out", 6000, "Banque"))).StatusCode);
        Assert.Equal(403, (await Cash.AddMovementAsync(s.Manager, false, session, new CashMovementRequest("cash_in", 1000, "Monnaie"))).StatusCode);
        var moved = await Cash.AddMovementAsync(s.Manager, true, session, new CashMovementRequest("cash_in", 1000, "Monnaie"));
        Assert.Equal(6000m, moved.Value!.ExpectedCash);

        // Counting 5900 against 6000 expected needs a note: without one 400, with one the session
        // closes with a −100 difference.
        Assert.Equal(400, (await Cash.CloseAsync(s.Cashier, false, session, new CloseSessionRequest(5900))).StatusCode);
        var closed = await Cash.CloseAsync(s.Cashier, false, session, new CloseSessionRequest(5900, "Pièce perdue"));
        Assert.Equal(("closed", -100m), (closed.Value!.Status, closed.Value.Difference));
        Assert.Null(await Cash.CurrentAsync(s.Cashier));
        // Once closed, the till can be opened again, here by the manager.
        Assert.Equal(201, (await Cash.OpenAsync(s.Manager, new OpenSessionRequest(s.Register, 0))).StatusCode);
    }

    [Fact]
    public async Task ZClosing_NeedsSomethingToClose_AndTamperingIsFound()
    {
        var s = await SiteAsync();
        var closings = new ClosingService(fx.DataSource);
        // With no sales yet, the Z closing gives 400; Force is set on the closing made after one
        // sale.
        Assert.Equal(400, (await closings.CloseAsync(s.Manager, new ClosingRequest())).StatusCode);
        var session = await OpenAsync(s);
        await Sales.CreateAsync(Ctx(s.Cashier), Sale(s, session, 2, new PaymentInput("cash", 2000)));

        var z1 = (await closings.CloseAsync(s.Manager, new ClosingRequest(Force: true))).Value!;
        // Adding 1 to the stored net makes verification fail, and BrokenAt 1 points at this first
        // closing.
        await ScalarAsync<int>("update daily_closings set net = net + 1 where id = @Id", z1);
        Assert.Equal((false, 1), ((await closings.VerifyAsync(s.Manager)).Valid, (await closings.VerifyAsync(s.Manager)).BrokenAt));
    }

    [Fact]
    public async Task Report_SummaryAndCsv_CountTheDay()
    {
        var s = await SiteAsync();
        var session = await OpenAsync(s);
        await Sales.CreateAsync(Ctx(s.Cashier), Sale(s, session, 2, new PaymentInput("cash", 2000)));
        // The second sale, 1 × 1000 with no payment, is voided, so the day holds one paid sale and
        // one voided sale.
        var voided = Assert.IsType<SaleCreated>(await Sales.CreateAsync(Ctx(s.Cashier), Sale(s, null, 1)));
        await After.VoidAsync(s.Cashier, voided.SaleId, new VoidSaleRequest("Doublon"));
        var reports = new ReportService(fx.DataSource);

        var kpis = (await reports.SummaryAsync(s.Manager, null, null)).Value!.Kpis;
        // Expected figures: 1 sale at 2000 gross, 1 voided at 1000, and 2 items sold, so the
        // voided item is not counted.
        Assert.Equal((1, 2000m, 1, 1000m, 2m), (kpis.SalesCount, kpis.Gross, kpis.VoidedCount, kpis.VoidedTotal, kpis.ItemsSold));
        var csv = System.Text.Encoding.UTF8.GetString((await reports.SalesCsvAsync(s.Manager, null, null)).Value.Content).Split('\n');
        // The CSV starts with a UTF-8 byte order mark and uses semicolons, and the voided sale
        // V-000002 is shown as cancelled and unpaid.
        Assert.StartsWith("\uFEFFNuméro;Date;Heure", csv[0]);
        Assert.Contains(csv, l => l.StartsWith("V-000002;") && l.Contains(";Annulée;Non payée"));
        // A start date after the end date gives 400.
        Assert.Equal(400, (await reports.SummaryAsync(s.Manager, "2026-02-01", "2026-01-01")).StatusCode);
    }
}
