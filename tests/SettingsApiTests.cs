/*
 * Drives the settings, dining-area and attendance HTTP endpoints end to end through the ApiFixture
 * host, which xUnit shares across every test in this class. Each test logs in with
 * api.AsAsync("owner"), sends requests, and passes each response through Body from ApiHelpers,
 * which takes an expected status where the usual one does not apply and yields the JSON. Public
 * brand and logo reads go through a second client that never logs in. Because the fixture's state
 * outlives a single test, the settings test reads the current version before it writes instead of
 * assuming one.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;
using static Melvavel.LocalApi.Tests.ApiHelpers;

namespace Melvavel.LocalApi.Tests;

/// <summary>The settings, attendance and licence jobs through the program as Program.2.cs joins them.</summary>
public sealed class SettingsApiTests(ApiFixture api) : IClassFixture<ApiFixture>
{
    /// <summary>
    /// Employee id that the badge list must contain; the kiosk test clocks this employee in with
    /// the cashier.demo login and DatabaseFixture.DemoPin.
    /// </summary>
    private static readonly Guid Cashier = Guid.Parse("33333333-3333-4333-8333-000000000003");
    /// <summary>
    /// String form of the fixture's site id, interpolated into the public establishment routes.
    /// </summary>
    private static readonly string Site = ApiFixture.DemoSite.ToString();

    [Fact]
    public async Task Settings_logo_brand_preview_and_registers()
    {
        var owner = await api.AsAsync("owner");
        var anonymous = api.Factory.CreateClient();
        // The version read here is sent back as expectedVersion, so the update only applies if
        // nobody changed the settings in between.
        var version = (await owner.GetFromJsonAsync<JsonElement>("/api/v1/settings")).GetProperty("version").GetInt64();
        var update = new { name = "Démo", businessType = "restaurant", receipt = new { phone = "0700" }, preparationAutoPrint = false, expectedVersion = version };
        await Body(await owner.PutAsJsonAsync("/api/v1/settings", update));
        // The identical request still carries the old expectedVersion, while the first PUT has
        // already moved the stored version (v becomes v + 1), so the server answers Conflict.
        await Body(await owner.PutAsJsonAsync("/api/v1/settings", update), HttpStatusCode.Conflict);
        // Enables only the tables module; the public brand read below expects "tables" as its
        // first module.
        await Body(await owner.PutAsJsonAsync("/api/v1/settings/modules", new { modules = new[] { "tables" } }));

        await Body(await owner.PutAsJsonAsync("/api/v1/settings/brand", new { name = "Chez Awa", primary = "#112233", accent = "#445566" }));
        // Read with the client that has no login, so the brand route must be public; it returns
        // the saved name together with the enabled modules.
        var brand = await Body(await anonymous.GetAsync($"/api/v1/establishments/{Site}/brand"));
        Assert.Equal(("Chez Awa", "tables"), (brand.GetProperty("name").GetString(), brand.GetProperty("modules")[0].GetString()));

        // The raster is 6 zero bytes, which matches rasterWidthBytes times rasterHeight: 2 × 3 =
        // 6.
        var form = new MultipartFormDataContent
        {
            { new ByteArrayContent([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0]), "file", "logo.png" },
            { new StringContent(Convert.ToBase64String(new byte[6])), "raster" },
            { new StringContent("2"), "rasterWidthBytes" },
            { new StringContent("3"), "rasterHeight" },
        };
        await Body(await owner.PostAsync("/api/v1/settings/logo", form));
        // The uploaded logo is readable without a login; after the delete below, the same route
        // gives NotFound.
        Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync($"/api/v1/establishments/{Site}/logo")).StatusCode);
        await Body(await owner.DeleteAsync("/api/v1/settings/logo"));
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync($"/api/v1/establishments/{Site}/logo")).StatusCode);

        // An empty template with paper width 58; the preview text must carry the footer.
        var preview = await Body(await owner.PostAsJsonAsync("/api/v1/settings/receipt-preview",
            new { template = "", name = "Démo", address = "", phone = "", footer = "Merci", paperWidth = 58 }));
        Assert.Contains("Merci", preview.GetProperty("preview").GetString());

        // Creating a register answers Created, and its id is reused for the edit and for the
        // lookup in the list.
        var register = (await Body(await owner.PostAsJsonAsync("/api/v1/settings/registers", new { name = "Caisse 2" }), HttpStatusCode.Created))
            .GetProperty("id").GetGuid();
        // Setting isActive to false deactivates the register; the list below must show it
        // inactive, not drop it.
        await Body(await owner.PutAsJsonAsync($"/api/v1/settings/registers/{register}", new { name = "Caisse 2", isActive = false }));
        var registers = await owner.GetFromJsonAsync<JsonElement>("/api/v1/settings/registers");
        Assert.Contains(registers.EnumerateArray(), r => r.GetProperty("id").GetGuid() == register && !r.GetProperty("isActive").GetBoolean());
        // A random id matches no register, so the edit answers NotFound.
        await Body(await owner.PutAsJsonAsync($"/api/v1/settings/registers/{Guid.NewGuid()}", new { name = "X" }), HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Areas_and_tables_are_edited_then_deleted()
    {
        var owner = await api.AsAsync("owner");
        // This creation route returns the bare id as the JSON root, hence GetGuid on the whole
        // body.
        var area = (await Body(await owner.PostAsJsonAsync("/api/v1/dining-areas", new { name = "Terrasse" }), HttpStatusCode.Created)).GetGuid();
        var table = (await Body(await owner.PostAsJsonAsync("/api/v1/tables", new { areaId = area, name = "T-40" }), HttpStatusCode.Created)).GetGuid();
        // The area and table made by the order routes are edited through the settings routes: the
        // area gets a new name and sortOrder 2, and the table gets capacity 6.
        await Body(await owner.PutAsJsonAsync($"/api/v1/settings/areas/{area}", new { name = "Terrasse ombragée", sortOrder = 2 }));
        await Body(await owner.PutAsJsonAsync($"/api/v1/settings/tables/{table}", new { areaId = area, name = "T-41", capacity = 6 }));

        var areas = await owner.GetFromJsonAsync<JsonElement>("/api/v1/settings/areas");
        // Find from ApiHelpers picks this test's area out of the list, because other areas may
        // exist in the shared database.
        var edited = Find(areas, area);
        // The area holds only the one table made above, so tables[0] is that table, now with
        // capacity 6.
        Assert.Equal(6, edited.GetProperty("tables")[0].GetProperty("capacity").GetInt32());
        // No order ever used this table or area, so both deletes report deleted = true.
        Assert.True((await Body(await owner.DeleteAsync($"/api/v1/settings/tables/{table}"))).GetProperty("deleted").GetBoolean());
        Assert.True((await Body(await owner.DeleteAsync($"/api/v1/settings/areas/{area}"))).GetProperty("deleted").GetBoolean());
    }

    [Fact]
    public async Task A_kiosk_clocks_a_cashier_in_and_a_manager_reviews_the_shift()
    {
        var owner = await api.AsAsync("owner");
        Assert.Contains((await owner.GetFromJsonAsync<JsonElement>("/api/v1/attendance/badges")).EnumerateArray(),
            b => b.GetProperty("id").GetGuid() == Cashier);
        // A capture challenge for the cashier; its id must go with the clock request that follows.
        var challenge = (await Body(await owner.PostAsJsonAsync("/api/v1/attendance/capture", new { employeeId = Cashier }))).GetProperty("id").GetGuid();
        // A 120-byte buffer whose leading bytes are set from the fixed array below; the rest stay
        // zero.
        var photo = new byte[120];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 0, 120, 0, 0, 0, 120 }.CopyTo(photo, 0);
        var clock = await Body(await owner.PostAsJsonAsync("/api/v1/attendance/clock", new
        {
            username = "cashier.demo", pin = DatabaseFixture.DemoPin, employeeId = Cashier, challengeId = challenge,
            photoDataUrl = "data:image/png;base64," + Convert.ToBase64String(photo),
        }));
        // The cashier has no open shift yet, so this clock is a clock-in.
        Assert.Equal("in", clock.GetProperty("action").GetString());

        // Takes the first present shift as the cashier's; the photo taken at clock-in hangs off
        // that shift.
        var shift = (await owner.GetFromJsonAsync<JsonElement>("/api/v1/attendance/present"))[0].GetProperty("id").GetGuid();
        var photoId = (await owner.GetFromJsonAsync<JsonElement>($"/api/v1/attendance/{shift}/photos"))[0].GetProperty("id").GetGuid();
        var image = await owner.GetAsync($"/api/v1/attendance/photos/{photoId}");
        Assert.Equal("image/png", image.Content.Headers.ContentType?.MediaType);
        var report = await owner.GetFromJsonAsync<JsonElement>("/api/v1/attendance/report");
        // The first summary row must count the one shift that is still open.
        Assert.Equal(1, report.GetProperty("summary")[0].GetProperty("openShifts").GetInt32());

        // The correction makes the shift 3 to 1 hours ago, 2 hours long; the manual entry covers
        // an 8-hour shift starting a day before that.
        var start = DateTimeOffset.UtcNow.AddHours(-3);
        await Body(await owner.PostAsJsonAsync($"/api/v1/attendance/{shift}/correct",
            new { clockInAt = start, clockOutAt = start.AddHours(2), note = "Oubli de pointage" }));
        // A manual attendance entry is a creation, so the route answers Created.
        await Body(await owner.PostAsJsonAsync("/api/v1/attendance",
            new { userId = Cashier, clockInAt = start.AddDays(-1), clockOutAt = start.AddDays(-1).AddHours(8), note = "Saisie manuelle" }),
            HttpStatusCode.Created);
    }
}
