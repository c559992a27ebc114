/*
 * Drives the running program over HTTP as the demo roles that ApiFixture signs in. One fixture,
 * and so one database, is shared by every test in the class, so each test creates its own tables
 * and dishes with unique names through owner routes. It then walks an order, booking, delivery or
 * print job through its states and checks the JSON each route returns. Call asserts the expected
 * status before parsing, so a wrong status fails at the step that caused it. Two tests go past
 * plain HTTP: one listens on a loopback TCP port as a network printer, and one reads events pushed
 * by the hub.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;
using static Melvavel.LocalApi.Tests.ApiHelpers;

namespace Melvavel.LocalApi.Tests;

/// <summary>Dining room, kitchen, reservations, deliveries and printing: one HTTP test per job, through Program.2.cs.</summary>
public sealed class ApiOrdersTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// GetProperty throws when the key is absent, so a renamed field fails here instead of being
    /// compared as null.
    /// </summary>
    private static string S(JsonElement e, string key) => e.GetProperty(key).GetString()!;

    /// <summary>
    /// Creates one new dining area as the owner, then count tables of capacity 4 in it. These
    /// routes answer with a bare id as the JSON root, hence GetGuid on the body rather than Id. For
    /// example, count 2 yields two distinct table ids in the same area; count 0 still creates the
    /// area and returns an empty array.
    /// </summary>
    private async Task<Guid[]> TablesAsync(int count)
    {
        var owner = await api.AsAsync("owner");
        var area = (await Call(owner.PostAsJsonAsync("/api/v1/dining-areas", new { name = U("Terrasse ") }), HttpStatusCode.Created)).GetGuid();
        var tables = new Guid[count];
        for (var i = 0; i < count; i++)
            tables[i] = (await Call(owner.PostAsJsonAsync("/api/v1/tables", new { areaId = area, name = U("T"), capacity = 4 }), HttpStatusCode.Created)).GetGuid();
        return tables;
    }

    /// <summary>
    /// Unique product priced 2000 with stock tracking off, routed to the given station: "bar"
    /// reaches the bar printer below, and "none" is used for a direct sale.
    /// </summary>
    private async Task<Guid> DishAsync(string station = "kitchen") => Id(await ProductAsync(await api.AsAsync("owner"),
        new { name = U("Plat "), price = 2000m, trackStock = false, station }));

    [Fact]
    public async Task A_table_order_goes_to_the_kitchen_is_split_moved_billed_and_paid()
    {
        var tables = await TablesAsync(2);
        var (waiter, kitchen, dish) = (await api.AsAsync("waiter"), await api.AsAsync("kitchen"), await DishAsync());
        var order = await Call(waiter.PostAsJsonAsync("/api/v1/orders", new { tableId = tables[0], idempotencyKey = U("o"), guests = 2 }), HttpStatusCode.Created);
        var id = Id(order);
        // The table listing exposes the open order under orderId, looked up by the table's id.
        Assert.Equal(id, Id(Find(await waiter.GetFromJsonAsync<JsonElement>("/api/v1/tables"), tables[0]), "orderId"));

        var item = Id((await Call(waiter.PostAsJsonAsync($"/api/v1/orders/{id}/items", new { items = new[] { new { productId = dish, quantity = 3 } } })))
            .GetProperty("items")[0]);
        await Call(waiter.PostAsync($"/api/v1/orders/{id}/send", null));
        // The station filter on the kitchen screen must show the line just sent, still in status
        // new.
        Assert.Equal("new", S(Find(await kitchen.GetFromJsonAsync<JsonElement>("/api/v1/kitchen?station=kitchen"), item), "status"));
        Assert.Equal("ready", S(await Call(kitchen.PostAsJsonAsync($"/api/v1/order-items/{item}/status", new { status = "ready" })), "status"));

        // Splitting one unit off a line of quantity 3 leaves two lines on the order.
        var split = await Call(waiter.PostAsJsonAsync($"/api/v1/orders/{id}/items/{item}/split", new { quantity = 1 }));
        Assert.Equal(2, split.GetProperty("items").GetArrayLength());
        // The waiter is refused with 403; the same cancel then succeeds for the manager.
        await Call(waiter.PostAsJsonAsync($"/api/v1/orders/{id}/items/{item}/cancel", new { reason = "Erreur" }), HttpStatusCode.Forbidden);
        var cancelled = await Call((await api.AsAsync("manager")).PostAsJsonAsync($"/api/v1/orders/{id}/items/{item}/cancel", new { reason = "Erreur" }));
        // Three units at 2000 make 6000. One unit was split onto its own line, so cancelling the
        // original line (2 units) leaves 2000.
        Assert.Equal(2000m, cancelled.GetProperty("total").GetDecimal());

        // Transfer answers with the order, now carrying the second table's id.
        Assert.Equal(tables[1], Id(await Call(waiter.PostAsJsonAsync($"/api/v1/orders/{id}/transfer", new { tableId = tables[1] })), "tableId"));
        await Call(waiter.PostAsync($"/api/v1/orders/{id}/request-bill", null));
        Assert.Equal("bill_requested", S(Find(await waiter.GetFromJsonAsync<JsonElement>("/api/v1/tables"), tables[1]), "status"));
        // Find uses Single, so the order must appear exactly once in the open orders list.
        Find(await waiter.GetFromJsonAsync<JsonElement>("/api/v1/orders"), id);

        var cashier = await api.AsAsync("cashier");
        // Without itemIds, the checkout covers the whole order, which is then reported closed.
        await Call(cashier.PostAsJsonAsync($"/api/v1/orders/{id}/checkout", new { idempotencyKey = U("pay") }), HttpStatusCode.Created);
        Assert.Equal("closed", S(await Call(waiter.GetAsync($"/api/v1/orders/{id}")), "status"));
        // A random id gives 404 rather than an empty body.
        await Call(waiter.GetAsync($"/api/v1/orders/{Guid.NewGuid()}"), HttpStatusCode.NotFound);
        Assert.Equal("free", S(await Call(waiter.PostAsJsonAsync($"/api/v1/tables/{tables[1]}/status", new { status = "free" })), "status"));
    }

    [Fact]
    public async Task A_takeaway_order_is_cancelled_whole_with_its_reason()
    {
        var waiter = await api.AsAsync("waiter");
        // No tableId: the order type alone makes it takeaway.
        var id = Id(await Call(waiter.PostAsJsonAsync("/api/v1/orders", new { idempotencyKey = U("o"), orderType = "takeaway" }), HttpStatusCode.Created));
        await Call(waiter.PostAsJsonAsync($"/api/v1/orders/{id}/items", new { items = new[] { new { productId = await DishAsync(), quantity = 1 } } }));
        // The whole order is cancelled with a reason, not line by line.
        var cancelled = await Call(waiter.PostAsJsonAsync($"/api/v1/orders/{id}/cancel", new { reason = "Client parti" }));
        Assert.Equal("cancelled", S(cancelled, "status"));
    }

    [Fact]
    public async Task A_sent_order_prints_its_bar_ticket_at_the_network_printer()
    {
        // Port 0 lets the system pick a free port, read back from LocalEndpoint when the printer
        // is registered.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var owner = await api.AsAsync("owner");
        var printer = await Call(owner.PostAsJsonAsync("/api/v1/printers", new { name = "Bar", role = "bar", connection = "network",
            host = "127.0.0.1", port = ((IPEndPoint)listener.LocalEndpoint).Port }), HttpStatusCode.Created);
        try
        {
            var waiter = await api.AsAsync("waiter");
            var id = Id(await Call(waiter.PostAsJsonAsync("/api/v1/orders", new { idempotencyKey = U("o"), orderType = "takeaway" }), HttpStatusCode.Created));
            await Call(waiter.PostAsJsonAsync($"/api/v1/orders/{id}/items", new { items = new[] { new { productId = await DishAsync("bar"), quantity = 2 } } }));
            await Call(waiter.PostAsync($"/api/v1/orders/{id}/send", null));

            // The program's PrintWorker connects and writes the ticket's ESC/POS bytes.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // The 30-second token makes the test fail instead of hanging if the print worker never
            // connects.
            using var socket = await listener.AcceptTcpClientAsync(cts.Token);
            using var received = new MemoryStream();
            // CopyToAsync ends only when the worker closes the connection, so received then holds
            // the whole ticket.
            await socket.GetStream().CopyToAsync(received, cts.Token);
            // Latin1 maps each byte to one character, so the ASCII product name is found among the
            // control bytes.
            Assert.Contains("Plat ", System.Text.Encoding.Latin1.GetString(received.ToArray()));
        }
        finally
        {
            // The listener is stopped and the printer deleted even on failure, so later tests in
            // this fixture find no bar printer aimed at a closed port.
            listener.Stop();
            await owner.DeleteAsync($"/api/v1/printers/{Id(printer)}");
        }
    }

    [Fact]
    public async Task A_booking_is_made_edited_listed_and_seated_and_another_cancelled()
    {
        var table = (await TablesAsync(1))[0];
        var waiter = await api.AsAsync("waiter");
        var at = DateTimeOffset.UtcNow.AddDays(2);
        // The anonymous type declares nullable property types so that the with expressions below
        // can set note to a string and tableId to null.
        var booking = new { name = "Koné", partySize = 3, startsAt = at, durationMinutes = 90, tableId = (Guid?)table, note = (string?)null };
        var id = Id(await Call(waiter.PostAsJsonAsync("/api/v1/reservations", booking), HttpStatusCode.Created));
        var edited = await Call(waiter.PutAsJsonAsync($"/api/v1/reservations/{id}", booking with { note = "Anniversaire" }));
        Assert.Equal("Anniversaire", S(edited, "note"));
        // The listing is filtered by the booking's date, formatted as yyyy-MM-dd from the UTC
        // time.
        Find(await waiter.GetFromJsonAsync<JsonElement>($"/api/v1/reservations?date={at:yyyy-MM-dd}"), id);

        // A second booking without a table is marked no_show; it is never seated.
        var other = Id(await Call(waiter.PostAsJsonAsync("/api/v1/reservations", booking with { tableId = (Guid?)null }), HttpStatusCode.Created));
        Assert.Equal("no_show", S(await Call(waiter.PostAsJsonAsync($"/api/v1/reservations/{other}/status", new { status = "no_show" })), "status"));

        // Seating creates an order carrying the booking's table and its party size as guests, 3
        // here.
        var order = await Call(waiter.PostAsync($"/api/v1/reservations/{id}/seat", null), HttpStatusCode.Created);
        Assert.Equal((table, 3), (Id(order, "tableId"), order.GetProperty("guests").GetInt32()));
    }

    [Fact]
    public async Task A_phone_delivery_is_taken_listed_and_sent_out_with_a_driver()
    {
        var waiter = await api.AsAsync("waiter");
        // Indexing [0] requires the seeded delivery staff list to be non-empty.
        var driver = Id((await waiter.GetFromJsonAsync<JsonElement>("/api/v1/deliveries/staff"))[0]);
        var created = await Call(waiter.PostAsJsonAsync("/api/v1/deliveries",
            new { idempotencyKey = U("d"), customerName = "Awa", phone = "0700000000", address = "Cocody", fee = 500m }), HttpStatusCode.Created);
        // The created delivery is keyed by its orderId, which both the listing and the status
        // route use.
        var id = Id(created, "orderId");
        Find(await waiter.GetFromJsonAsync<JsonElement>("/api/v1/deliveries"), id, "orderId");
        var sent = await Call(waiter.PostAsJsonAsync($"/api/v1/deliveries/{id}/status", new { status = "out", driverId = driver }));
        Assert.Equal(("out", driver), (S(sent, "status"), Id(sent, "driverId")));
    }

    [Fact]
    public async Task A_receipt_is_printed_rendered_reported_retried_and_printers_are_managed()
    {
        var cashier = await api.AsAsync("cashier");
        var owner = await api.AsAsync("owner");
        // Settings are read first so that the PUT can echo the unchanged fields and the current
        // version.
        var settings = await owner.GetFromJsonAsync<JsonElement>("/api/v1/settings");
        // Only the receipt template changes; {name} in it is filled with the establishment name
        // when the receipt is rendered.
        await Call(owner.PutAsJsonAsync("/api/v1/settings", new { name = S(settings, "name"), businessType = S(settings, "businessType"),
            receipt = new { template = "Bienvenue\n{name}", phone = "" }, preparationAutoPrint = settings.GetProperty("preparationAutoPrint").GetBoolean(),
            expectedVersion = settings.GetProperty("version").GetInt64() }));
        var sale = await Call(cashier.PostAsJsonAsync("/api/v1/sales",
            new { idempotencyKey = U("s"), items = new[] { new { productId = await DishAsync("none"), quantity = 1 } } }), HttpStatusCode.Created);
        // The raw response is kept here because the Location header is checked as well as the
        // body.
        var printed = await cashier.PostAsync($"/api/v1/sales/{Id(sale, "saleId")}/print-receipt", null);
        var job = await Body(printed, HttpStatusCode.Created);
        Assert.Equal($"/api/v1/print-jobs/{Id(job)}", printed.Headers.Location?.OriginalString);
        // The job goes to the browser connection as the first copy.
        Assert.Equal(("browser", 1), (S(job, "connection"), job.GetProperty("copyNumber").GetInt32()));
        Find(await cashier.GetFromJsonAsync<JsonElement>("/api/v1/print-jobs?status=pending"), Id(job));
        // The stored ticket's header list is empty, while the rendered bytes below still carry the
        // template text.
        Assert.Empty(job.GetProperty("ticket").GetProperty("header").EnumerateArray());

        // The query asks for 58 width with the drawer option on; the answer is raw bytes, not
        // JSON.
        var bytes = await cashier.GetAsync($"/api/v1/print-jobs/{Id(job)}/escpos?width=58&drawer=true");
        Assert.Equal("application/octet-stream", bytes.Content.Headers.ContentType?.MediaType);
        var escPos = await bytes.Content.ReadAsByteArrayAsync();
        // With drawer=true the last five bytes must equal this exact sequence.
        Assert.Equal([0x1B, 0x70, 0, 25, 250], escPos[^5..]);
        // The receipt's header is the template of the settings, its {name} filled in.
        var text = System.Text.Encoding.GetEncoding(858).GetString(escPos);
        // On failure, the assertion message shows the whole decoded text.
        Assert.True(text.Contains("Bienvenue\n") && text.Contains(S(settings, "name") + "\n"), text);

        // A failed result keeps the error as lastError; retry puts the job back to pending, and a
        // success then marks it printed.
        var failed = await Call(cashier.PostAsJsonAsync($"/api/v1/print-jobs/{Id(job)}/result", new { success = false, error = "Plus de papier" }));
        Assert.Equal(("failed", "Plus de papier"), (S(failed, "status"), S(failed, "lastError")));
        Assert.Equal("pending", S(await Call(cashier.PostAsync($"/api/v1/print-jobs/{Id(job)}/retry", null)), "status"));
        Assert.Equal("printed", S(await Call(cashier.PostAsJsonAsync($"/api/v1/print-jobs/{Id(job)}/result", new { success = true })), "status"));

        var printer = await Call(owner.PostAsJsonAsync("/api/v1/printers", new { name = "Bar", role = "bar", connection = "browser" }), HttpStatusCode.Created);
        Find(await cashier.GetFromJsonAsync<JsonElement>("/api/v1/printers"), Id(printer));
        // The first delete answers 204; deleting the same printer again gives 404.
        await Call(owner.DeleteAsync($"/api/v1/printers/{Id(printer)}"), HttpStatusCode.NoContent);
        await Call(owner.DeleteAsync($"/api/v1/printers/{Id(printer)}"), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task The_screens_of_the_establishment_hear_an_order_opened_and_closed_live()
    {
        // The kitchen account's bearer token is reused for the hub connection.
        var token = (await api.AsAsync("kitchen")).DefaultRequestHeaders.Authorization!.Parameter;
        await using var hub = new HubConnectionBuilder().WithUrl(new Uri(api.Factory.Server.BaseAddress, "/hubs/events"), o =>
        {
            // Long polling runs entirely through this handler from the in-memory test server, so
            // no real socket is needed.
            o.HttpMessageHandlerFactory = _ => api.Factory.Server.CreateHandler();
            o.Transports = HttpTransportType.LongPolling;
            o.AccessTokenProvider = () => Task.FromResult<string?>(token);
        }).Build();
        // The unbounded channel queues events in arrival order. Next waits at most 10 seconds for
        // the next one, failing on a timeout.
        var heard = System.Threading.Channels.Channel.CreateUnbounded<JsonElement>();
        hub.On<JsonElement>("event", e => heard.Writer.TryWrite(e));
        await hub.StartAsync();
        Task<JsonElement> Next() => heard.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));

        var waiter = await api.AsAsync("waiter");
        var id = Id(await Call(waiter.PostAsJsonAsync("/api/v1/orders", new { idempotencyKey = U("o"), orderType = "takeaway" }), HttpStatusCode.Created));
        // Tests run one at a time across the assembly, so the first event heard belongs to this
        // order.
        var e = await Next();
        Assert.Equal(("order.opened", id), (S(e, "type"), Id(e, "orderId")));

        // Paying the last lines one by one closes the order, as a full checkout does.
        var item = Id((await Call(waiter.PostAsJsonAsync($"/api/v1/orders/{id}/items", new { items = new[] { new { productId = await DishAsync(), quantity = 1 } } })))
            .GetProperty("items")[0]);
        // Adding a line pushes order.changed before any payment.
        Assert.Equal("order.changed", S(await Next(), "type"));
        // Paying the only line by itemIds is enough to close the order.
        await Call((await api.AsAsync("cashier")).PostAsJsonAsync($"/api/v1/orders/{id}/checkout", new { idempotencyKey = U("pay"), itemIds = new[] { item } }),
            HttpStatusCode.Created);
        Assert.Equal("order.closed", S(await Next(), "type"));
    }
}
