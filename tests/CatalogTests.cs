/*
 * Database tests of catalogue, stock, purchasing, coupon and loyalty rules, acting as the demo
 * owner. Each test makes its own site under the demo tenant, so balances, stock policies and
 * document sequences start empty. Products, SKUs, codes and keys get a random suffix through
 * Unique, so repeated runs against the same database do not clash. Each service is newly created
 * on every property access and shares only the database with the others.
 */
using Xunit;
using Dapper;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Catalog;
using Melvavel.LocalApi.Customers;
using Melvavel.LocalApi.Inventory;
using Microsoft.Extensions.Options;

namespace Melvavel.LocalApi.Tests;

/// <summary>Catalogue, stock, purchasing, coupon and loyalty rules, through the services.</summary>
[Collection("db")]
public sealed class CatalogTests(DatabaseFixture db)
{
    /// <summary>
    /// Builds a new service on each access; media files go to the temp folder.
    /// </summary>
    private CatalogService Catalog => new(db.DataSource, Options.Create(new MediaOptions { Path = Path.GetTempPath() }));
    private StockService Stock => new(db.DataSource);

    /// <summary>A new active site of the demo tenant, so stock and settings stay local to one test.</summary>
    private async Task<CurrentUser> SiteAsync(string timezone = "Africa/Abidjan")
    {
        await using var c = await db.DataSource.OpenConnectionAsync();
        var site = Guid.NewGuid();
        await c.ExecuteAsync("""
            insert into establishments(id, tenant_id, name, status, timezone, currency_code)
            values (@site, @tenant, @name, 'active', @timezone, 'XOF')
            """, new { site, tenant = DatabaseFixture.DemoTenant, name = "Site " + site.ToString("N")[..6], timezone });
        // Acts as the seeded demo owner, with a new random fourth id.
        var owner = await c.ExecuteScalarAsync<Guid>("select id from users where tenant_id = @tenant and username = 'owner.demo'",
            new { tenant = DatabaseFixture.DemoTenant });
        return new CurrentUser(owner, DatabaseFixture.DemoTenant, site, Guid.NewGuid(), "owner");
    }

    /// <summary>
    /// The prefix plus 8 hex digits of a new Guid.
    /// </summary>
    private static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// A null price is allowed so that ingredients can be created without one.
    /// </summary>
    private async Task<AdminProduct> ProductAsync(CurrentUser user, string type = "simple", decimal? price = 1000m) =>
        (await Catalog.CreateAsync(user, new ProductInput(Unique("P "), price, Unique("SKU-"), ProductType: type))).Value!;

    [Fact]
    public async Task Sku_and_barcodes_are_unique_a_stale_edit_is_refused_and_a_recipe_takes_only_ingredients()
    {
        var user = await SiteAsync();
        var sku = Unique("SKU-");
        var barcode = Unique("BC");
        var first = await Catalog.CreateAsync(user, new ProductInput("Café", 1000m, sku, Barcodes: [barcode]));
        Assert.Equal(201, first.StatusCode);
        // A reused SKU, or a barcode already held by another product, gives 409.
        var sameSku = await Catalog.CreateAsync(user, new ProductInput("Thé", 800m, sku));
        Assert.Equal((409, "Ce SKU est déjà utilisé par un autre produit."), (sameSku.StatusCode, sameSku.Error));
        var sameBarcode = await Catalog.CreateAsync(user, new ProductInput("Thé", 800m, Unique("SKU-"), Barcodes: [barcode]));
        Assert.Equal((409, "Un de ces codes-barres est déjà attribué à un autre produit."), (sameBarcode.StatusCode, sameBarcode.Error));

        var coffee = first.Value!;
        var updated = await Catalog.UpdateAsync(user, coffee.Id,
            new ProductInput("Café", 1200m, sku, Barcodes: [barcode], ExpectedVersion: coffee.Version));
        Assert.Equal(1200m, updated.Value!.Price);
        // The first update moved the version on, so a second update that still sends the old
        // version is refused with 409.
        var stale = await Catalog.UpdateAsync(user, coffee.Id, new ProductInput("Café", 1300m, sku, ExpectedVersion: coffee.Version));
        Assert.Equal(409, stale.StatusCode);
        // A 10% promotion takes the 1200 price down to 1080 on the POS view; the stock level is
        // "out" because nothing was received at this new site.
        await new PromotionService(db.DataSource).SaveAsync(user, null, new PromotionInput("Happy hour", "percent", 10m));
        var pos = (await Catalog.PosCatalogAsync(user)).Single(p => p.Id == coffee.Id);
        Assert.Equal((1080m, "Happy hour", "out", barcode), (pos.PromoPrice, pos.PromoName, pos.StockLevel, pos.Barcodes));

        // A recipe line whose product is not an ingredient (here the coffee itself) is refused
        // with 400.
        var notIngredient = await Catalog.SaveRecipeAsync(user, coffee.Id, new RecipeInput([new RecipeLineInput(coffee.Id, 1m)]));
        Assert.Equal(400, notIngredient.StatusCode);
    }

