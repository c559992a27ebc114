/*
 * Tests the settings, attendance and licence services directly against the database from
 * DatabaseFixture, building each service with its options in the test. Most tests create a fresh
 * tenant and site through AuthTests, so trial dates, settings versions and names stay apart from
 * other tests in the shared database. Tests change rows with raw SQL (trial start, challenge
 * expiry, clock-in time, timezone) to reach states that would otherwise take real time. Licence
 * tests pass a fixed TimeProvider to pretend the system clock is ahead or behind.
 */
using Xunit;
using System.Buffers.Binary;
using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using Melvavel.LocalApi.Auth;
using Melvavel.LocalApi.Catalog;
using Melvavel.LocalApi.Licensing;
using Melvavel.LocalApi.Orders;
using Melvavel.LocalApi.Sales;
using Microsoft.Extensions.Logging.Abstractions;
using Melvavel.LocalApi.Settings;
using Melvavel.LocalApi.Staff;

namespace Melvavel.LocalApi.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, all sharing the same DatabaseFixture.
/// </summary>
[Collection("db")]
public sealed class SettingsTests(DatabaseFixture db)
{
    /// <summary>
    /// The clock defaults to the system time; tests pass a FixedClock to move "now" without
    /// touching stored dates.
    /// </summary>
    private LicenseService Licenses(TimeProvider? clock = null) =>
        new(db.DataSource, Options.Create(new LicensingOptions()), clock ?? TimeProvider.System);

    /// <summary>
    /// Each call gets its own temporary media folder, so a logo saved by one test cannot be read by
    /// another.
    /// </summary>
    private SettingsService Settings() => new(db.DataSource,
        Options.Create(new MediaOptions { Path = Path.Combine(Path.GetTempPath(), "melvavel-tests-" + Guid.NewGuid().ToString("N")) }));

    /// <summary>A manager of a fresh site (own tenant, so its trial and settings are its own), with the given PIN.</summary>
    private async Task<CurrentUser> ManagerAsync(string? pin = null)
    {
        // A new tenant and site, so the user gets a trial and settings of their own.
        var (tenant, site) = await AuthTests.SiteAsync(db);
        return await AuthTests.UserAsync(db, tenant, site, "manager", pin);
    }

    /// <summary>
    /// Pushes the tenant's trial start back by the given number of days; 31 days back on a 30-day
    /// trial makes it expired without moving the clock.
    /// </summary>
    private async Task MoveTrialAsync(Guid tenantId, int days)
    {
        await using var c = await db.DataSource.OpenConnectionAsync();
        await c.ExecuteAsync("update license_trials set started_at = started_at - make_interval(days => @days) where tenant_id = @tenantId",
            new { tenantId, days });
    }

    // ---------- settings

    [Fact]
    public async Task Settings_update_moves_the_version_and_stores_tax_where_sales_read_it()
    {
        var user = await ManagerAsync();
        var service = Settings();
        var before = await service.GetAsync(user);
        // Keeps the current name, sets a receipt address, passes the version just read and turns
        // tax on at 18 % labelled TVA.
        var request = new UpdateSettingsRequest(before.Name, "restaurant", new ReceiptSettings(Address: "Rue 12"), true,
            before.Version, new TaxSettings(true, 18m, "TVA"));

        var saved = await service.UpdateAsync(user, request);
        Assert.Equal(before.Version + 1, saved.Value!.Version);

        // A sale of 11 800 tax included carries 1 800 of VAT at 18 %.
        var product = Guid.NewGuid();
        await using var c = await db.DataSource.OpenConnectionAsync();
        // A product that tracks no stock, priced 11 800 at this user's site, so the sale below
        // needs no inventory.
        await c.ExecuteAsync("""
            insert into products(id, tenant_id, name, track_stock) values (@product, @TenantId, 'Menu', false);
            insert into establishment_prices(establishment_id, product_id, price) values (@EstablishmentId, @product, 11800);
            """, new { product, user.TenantId, user.EstablishmentId });
        var sale = Assert.IsType<SaleCreated>(await new SaleService(db.DataSource, NullLogger<SaleService>.Instance).CreateAsync(
            new SaleContext(user.TenantId, user.EstablishmentId, user.UserId),
            new CreateSaleRequest(null, null, Guid.NewGuid().ToString(), [new SaleLine(product, 1)], null, [])));
        // The price includes tax, so the net is 11 800 / 1.18 = 10 000 and the tax is 11 800 − 10
        // 000 = 1 800, stored with the label set above.
        Assert.Equal(("TVA", 1800m), await c.QuerySingleAsync<(string, decimal)>(
            "select tax_label, tax_included from sales where id = @SaleId", sale));
    }

    [Fact]
    public async Task Logo_must_be_an_image()
    {
        var user = await ManagerAsync();
        var service = Settings();
        // Every file is named logo.png whatever its bytes, so a rejection can only come from the
        // content.
        static IFormFile File(byte[] bytes) => new FormFile(new MemoryStream(bytes), 0, bytes.Length, "file", "logo.png");
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 0x0D];

