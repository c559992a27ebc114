/*
 * HTTP tests that drive the catalogue, stock, purchasing, customer and loyalty endpoints. Each
 * test signs in through the shared ApiFixture as either the owner or the cashier role. A test
 * creates its own products, categories and customers, and asserts on the JSON each endpoint
 * returns. A few tests write rows straight to the database through the fixture's data source to
 * set up conditions that the API does not create itself.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Xunit;
using static Melvavel.LocalApi.Tests.ApiHelpers;

namespace Melvavel.LocalApi.Tests;

/// <summary>Catalogue, stock and purchasing, customers and loyalty: one HTTP test per job, through Program.2.cs.</summary>
public sealed class ApiCatalogTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// JSON null becomes a null decimal, which lets the tests compare optional prices such as a
    /// first price-history entry or a missing promotion price.
    /// </summary>
    private static decimal? Dec(JsonElement e) => e.ValueKind == JsonValueKind.Null ? null : e.GetDecimal();

    [Fact]
    public async Task Categories_and_products_are_created_edited_priced_and_shown_at_the_till()
    {
        // Each test runs as the owner role unless it says otherwise, and the owner may use the
        // management endpoints.
        var owner = await api.AsAsync("owner");
        var category = await Call(owner.PostAsJsonAsync("/api/v1/catalog/categories", new { name = U("Cat ") }), HttpStatusCode.Created);
        var categoryName = U("Boissons ");
        // The rename also sets a sort order, and both values are checked together as one tuple.
        var renamed = await Call(owner.PutAsJsonAsync($"/api/v1/catalog/categories/{Id(category)}", new { name = categoryName, sortOrder = 3 }));
        Assert.Equal((categoryName, 3), (renamed.GetProperty("name").GetString(), renamed.GetProperty("sortOrder").GetInt32()));

        var (sku, barcode) = (U("SKU-"), U("BC"));
        var response = await owner.PostAsJsonAsync("/api/v1/catalog/products",
            new { name = "Bissap", price = 1500m, sku, categoryId = Id(category), barcodes = new[] { barcode }, alertThreshold = 5m });
        var product = await Body(response, HttpStatusCode.Created);
        // A create answers with a Location header pointing at the new product's own URL.
        Assert.Equal($"/api/v1/catalog/products/{Id(product)}", response.Headers.Location?.OriginalString);
        Assert.Equal((1500m, categoryName), (product.GetProperty("price").GetDecimal(), product.GetProperty("category").GetString()));
        // The category listing counts the products attached to it, so the one product just created
        // gives a count of 1.
        Assert.Equal(1, Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/catalog/categories"), Id(category)).GetProperty("productCount").GetInt32());

        // The update sends back the version read from the create response, as the expected version
        // for the edit.
        var edited = await Call(owner.PutAsJsonAsync($"/api/v1/catalog/products/{Id(product)}", new { name = "Bissap", price = 1800m, sku,
            categoryId = Id(category), barcodes = new[] { barcode }, alertThreshold = 5m, expectedVersion = product.GetProperty("version").GetInt64() }));
        Assert.Equal(1800m, edited.GetProperty("price").GetDecimal());
        Assert.Equal(1800m, Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/catalog/products"), Id(product)).GetProperty("price").GetDecimal());

        var history = await owner.GetFromJsonAsync<JsonElement>($"/api/v1/catalog/products/{Id(product)}/prices");
        // Price history comes back newest first: the change from 1500 to 1800, and then the
        // initial price with no old price.
        Assert.Equal(new (decimal?, decimal)[] { (1500m, 1800m), (null, 1500m) },
            history.EnumerateArray().Select(h => (Dec(h.GetProperty("oldPrice")), h.GetProperty("newPrice").GetDecimal())));

        // The till listing is read as the cashier and filtered by category. The test expects only
        // the one product created in this category.
        var till = await (await api.AsAsync("cashier")).GetFromJsonAsync<JsonElement>($"/api/v1/products?categoryId={Id(category)}");
        var row = Assert.Single(till.EnumerateArray());
        // No stock was ever received for this product, so the till reports its stock level as
        // "out". Barcodes come back as a single string.
        Assert.Equal((1800m, barcode, "out", categoryName), (row.GetProperty("price").GetDecimal(), row.GetProperty("barcodes").GetString(),
            row.GetProperty("stockLevel").GetString(), row.GetProperty("category").GetString()));
        // The cashier role is refused when it tries to create a catalogue product.
        await Call((await api.AsAsync("cashier")).PostAsJsonAsync("/api/v1/catalog/products", new { name = "Interdit", price = 1m }), HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task A_product_image_is_uploaded_and_served_without_sign_in()
    {
        var owner = await api.AsAsync("owner");
        var product = await ProductAsync(owner, new { name = U("Photo "), price = 500m });
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        // The upload is named "photo.bin", yet the image is served as image/png, so the media type
        // is not taken from the file name.
        using var form = new MultipartFormDataContent { { new ByteArrayContent(png), "image", "photo.bin" } };
        var saved = await Call(owner.PostAsync($"/api/v1/catalog/products/{Id(product)}/image", form));
        var url = saved.GetProperty("imageUrl").GetString()!;
        Assert.StartsWith($"/api/v1/products/{Id(product)}/image", url);

        // A fresh client from the factory carries no sign-in, which shows the image URL can be
        // fetched anonymously.
        var image = await api.Factory.CreateClient().GetAsync(url);
        Assert.Equal("image/png", image.Content.Headers.ContentType?.MediaType);
        Assert.Equal(png, await image.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task A_recipe_is_saved_and_read_back_with_its_ingredient_costs()
    {
        var owner = await api.AsAsync("owner");
        var dish = await ProductAsync(owner, new { name = U("Plat "), price = 3000m });
        var rice = await ProductAsync(owner, new { name = U("Riz "), productType = "ingredient", baseUnit = "kg" });
        // Receiving 10 kg at 800 per unit gives the ingredient a cost to use when pricing the
        // recipe.
        await Call(owner.PostAsJsonAsync("/api/v1/inventory/movements",
            new { productId = Id(rice), type = "receipt", quantity = 10m, idempotencyKey = U("k"), unitCost = 800m }), HttpStatusCode.Created);

        var saved = await Call(owner.PutAsJsonAsync($"/api/v1/catalog/products/{Id(dish)}/recipe",
            new { lines = new[] { new { ingredientId = Id(rice), quantity = 0.25m } } }));
        // Line cost is quantity times unit cost: 0.25 × 800 = 200.
        Assert.Equal(200m, Assert.Single(saved.EnumerateArray()).GetProperty("cost").GetDecimal());
        var line = Assert.Single((await Call(owner.GetAsync($"/api/v1/catalog/products/{Id(dish)}/recipe"))).EnumerateArray());
        Assert.Equal((Id(rice), "kg", 0.25m, 200m), (line.GetProperty("ingredientId").GetGuid(), line.GetProperty("unit").GetString(),
            line.GetProperty("quantity").GetDecimal(), line.GetProperty("cost").GetDecimal()));
    }

    [Fact]
    public async Task A_csv_import_is_previewed_then_committed()
    {
        var owner = await api.AsAsync("owner");
        var (a, b) = (U("IMP-"), U("IMP-"));
        // The CSV is semicolon-separated, and prices use a space between thousands and a decimal
        // comma. "1 200,50" parses to 1200.50 and "abc" is rejected, which gives 1 created and 1
        // rejected.
        var csv = new { csv = $"Nom;SKU;Prix\nJus;{a};1 200,50\nSoda;{b};abc\n" };
        var preview = await Call(owner.PostAsJsonAsync("/api/v1/catalog/import/preview", csv));
        Assert.Equal((true, 1, 1), (preview.GetProperty("preview").GetBoolean(), preview.GetProperty("created").GetInt32(), preview.GetProperty("rejected").GetInt32()));
        // A preview creates nothing, so the first SKU must not appear yet.
        Assert.DoesNotContain((await owner.GetFromJsonAsync<JsonElement>("/api/v1/catalog/products")).EnumerateArray(), p => p.GetProperty("sku").GetString() == a);

        // The same CSV is committed, and only the valid row is created.
        var commit = await Call(owner.PostAsJsonAsync("/api/v1/catalog/import/commit", csv));
        Assert.Equal((false, 1), (commit.GetProperty("preview").GetBoolean(), commit.GetProperty("created").GetInt32()));
        var juice = (await owner.GetFromJsonAsync<JsonElement>("/api/v1/catalog/products")).EnumerateArray().Single(p => p.GetProperty("sku").GetString() == a);
        Assert.Equal(("Jus", 1200.50m), (juice.GetProperty("name").GetString(), juice.GetProperty("price").GetDecimal()));
    }

    [Fact]
    public async Task Promotions_on_chosen_products_or_a_category_price_the_till_and_pause()
    {
        var owner = await api.AsAsync("owner");
        var category = await Call(owner.PostAsJsonAsync("/api/v1/catalog/categories", new { name = U("Grillades ") }), HttpStatusCode.Created);
        var chosen = await ProductAsync(owner, new { name = U("Poulet "), price = 2000m });
        var other = await ProductAsync(owner, new { name = U("Poisson "), price = 3000m, categoryId = Id(category) });

        // A 10 percent promotion that applies only to the chosen product.
        var promo = await Call(owner.PostAsJsonAsync("/api/v1/catalog/promotions",
            new { name = "Midi", kind = "percent", value = 10m, scope = "product", productIds = new[] { Id(chosen) } }), HttpStatusCode.Created);
        // A fixed 500 discount that applies to every product in the category.
        await Call(owner.PostAsJsonAsync("/api/v1/catalog/promotions",
            new { name = "Grill", kind = "amount", value = 500m, scope = "category", categoryId = Id(category) }), HttpStatusCode.Created);
        // A promotion can be created already paused. It is the only one here sent without an
        // explicit scope.
        var later = await Call(owner.PostAsJsonAsync("/api/v1/catalog/promotions", new { name = "Soir", kind = "percent", value = 5m, isActive = false }), HttpStatusCode.Created);
        Assert.False(later.GetProperty("isActive").GetBoolean());
        // Updating an unknown promotion id answers 404.
        await Call(owner.PutAsJsonAsync($"/api/v1/catalog/promotions/{Guid.NewGuid()}", new { name = "Midi", kind = "percent", value = 10m }), HttpStatusCode.NotFound);
        var till = await owner.GetFromJsonAsync<JsonElement>("/api/v1/products");
        // 10% off 2000 gives 1800, and the till shows the promotion's name next to the price.
        Assert.Equal((1800m, "Midi"), (Find(till, Id(chosen)).GetProperty("promoPrice").GetDecimal(), Find(till, Id(chosen)).GetProperty("promoName").GetString()));
        // The category promotion takes 500 off 3000, which gives 2500.
        Assert.Equal(2500m, Find(till, Id(other)).GetProperty("promoPrice").GetDecimal());

        // Pausing sends the full promotion again with isActive false and the version from the
        // create response.
        var paused = await Call(owner.PutAsJsonAsync($"/api/v1/catalog/promotions/{Id(promo)}",
            new { name = "Midi", kind = "percent", value = 10m, isActive = false, expectedVersion = promo.GetProperty("version").GetInt64() }));
        Assert.Equal((false, "Midi"), (paused.GetProperty("isActive").GetBoolean(), paused.GetProperty("name").GetString()));
        // A second edit must carry the version returned by the pause, not the version from the
        // create.
        var renamed = await Call(owner.PutAsJsonAsync($"/api/v1/catalog/promotions/{Id(promo)}",
            new { name = "Midi léger", kind = "percent", value = 5m, scope = "product", productIds = new[] { Id(chosen) }, isActive = false,
                  expectedVersion = paused.GetProperty("version").GetInt64() }));
        Assert.Equal(("Midi léger", 5m), (renamed.GetProperty("name").GetString(), renamed.GetProperty("value").GetDecimal()));
        var listed = Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/catalog/promotions"), Id(promo));
        // A paused promotion is neither active nor active now, and it keeps its product scope.
        Assert.Equal((false, false, "product"), (listed.GetProperty("isActive").GetBoolean(), listed.GetProperty("activeNow").GetBoolean(), listed.GetProperty("scope").GetString()));
        // Once the product's only promotion is paused, the till returns a null promotion price.
        Assert.Null(Dec(Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/products"), Id(chosen)).GetProperty("promoPrice")));
    }

    [Fact]
    public async Task Coupons_are_created_edited_listed_and_checked_at_the_till()
    {
        var owner = await api.AsAsync("owner");
        var code = U("bienvenue");
        var coupon = await Call(owner.PostAsJsonAsync("/api/v1/catalog/coupons", new { code, kind = "amount", value = 500m, minAmount = 1000m }), HttpStatusCode.Created);
        // Coupon codes are stored in upper case, whatever case was sent.
        Assert.Equal(code.ToUpperInvariant(), coupon.GetProperty("code").GetString());
        var edited = await Call(owner.PutAsJsonAsync($"/api/v1/catalog/coupons/{Id(coupon)}",
            new { code, kind = "percent", value = 15m, minAmount = 1000m, expectedVersion = coupon.GetProperty("version").GetInt64() }));
        Assert.Equal("percent", edited.GetProperty("kind").GetString());
        Assert.Equal(15m, Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/catalog/coupons"), Id(coupon)).GetProperty("value").GetDecimal());

        var check = await Call((await api.AsAsync("cashier")).GetAsync($"/api/v1/coupons/check?code={code}&subtotal=2000"));
        // 15% of a 2000 subtotal gives 300. The 2000 subtotal is above the 1000 minimum, so the
        // coupon applies.
        Assert.Equal(300m, check.GetProperty("discount").GetDecimal());
    }

    [Fact]
    public async Task Stock_movements_change_the_balance_and_the_negative_policy_is_set()
    {
        var owner = await api.AsAsync("owner");
        var product = await ProductAsync(owner, new { name = U("Farine "), price = 900m, alertThreshold = 5m });
        // A receipt of 10 at a unit cost of 400 sets both the quantity and the cost used to value
        // the stock.
        var receipt = await Call(owner.PostAsJsonAsync("/api/v1/inventory/movements",
            new { productId = Id(product), type = "receipt", quantity = 10m, idempotencyKey = U("k"), unitCost = 400m }), HttpStatusCode.Created);
        Assert.Equal(10m, receipt.GetProperty("quantity").GetDecimal());
        // A waste movement records a reason and is stored as a negative quantity.
        await Call(owner.PostAsJsonAsync("/api/v1/inventory/movements",
            new { productId = Id(product), type = "waste", quantity = 6m, idempotencyKey = U("k"), reason = "Humidité" }), HttpStatusCode.Created);

        var balance = Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/inventory/balances"), Id(product), "productId");
        // 10 − 6 = 4, which is below the alert threshold of 5, so the level is "low". The value is
        // 4 × 400 = 1600.
        Assert.Equal((4m, "low", 1600m), (balance.GetProperty("quantity").GetDecimal(), balance.GetProperty("level").GetString(), balance.GetProperty("value").GetDecimal()));
        var movements = await owner.GetFromJsonAsync<JsonElement>($"/api/v1/inventory/products/{Id(product)}/movements");
        // Movements come back newest first, with the waste shown as −6.
        Assert.Equal(new[] { ("waste", -6m), ("receipt", 10m) }, movements.EnumerateArray().Select(m => (m.GetProperty("type").GetString(), m.GetProperty("quantity").GetDecimal())));

        // The negative-stock policy is saved, then read back to confirm the change.
        await Call(owner.PutAsJsonAsync("/api/v1/inventory/policy", new { negativePolicy = "allow" }));
        Assert.Equal("allow", (await owner.GetFromJsonAsync<JsonElement>("/api/v1/inventory/policy")).GetProperty("negativePolicy").GetString());
    }

    [Fact]
    public async Task Stock_is_transferred_to_another_site_of_the_tenant()
    {
        var owner = await api.AsAsync("owner");
        var site = Guid.NewGuid();
        // A second establishment of the demo tenant is inserted directly, because the test needs a
        // site to transfer stock to.
        await using (var c = await api.Db.DataSource.OpenConnectionAsync())
            await c.ExecuteAsync("insert into establishments(id, tenant_id, name, status, timezone, currency_code) values (@site, @tenant, @name, 'active', 'Africa/Abidjan', 'XOF')",
                new { site, tenant = DatabaseFixture.DemoTenant, name = U("Annexe ") });
        // The new site must appear in the list of establishments that stock can be transferred to.
        Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/inventory/establishments"), site);

        var product = await ProductAsync(owner, new { name = U("Sucre "), price = 700m });
        await Call(owner.PostAsJsonAsync("/api/v1/inventory/movements",
            new { productId = Id(product), type = "receipt", quantity = 5m, idempotencyKey = U("k") }), HttpStatusCode.Created);
        var transfer = await Call(owner.PostAsJsonAsync("/api/v1/inventory/transfers",
            new { toEstablishmentId = site, lines = new[] { new { productId = Id(product), quantity = 2m } }, idempotencyKey = U("t") }), HttpStatusCode.Created);
        // The transfer summarises its lines as "product name × quantity".
        Assert.Equal($"{product.GetProperty("name").GetString()} × 2", transfer.GetProperty("lines").GetString());
        // Seen from the sending site, the transfer is listed with the direction "out".
        Assert.Equal("out", Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/inventory/transfers"), Id(transfer)).GetProperty("direction").GetString());
        // 5 received − 2 transferred leaves 3 at the sending site.
        Assert.Equal(3m, Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/inventory/balances"), Id(product), "productId").GetProperty("quantity").GetDecimal());
    }

    [Fact]
    public async Task A_supplier_gets_a_purchase_order_that_is_edited_sent_and_received_another_is_cancelled()
    {
        var owner = await api.AsAsync("owner");
        var supplier = await Call(owner.PostAsJsonAsync("/api/v1/inventory/suppliers", new { name = U("Grossiste ") }), HttpStatusCode.Created);
        var name = U("Grossiste ");
        await Call(owner.PutAsJsonAsync($"/api/v1/inventory/suppliers/{Id(supplier)}",
            new { name, phone = "0102030405", expectedVersion = supplier.GetProperty("version").GetInt64() }));
        Assert.Equal("0102030405", Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/inventory/suppliers"), Id(supplier)).GetProperty("phone").GetString());

        var oil = await ProductAsync(owner, new { name = U("Huile "), productType = "ingredient" });
        var lines = new[] { new { productId = Id(oil), quantity = 10m, unitCost = 300m } };
        var order = await Call(owner.PostAsJsonAsync("/api/v1/inventory/purchase-orders", new { supplierId = Id(supplier), lines }), HttpStatusCode.Created);
        // The with-expression copies the first line with only its quantity changed to 12.
        var edited = await Call(owner.PutAsJsonAsync($"/api/v1/inventory/purchase-orders/{Id(order)}",
            new { supplierId = Id(supplier), lines = new[] { lines[0] with { quantity = 12m } }, expectedVersion = order.GetProperty("version").GetInt64() }));
        // 12 × 300 gives a new order total of 3600.
        Assert.Equal(3600m, edited.GetProperty("total").GetDecimal());
        // The order listing shows the supplier's current name, which is the name set by the
        // earlier edit.
        Assert.Equal(name, Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/inventory/purchase-orders"), Id(order)).GetProperty("supplierName").GetString());
        Assert.Equal("sent", (await Call(owner.PostAsJsonAsync($"/api/v1/inventory/purchase-orders/{Id(order)}/send", new { }))).GetProperty("status").GetString());

        // Receiving records the cost actually paid, 320, in place of the 300 ordered.
        var received = await Call(owner.PostAsJsonAsync($"/api/v1/inventory/purchase-orders/{Id(order)}/receive",
            new { idempotencyKey = U("r"), lines = new[] { new { productId = Id(oil), quantity = 12m, unitCost = 320m } } }), HttpStatusCode.Created);
        Assert.Equal("received", received.GetProperty("status").GetString());
        var line = Assert.Single((await Call(owner.GetAsync($"/api/v1/inventory/purchase-orders/{Id(order)}"))).GetProperty("lines").EnumerateArray());
        Assert.Equal(12m, line.GetProperty("receivedQuantity").GetDecimal());
        var balance = Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/inventory/balances"), Id(oil), "productId");
        // The balance takes the received quantity, and its last cost becomes the received unit
        // cost of 320.
        Assert.Equal((12m, 320m), (balance.GetProperty("quantity").GetDecimal(), balance.GetProperty("lastCost").GetDecimal()));

        // A second order with the original lines is created only to be cancelled.
        var second = await Call(owner.PostAsJsonAsync("/api/v1/inventory/purchase-orders", new { supplierId = Id(supplier), lines }), HttpStatusCode.Created);
        Assert.Equal("cancelled", (await Call(owner.PostAsJsonAsync($"/api/v1/inventory/purchase-orders/{Id(second)}/cancel", new { }))).GetProperty("status").GetString());
    }

    [Fact]
    public async Task A_customer_buys_on_credit_and_settles_part_of_the_debt()
    {
        var owner = await api.AsAsync("owner");
        // A random phone number lets the search below find exactly this customer.
        var phone = "07" + Random.Shared.Next(10_000_000, 99_999_999);
        var customer = await Call(owner.PostAsJsonAsync("/api/v1/customers", new { name = U("Awa "), phone, creditLimit = 5000m }), HttpStatusCode.Created);
        var edited = await Call(owner.PutAsJsonAsync($"/api/v1/customers/{Id(customer)}",
            new { name = "Awa K.", phone, creditLimit = 5000m, notes = "Habituée", expectedVersion = customer.GetProperty("version").GetInt64() }));
        Assert.Equal("Habituée", edited.GetProperty("notes").GetString());
        Assert.Equal("Awa K.", Find(await owner.GetFromJsonAsync<JsonElement>($"/api/v1/customers?search={phone}"), Id(customer)).GetProperty("name").GetString());

        var product = await ProductAsync(owner, new { name = U("Plateau "), price = 3000m, trackStock = false });
        // A 3000 sale with no payment, attached to the customer, becomes the customer's debt.
        await Call(owner.PostAsJsonAsync("/api/v1/sales",
            new { idempotencyKey = U("s"), items = new[] { new { productId = Id(product), quantity = 1m } }, customerId = Id(customer) }), HttpStatusCode.Created);
        // 500 customers without debt are inserted, so the debt filter must still pick out this
        // customer among many rows.
        await using (var c = await api.Db.DataSource.OpenConnectionAsync())
            await c.ExecuteAsync("insert into customers(id, tenant_id, name) select gen_random_uuid(), @tenant, 'A ' || n from generate_series(1, 500) n",
                new { tenant = DatabaseFixture.DemoTenant });
        Assert.Equal(3000m, Find(await owner.GetFromJsonAsync<JsonElement>("/api/v1/customers?debt=true"), Id(customer)).GetProperty("debt").GetDecimal());

        var cashier = await api.AsAsync("cashier");
        var settle = new { amount = 2000m, method = "card", idempotencyKey = U("st") };
        // Settling 3500 against a debt of 3000 is rejected with 400.
        await Call(cashier.PostAsJsonAsync($"/api/v1/customers/{Id(customer)}/settlements", settle with { amount = 3500m }), HttpStatusCode.BadRequest);
        var settled = await Call(cashier.PostAsJsonAsync($"/api/v1/customers/{Id(customer)}/settlements", settle), HttpStatusCode.Created);
        // Paying 2000 leaves 3000 − 2000 = 1000, and it touches the one sale on credit. This first
        // call is not a replay.
        Assert.Equal((1000m, 1, false), (settled.GetProperty("debt").GetDecimal(), settled.GetProperty("salesSettled").GetInt32(), settled.GetProperty("replay").GetBoolean()));
        // Sending the same idempotency key again is reported as a replay.
        Assert.True((await Call(cashier.PostAsJsonAsync($"/api/v1/customers/{Id(customer)}/settlements", settle))).GetProperty("replay").GetBoolean());

        var detail = await Call(owner.GetAsync($"/api/v1/customers/{Id(customer)}"));
        Assert.Equal(1000m, detail.GetProperty("customer").GetProperty("debt").GetDecimal());
        // The sale still has 1000 due after the partial settlement.
        Assert.Equal(1000m, Assert.Single(detail.GetProperty("sales").EnumerateArray()).GetProperty("due").GetDecimal());
        Assert.Equal(2000m, Assert.Single(detail.GetProperty("settlements").EnumerateArray()).GetProperty("amount").GetDecimal());
    }

    [Fact]
    public async Task Loyalty_rules_are_set_and_a_customer_points_are_adjusted_and_listed()
    {
        var owner = await api.AsAsync("owner");
        // Loyalty rules are saved by the owner and then read back by the cashier.
        await Call(owner.PutAsJsonAsync("/api/v1/loyalty/rules", new { enabled = true, earnPer = 500m, pointValue = 10m, minRedeem = 30 }));
        var rules = await (await api.AsAsync("cashier")).GetFromJsonAsync<JsonElement>("/api/v1/loyalty/rules");
        Assert.Equal((true, 500m, 10m, 30), (rules.GetProperty("enabled").GetBoolean(), rules.GetProperty("earnPer").GetDecimal(),
            rules.GetProperty("pointValue").GetDecimal(), rules.GetProperty("minRedeem").GetInt32()));

        var customer = await Call(owner.PostAsJsonAsync("/api/v1/customers", new { name = U("Koffi ") }), HttpStatusCode.Created);
        // A manual adjustment returns the customer's new points balance, which is 40 starting from
        // zero.
        Assert.Equal(40, (await Call(owner.PostAsJsonAsync($"/api/v1/customers/{Id(customer)}/loyalty/adjust", new { points = 40, reason = "Bienvenue" }))).GetInt32());
        // The adjustment appears as the customer's only loyalty movement, with its kind, points
        // and reason.
        var movement = Assert.Single((await Call(owner.GetAsync($"/api/v1/customers/{Id(customer)}/loyalty"))).EnumerateArray());
        Assert.Equal(("adjust", 40, "Bienvenue"), (movement.GetProperty("kind").GetString(), movement.GetProperty("points").GetInt32(), movement.GetProperty("reason").GetString()));
    }
}