    [Fact]
    public async Task Csv_import_preview_writes_nothing_and_commit_creates_then_updates_the_good_rows()
    {
        var user = await SiteAsync();
        var (a, b, category) = (Unique("IMP-"), Unique("IMP-"), Unique("Boissons "));
        // Semicolon-separated with French headers. The first data row's price "1 500,50" has a
        // space as thousands separator and a comma as decimal mark. The second row has no name and
        // an unreadable price.
        var csv = $"Nom;SKU;Prix;Catégorie\nJus;{a};1 500,50;{category}\n;{Unique("IMP-")};abc;\nSoda;{b};800;{category}\n";

        var preview = (await Catalog.ImportAsync(user, new ImportRequest(csv), true)).Value!;
        Assert.Equal((2, 0, 1), (preview.Created, preview.Updated, preview.Rejected));
        Assert.Equal((3, "error", "Prix illisible : abc"), (preview.Lines[1].Line, preview.Lines[1].Action, preview.Lines[1].Error));
        Assert.DoesNotContain(await Catalog.ListAsync(user), p => p.Sku == a);

        // The commit gives the same counts, and the shared category is created once for both rows.
        var commit = (await Catalog.ImportAsync(user, new ImportRequest(csv), false)).Value!;
        Assert.Equal((2, 0, 1), (commit.Created, commit.Updated, commit.Rejected));
        var juice = (await Catalog.ListAsync(user)).Single(p => p.Sku == a);
        Assert.Equal((1500.50m, category), (juice.Price, juice.Category));
        Assert.Single(await Catalog.CategoriesAsync(user), c => c.Name == category);

        // Comma-separated with lower-case headers and only sku and price: the existing row is
        // updated, and its name is kept.
        var again = (await Catalog.ImportAsync(user, new ImportRequest($"sku,prix\n{a},1600\n"), false)).Value!;
        Assert.Equal((0, 1), (again.Created, again.Updated));
        var juiceNow = (await Catalog.ListAsync(user, juice.Id)).Single();
        Assert.Equal(("Jus", 1600m), (juiceNow.Name, juiceNow.Price));
        // A header with neither a name nor a SKU column is refused with 400.
        Assert.Equal(400, (await Catalog.ImportAsync(user, new ImportRequest("code;tarif\nX;1\n"), true)).StatusCode);
    }

