/*
 * Integration tests of the sync, licence and update routes, run against a real central server
 * process. CentralApiFixture starts the Python central script on a free port and reads its address
 * from the script's first line of output. It then allows plain http and a 5-second agent cycle in
 * the app settings, and only after that starts the app through the base fixture. The tests share
 * one fixture instance, link the demo tenant through /sync/activate, and read central's side
 * through its /admin routes with a separate client. Because the background agent runs alongside
 * each test, assertions check final outcomes rather than what a single pass did.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Xunit;
using static Melvavel.LocalApi.Tests.ApiHelpers;

namespace Melvavel.LocalApi.Tests;

/// <summary>The program with its Sync settings pointed at the central stand-in (http allowed, short agent cycle).</summary>
public sealed class CentralApiFixture : ApiFixture
{
    /// <summary>
    /// Activation code given to the central script with --code; the first sync test expects any
    /// other code to be refused.
    /// </summary>
    public const string Code = "CODE-API-1";
    /// <summary>
    /// Folder handed to the central script with --releases; the update test writes release files
    /// into it while both processes are running.
    /// </summary>
    public string Releases => Path.Combine(DataPath, "releases");
    public string CentralUrl { get; private set; } = "";
    /// <summary>
    /// Assigned in InitializeAsync and killed in DisposeAsync.
    /// </summary>
    private Process central = null!;

    public override async Task InitializeAsync()
    {
        // Walks up from the test binary folder until it finds one that contains stubs/central, so
        // the script is found from whichever build output folder the tests run in.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "central"))) root = Path.GetDirectoryName(root)!;
        // Created before the script starts, because its path is passed to the script as
        // --releases.
        Directory.CreateDirectory(Releases);
        // An environment variable can override the host; the same host is used both to start the
        // script and to build CentralUrl.
        var host = Environment.GetEnvironmentVariable("MELVAVEL_TEST_CENTRAL_HOST") ?? "localhost";
        // Port 0 lets the operating system pick a free port, and stdout is redirected so that the
        // chosen port can be read back.
        central = Process.Start(new ProcessStartInfo("python3", [Path.Combine(root, "stubs", "central", "central.py"),
            "--code", Code, "--host", host, "--port", "0", "--releases", Releases, "--data", Path.Combine(DataPath, "central"), "--test-billing"])
            { RedirectStandardOutput = true })!;
        CentralUrl = $"http://{host}:{(await central.StandardOutput.ReadLineAsync())!.Split(' ')[^1]}";
        // Set before base.InitializeAsync so the app starts with them: an http central URL is
        // accepted, and the agent runs every 5 seconds.
        Settings["Sync:AllowHttp"] = "true";
        Settings["Sync:IntervalSeconds"] = "5";
        await base.InitializeAsync();
    }

    public override async Task DisposeAsync()
    {
        // Stops the app first, so its background agent is gone before the central process is
        // killed.
        await base.DisposeAsync();
        central.Kill();
    }
}

/// <summary>
/// Uses a single CentralApiFixture for the whole class, so every test shares the same app, database
/// and central process.
/// </summary>
public sealed class ApiSyncTests(CentralApiFixture api) : IClassFixture<CentralApiFixture>
{
    /// <summary>
    /// Plain client that calls central's own routes directly, without going through the app.
    /// </summary>
    private readonly HttpClient central = new();

    /// <summary>
    /// Sends a GET when no body is given and a JSON POST otherwise; the reply is parsed as JSON
    /// without checking the status code.
    /// </summary>
    private async Task<JsonElement> CentralAsync(string path, object? body = null)
    {
        using var res = body is null ? await central.GetAsync(api.CentralUrl + path) : await central.PostAsJsonAsync(api.CentralUrl + path, body);
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>Links the demo tenant to the stand-in through the route; returns the owner's client and central's site id.</summary>
    private async Task<(HttpClient Owner, string SiteId)> LinkAsync()
    {
        var owner = await api.AsAsync("owner");
        // The activate route returns the sync status, which must report configured as true; the
        // site id it returns is the one central assigned.
        var status = await Body(await owner.PostAsJsonAsync("/api/v1/sync/activate",
            new { centralUrl = api.CentralUrl, code = CentralApiFixture.Code, contactName = "Awa", phone = "0700" }), HttpStatusCode.OK);
        Assert.True(status.GetProperty("configured").GetBoolean());
        return (owner, status.GetProperty("siteId").GetString()!);
    }

    /// <summary>
    /// Creates a product with a unique SKU and returns its id; later assertions search central's
    /// events for this id as the aggregate id.
    /// </summary>
    private static async Task<string> NewProductAsync(HttpClient owner, string name) =>
        (await ProductAsync(owner, new { name, price = 1000, sku = U("SKU-") })).GetProperty("id").GetString()!;

    /// <summary>
    /// Fetches central's whole state and scans the values of the events object; returns true as
    /// soon as any event for the given aggregate id has arrived.
    /// </summary>
    private async Task<bool> CentralHasEventAsync(string aggregateId) =>
        (await CentralAsync("/admin/state")).GetProperty("events").EnumerateObject()
            .Any(e => e.Value.GetProperty("aggregateId").GetString() == aggregateId);

    [Fact]
    public async Task Linking_with_a_code_then_a_run_pushes_events_and_applies_a_remote_promotion_until_unlinked()
    {
        var owner = await api.AsAsync("owner");
        // A code that central does not know gives 400, and the message is central's error with
        // "Serveur central : " in front of it.
        var wrong = await Body(await owner.PostAsJsonAsync("/api/v1/sync/activate", new { centralUrl = api.CentralUrl, code = "AUTRE" }),
            HttpStatusCode.BadRequest);
        Assert.Equal("Serveur central : Code d'activation inconnu.", wrong.GetProperty("error").GetString());
        // A second app host with AllowHttp set to false, reusing the owner's bearer header; the
        // same http central URL is then refused with 400 and an HTTPS message.
        await using (var httpsOnly = api.Factory.WithWebHostBuilder(b => b.UseSetting("Sync:AllowHttp", "false")))
        {
            var plain = httpsOnly.CreateClient();
            plain.DefaultRequestHeaders.Authorization = owner.DefaultRequestHeaders.Authorization;
            var refused = await Body(await plain.PostAsJsonAsync("/api/v1/sync/activate", new { centralUrl = api.CentralUrl, code = CentralApiFixture.Code }),
                HttpStatusCode.BadRequest);
            Assert.Equal("Le serveur central doit être joint en HTTPS.", refused.GetProperty("error").GetString());
        }

        var (_, siteId) = await LinkAsync();
        var status = await owner.GetFromJsonAsync<JsonElement>("/api/v1/sync/status");
        // After linking, the status reports the same central URL and site id that activation
        // returned.
        Assert.Equal((api.CentralUrl, siteId), (status.GetProperty("centralUrl").GetString(), status.GetProperty("siteId").GetString()));
        // Central has recorded the new site under the demo tenant's id.
        Assert.Equal(DatabaseFixture.DemoTenant.ToString(),
            (await CentralAsync("/admin/state")).GetProperty("sites").GetProperty(siteId).GetProperty("tenantId").GetString());

        var product = await NewProductAsync(owner, "Bissap");
        var promo = (await (await owner.PostAsJsonAsync("/api/v1/catalog/promotions", new { name = "Happy hour", kind = "percent", value = 10 }))
            .EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString()!;
        // Queues a promotion.update command on central for this site and the demo establishment,
        // raising the promotion from 10 to 25; a sync pass has to fetch the command and apply it
        // locally.
        await CentralAsync("/admin/commands", new { siteId, establishmentId = ApiFixture.DemoSite, kind = "promotion.update", payload = new { promotionId = promo, value = 25 } });

        // The agent may take part of the work first: the pass's outcome is checked, not its counts.
        var run = await Body(await owner.PostAsync("/api/v1/sync/run", null), HttpStatusCode.OK);
        // A null error means the pass succeeded.
        Assert.Equal(JsonValueKind.Null, run.GetProperty("error").ValueKind);
        // Nothing is left pending, and central holds the product's event, whether the manual run
        // or the agent sent it.
        Assert.Equal((0, true), (run.GetProperty("status").GetProperty("pending").GetInt32(), await CentralHasEventAsync(product)));
        var promos = await owner.GetFromJsonAsync<JsonElement>("/api/v1/catalog/promotions");
        // The promotion value is now 25, which could only have come from the remote command.
        Assert.Equal(25m, promos.EnumerateArray().Single(p => p.GetProperty("id").GetString() == promo).GetProperty("value").GetDecimal());

        // After disable, the status reports configured as false; a run still answers 200, but its
        // error asks the user to link the server first.
        Assert.False((await Body(await owner.PostAsync("/api/v1/sync/disable", null), HttpStatusCode.OK)).GetProperty("configured").GetBoolean());
        run = await Body(await owner.PostAsync("/api/v1/sync/run", null), HttpStatusCode.OK);
        Assert.Equal("Reliez d'abord ce serveur au serveur central (Paramètres → Serveur central).", run.GetProperty("error").GetString());
    }

    [Fact]
    public async Task Events_refused_with_revoked_credentials_go_again_after_retry_failed()
    {
        var (owner, _) = await LinkAsync();
        // Overwrites the stored token in central_link, so central refuses the next pass as coming
        // from an unknown or revoked site.
        await using (var c = await api.Db.DataSource.OpenConnectionAsync())
            await c.ExecuteAsync("update central_link set token = 'revoque' where tenant_id = @DemoTenant", new { DatabaseFixture.DemoTenant });
        var product = await NewProductAsync(owner, "Gingembre");
        var run = await Body(await owner.PostAsync("/api/v1/sync/run", null), HttpStatusCode.OK);
        Assert.Equal("Serveur central : Site inconnu ou révoqué.", run.GetProperty("error").GetString());
        // At least one event ends up failed; the exact count can vary because the agent may also
        // have tried.
        var failed = run.GetProperty("status").GetProperty("failed").GetInt32();
        Assert.True(failed >= 1);

        // Relinking stores a valid token again; retry-failed must then reset exactly as many
        // events as were counted as failed.
        await LinkAsync();
        var retry = await Body(await owner.PostAsync("/api/v1/sync/retry-failed", null), HttpStatusCode.OK);
        Assert.Equal(failed, retry.GetProperty("reset").GetInt32());
        run = await Body(await owner.PostAsync("/api/v1/sync/run", null), HttpStatusCode.OK);
        // With the events reset, a run succeeds with no failures and the product's event reaches
        // central.
        Assert.Equal((JsonValueKind.Null, 0), (run.GetProperty("error").ValueKind, run.GetProperty("status").GetProperty("failed").GetInt32()));
        Assert.True(await CentralHasEventAsync(product));
    }

    [Fact]
    public async Task The_background_agent_pushes_and_applies_remote_catalogue_changes_without_a_call()
    {
        var (owner, siteId) = await LinkAsync();
        var product = await NewProductAsync(owner, "Jus");
        // Queues a remote rename of the new product; no sync run is called in this test.
        await CentralAsync("/admin/commands", new { siteId, establishmentId = ApiFixture.DemoSite, kind = "product.update", payload = new { productId = product, name = "Jus frais" } });
        // Reads the product's current name from the local catalogue.
        async Task<string> NameAsync() => (await owner.GetFromJsonAsync<JsonElement>("/api/v1/catalog/products")).EnumerateArray()
            .Single(p => p.GetProperty("id").GetString() == product).GetProperty("name").GetString()!;
        // Polls up to 180 times, 500 ms apart (about 90 seconds), until the rename has been
        // applied locally and the product's event is on central; with the 5-second cycle the agent
        // gets many chances. The assertions below report the failure if time runs out.
        for (var i = 0; i < 180 && (await NameAsync() != "Jus frais" || !await CentralHasEventAsync(product)); i++) await Task.Delay(500);
        Assert.Equal("Jus frais", await NameAsync());
        Assert.True(await CentralHasEventAsync(product));
    }

    [Fact]
    public async Task Billing_promo_and_payments_pass_through_to_central_and_stay_unpaid_until_central_says_so()
    {
        var (owner, siteId) = await LinkAsync();
        // A cashier gets 403 on the billing route; only the owner may read it.
        Assert.Equal(HttpStatusCode.Forbidden, (await (await api.AsAsync("cashier")).GetAsync("/api/v1/licenses/billing")).StatusCode);
        var billing = await Body(await owner.GetAsync("/api/v1/licenses/billing"), HttpStatusCode.OK);
        // Billing shows central's site id and starts out unpaid.
        Assert.Equal((siteId, false), (billing.GetProperty("siteId").GetString(), billing.GetProperty("paid").GetBoolean()));
        // The promo code is passed through to central, which echoes the code and reports it as not
        // valid.
        var promo = await Body(await owner.PostAsJsonAsync("/api/v1/licenses/promo", new { code = "OFFERT" }), HttpStatusCode.OK);
        Assert.Equal(("OFFERT", false), (promo.GetProperty("code").GetString(), promo.GetProperty("valid").GetBoolean()));
        // Declaring a payment answers 202 with status pending; central's admin state then lists it
        // with the same amount and reference.
        var payment = await Body(await owner.PostAsJsonAsync("/api/v1/licenses/payments",
            new { amount = 50000, method = "mobile_money", reference = "TX-API-1" }), HttpStatusCode.Accepted);
        Assert.Equal("pending", payment.GetProperty("status").GetString());
        var declared = (await CentralAsync("/admin/state")).GetProperty("payments").EnumerateArray()
            .Single(p => p.GetProperty("id").GetString() == payment.GetProperty("id").GetString());
        Assert.Equal((50000m, "TX-API-1"), (declared.GetProperty("amount").GetDecimal(), declared.GetProperty("reference").GetString()));
        // Declaring a payment does not make the site paid.
        Assert.False((await owner.GetFromJsonAsync<JsonElement>("/api/v1/licenses/billing")).GetProperty("paid").GetBoolean());

        // Central marks the site as paid, and the next local billing read already shows it,
        // without any sync run.
        await CentralAsync("/admin/billing", new { siteId, paid = true });
        Assert.True((await owner.GetFromJsonAsync<JsonElement>("/api/v1/licenses/billing")).GetProperty("paid").GetBoolean());
        await Body(await owner.PostAsync("/api/v1/sync/disable", null), HttpStatusCode.OK);
        // Once the link is disabled, billing answers 409.
        Assert.Equal(HttpStatusCode.Conflict, (await owner.GetAsync("/api/v1/licenses/billing")).StatusCode);
    }

    [Fact]
    public async Task An_ended_trial_refuses_operations_with_402_and_plan_features_with_403()
    {
        var owner = await api.AsAsync("owner");
        var trial = await owner.GetFromJsonAsync<JsonElement>("/api/v1/licenses/current");
        // A fresh trial can operate, has 30 days left and includes the loyalty feature, so the
        // loyalty route answers 200.
        Assert.Equal(("trial", true, 30), (trial.GetProperty("state").GetString(), trial.GetProperty("canOperate").GetBoolean(), trial.GetProperty("daysLeft").GetInt32()));
        Assert.Contains("loyalty", trial.GetProperty("features").EnumerateArray().Select(f => f.GetString()));
        Assert.Equal(HttpStatusCode.OK, (await owner.GetAsync("/api/v1/loyalty/rules")).StatusCode);

        await using var c = await api.Db.DataSource.OpenConnectionAsync();
        // Moves the trial start back by @days: 31 days ends the 30-day trial, and the finally
        // block sets 0 to restore a running trial for the other tests that share the demo tenant.
        const string Start = "update license_trials set started_at = now() - make_interval(days => @days) where tenant_id = @DemoTenant";
        await c.ExecuteAsync(Start, new { days = 31, DatabaseFixture.DemoTenant });
        try
        {
            var ended = await owner.GetFromJsonAsync<JsonElement>("/api/v1/licenses/current");
            // An expired trial cannot operate and lists no features.
            Assert.Equal(("expired", false, 0), (ended.GetProperty("state").GetString(), ended.GetProperty("canOperate").GetBoolean(), ended.GetProperty("features").GetArrayLength()));
            // A feature-gated route answers 403 and names the missing feature.
            var gated = await Body(await owner.GetAsync("/api/v1/loyalty/rules"), HttpStatusCode.Forbidden);
            Assert.Equal(("feature_not_in_plan", "loyalty"), (gated.GetProperty("code").GetString(), gated.GetProperty("feature").GetString()));

            // The bodies need not be valid, since one key is reused and the reservation and cash
            // register ids are random: each route is still expected to answer 402, so the licence
            // check decides before anything else.
            var key = Guid.NewGuid().ToString();
            (string Path, object Body)[] operations =
            [
                ("/api/v1/sales", new { idempotencyKey = key, items = Array.Empty<object>() }),
                ("/api/v1/orders", new { idempotencyKey = key, orderType = "takeaway" }),
                ($"/api/v1/reservations/{Guid.NewGuid()}/seat", new { }),
                ("/api/v1/deliveries", new { idempotencyKey = key, customerName = "Awa", phone = "0700", address = "Cocody" }),
                ("/api/v1/cash-sessions/open", new { cashRegisterId = Guid.NewGuid(), openingFloat = 0 }),
            ];
            foreach (var (path, body) in operations)
            {
                // Each refusal carries the license_expired code and the same message that
                // /licenses/current gives.
                var refused = await Body(await owner.PostAsJsonAsync(path, body), HttpStatusCode.PaymentRequired);
                Assert.Equal(("license_expired", ended.GetProperty("message").GetString()),
                    (refused.GetProperty("code").GetString(), refused.GetProperty("error").GetString()));
            }
        }
        finally
        {
            await c.ExecuteAsync(Start, new { days = 0, DatabaseFixture.DemoTenant });
        }
    }

    [Fact]
    public async Task A_published_server_release_is_checked_downloaded_served_and_its_install_requested()
    {
        var (owner, _) = await LinkAsync();
        var anonymous = api.Factory.CreateClient();
        // Before any release has been fetched, install answers 409, and the anonymous latest route
        // answers 404.
        Assert.Equal(HttpStatusCode.Conflict, (await owner.PostAsync("/api/v1/updates/server/install", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await anonymous.GetAsync("/api/v1/updates/server/latest")).StatusCode);

        // The 99.0.0 archive is 4 bytes and the 98.0.0 archive is 1 byte, so the size and content
        // served below show which one was fetched.
        await File.WriteAllBytesAsync(Path.Combine(api.Releases, "server-99.0.0.zip"), [1, 2, 3, 4]);
        await File.WriteAllBytesAsync(Path.Combine(api.Releases, "server-98.0.0.zip"), [9]);
        await File.WriteAllTextAsync(Path.Combine(api.Releases, "releases.json"), """
            [{"component": "server", "version": "98.0.0", "fileName": "server-98.0.0.zip"},
             {"component": "server", "version": "99.0.0", "fileName": "server-99.0.0.zip", "notes": "Corrections"}]
            """);
        // Only the highest version is fetched, and a second check keeps it.
        await Body(await owner.PostAsync("/api/v1/updates/check", null), HttpStatusCode.OK);
        // The second check lists 99.0.0 first and reports a server update as pending.
        var checkedNow = await Body(await owner.PostAsync("/api/v1/updates/check", null), HttpStatusCode.OK);
        Assert.Equal(("99.0.0", true), (checkedNow.GetProperty("available")[0].GetProperty("version").GetString(), checkedNow.GetProperty("serverPending").GetBoolean()));

        // No sign-in is needed for latest or for the file download; latest reports the 4-byte size
        // and the file URL, and the bytes served match the 99.0.0 archive.
        var latest = await anonymous.GetFromJsonAsync<JsonElement>("/api/v1/updates/server/latest");
        Assert.Equal((4, "/api/v1/updates/server/file"), (latest.GetProperty("size").GetInt32(), latest.GetProperty("url").GetString()));
        Assert.Equal([1, 2, 3, 4], await anonymous.GetByteArrayAsync("/api/v1/updates/server/file"));
        var news = await owner.GetFromJsonAsync<JsonElement>("/api/v1/updates/news");
        // The news feed carries the notes from releases.json.
        Assert.Equal("Corrections", news[0].GetProperty("notes").GetString());

        // The install request is recorded and shows up in /updates.
        var requested = await Body(await owner.PostAsync("/api/v1/updates/server/install", null), HttpStatusCode.OK);
        Assert.True(requested.GetProperty("serverInstallRequested").GetBoolean());
        Assert.True((await owner.GetFromJsonAsync<JsonElement>("/api/v1/updates")).GetProperty("serverInstallRequested").GetBoolean());
    }
}
