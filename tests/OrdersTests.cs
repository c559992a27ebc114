/*
 * Integration tests for tables, orders, reservations, deliveries and printing, run against the
 * fixture's database. The helpers create areas, tables, sites and products with random name
 * suffixes so that tests sharing one database do not collide. Each test drives OrderService,
 * ReservationService, DeliveryService, SaleService, PrintService or PrintWorker and checks status
 * codes and returned records. Most cases act as the demo owner. Tests that need another time zone
 * or establishment get one from SiteAsync.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Dapper;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Catalog;
using Melvavel.LocalApi.Orders;
using Melvavel.LocalApi.Printing;
using Melvavel.LocalApi.Sales;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Xunit;

namespace Melvavel.LocalApi.Tests;

[Collection("db")]
public sealed class OrdersTests(DatabaseFixture fx)
{
    /// <summary>
    /// Acting user for most tests; its tenant is the fixture's seeded demo tenant.
    /// </summary>
    static readonly CurrentUser Owner = new(Guid.Parse("33333333-3333-4333-8333-000000000001"), DatabaseFixture.DemoTenant,
        Guid.Parse("22222222-2222-4222-8222-222222222222"), Guid.NewGuid(), "owner.demo");
    /// <summary>
    /// Permission list passed to cancel calls; an empty list in its place is what the tests expect
    /// to be refused with 403.
    /// </summary>
    static readonly string[] Manager = ["sale.void"];

    OrderService Orders => new(fx.DataSource);
    /// <summary>
    /// The legal notice set here is the single footer line the receipt test expects.
    /// </summary>
    PrintService Print => new(fx.DataSource, Options.Create(new PrintingOptions { LegalNotice = "Merci de votre visite" }));

    /// <summary>
    /// Creates one new area for the user's site (the owner's by default) and count tables in it,
    /// returning their ids in creation order.
    /// </summary>
    async Task<Guid[]> TablesAsync(int count, int capacity = 4, CurrentUser? user = null)
    {
        user ??= Owner;
        var area = (await Orders.CreateAreaAsync(user, new CreateAreaRequest("Salle " + Guid.NewGuid()))).Value;
        var ids = new Guid[count];
        for (var i = 0; i < count; i++)
            ids[i] = (await Orders.CreateTableAsync(user, new CreateTableRequest(area, "T" + Guid.NewGuid().ToString("N")[..8], capacity))).Value;
        return ids;
    }

    /// <summary>The owner on a new site of the demo tenant, in the given time zone.</summary>
    async Task<CurrentUser> SiteAsync(string timezone)
    {
        // The site is inserted straight into establishments, and the with-expression copies Owner,
        // so only EstablishmentId changes while the tenant and user stay the demo ones.
        await using var c = await fx.DataSource.OpenConnectionAsync();
        var site = Guid.NewGuid();
        await c.ExecuteAsync("""
            insert into establishments(id, tenant_id, name, status, timezone, currency_code)
            values (@site, @TenantId, @name, 'active', @timezone, 'XOF')
            """, new { site, Owner.TenantId, name = "Site " + site.ToString("N")[..6], timezone });
        return Owner with { EstablishmentId = site };
    }

    /// <summary>
    /// Names get a random suffix, so assertions compare only the first word; stock is not tracked,
    /// and station decides which lines the send tests expect on preparation tickets.
    /// </summary>
    async Task<Guid> ProductAsync(string name, string station, decimal price = 2500) =>
        (await new CatalogService(fx.DataSource, Options.Create(new MediaOptions { Path = Path.GetTempPath() }))
            .CreateAsync(Owner, new ProductInput(name + " " + Guid.NewGuid().ToString("N")[..6], price, TrackStock: false, Station: station))).Value!.Id;

    /// <summary>
    /// Filters the owner's whole job list in memory by source id, so only jobs of the order or sale
    /// under test count.
    /// </summary>
    async Task<List<PrintJobDto>> JobsAsync(Guid sourceId) => (await Print.ListAsync(Owner, null)).Where(j => j.SourceId == sourceId).ToList();

    [Fact]
    public async Task Order_opens_once_adds_items_once_and_sends_only_stationed_lines_to_print()
    {
        var (table, dish, drink) = ((await TablesAsync(1))[0], await ProductAsync("Poulet", "kitchen"), await ProductAsync("Eau", "none"));
        var open = new OpenOrderRequest(table, "open-" + Guid.NewGuid(), Guests: 2);
        // Upserts the order sequence of the demo establishment to 100000, so the first number is
        // C-100000 however many orders earlier tests opened; Owner supplies @EstablishmentId.
        await using (var db = await fx.DataSource.OpenConnectionAsync())
            await db.ExecuteAsync("insert into document_sequences values (@EstablishmentId, 'order', 'C-', 100000) on conflict (establishment_id, document_type) do update set next_value = 100000", Owner);
        var order = await Orders.OpenAsync(Owner, open);
        Assert.Equal((201, "C-100000"), (order.StatusCode, order.Value!.OrderNumber));
        // Same idempotency key: 200 and the same order id, not a second order.
        var replay = await Orders.OpenAsync(Owner, open);
        Assert.Equal((200, order.Value!.Id), (replay.StatusCode, replay.Value!.Id));
        var id = order.Value.Id;

        // Two lines under one key, sent twice; the second call must still leave exactly 2 items.
        var items = new AddItemsRequest([new(dish, 2, "sans piment"), new(drink, 1)], IdempotencyKey: "batch-1");
        await Orders.AddItemsAsync(Owner, id, items);
        var again = await Orders.AddItemsAsync(Owner, id, items);
        Assert.Equal(2, again.Value!.Items.Count);
        // A version one behind the current is stale and gets 409; the next send uses the current
        // version.
        Assert.Equal(409, (await Orders.SendAsync(Owner, id, new OrderVersionRequest(again.Value.Version - 1))).StatusCode);

        var sent = (await Orders.SendAsync(Owner, id, new OrderVersionRequest(again.Value.Version))).Value!;
        // Sorted by station, "kitchen" comes before "none": the kitchen dish stays "new" while the
        // station-less drink is already "served".
        Assert.Equal(["new", "served"], sent.Items.OrderBy(i => i.Station).Select(i => i.Status));
        // Exactly one preparation job, copy 1, and its ticket lists only the kitchen dish, with
        // the note shown in parentheses.
        var job = Assert.Single(await JobsAsync(id));
        Assert.Equal(("preparation", 1, "browser"), (job.DocumentType, job.CopyNumber, job.Connection));
        Assert.Equal(["Poulet"], job.Ticket!.Lines.Select(l => l.Name.Split(' ')[0]));
        Assert.Contains("(sans piment)", job.Text);

        // A later send of the same order is numbered on; a send of "none" lines alone prints nothing.
        await Orders.AddItemsAsync(Owner, id, new AddItemsRequest([new(dish, 1)]));
        await Orders.SendAsync(Owner, id, new OrderVersionRequest());
        // The second kitchen send adds copy 2 for the same source.
        Assert.Equal([1, 2], (await JobsAsync(id)).Select(j => j.CopyNumber).Order());
        await Orders.AddItemsAsync(Owner, id, new AddItemsRequest([new(drink, 1)]));
        await Orders.SendAsync(Owner, id, new OrderVersionRequest());
        // A send holding only the "none" drink leaves the job count at 2.
        Assert.Equal(2, (await JobsAsync(id)).Count);
    }

    [Fact]
    public async Task Sent_item_cancel_needs_a_manager_and_keeps_its_reason()
    {
        var (table, dish) = ((await TablesAsync(1))[0], await ProductAsync("Thieb", "kitchen"));
        var id = (await Orders.OpenAsync(Owner, new OpenOrderRequest(table, "cancel-" + Guid.NewGuid()))).Value!.Id;
        var item = (await Orders.AddItemsAsync(Owner, id, new AddItemsRequest([new(dish, 1)]))).Value!.Items[0].Id;
        await Orders.SendAsync(Owner, id, new OrderVersionRequest());

        // A blank reason gives 400 even with manager rights, and no rights gives 403; after the
        // cancel, a second cancel of the same item gives 409.
        Assert.Equal(400, (await Orders.CancelItemAsync(Owner, Manager, id, item, new CancelRequest(" "))).StatusCode);
        Assert.Equal(403, (await Orders.CancelItemAsync(Owner, [], id, item, new CancelRequest("Erreur de saisie"))).StatusCode);
        var cancelled = (await Orders.CancelItemAsync(Owner, Manager, id, item, new CancelRequest("Erreur de saisie"))).Value!;
        // The only item is cancelled, so the total drops to 0.
        Assert.Equal(("cancelled", "Erreur de saisie", 0m), (cancelled.Items[0].Status, cancelled.Items[0].CancelReason, cancelled.Total));
        Assert.Equal(409, (await Orders.CancelItemAsync(Owner, Manager, id, item, new CancelRequest("encore"))).StatusCode);
    }

    [Fact]
    public async Task Items_split_and_orders_move_or_merge_between_tables()
    {
        var tables = await TablesAsync(3);
        var dish = await ProductAsync("Attiéké", "kitchen", 1500);
        var first = (await Orders.OpenAsync(Owner, new OpenOrderRequest(tables[0], "t1-" + Guid.NewGuid()))).Value!.Id;
        var item = (await Orders.AddItemsAsync(Owner, first, new AddItemsRequest([new(dish, 3)]))).Value!.Items[0].Id;

        // Splitting off all 3 of 3 is refused; splitting off 1 leaves lines of 1 and 2 with the
        // total still 3 × 1500 = 4500.
        Assert.Equal(400, (await Orders.SplitItemAsync(Owner, first, item, new SplitItemRequest(3))).StatusCode);
        var split = (await Orders.SplitItemAsync(Owner, first, item, new SplitItemRequest(1))).Value!;
        Assert.Equal([1m, 2m], split.Items.Select(i => i.Quantity).Order());
        Assert.Equal(4500m, split.Total);

        // Moving to a free table keeps the same order; moving onto a table that holds an open
        // order merges into that one.
        var moved = (await Orders.TransferAsync(Owner, first, new TransferRequest(tables[1]))).Value!;
        Assert.Equal((first, tables[1]), (moved.Id, moved.TableId));
        var second = (await Orders.OpenAsync(Owner, new OpenOrderRequest(tables[2], "t3-" + Guid.NewGuid()))).Value!.Id;
        var merged = (await Orders.TransferAsync(Owner, first, new TransferRequest(tables[2]))).Value!;
        // The merge result is the second order, holding both split lines at 4500, while the first
        // order ends up cancelled.
        Assert.Equal((second, 2, 4500m), (merged.Id, merged.Items.Count, merged.Total));
        Assert.Equal("cancelled", (await Orders.GetAsync(Owner, first))!.Status);
        var floor = await Orders.ListTablesAsync(Owner);
        // tables[1] was left by the merge and tables[2] holds the merged order, so the sorted
        // statuses are free, then occupied.
        Assert.Equal(["free", "occupied"], floor.Where(t => t.Id == tables[1] || t.Id == tables[2]).Select(t => t.Status).Order());

        // A table left off the floor plan, or filed under another site's area, is refused.
        await using (var c = await fx.DataSource.OpenConnectionAsync())
            await c.ExecuteAsync("update dining_tables set is_active = false where id = @id", new { id = tables[1] });
        // A table marked inactive is treated as not found.
        Assert.Equal(404, (await Orders.SetTableStatusAsync(Owner, tables[1], new TableStatusRequest("to_clean"))).StatusCode);
        var elsewhere = (await Orders.CreateAreaAsync(await SiteAsync("Africa/Abidjan"), new CreateAreaRequest("Salle"))).Value;
        // An area belonging to another establishment is refused with 400 when creating a table for
        // the owner's site.
        Assert.Equal(400, (await Orders.CreateTableAsync(Owner, new CreateTableRequest(elsewhere, "T-ailleurs"))).StatusCode);
    }

    [Fact]
    public async Task Reservations_refuse_a_clash_and_a_small_table_then_seat_the_booking()
    {
        var site = await SiteAsync("Asia/Tokyo");
        var table = (await TablesAsync(1, capacity: 4, site))[0];
        var service = new ReservationService(fx.DataSource, Orders);
        // at is expressed at UTC+9, and the clash message is expected to show the booking's time
        // in that form.
        var at = DateTimeOffset.UtcNow.AddDays(1).ToOffset(TimeSpan.FromHours(9));
        // 6 guests at a table seating 4 gives 400.
        Assert.Equal(400, (await service.CreateAsync(site, new ReservationInput("Groupe", 6, at, 90, TableId: table))).StatusCode);
        var booking = await service.CreateAsync(site, new ReservationInput("Koné", 4, at, 120, TableId: table));
        Assert.Equal(201, booking.StatusCode);
        // Starts 60 minutes into the 120-minute booking, so it overlaps and gets 409 naming the
        // earlier guest and time.
        var clash = await service.CreateAsync(site, new ReservationInput("Diallo", 2, at.AddMinutes(60), 90, TableId: table));
        Assert.Equal(409, clash.StatusCode);
        Assert.Contains($"Koné à {at:HH:mm}", clash.Error);

        // Seating opens an order on the booked table with the booking's 4 guests; seating the same
        // booking again gives 409.
        var order = (await service.SeatAsync(site, booking.Value!.Id, null)).Value!;
        Assert.Equal((table, 4), (order.TableId, order.Guests));
        Assert.Equal(409, (await service.SeatAsync(site, booking.Value.Id, null)).StatusCode);
        // DayAsync takes a yyyy-MM-dd date; the booking is expected there as "arrived" and linked
        // to the new order.
        var day = await service.DayAsync(site, at.ToString("yyyy-MM-dd"));
        Assert.Equal(("arrived", order.Id), day.Where(r => r.Id == booking.Value.Id).Select(r => (r.Status, r.OrderId!.Value)).Single());
    }

    [Fact]
    public async Task Delivery_is_created_once_with_its_fee_then_dispatched_and_delivered()
    {
        var service = new DeliveryService(fx.DataSource);
        // With no items, the total is the 1000 fee alone and the item count is 0.
        var input = new DeliveryInput("liv-" + Guid.NewGuid(), "Awa", "0700000000", "Cocody, rue 12", Fee: 1000);
        var created = await service.CreateAsync(Owner, input);
        Assert.Equal((201, "pending", 1000m, 0), (created.StatusCode, created.Value!.Status, created.Value.Total, created.Value.ItemCount));
        var replay = await service.CreateAsync(Owner, input);
        Assert.Equal((200, created.Value.OrderId), (replay.StatusCode, replay.Value!.OrderId));

        var id = created.Value.OrderId;
        // "out" without a driver gives 400, and "delivered" straight from "pending" gives 409.
        Assert.Equal(400, (await service.SetStatusAsync(Owner, id, new DeliveryStatusRequest("out"))).StatusCode);
        Assert.Equal(409, (await service.SetStatusAsync(Owner, id, new DeliveryStatusRequest("delivered"))).StatusCode);
        var outNow = (await service.SetStatusAsync(Owner, id, new DeliveryStatusRequest("out", DriverId: Owner.UserId))).Value!;
        Assert.Equal(("out", Owner.UserId), (outNow.Status, outNow.DriverId!.Value));
        var done = (await service.SetStatusAsync(Owner, id, new DeliveryStatusRequest("delivered"))).Value!;
        Assert.NotNull(done.DeliveredAt);
        // After delivery, the order is absent from the listing called with false.
        Assert.DoesNotContain(await service.ListAsync(Owner, false), d => d.OrderId == id);

        // Cancelling a delivery's order cancels the delivery; a key of another kind of order replays nothing.
        var other = (await service.CreateAsync(Owner, input with { IdempotencyKey = "liv-" + Guid.NewGuid() })).Value!.OrderId;
        // Cancelling the delivery's underlying order through OrderService is expected to take it
        // off the listing too.
        await Orders.CancelOrderAsync(Owner, Manager, other, new CancelRequest("Client injoignable"));
        Assert.DoesNotContain(await service.ListAsync(Owner, false), d => d.OrderId == other);
        var takeaway = new OpenOrderRequest(null, "emp-" + Guid.NewGuid(), "takeaway");
        await Orders.OpenAsync(Owner, takeaway);
        // The key already names a takeaway order, so creating a delivery with it gives 409 instead
        // of a replay.
        Assert.Equal(409, (await service.CreateAsync(Owner, input with { IdempotencyKey = takeaway.IdempotencyKey })).StatusCode);
    }

    [Fact]
    public async Task Receipt_reprints_count_copies_and_render_escpos_at_both_widths()
    {
        var dish = await ProductAsync("Alloco", "kitchen", 1250);
        // A sale of 2 × 1250 = 2500 with no session and no payment.
        var sale = await new SaleService(fx.DataSource, NullLogger<SaleService>.Instance).CreateAsync(
            new SaleContext(Owner.TenantId, Owner.EstablishmentId, Owner.UserId),
            new CreateSaleRequest(null, null, "sale-" + Guid.NewGuid(), [new SaleLine(dish, 2)]));
        var saleId = Assert.IsType<SaleCreated>(sale).SaleId;

        var first = await Print.PrintReceiptAsync(Owner, saleId);
        var second = (await Print.PrintReceiptAsync(Owner, saleId)).Value!;
        // The first receipt is copy 1, not a duplicate, on the browser connection at 80 columns;
        // the second is copy 2, marked duplicate.
        Assert.Equal((201, 1, false, "browser", 80), (first.StatusCode, first.Value!.CopyNumber, first.Value.Ticket!.Duplicate, first.Value.Connection, first.Value.PaperWidth));
        Assert.Equal((2, true), (second.CopyNumber, second.Ticket!.Duplicate));
        Assert.Contains("*** DUPLICATA ***", second.Text);
        Assert.Contains(new TicketAmount("TOTAL XOF", 2500m), second.Ticket.Totals);
        Assert.Equal(["Merci de votre visite"], second.Ticket.Footer);
        // An unknown sale id gives 404.
        Assert.Equal(404, (await Print.PrintReceiptAsync(Owner, Guid.NewGuid())).StatusCode);
        // Besides the receipts, the sale queued exactly one preparation job for its kitchen
        // product.
        Assert.Single(await JobsAsync(saleId), j => j.DocumentType == "preparation");

        var narrow = (await Print.EscPosAsync(Owner, second.Id, 58, true, Path.GetTempPath())).Value!;
        var wide = (await Print.EscPosAsync(Owner, second.Id, 80, false, Path.GetTempPath())).Value!;
        // The narrow render starts with ESC @ and the wide one ends with GS V 1, the ESC/POS
        // initialise and cut commands.
        Assert.Equal([0x1B, 0x40], narrow[..2]);
        Assert.Equal([0x1D, 0x56, 1], wide[^3..]);
        // Separator rules are 32 characters wide at 58 mm and 48 at 80 mm.
        Assert.Contains("\n" + new string('-', 32) + "\n", Encoding.Latin1.GetString(narrow));
        Assert.Contains("\n" + new string('-', 48) + "\n", Encoding.Latin1.GetString(wide));
        // A width of 70 is refused with 400.
        Assert.Equal(400, (await Print.EscPosAsync(Owner, second.Id, 70, false, "")).StatusCode);
    }

    [Fact]
    public async Task Worker_prints_to_a_network_printer_and_retries_then_fails_when_nothing_listens()
    {
        // Port 0 lets the system pick a free port, which is read back for the printer address.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // A network printer with no host or port is refused with 400.
        Assert.Equal(400, (await Print.CreatePrinterAsync(Owner, new CreatePrinterRequest("Bar", "bar", "network"))).StatusCode);
        var printer = (await Print.CreatePrinterAsync(Owner, new CreatePrinterRequest("Bar", "bar", "network", "127.0.0.1", port))).Value!;
        // Two attempts with no delay, so both the retry and the final failure happen within the
        // test.
        var worker = new PrintWorker(fx.DataSource, Options.Create(new PrintingOptions { MaxAttempts = 2, RetryDelayMilliseconds = 0 }),
            NullLogger<PrintWorker>.Instance);
        try
        {
            var okSource = await EnqueueBarAsync("Bissap");
            // The accept is started before RunOnceAsync so the worker's connection is caught; the
            // returned 1 is the count the test expects for one job.
            var accept = listener.AcceptTcpClientAsync();
            Assert.Equal(1, await worker.RunOnceAsync());
            using (var client = await accept)
            using (var read = new MemoryStream())
            {
                // Reads until the worker closes the connection, then checks the ticket bytes for
                // the bar line.
                await client.GetStream().CopyToAsync(read);
                Assert.Contains("1 x Bissap", Encoding.Latin1.GetString(read.ToArray()));
            }
            Assert.Equal("printed", (await JobsAsync(okSource)).Single().Status);

            // With the listener stopped, the next connection attempt fails.
            listener.Stop();
            var failSource = await EnqueueBarAsync("Gingembre");
            await worker.RunOnceAsync();
            var job = (await JobsAsync(failSource)).Single();
            // After one failed try the job is still pending with 1 attempt, and a manual retry of
            // a pending job gives 409.
            Assert.Equal(("pending", 1), (job.Status, job.Attempts));
            Assert.Equal(409, (await Print.RetryAsync(Owner, job.Id)).StatusCode);
            await worker.RunOnceAsync();
            // The second run reaches MaxAttempts 2 and marks the job failed; a retry then resets
            // it to pending with 0 attempts.
            Assert.Equal(("failed", 2), (await JobsAsync(failSource)).Select(j => (j.Status, j.Attempts)).Single());
            Assert.Equal(("pending", 0), ((await Print.RetryAsync(Owner, job.Id)).Value!.Status, (await JobsAsync(failSource)).Single().Attempts));
        }
        finally
        {
            listener.Stop();
            // The printer is deactivated so it does not stay active in the shared database with a
            // port nobody listens on.
            await Print.DeactivatePrinterAsync(Owner, printer.Id);
        }
    }

    /// <summary>
    /// Queues a preparation job for a bar drink plus a "none" line in its own transaction, which
    /// must commit before the worker can see it.
    /// </summary>
    async Task<Guid> EnqueueBarAsync(string drink)
    {
        var source = Guid.NewGuid();
        await using var db = await fx.DataSource.OpenConnectionAsync();
        await using var tx = await db.BeginTransactionAsync();
        await PrintService.EnqueuePreparationAsync(db, tx, Owner.TenantId, Owner.EstablishmentId, Owner.UserId, source, "Comptoir",
            [new(drink, 1, "bar"), new("Pain", 1, "none")], false, "sale");
        await tx.CommitAsync();
        return source;
    }
}