    [Fact]
    public async Task Stock_movements_replay_by_key_transfers_follow_the_negative_policy_between_two_sites()
    {
        var user = await SiteAsync();
        var other = await SiteAsync();
        var product = await ProductAsync(user);
        var key = Unique("k");
        var receipt = await Stock.RecordAsync(user, new StockMovementRequest(product.Id, "receipt", 10m, key));
        // The same key replays the first movement: 200 instead of 201, with the same quantity.
        var replay = await Stock.RecordAsync(user, new StockMovementRequest(product.Id, "receipt", 10m, key));
        Assert.Equal((201, 10m, 200, 10m), (receipt.StatusCode, receipt.Value!.Quantity, replay.StatusCode, replay.Value!.Quantity));
        // A count sets the on-hand quantity to 6 in absolute terms, down from 10.
        var count = await Stock.RecordAsync(user, new StockMovementRequest(product.Id, "count", 6m, Unique("k")));
        Assert.Equal(6m, count.Value!.Quantity);

        await Stock.SetPolicyAsync(user, new StockPolicyRequest("block"));
        // Under the block policy, moving 8 out of 6 is refused.
        var tooMuch = await Stock.TransferAsync(user, new StockTransferRequest(other.EstablishmentId, [new TransferLine(product.Id, 8m)], Unique("t")));
        Assert.StartsWith("Stock insuffisant", tooMuch.Error);

        var transferKey = Unique("t");
        var transfer = await Stock.TransferAsync(user, new StockTransferRequest(other.EstablishmentId, [new TransferLine(product.Id, 4m)], transferKey));
        // Adds 100 more transfers from this site after the first one; the replay by key must still
        // find the original among them.
        await using (var c = await db.DataSource.OpenConnectionAsync())
            await c.ExecuteAsync("""
                insert into stock_transfers(id, tenant_id, from_establishment_id, to_establishment_id, idempotency_key)
                select gen_random_uuid(), @TenantId, @EstablishmentId, @to, 'later-' || n from generate_series(1, 100) n
                """, new { user.TenantId, user.EstablishmentId, to = other.EstablishmentId });
        var again = await Stock.TransferAsync(user, new StockTransferRequest(other.EstablishmentId, [new TransferLine(product.Id, 4m)], transferKey));
        Assert.Equal((201, 200, $"{product.Name} × 4"), (transfer.StatusCode, again.StatusCode, again.Value!.Lines));
        // 6 − 4 leaves 2 here, and the other site now holds 4.
        Assert.Equal(2m, (await Stock.BalancesAsync(user, product.Id)).Single().Quantity);
        Assert.Equal(4m, (await Stock.BalancesAsync(other, product.Id)).Single().Quantity);

        await Stock.SetPolicyAsync(user, new StockPolicyRequest("allow"));
        // Under the allow policy, moving 5 out of 2 succeeds and leaves −3.
        var negative = await Stock.TransferAsync(user, new StockTransferRequest(other.EstablishmentId, [new TransferLine(product.Id, 5m)], Unique("t")));
        Assert.Equal((201, -3m), (negative.StatusCode, (await Stock.BalancesAsync(user, product.Id)).Single().Quantity));
    }

    [Fact]
    public async Task Receiving_a_purchase_order_adds_stock_sets_the_last_cost_and_closes_the_order()
    {
        var user = await SiteAsync();
        var purchases = new PurchaseService(db.DataSource);
        var product = await ProductAsync(user, "ingredient", null);
        var supplier = (await purchases.SaveSupplierAsync(user, null, new SupplierInput(Unique("Fournisseur ")))).Value!;
        // A second supplier with the same name gives 409.
        Assert.Equal(409, (await purchases.SaveSupplierAsync(user, null, new SupplierInput(supplier.Name))).StatusCode);
        // Seeds this site's purchase_order sequence with the BC- prefix and 100000 as its next
        // value; the insert fills the columns by position.
        await using (var c = await db.DataSource.OpenConnectionAsync())
            await c.ExecuteAsync("insert into document_sequences values (@EstablishmentId, 'purchase_order', 'BC-', 100000)", user);
        // 10 × 300 gives the 3000 total on a draft order.
        var order = (await purchases.SaveOrderAsync(user, null, new PurchaseOrderInput(supplier.Id, [new PurchaseLineInput(product.Id, 10m, 300m)]))).Value!;
        Assert.Equal(("draft", 3000m, "BC-100000"), (order.Status, order.Total, order.Number));
        Assert.Contains(await purchases.OrdersAsync(user), o => o.Number == order.Number);

        var key = Unique("r");
        // Receiving 4 at a cost of 320 leaves the order partly received, and replaying the key
        // answers 200. The balance is 4, and the last cost comes from the receipt (320), not from
        // the order line (300).
        var first = await purchases.ReceiveAsync(user, order.Id, new ReceiveInput(key, [new ReceiveLineInput(product.Id, 4m, 320m)]));
        var replay = await purchases.ReceiveAsync(user, order.Id, new ReceiveInput(key, [new ReceiveLineInput(product.Id, 4m, 320m)]));
        Assert.Equal((201, "partially_received", 200), (first.StatusCode, first.Value!.Status, replay.StatusCode));
        var balance = (await Stock.BalancesAsync(user, product.Id)).Single();
        Assert.Equal((4m, 320m), (balance.Quantity, balance.LastCost));

        // 4 received plus 7 would be 11, more than the 10 ordered, so 400; 6 completes the order
        // and brings stock to 10.
        var over = await purchases.ReceiveAsync(user, order.Id, new ReceiveInput(Unique("r"), [new ReceiveLineInput(product.Id, 7m)]));
        Assert.Equal(400, over.StatusCode);
        var rest = await purchases.ReceiveAsync(user, order.Id, new ReceiveInput(Unique("r"), [new ReceiveLineInput(product.Id, 6m)]));
        Assert.Equal(("received", 10m), (rest.Value!.Status, (await Stock.BalancesAsync(user, product.Id)).Single().Quantity));
        // A received order cannot be cancelled (409); a draft can, and cancelling it a second time
        // returns an error message.
        Assert.Equal(409, (await purchases.ChangeStatusAsync(user, order.Id, "cancel", new PurchaseActionInput())).StatusCode);
        var dropped = (await purchases.SaveOrderAsync(user, null, new PurchaseOrderInput(supplier.Id, [new PurchaseLineInput(product.Id, 1m, 300m)]))).Value!;
        Assert.Equal("cancelled", (await purchases.ChangeStatusAsync(user, dropped.Id, "cancel", new PurchaseActionInput())).Value!.Status);
        Assert.Equal("Ce bon de commande est déjà annulé.", (await purchases.ChangeStatusAsync(user, dropped.Id, "cancel", new PurchaseActionInput())).Error);
    }