        // Text bytes under a .png name are refused with 400; the raster arguments are null and 0 ×
        // 0 here.
        Assert.Equal(400, (await service.SaveLogoAsync(user, File("GIF89a not a png"u8.ToArray()), null, 0, 0)).StatusCode);
        // A 6-byte raster fits rasterWidthBytes 2 × rasterHeight 3.
        var saved = await service.SaveLogoAsync(user, File(png), Convert.ToBase64String(new byte[6]), 2, 3);
        Assert.NotNull(saved.Value!.LogoUrl);
        // Read by establishment id alone, with no user, as the public logo route reads it.
        Assert.IsNotType<Microsoft.AspNetCore.Http.HttpResults.NotFound>(await service.GetLogoAsync(user.EstablishmentId));
    }

    [Fact]
    public async Task Brand_is_the_configured_one_only_while_the_licence_has_white_label()
    {
        var user = await ManagerAsync();
        var service = Settings();
        // The primary colour "red" is refused with 400, while the #RRGGBB values on the next call
        // are accepted.
        Assert.Equal(400, (await service.UpdateBrandAsync(user, new BrandSettings("Chez Awa", "red", "#000000"))).StatusCode);
        await service.UpdateBrandAsync(user, new BrandSettings("Chez Awa", "#AA0000", "#00AA00"));

        // A fresh tenant is in trial, and the trial includes white_label, so the configured colour
        // is returned.
        Assert.Equal("#AA0000", (await service.BrandAsync(user.EstablishmentId, Licenses()))!.Primary);
        // Sixty days back ends the 30-day trial, and with it white_label, so the brand name is no
        // longer the configured one.
        await MoveTrialAsync(user.TenantId, 60);
        Assert.NotEqual("Chez Awa", (await service.BrandAsync(user.EstablishmentId, Licenses()))!.Name);
        // An establishment that does not exist has no brand at all.
        Assert.Null(await service.BrandAsync(Guid.NewGuid(), Licenses()));
    }

    [Fact]
    public async Task A_table_still_referenced_is_deactivated_instead_of_deleted()
    {
        var user = await ManagerAsync();
        var service = Settings();
        var orders = new OrderService(db.DataSource);
        // Random suffixes keep area and table names apart from those made by other runs in the
        // shared database.
        var area = (await orders.CreateAreaAsync(user, new CreateAreaRequest("Salle test " + Guid.NewGuid().ToString("N")[..6]))).Value;
        var free = (await orders.CreateTableAsync(user, new CreateTableRequest(area, "T-free-" + area.ToString("N")[..6]))).Value;
        var used = (await orders.CreateTableAsync(user, new CreateTableRequest(area, "T-used-" + area.ToString("N")[..6]))).Value;
        // Opening an order on the "used" table makes it referenced; the "free" table stays unused.
        Assert.Null((await orders.OpenAsync(user, new OpenOrderRequest(used, Guid.NewGuid().ToString()))).Error);

        // The unused table is deleted (true); the referenced one and the area holding it return
        // false, meaning they were kept.
        Assert.True((await service.DeleteTableAsync(user, free)).Value);
        Assert.False((await service.DeleteTableAsync(user, used)).Value);
        Assert.False((await service.DeleteAreaAsync(user, area)).Value);
        // The kept area and its one remaining table are still listed but inactive, so the order
        // that references them keeps its link.
        var kept = Assert.Single(await service.AreasAsync(user), a => a.Id == area);
        Assert.False(kept.IsActive);
        Assert.False(Assert.Single(kept.Tables).IsActive);
    }

    [Fact]
    public void Receipt_preview_fits_the_paper_width()
    {
        // The shop name is longer than 32 characters, so the preview must wrap it.
        var request = new ReceiptPreviewRequest("", "Maquis du port de pêche et grillades", "Rue 12", "0700000000", "Merci !", 58);
        var preview = SettingsService.Preview(null!, request);
        // At 58 mm paper no preview line may be longer than 32 characters.
        Assert.All(preview.Value!.Split('\n'), line => Assert.True(line.Length <= 32));
        Assert.Contains("Tél. 0700000000", preview.Value);
        // A paper width of 100 is refused with 400.
        Assert.Equal(400, SettingsService.Preview(null!, request with { PaperWidth = 100 }).StatusCode);
    }

    // ---------- attendance

    /// <summary>A 120 x 120 PNG header: what the kiosk camera must send at the least.</summary>
    private static string Photo()
    {
        // A zero-filled 120-byte buffer; the fixed header goes at the start.
        var bytes = new byte[120];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(bytes, 0);
        // Writes 120 into each of the two big-endian 32-bit fields at offsets 16 and 20, which
        // gives the 120 x 120 size the summary names.
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(16), 120);
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(20), 120);
        // The kiosk sends photos as a data URL, so the bytes are base64-encoded behind the
        // image/png prefix.
        return "data:image/png;base64," + Convert.ToBase64String(bytes);
    }

    [Fact]
    public async Task Clock_in_and_out_need_the_pin_and_a_live_challenge()
    {
        // The manager is both the kiosk device and the employee clocking, with PIN 2468.
        var device = await ManagerAsync(pin: "2468");
        await using var c = await db.DataSource.OpenConnectionAsync();
        // The username comes from the database because the helper chose it.
        var username = await c.ExecuteScalarAsync<string>("select username from users where id = @UserId", device);
        var service = new AttendanceService(db.DataSource, Options.Create(new AuthOptions()));
        var http = new DefaultHttpContext();
        // Each clock attempt below asks for a fresh challenge for the same employee.
        async Task<Guid> ChallengeAsync() => (await service.ChallengeAsync(device, new CaptureRequest(device.UserId))).Value!.Id;

        // PIN 0000 is wrong, so the clock answers 401 and an attendance.pin_failed audit row is
        // written for this user.
        var wrong = await service.ClockAsync(device, new ClockRequest(username, "0000", device.UserId, await ChallengeAsync(), Photo()), http);
        Assert.Equal(401, wrong.StatusCode);
        Assert.True(await c.ExecuteScalarAsync<bool>(
            "select exists(select 1 from audit_logs where action = 'attendance.pin_failed' and user_id = @UserId)", device));

        var expired = await ChallengeAsync();
        // The challenge is made to expire one second ago, so even the right PIN gets 409.
        await c.ExecuteAsync("update attendance_capture_challenges set expires_at = now() - interval '1 second' where id = @expired", new { expired });
        Assert.Equal(409, (await service.ClockAsync(device, new ClockRequest(username, "2468", device.UserId, expired, Photo()), http)).StatusCode);

        var clockIn = await service.ClockAsync(device, new ClockRequest(username, "2468", device.UserId, await ChallengeAsync(), Photo()), http);
        Assert.Equal("in", clockIn.Value!.Action);
        // Moving the open shift's clock-in two hours back makes the clock-out below report about 2
        // hours; the range 1.99–2.01 allows for the seconds the test itself takes.
        await c.ExecuteAsync("update staff_attendance set clock_in_at = clock_in_at - interval '2 hours' where user_id = @UserId and clock_out_at is null", device);
        var clockOut = await service.ClockAsync(device, new ClockRequest(username, "2468", device.UserId, await ChallengeAsync(), Photo()), http);
        Assert.Equal("out", clockOut.Value!.Action);
        Assert.InRange(clockOut.Value.HoursWorked!.Value, 1.99, 2.01);

        // The default report ends on the site's own today; at any hour one of these two is a day off UTC.
        foreach (var (tz, hours) in new[] { ("Etc/GMT-14", 14), ("Etc/GMT+12", -12) })
        {
            // In the tz database, Etc/GMT-14 is UTC+14 and Etc/GMT+12 is UTC−12; at 20:00 UTC, for
            // example, the +14 zone is already at 10:00 on the next day.
            await c.ExecuteAsync("update establishments set timezone = @tz where id = @EstablishmentId", new { tz, device.EstablishmentId });
            // The report is serialised to JSON to read its "end" field, which must be the site's
            // local date, not the UTC date.
            var report = System.Text.Json.JsonSerializer.SerializeToElement(await service.ReportAsync(device, null, null));
            Assert.Equal(DateTime.UtcNow.AddHours(hours).ToString("yyyy-MM-dd"), report.GetProperty("end").GetString());
        }
    }

    // ---------- licence

    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        /// <summary>
        /// Only the UTC time is overridden, and it stays fixed for the whole life of the provider.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => now;
    }

    [Fact]
    public async Task Trial_runs_from_first_sight_and_no_date_lengthens_it_or_brings_it_back()
    {
        // A tenant never seen before starts a trial now, with 30 days left.
        var tenant = Guid.NewGuid();
        var trial = await Licenses().CurrentAsync(tenant, Guid.NewGuid());
        Assert.True(trial is { State: "trial", CanOperate: true, DaysLeft: 30 });
        Assert.True(trial.Has("white_label") && trial.Has("advanced_stock"));

        // Thirty-one days back passes the 30-day limit: operations stop, features such as loyalty
        // go, and a message explains why.
        await MoveTrialAsync(tenant, 31);
        var over = await Licenses().CurrentAsync(tenant, Guid.NewGuid());
        Assert.False(over.CanOperate);
        Assert.False(over.Has("loyalty"));
        Assert.NotNull(over.Message);

        // With the clock 20 days behind and the trial started 31 days ago, the trial would look
        // only 11 days old; it stays closed and is flagged as a clock issue instead.
        var rewound = await Licenses(clock: new FixedClock(DateTimeOffset.UtcNow.AddDays(-20))).CurrentAsync(tenant, Guid.NewGuid());
        Assert.True(rewound is { CanOperate: false, ClockIssue: true });

        // First seen with the clock a year ahead, then set back: the trial is closed while the clock is behind.
        var ahead = Guid.NewGuid();
        // The first sight is recorded at a time a year ahead, so at the real time the clock looks
        // behind it, and the trial is refused with a message.
        await Licenses(clock: new FixedClock(DateTimeOffset.UtcNow.AddYears(1))).CurrentAsync(ahead, Guid.NewGuid());
        Assert.True(await Licenses().CurrentAsync(ahead, Guid.NewGuid()) is { CanOperate: false, ClockIssue: true, Message: not null });
    }
}