    [Fact]
    public async Task Coupons_check_code_dates_and_minimum_and_loyalty_adjustments_keep_the_balance_positive()
    {
        // A zone whose date is not the UTC date right now: validity follows the site's calendar day.
        var zone = DateTime.UtcNow.Hour >= 11 ? "Pacific/Kiritimati" : "Pacific/Pago_Pago";
        // Kiritimati is UTC+14, so from 10:00 UTC its local date is already tomorrow; Pago Pago is
        // UTC−11, so before 11:00 UTC its local date is still yesterday.
        var (user, today) = (await SiteAsync(zone), DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, zone)));
        var loyalty = new LoyaltyService(db.DataSource);
        var code = Unique("promo-");
        // The code is saved trimmed and in upper case, and saving it again gives 409.
        var coupon = (await loyalty.SaveCouponAsync(user, null, new CouponInput($" {code} ", "percent", 10m, MinAmount: 1000m, ValidFrom: today, ValidTo: today))).Value!;
        Assert.Equal(code.ToUpperInvariant(), coupon.Code);
        Assert.Equal(409, (await loyalty.SaveCouponAsync(user, null, new CouponInput(code, "amount", 500m))).StatusCode);
        // 10% of 1250 gives 125; 999 is under the 1000 minimum and gives 400. The lower-case code
        // still matches.
        Assert.Equal(125m, (await loyalty.CheckCouponAsync(user, code, 1250m)).Value!.Discount);
        Assert.Equal(400, (await loyalty.CheckCouponAsync(user, code, 999m)).StatusCode);

        var expired = Unique("old-");
        // Valid only until yesterday and only at this site, so checking it reports that it has
        // expired, and another site gets 404 when trying to update it.
        var local = (await loyalty.SaveCouponAsync(user, null, new CouponInput(expired, "amount", 500m, ValidTo: today.AddDays(-1), AllEstablishments: false))).Value!;
        Assert.Contains("a expiré", (await loyalty.CheckCouponAsync(user, expired, 1000m)).Error);
        Assert.Equal(404, (await loyalty.SaveCouponAsync(await SiteAsync(), local.Id, new CouponInput(expired, "amount", 500m))).StatusCode);

        var customer = (await new CustomerService(db.DataSource).CreateAsync(user, [], new CustomerInput("Client fidèle"))).Value!.Id;
        // +30 gives 30; −50 would leave −20 and gives 400; −10 gives 20.
        Assert.Equal(30, (await loyalty.AdjustAsync(user, customer, new LoyaltyAdjustRequest(30, "Bienvenue"))).Value);
        Assert.Equal(400, (await loyalty.AdjustAsync(user, customer, new LoyaltyAdjustRequest(-50, "Erreur"))).StatusCode);
        Assert.Equal(20, (await loyalty.AdjustAsync(user, customer, new LoyaltyAdjustRequest(-10, "Correction"))).Value);
    }
}
